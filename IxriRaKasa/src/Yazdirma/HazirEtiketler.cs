/*
 * Builds the ready-made label designs and a list of standard label sizes, and applies a size to a
 * template. Tumu creates new EtiketSablonu objects on each call from small factory helpers. A4 and
 * Rulo set the paper kind, label size and field list. A, Kutu and Cizgi build the individual
 * fields, and Sari adds a background colour. A4 templates are centred on the sheet by Ortala when
 * they are built, and OlcuUygula copies a chosen EtiketOlcusu onto a template and then re-centres
 * it. Kopya makes an independent copy through a JSON round trip, and the only shared state is the
 * constants and the Olculer array.
 */
using System.Linq;
using System.Text.Json;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Yazdirma;

/// <summary>
/// Hazır etiket tasarımları ve ölçü seçenekleri.
/// </summary>
public static class HazirEtiketler
{
    /// <summary>
    /// Font given to every price and old-price field in the designs below.
    /// </summary>
    private const string FiyatYaziTipi = "Bahnschrift";
    /// <summary>
    /// Used for the header bands and for the large price in the red-band and discount designs.
    /// </summary>
    private const string Kirmizi = "#D32F2F";
    /// <summary>
    /// Colour for secondary text such as unit price, date, VAT and company name.
    /// </summary>
    private const string Gri = "#555555";

    /// <summary>A4 etiketini sayfada ortalar (boşluklar kalan alanın yarısı kadar olur).</summary>
    public static void Ortala(EtiketSablonu s)
    {
        // Only A4 sheets get computed margins; for roll labels the method returns at once, so
        // SolBosluk and UstBosluk keep whatever values they already had.
        if (s.Kagit != EtiketKagidi.A4) return;
        // The left margin is (210 mm sheet width − grid width) / 2, where grid width = columns ×
        // label width + (columns − 1) × column gap. Example: 3 × 63.5 + 2 × 2.5 = 195.5, so (210 −
        // 195.5) / 2 = 7.25. The result is rounded to 2 decimals and clamped at 0, so a grid wider
        // than the sheet gives 0 rather than a negative margin.
        s.SolBosluk = System.Math.Max(0, System.Math.Round((210 - (s.Sutun * s.Genislik + (s.Sutun - 1) * s.YatayAralik)) / 2.0, 2));
        // This applies the same rule vertically against the 297 mm sheet height. Example: 8 rows
        // of 37 mm give 296, so the top margin is 0.5. 13 rows of 21.2 mm give 275.6, so it is
        // 10.7.
        s.UstBosluk = System.Math.Max(0, System.Math.Round((297 - (s.Satir * s.Yukseklik + (s.Satir - 1) * s.DikeyAralik)) / 2.0, 2));
    }

    /// <summary>Seçilen ölçüyü şablona uygular (tasarıma dokunmaz).</summary>
    public static void OlcuUygula(EtiketSablonu s, EtiketOlcusu o)
    {
        // Only the paper kind, label size, grid and gaps are replaced; Alanlar, colours and frame
        // stay as they are. Field coordinates, which are in absolute millimetres, are not rescaled
        // to the new size.
        s.Kagit = o.Kagit;
        s.Genislik = o.Gen;
        s.Yukseklik = o.Yuk;
        s.Sutun = o.Sutun;
        s.Satir = o.Satir;
        s.YatayAralik = o.YatayAralik;
        s.DikeyAralik = o.DikeyAralik;
        // Re-centring must come after every grid value is set, because Ortala reads them all; for
        // a roll size it returns early, and the previous margins remain.
        Ortala(s);
    }

    /// <summary>
    /// This deep copy comes from serializing and deserializing with RpcSabitleri.Json, so the copy
    /// shares no field list or field objects with the source. Only members that this serializer
    /// writes and reads are carried over.
    /// </summary>
    public static EtiketSablonu Kopya(EtiketSablonu s) =>
        JsonSerializer.Deserialize<EtiketSablonu>(JsonSerializer.Serialize(s, RpcSabitleri.Json), RpcSabitleri.Json)!;

    /// <summary>
    /// This builds a content field. Positional arguments in Tumu follow this order: x, y, width,
    /// height, font size, bold, horizontal alignment, vertical alignment. The defaults are 10 pt,
    /// not bold, Hiza 0, DikeyHiza 1, black text, no background, one line, no fixed text and Segoe
    /// UI.
    /// </summary>
    private static EtiketAlani A(EtiketAlanTuru tur, double x, double y, double g, double h, double pt = 10, bool kalin = false,
        int hiza = 0, int dikey = 1, string renk = "#000000", string zemin = null, int satir = 1, string metin = null,
        string yazi = "Segoe UI") => new()
    {
        Tur = tur, X = x, Y = y, Gen = g, Yuk = h, YaziBoyutu = pt, Kalin = kalin,
        Hiza = hiza, DikeyHiza = dikey, Renk = renk, ZeminRengi = zemin, SatirSayisi = satir, Metin = metin, YaziTipi = yazi
    };

    /// <summary>
    /// This builds a rectangle field. When no edge colour is passed, Renk falls back to the literal
    /// "#00000000". Thickness and corner radius default to 0, and zemin may be null for an
    /// outline-only box, as in the delicatessen design.
    /// </summary>
    private static EtiketAlani Kutu(double x, double y, double g, double h, string zemin, string kenar = null,
        double kalinlik = 0, double kose = 0) => new()
    {
        Tur = EtiketAlanTuru.Kutu, X = x, Y = y, Gen = g, Yuk = h,
        ZeminRengi = zemin, Renk = kenar ?? "#00000000", Kalinlik = kalinlik, KoseYaricap = kose
    };

    /// <summary>
    /// The given y becomes the middle of a 2 mm tall field spanning y − 1 to y + 1. For example,
    /// Cizgi(2, 11.8, …) yields Y = 10.8 and Yuk = 2. The default thickness is 0.4.
    /// </summary>
    private static EtiketAlani Cizgi(double x, double y, double g, string renk, double kalinlik = 0.4) => new()
    {
        Tur = EtiketAlanTuru.Cizgi, X = x, Y = y - 1, Gen = g, Yuk = 2, Renk = renk, Kalinlik = kalinlik
    };

    /// <summary>
    /// This builds a ready-made A4 sheet template with a light grey 0.2 frame. The column and row
    /// gaps are not set here, so they keep the defaults of EtiketSablonu. The params array is
    /// turned into a new list owned by the template.
    /// </summary>
    private static EtiketSablonu A4(string id, string ad, double g, double h, int sutun, int satir,
        params EtiketAlani[] alanlar)
    {
        var s = new EtiketSablonu
        {
            Id = id, Ad = ad, Hazir = true, Kagit = EtiketKagidi.A4,
            Genislik = g, Yukseklik = h, Sutun = sutun, Satir = satir,
            Cerceve = "#CFCFCF", CerceveKalinlik = 0.2,
            Alanlar = alanlar.ToList()
        };
        // Centring happens before returning so that the margins match the grid. For example, the 3
        // × 8 designs of 70 × 37 get left 0 and top 0.5, and the 2 × 5 designs of 105 × 58 get
        // left 0 and top 3.5.
        Ortala(s);
        return s;
    }

    /// <summary>
    /// This changes the given template in place and returns the same object, so it can wrap an
    /// A4(...) call inline in the list.
    /// </summary>
    private static EtiketSablonu Sari(EtiketSablonu s)
    {
        s.Zemin = "#FFF59D";
        return s;
    }

    /// <summary>
    /// This builds a roll-paper template. Grid, gaps, margins and frame are left at their defaults,
    /// and Ortala is not called because it does nothing for Rulo paper.
    /// </summary>
    private static EtiketSablonu Rulo(string id, string ad, double g, double h, params EtiketAlani[] alanlar) => new()
    {
        Id = id, Ad = ad, Hazir = true, Kagit = EtiketKagidi.Rulo,
        Genislik = g, Yukseklik = h, Alanlar = alanlar.ToList()
    };

    /// <summary>Hazır tasarımları her çağrıda yeni bir liste olarak üretir.</summary>
    public static System.Collections.Generic.List<EtiketSablonu> Tumu() => [
            A4("hazir-raf-kirmizi", "Raf etiketi · kırmızı bant (A4 3×8)", 70, 37, 3, 8,
                Kutu(0, 0, 70, 9.5, Kirmizi),
                A(EtiketAlanTuru.UrunAdi, 2, 0.4, 66, 8.7, 10, true, renk: "#FFFFFF", satir: 2),
                A(EtiketAlanTuru.BirimFiyat, 2, 11, 23, 9, 6.5, false, renk: Gri, metin: "Birim fiyatı:\n", satir: 3),
                A(EtiketAlanTuru.Fiyat, 25, 10, 43.5, 16.5, 40, true, 2, renk: Kirmizi, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Barkod, 1, 25.5, 31, 10.5, 6),
                A(EtiketAlanTuru.FirmaAdi, 34, 27, 34, 4.5, 6.5, true, 2, renk: Gri),
                A(EtiketAlanTuru.Tarih, 34, 31.5, 34, 4, 6, false, 2, renk: Gri)),

            A4("hazir-raf-klasik", "Raf etiketi · klasik (A4 3×8)", 70, 37, 3, 8,
                A(EtiketAlanTuru.UrunAdi, 2, 1.5, 66, 9.5, 11, true, 0, 0, satir: 2),
                Cizgi(2, 11.8, 66, "#1F2937"),
                A(EtiketAlanTuru.BirimFiyat, 2, 13.5, 22, 9, 6.5, false, renk: Gri, metin: "Birim fiyatı:\n", satir: 3),
                A(EtiketAlanTuru.Fiyat, 24, 12.5, 44, 15, 38, true, 2, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Barkod, 1, 26, 32, 10, 6),
                A(EtiketAlanTuru.Kdv, 34, 27.5, 34, 4, 6, false, 2, renk: Gri, metin: "KDV dahil "),
                A(EtiketAlanTuru.Tarih, 34, 31.5, 34, 4, 6, false, 2, renk: Gri)),

            A4("hazir-raf-mini", "Mini raf etiketi (A4 4×10)", 52.5, 29.7, 4, 10,
                A(EtiketAlanTuru.UrunAdi, 1.5, 1, 49.5, 7, 7.5, true, 0, 0, satir: 2),
                A(EtiketAlanTuru.BirimFiyat, 1.5, 9, 17, 8, 5.5, false, renk: Gri, metin: "Birim fiyatı:\n", satir: 3),
                A(EtiketAlanTuru.Fiyat, 18, 8, 33, 12, 26, true, 2, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Barkod, 1, 19.5, 28, 9.5, 5.5),
                A(EtiketAlanTuru.Tarih, 30, 25, 21, 3.5, 5, false, 2, renk: Gri)),

            A4("hazir-raf-buyuk", "Büyük raf etiketi (A4 2×5)", 105, 58, 2, 5,
                A(EtiketAlanTuru.UrunAdi, 4, 3, 97, 12, 16, true, 0, 0, satir: 2),
                Cizgi(4, 16.5, 97, "#1F2937", 0.5),
                A(EtiketAlanTuru.BirimFiyat, 4, 20, 32, 11, 8, false, renk: Gri, metin: "Birim fiyatı:\n", satir: 3),
                A(EtiketAlanTuru.Fiyat, 36, 18, 66, 24, 62, true, 2, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Barkod, 3, 43, 42, 12.5, 7),
                A(EtiketAlanTuru.Kdv, 50, 46.5, 52, 4.5, 7, false, 2, renk: Gri, metin: "KDV dahil "),
                A(EtiketAlanTuru.Tarih, 50, 51.5, 52, 4.5, 7, false, 2, renk: Gri)),

            // İndirim başlığı: tam şerit + iri beyaz bold yazı.
            Sari(A4("hazir-indirim", "İndirim etiketi · sarı (A4 2×5)", 105, 58, 2, 5,
                Kutu(0, 0, 105, 12, Kirmizi),
                A(EtiketAlanTuru.SabitMetin, 3, 0.5, 60, 11, 22, true, renk: "#FFFFFF", metin: "İNDİRİM", yazi: "Arial Black"),
                A(EtiketAlanTuru.FirmaAdi, 60, 1, 42, 10, 9, true, 2, renk: "#FFFFFF"),
                A(EtiketAlanTuru.UrunAdi, 3, 13.5, 99, 11, 14, true, satir: 2),
                A(EtiketAlanTuru.EskiFiyat, 3, 26, 35, 10, 20, true, renk: "#424242", yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.BirimFiyat, 3, 37, 35, 8, 7, false, renk: Gri, metin: "Birim fiyatı: ", satir: 2),
                A(EtiketAlanTuru.Fiyat, 38, 24, 64, 22, 58, true, 2, renk: Kirmizi, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Barkod, 2, 46, 40, 11, 6),
                A(EtiketAlanTuru.Tarih, 60, 52, 42, 4.5, 7, false, 2, renk: Gri))),

            A4("hazir-sarkuteri", "Şarküteri / tartılı ürün (A4 2×5)", 105, 58, 2, 5,
                Kutu(2, 2, 101, 54, null, "#2E7D32", 0.8, 3),
                A(EtiketAlanTuru.UrunAdi, 6, 5, 93, 13, 18, true, 1, renk: "#1B5E20", satir: 2),
                A(EtiketAlanTuru.Fiyat, 6, 19, 93, 24, 64, true, 1, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Birim, 6, 43.5, 93, 5, 9, false, 1, renk: Gri, metin: "Birim: "),
                A(EtiketAlanTuru.FirmaAdi, 6, 49.5, 50, 5, 8, true, renk: "#2E7D32"),
                A(EtiketAlanTuru.Tarih, 56, 49.5, 43, 5, 7, false, 2, renk: Gri)),

            Rulo("hazir-raf-6040", "Raf etiketi 60×40 (etiket yazıcısı)", 60, 40,
                Kutu(0, 0, 60, 8.5, "#111111"),
                A(EtiketAlanTuru.UrunAdi, 1.5, 0.3, 57, 7.9, 9, true, renk: "#FFFFFF", satir: 2),
                A(EtiketAlanTuru.BirimFiyat, 1.5, 10, 18, 10, 6, false, satir: 3, metin: "Birim fiyatı:\n"),
                A(EtiketAlanTuru.Fiyat, 18, 9, 40.5, 17, 34, true, 2, yazi: FiyatYaziTipi),
                A(EtiketAlanTuru.Barkod, 1, 27, 32, 12, 6),
                A(EtiketAlanTuru.Kdv, 34, 30.5, 24.5, 4, 6, false, 2, metin: "KDV dahil "),
                A(EtiketAlanTuru.Tarih, 34, 35, 24.5, 4, 6, false, 2)),

            Rulo("hazir-barkod-5030", "Barkod etiketi 50×30 (etiket yazıcısı)", 50, 30,
                A(EtiketAlanTuru.UrunAdi, 1.5, 1, 47, 7, 8.5, true, 0, 0, satir: 2),
                A(EtiketAlanTuru.Barkod, 3, 8.5, 44, 13, 7),
                A(EtiketAlanTuru.Tarih, 1.5, 24.5, 20, 4, 6),
                A(EtiketAlanTuru.Fiyat, 22, 22, 26.5, 7.5, 16, true, 2, yazi: FiyatYaziTipi)),

            Rulo("hazir-barkod-4020", "Barkod etiketi 40×20 (etiket yazıcısı)", 40, 20,
                A(EtiketAlanTuru.UrunAdi, 1, 0.6, 38, 4.6, 7, true),
                A(EtiketAlanTuru.Barkod, 2, 5.4, 36, 9.6, 5.5),
                A(EtiketAlanTuru.Fiyat, 14, 15, 25, 4.8, 9, true, 2, yazi: FiyatYaziTipi)),

            Rulo("hazir-urun-10050", "Logolu ürün etiketi 100×50 (etiket yazıcısı)", 100, 50,
                A(EtiketAlanTuru.Logo, 3, 3, 22, 12),
                A(EtiketAlanTuru.FirmaAdi, 27, 3, 70, 6.5, 12, true),
                A(EtiketAlanTuru.Tarih, 27, 9.5, 70, 5, 8, false, renk: Gri, metin: "Tarih: "),
                Cizgi(3, 16.5, 94, "#111111"),
                A(EtiketAlanTuru.UrunAdi, 3, 18.5, 94, 11, 14, true, satir: 2),
                A(EtiketAlanTuru.Barkod, 2, 31, 48, 16, 8),
                A(EtiketAlanTuru.Fiyat, 52, 31, 45, 16, 34, true, 2, yazi: FiyatYaziTipi))
    ];

    /// <summary>Hazır ölçü seçeneği: kâğıt + satır/sütun + aralık.</summary>
    public static readonly EtiketOlcusu[] Olculer =
    {
        new("Rulo 30 × 20 mm", EtiketKagidi.Rulo, 30, 20, 1, 1, 0, 0),
        new("Rulo 40 × 20 mm", EtiketKagidi.Rulo, 40, 20, 1, 1, 0, 0),
        new("Rulo 40 × 30 mm", EtiketKagidi.Rulo, 40, 30, 1, 1, 0, 0),
        new("Rulo 50 × 25 mm", EtiketKagidi.Rulo, 50, 25, 1, 1, 0, 0),
        new("Rulo 50 × 30 mm", EtiketKagidi.Rulo, 50, 30, 1, 1, 0, 0),
        new("Rulo 58 × 40 mm", EtiketKagidi.Rulo, 58, 40, 1, 1, 0, 0),
        new("Rulo 60 × 40 mm", EtiketKagidi.Rulo, 60, 40, 1, 1, 0, 0),
        new("Rulo 70 × 50 mm", EtiketKagidi.Rulo, 70, 50, 1, 1, 0, 0),
        new("Rulo 80 × 50 mm", EtiketKagidi.Rulo, 80, 50, 1, 1, 0, 0),
        new("Rulo 100 × 50 mm", EtiketKagidi.Rulo, 100, 50, 1, 1, 0, 0),
        new("Rulo 100 × 70 mm", EtiketKagidi.Rulo, 100, 70, 1, 1, 0, 0),
        new("Rulo 100 × 100 mm", EtiketKagidi.Rulo, 100, 100, 1, 1, 0, 0),
        new("A4 · 2 × 4 (99,1 × 67,7 mm)", EtiketKagidi.A4, 99.1, 67.7, 2, 4, 2.5, 0),
        new("A4 · 2 × 5 (105 × 58 mm)", EtiketKagidi.A4, 105, 58, 2, 5, 0, 0),
        new("A4 · 2 × 7 (105 × 42,3 mm)", EtiketKagidi.A4, 105, 42.3, 2, 7, 0, 0),
        new("A4 · 2 × 8 (105 × 37 mm)", EtiketKagidi.A4, 105, 37, 2, 8, 0, 0),
        new("A4 · 3 × 7 (63,5 × 38,1 mm)", EtiketKagidi.A4, 63.5, 38.1, 3, 7, 2.5, 0),
        new("A4 · 3 × 7 (70 × 42,3 mm)", EtiketKagidi.A4, 70, 42.3, 3, 7, 0, 0),
        new("A4 · 3 × 8 (70 × 37 mm)", EtiketKagidi.A4, 70, 37, 3, 8, 0, 0),
        new("A4 · 3 × 10 (70 × 29,7 mm)", EtiketKagidi.A4, 70, 29.7, 3, 10, 0, 0),
        new("A4 · 4 × 10 (52,5 × 29,7 mm)", EtiketKagidi.A4, 52.5, 29.7, 4, 10, 0, 0),
        new("A4 · 5 × 13 (38,1 × 21,2 mm)", EtiketKagidi.A4, 38.1, 21.2, 5, 13, 2.5, 0)
    };
}
