/*
 * Holds a customer-display layout: a background colour, a list of positioned fields, the name of
 * the template it came from, and rotation intervals for advert and product images. Layouts are
 * saved to and loaded from a JSON file in the local data folder using the shared RPC JSON options.
 * A missing, unreadable or field-less file falls back to the first built-in template. Built-in
 * templates are factory methods listed by display name; Sablondan builds one and records that name
 * in Sablon. Advert images are found separately, by extension, in a subfolder.
 */
using System.IO;
using System.Text.Json;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Ekran;

public class MusteriEkraniTasarimi
{
    /// <summary>
    /// The templates place fields on a 0–100 grid. For example, in FiyatGor the Reklam field starts
    /// at x 0 with width 50.5, so the Fiyat column beside it starts at x 50.5.
    /// </summary>
    public List<MusteriEkraniAlani> Alanlar { get; set; } = new();
    public string ArkaPlan { get; set; } = "#FFFFFF";

    /// <summary>
    /// Set by Sablondan to the template's display name. A loaded file keeps whatever value it
    /// stored.
    /// </summary>
    public string? Sablon { get; set; }

    static string Dosya => Path.Combine(YerelAyarlar.VeriKlasoru, "musteri-ekrani.json");

    /// <summary>Hazir sablonlar (Ayarlar'da secilir, uzerinde ince ayar yapilabilir)</summary>
    public static readonly (string Ad, string Aciklama, Func<MusteriEkraniTasarimi> Yap)[] Sablonlar =
    {
        ("Sepet listesi + reklam", "Müşteri aldığı tüm ürünleri canlı görür; altta büyük toplam", SepetListeli),
        ("Fiyat gör (klasik)", "Barkod, ürün, fiyatlar, indirim oranı, stok; solda reklam", FiyatGor),
        ("Büyük toplam", "Okutulan ürün ve kocaman sepet toplamı", BuyukToplam),
        ("Reklam ağırlıklı", "Ekranın çoğu reklam; altta ürün, fiyat ve toplam", ReklamAgirlikli)
    };

    /// <summary>Reklam resimleri klasoru (arka planda donerek gosterilir)</summary>
    public static string ReklamKlasoru => Path.Combine(YerelAyarlar.VeriKlasoru, "MusteriEkrani", "Reklamlar");

    /// <summary>
    /// Missing folder or any file-system error yields an empty array, so callers get no adverts
    /// rather than an exception.
    /// </summary>
    public static string[] Reklamlar()
    {
        try
        {
            // Extensions are lower-cased before comparison, so ".JPG" also matches. Results are
            // sorted by full path, giving a stable rotation order.
            return Directory.Exists(ReklamKlasoru)
                ? Directory.GetFiles(ReklamKlasoru).Where(f => { var u = Path.GetExtension(f).ToLowerInvariant(); return u == ".jpg" || u == ".jpeg" || u == ".png" || u == ".bmp"; }).OrderBy(f => f).ToArray()
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// These intervals are serialized with the layout, so a saved file overrides the defaults of 6
    /// and 8.
    /// </summary>
    public int ReklamSaniye { get; set; } = 6;
    public int UrunResmiSaniye { get; set; } = 8;

    public static MusteriEkraniTasarimi Yukle()
    {
        try
        {
            if (File.Exists(Dosya))
            {
                // A file that parses but has no fields is rejected just like a parse or read
                // error, which is swallowed by the empty catch.
                var t = JsonSerializer.Deserialize<MusteriEkraniTasarimi>(File.ReadAllText(Dosya), RpcSabitleri.Json);
                if (t?.Alanlar != null && t.Alanlar.Count > 0) return t;
            }
        }
        catch
        {
        }

        return Varsayilan();
    }

    /// <summary>Ilk acilis veya sifirlama: ilk sablon</summary>
    public static MusteriEkraniTasarimi Varsayilan() => Sablondan(Sablonlar[0].Ad);

    public static MusteriEkraniTasarimi Sablondan(string ad)
    {
        // With no matching name, FirstOrDefault returns a default tuple whose Yap is null, so the
        // check below falls back to the first template. For example, Sablondan("xyz") builds
        // SepetListeli with Sablon "Sepet listesi + reklam".
        var s = Sablonlar.FirstOrDefault(x => x.Ad == ad);
        if (s.Yap == null) s = Sablonlar[0];
        var t = s.Yap();
        t.Sablon = s.Ad;
        return t;
    }

    public void Kaydet()
    {
        // Creates the folder so the first save succeeds. Write errors reach the caller, unlike in
        // Yukle.
        Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
        File.WriteAllText(Dosya, JsonSerializer.Serialize(this, RpcSabitleri.Json));
    }

    public MusteriEkraniTasarimi Kopya()
    {
        // A serialize-then-deserialize round trip gives a copy whose field list is independent of
        // this one, carrying only what the serializer writes.
        return JsonSerializer.Deserialize<MusteriEkraniTasarimi>(JsonSerializer.Serialize(this, RpcSabitleri.Json), RpcSabitleri.Json)!;
    }

    /// <summary>
    /// Defaults: text ratio 0.5, alignment 1, bold, Segoe UI font.
    /// </summary>
    static MusteriEkraniAlani A(MusteriAlanTuru t, double x, double y, double g, double h, string zemin,
        string renk, double oran = 0.5, string? metin = null, int hiza = 1, bool kalin = true, string yazi = "Segoe UI")
        => new() { Tur = t, X = x, Y = y, G = g, H = h, Zemin = zemin, Renk = renk, YaziOrani = oran, Metin = metin, Hiza = hiza, Kalin = kalin, YaziTipi = yazi };

    /// <summary>
    /// Bands stack to 100: 10.5 + 6.5 + 7.5 + 61 (advert beside four stacked value boxes) + 7.5 +
    /// 7.
    /// </summary>
    public static MusteriEkraniTasarimi FiyatGor() => new()
    {
        Alanlar = new List<MusteriEkraniAlani>
        {
            A(MusteriAlanTuru.Baslik, 0, 0, 100, 10.5, "#7F3F3F", "#FFFFFF", 0.78, yazi: "Georgia"),
            A(MusteriAlanTuru.Barkod, 0, 10.5, 100, 6.5, "#0A7CC0", "#FFFFFF", 0.6, "Ürün Barkodu :"),
            A(MusteriAlanTuru.UrunAdi, 0, 17, 100, 7.5, "#8FD8F8", "#111111", 0.6),
            A(MusteriAlanTuru.Reklam, 0, 24.5, 50.5, 61, "#F2FAFE", "#111111"),
            A(MusteriAlanTuru.Fiyat, 50.5, 24.5, 49.5, 15.5, "#FFFFC8", "#13306B", 0.55, "Nakit Fiyatı :", 0, true),
            A(MusteriAlanTuru.Fiyat2, 50.5, 40, 49.5, 14.5, "#FFFFC8", "#13306B", 0.55, "K.Kartı Fiyatı :", 0, true),
            A(MusteriAlanTuru.IndirimOrani, 50.5, 54.5, 49.5, 15.5, "#D3D3D3", "#111111", 0.42, "İndirim Oranı :"),
            A(MusteriAlanTuru.Stok, 50.5, 70, 49.5, 15.5, "#8CC4C4", "#111111", 0.42, "Stok Miktarı :"),
            A(MusteriAlanTuru.Aciklama, 0, 85.5, 100, 7.5, "#FFCC99", "#111111", 0.6),
            A(MusteriAlanTuru.Altbilgi, 0, 93, 100, 7, "#0B3C7D", "#FFFFFF", 0.45)
        }
    };

    /// <summary>
    /// The left list spans 10–82. The right column holds the advert (10–52) and three rows of
    /// height 10 (52–82). Total sits at 82–93, footer at 93–100.
    /// </summary>
    public static MusteriEkraniTasarimi SepetListeli() => new()
    {
        Alanlar = new List<MusteriEkraniAlani>
        {
            A(MusteriAlanTuru.Baslik, 0, 0, 100, 10, "#0B3C7D", "#FFFFFF", 0.72, yazi: "Georgia"),
            A(MusteriAlanTuru.SepetListesi, 0, 10, 58, 72, "#FFFFFF", "#111111", hiza: 0),
            A(MusteriAlanTuru.Reklam, 58, 10, 42, 42, "#F2FAFE", "#111111"),
            A(MusteriAlanTuru.UrunAdi, 58, 52, 42, 10, "#8FD8F8", "#111111", 0.55),
            A(MusteriAlanTuru.Fiyat, 58, 62, 42, 10, "#FFFFC8", "#13306B", 0.55, "Fiyatı :", 0),
            A(MusteriAlanTuru.Indirim, 58, 72, 42, 10, "#D3D3D3", "#111111", 0.5, "İndirim :", 0),
            A(MusteriAlanTuru.Toplam, 0, 82, 100, 11, "#15803D", "#FFFFFF", 0.7, "TOPLAM :", 0),
            A(MusteriAlanTuru.Altbilgi, 0, 93, 100, 7, "#0B3C7D", "#FFFFFF", 0.45)
        }
    };

    /// <summary>
    /// Heights 12 + 12 + 14 + 36 + 12 + 8 + 6 add to 100, with the total taking the largest band.
    /// </summary>
    public static MusteriEkraniTasarimi BuyukToplam() => new()
    {
        Alanlar = new List<MusteriEkraniAlani>
        {
            A(MusteriAlanTuru.Baslik, 0, 0, 100, 12, "#111827", "#FFFFFF", 0.7, yazi: "Georgia"),
            A(MusteriAlanTuru.UrunAdi, 0, 12, 100, 12, "#E5E7EB", "#111111", 0.55),
            A(MusteriAlanTuru.Miktar, 0, 24, 50, 14, "#F3F4F6", "#111111", 0.5, "Miktar :", 0),
            A(MusteriAlanTuru.SatirTutari, 50, 24, 50, 14, "#F3F4F6", "#111111", 0.5, "Tutar :", 0),
            A(MusteriAlanTuru.Toplam, 0, 38, 100, 36, "#065F46", "#FFFFFF", 0.55, "TOPLAM", 0),
            A(MusteriAlanTuru.ToplamAdet, 0, 74, 50, 12, "#D1FAE5", "#065F46", 0.5, "Ürün adedi :", 0),
            A(MusteriAlanTuru.Indirim, 50, 74, 50, 12, "#FEF3C7", "#92400E", 0.5, "İndirim :", 0),
            A(MusteriAlanTuru.Mesaj, 0, 86, 100, 8, "#FFFFFF", "#111111", 0.55),
            A(MusteriAlanTuru.Altbilgi, 0, 94, 100, 6, "#111827", "#FFFFFF", 0.45)
        }
    };

    /// <summary>
    /// On a black background the advert fills the top 76. Product name and price split the next 12
    /// as 62/38, and the total takes the last 12.
    /// </summary>
    public static MusteriEkraniTasarimi ReklamAgirlikli() => new()
    {
        ArkaPlan = "#000000",
        Alanlar = new List<MusteriEkraniAlani>
        {
            A(MusteriAlanTuru.Reklam, 0, 0, 100, 76, "#000000", "#FFFFFF", 0.5),
            A(MusteriAlanTuru.UrunAdi, 0, 76, 62, 12, "#111827", "#FFFFFF", 0.55),
            A(MusteriAlanTuru.Fiyat, 62, 76, 38, 12, "#FACC15", "#111111", 0.6, "Fiyat :", 0, true),
            A(MusteriAlanTuru.Toplam, 0, 88, 100, 12, "#15803D", "#FFFFFF", 0.65, "TOPLAM :", 0, true)
        }
    };
}
