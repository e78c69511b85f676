/*
 * Provides Turkish-culture text and number helpers: upper-casing for matching, a lower-case search
 * form with Turkish letters folded to Latin, money and quantity formatting with tr-TR separators,
 * and lenient decimal parsing that picks the decimal separator from comma and dot positions.
 */
using System.Globalization;

namespace IxriRa.Kasa.Core.Yardimcilar;

public static class Metin
{
    public static readonly CultureInfo Tr = new("tr-TR");

    public static string BuyukHarf(string? s) => (s ?? "").Trim().ToUpper(Tr);

    /// <summary>Arama için "normal" biçim: küçük harf, Türkçe karakterler
    /// Latin karşılıklarına indirgenir.</summary>
    public static string Normal(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.Trim().ToLower(Tr);
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (var c in t)
            sb.Append(c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u',
                'â' => 'a', 'î' => 'i', 'û' => 'u', '̇' => '\0', _ => c });
        // The loop maps the combining dot above to '\0', and this line removes it, so a dotted
        // "i̇" ends up as plain "i".
        return sb.Replace("\0", "").ToString();
    }

    public static string Para(decimal d) => d.ToString("N2", Tr);

    public static string ParaTl(this decimal d) => d.ToString("N2", Tr) + " ₺";

    /// <summary>
    /// Whole numbers use N0 with grouping, so 1500 gives "1.500". Fractions keep up to three
    /// decimals without grouping, so 2.5 gives "2,5".
    /// </summary>
    public static string Miktar(this decimal d) => d == Math.Truncate(d)
        ? d.ToString("N0", Tr) : d.ToString("0.###", Tr);

    /// <summary>Sağlam sayı çözümü: para birimi/boşluk temizlenir; hem "," hem "."
    /// varsa sonda olan ondalık ayıracıdır, yalnız "," ondalıktır, birden çok "."
    /// binlik ayracıdır.</summary>
    public static bool SayiCoz(this string? s, out decimal sonuc)
    {
        sonuc = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().Replace("₺", "").Replace("TL", "").Replace(" ", "");
        int vir = s.LastIndexOf(','), nk = s.LastIndexOf('.');
        // For "1.234,56", the last comma is at 5 and the last dot at 1, so dots are dropped and
        // the comma becomes a dot, giving 1234.56. For "1,234.56", commas are dropped, also giving
        // 1234.56.
        if (vir >= 0 && nk >= 0) s = vir > nk ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (vir >= 0) s = s.Replace(',', '.');
        else if (nk >= 0 && s.Count(c => c == '.') > 1) s = s.Replace(".", "");
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out sonuc);
    }

    public static decimal Sayi(this string? s, decimal varsayilan = 0)
        => SayiCoz(s, out var d) ? d : varsayilan;
}
