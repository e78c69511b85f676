using System.Globalization;
using System.Text;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Entegrasyon.Terazi;

/// <summary>
/// Markete hazır terazi PLU (ürün aktarım) dosya biçimleri. Çoğu terazi ürün tablosunu
/// PLU kodu, ürün adı, birim fiyat ve/veya barkod alanları olan basit bir metin dosyasıyla alır.
/// </summary>
public static class TeraziAktarici
{
    /// <summary>Desteklenen biçimler (Ayarlar listesi için).</summary>
    public static IReadOnlyList<Bicim> Bicimler { get; } =
    [
        new("CSV",  "Genel CSV (PLU;Kod;Ad;Fiyat;Barkod)", "csv"),
        new("CAS",  "CAS CL serisi (PLU metin dosyası)", "txt"),
        new("DIBAL","Dibal (sekmeyle ayrılmış)", "txt"),
    ];

    public sealed record Bicim(string Kod, string Ad, string Uzanti);

    /// <summary>Tartılı ürünleri seçili biçimde metne döker.</summary>
    public static string Olustur(IEnumerable<Urun> urunler, string bicim)
    {
        var sb = new StringBuilder();
        // Invariant culture keeps the decimal separator a dot, so a Turkish system locale cannot
        // write "12,50" into the file.
        var inv = CultureInfo.InvariantCulture;
        // Only weighed products that have a scale code are exported, sorted by that code; the rest
        // are skipped without notice.
        var liste = urunler.Where(u => u.Tartili && u.TeraziKodu != null).OrderBy(u => u.TeraziKodu).ToList();

        switch (bicim)
        {
            case "CAS":
                foreach (var u in liste)
                    // CAS PLU satırı: 6 haneli kod, ağırlıksız birim fiyat (kuruş), ürün adı.
                    sb.AppendLine($"{u.TeraziKodu,6}{u.TeraziKodu!.Value.ToString("000000"),8}{(long)Math.Round(u.SatisFiyati1 * 100m),10}  {Kisalt(u.Ad, 28)}");
                break;
            case "DIBAL":
                foreach (var u in liste)
                    sb.AppendLine($"{u.TeraziKodu}\t{u.TeraziKodu}\t{Kisalt(u.Ad, 24)}\t{u.SatisFiyati1.ToString("0.00", inv)}\t{u.Barkod}");
                break;
            // Any unknown format code falls through to the CSV layout, header line included.
            default:
                sb.AppendLine("PLU;Kod;Ad;Fiyat;Barkod");
                foreach (var u in liste)
                    sb.AppendLine(string.Join(';', u.TeraziKodu, u.TeraziKodu!.Value.ToString("00000"), u.Ad.Replace(';', ','), u.SatisFiyati1.ToString("0.00", inv), u.Barkod));
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cuts to the first n characters; shorter strings come back unchanged.
    /// </summary>
    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..n];
}
