/*
 * Maps each receipt design block kind to the Turkish texts and icon that the design screen shows
 * for it. Three independent switch expressions share no state and need no call order: one gives
 * the display name, one the icon, and one the placeholder hint for the block's text box. Each ends
 * with a discard arm, so a kind without its own arm still gets a result instead of an exception.
 * For the hint, that fallback is null, which callers take to mean the block does not use its text
 * at all.
 */
using System.IO;
using MaterialDesignThemes.Wpf;
using IoPath = System.IO.Path;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Yazdirma;

/// <summary>
/// Fiş tasarım blokları için Türkçe ad / ikon / ipucu. Arayüz her daim Türkçe;
/// çeviri sözlüğü yok.
/// </summary>
public static class FisTasarimAdlari
{
    /// <summary>
    /// Returns the display name for a block kind. Kinds without their own arm fall back to the enum
    /// member's name via ToString, so they still show a label, just an untranslated one. The Toplam
    /// label is upper-case ("TOPLAM"), matching the placeholder hint's default text for that block.
    /// </summary>
    public static string Ad(FisBlokTuru t) => t switch
    {
        FisBlokTuru.Logo => "Logo",
        FisBlokTuru.FirmaAdi => "Firma adı",
        FisBlokTuru.Unvan => "Ticari ünvan",
        FisBlokTuru.Adres => "Adres",
        FisBlokTuru.Telefon => "Telefon",
        FisBlokTuru.VergiBilgisi => "Vergi dairesi / no",
        FisBlokTuru.Metin => "Serbest yazı",
        FisBlokTuru.Cizgi => "Çizgi",
        FisBlokTuru.Bosluk => "Boşluk",
        FisBlokTuru.FisBasligi => "Fiş başlığı",
        FisBlokTuru.TarihSaat => "Tarih ve saat",
        FisBlokTuru.FisNoKasa => "Fiş no ve kasa",
        FisBlokTuru.Kasiyer => "Kasiyer",
        FisBlokTuru.Musteri => "Müşteri",
        FisBlokTuru.Urunler => "Ürün satırları",
        FisBlokTuru.AraToplamIndirim => "Ara toplam / indirim",
        FisBlokTuru.Toplam => "TOPLAM",
        FisBlokTuru.AdetKdv => "Ürün adedi ve KDV",
        FisBlokTuru.KdvDokumu => "KDV dökümü",
        FisBlokTuru.Odemeler => "Ödemeler",
        FisBlokTuru.ParaUstu => "Alınan / para üstü",
        FisBlokTuru.MusteriBakiyesi => "Müşteri bakiyesi",
        FisBlokTuru.FisBarkodu => "Fiş no barkodu",
        FisBlokTuru.BilgiNotu => "Bilgi fişi notu",
        FisBlokTuru.OkcFisNo => "ÖKC fiş no",
        FisBlokTuru.QrKod => "QR kod",
        _ => t.ToString()
    };

    /// <summary>
    /// Picks each icon by casting a fixed integer to PackIconKind, so the glyph shown depends on
    /// how the referenced library numbers that enum. In C#, casting an integer that matches no
    /// named member still succeeds and yields an unnamed enum value rather than throwing. The
    /// discard arm returns a fixed default icon, so kinds without their own arm still get one.
    /// </summary>
    public static PackIconKind Ikon(FisBlokTuru t) => t switch
    {
        FisBlokTuru.Logo => (PackIconKind)3949,
        FisBlokTuru.FirmaAdi => (PackIconKind)6410,
        FisBlokTuru.Unvan => (PackIconKind)2490,
        FisBlokTuru.Adres => (PackIconKind)4440,
        FisBlokTuru.Telefon => (PackIconKind)5251,
        FisBlokTuru.VergiBilgisi => (PackIconKind)1422,
        FisBlokTuru.Metin => (PackIconKind)3339,
        FisBlokTuru.Cizgi => (PackIconKind)4621,
        FisBlokTuru.Bosluk => (PackIconKind)533,
        FisBlokTuru.FisBasligi => (PackIconKind)3353,
        FisBlokTuru.TarihSaat => (PackIconKind)1271,
        FisBlokTuru.FisNoKasa => (PackIconKind)5393,
        FisBlokTuru.Kasiyer => (PackIconKind)103,
        FisBlokTuru.Musteri => (PackIconKind)119,
        FisBlokTuru.Urunler => (PackIconKind)3308,
        FisBlokTuru.AraToplamIndirim => (PackIconKind)5824,
        FisBlokTuru.Toplam => (PackIconKind)6068,
        FisBlokTuru.AdetKdv => (PackIconKind)2169,
        FisBlokTuru.KdvDokumu => (PackIconKind)5208,
        FisBlokTuru.Odemeler => (PackIconKind)1548,
        FisBlokTuru.ParaUstu => (PackIconKind)1551,
        FisBlokTuru.MusteriBakiyesi => (PackIconKind)5837,
        FisBlokTuru.FisBarkodu => (PackIconKind)763,
        FisBlokTuru.BilgiNotu => (PackIconKind)3988,
        FisBlokTuru.OkcFisNo => (PackIconKind)1552,
        FisBlokTuru.QrKod => (PackIconKind)5537,
        _ => (PackIconKind)3738
    };

    /// <summary>Seçili blokun Metin kutusuna ipucu (placeholder); bloğun Metin'i kullanmıyorsa null.</summary>
    public static string? MetinIpucu(FisBlokTuru t) => t switch
    {
        FisBlokTuru.Metin => "Yazı (birden çok satır olabilir)",
        FisBlokTuru.FirmaAdi or FisBlokTuru.Unvan or FisBlokTuru.Adres
            or FisBlokTuru.VergiBilgisi => "Önüne yazılacak (isteğe bağlı)",
        FisBlokTuru.Telefon => "Önüne yazılacak (isteğe bağlı, ör. \"Tel: \")",
        FisBlokTuru.FisBasligi => "Başlık (boş = SATIŞ FİŞİ)",
        FisBlokTuru.Toplam => "Etiket (boş = TOPLAM)",
        FisBlokTuru.BilgiNotu => "Not (boş = Bilgi fişidir — mali değeri yoktur)",
        FisBlokTuru.QrKod => "QR içeriği: web adresi, Instagram, Google yorum bağlantısı … "
                          + "({FISNO}, {TOPLAM}, {TARIH} fişin bilgisiyle değişir)",
        _ => null
    };
}
