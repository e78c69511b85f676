using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Core.Yardimcilar;

/// <summary>Stoklu ürün satırından "litre/kg fiyatı" üretir. Tartılı veya KG/LT
/// birimli ürünlerde fiyatın kendisi birim fiyattır; diğerlerinde miktar ürün
/// adının içinden türetilir.</summary>
public static partial class BirimFiyat
{
    /// <summary>Ürün adındaki miktar: opsiyonel çarpan, sayı, birim.
    /// IgnoreCase kullanılmaz: büyütme çağıran tarafta yapılır.
    /// Ondalık ayıracı nokta veya virgül olabilir. Birimden sonra harf gelmemesi
    /// şartı, birimin daha uzun bir kelimenin başı olarak eşlenmesini önler.</summary>
    [global::System.Text.RegularExpressions.GeneratedRegex(@"(?:(\d+)\s*[X×*]\s*)?(\d+(?:[.,]\d+)?)\s*(KG|KİLO|GR|GRAM|G|LT|LİTRE|L|ML|CL)(?![A-ZÇĞİÖŞÜ])",
        global::System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial global::System.Text.RegularExpressions.Regex Miktar();

    /// <summary>Birim fiyat + birim etiketi; türetilemiyorsa null.
    /// Baz alınan son eşleşme olur.</summary>
    public static (decimal Fiyat, string Birim)? Hesapla(Urun u, decimal fiyat)
    {
        // A zero or negative price yields no unit price, so a free or refund line never divides
        // into a unit label.
        if (fiyat <= 0) return null;
        if (u.Tartili || u.BirimAdi == "KG") return (fiyat, "KG");
        if (u.BirimAdi == "LT") return (fiyat, "LT");

        // The name is upper-cased with the Turkish culture first, because the pattern is
        // case-sensitive and lists "KİLO" and "LİTRE" with a dotted capital İ.
        var eslesmeler = Miktar().Matches(Metin.BuyukHarf(u.Ad));
        if (eslesmeler.Count == 0) return null;
        // The last match wins, so in "2 KG 500 GR" the base is 0.5 kg.
        var m = eslesmeler[^1];
        // A multiplier such as "6X" scales the amount, e.g. "6X1,5L" gives 9 litres.
        int carpan = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
        decimal miktar = decimal.Parse(m.Groups[2].Value.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture) * carpan;
        // Every unit folds to KG or LT. For example, 250 GR becomes 0.25 kg, so a price of 10
        // becomes 40.00 per KG.
        var (perBirim, etiket) = m.Groups[3].Value switch
        {
            "KG" or "KİLO" => (1m, "KG"),
            "GR" or "GRAM" or "G" => (0.001m, "KG"),
            "LT" or "LİTRE" or "L" => (1m, "LT"),
            "ML" => (0.001m, "LT"),
            _ => (0.01m, "LT"),   // CL
        };
        miktar *= perBirim;
        // An amount of zero, as in "0 GR", returns null instead of dividing by zero.
        if (miktar <= 0) return null;
        return (Math.Round(fiyat / miktar, 2), etiket);
    }
}
