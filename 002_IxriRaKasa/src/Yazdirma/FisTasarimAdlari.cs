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
    /// A block type with no name here shows its enum member name, so a new type still gets a label.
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
    /// Any unlisted type gets the fallback icon.
    /// </summary>
    public static PackIconKind Ikon(FisBlokTuru t) => t switch
    {
        FisBlokTuru.Logo => PackIconKind.Image,
        FisBlokTuru.FirmaAdi => PackIconKind.Storefront,
        FisBlokTuru.Unvan => PackIconKind.OfficeBuilding,
        FisBlokTuru.Adres => PackIconKind.Crosshairs,
        FisBlokTuru.Telefon => PackIconKind.Telephone,
        FisBlokTuru.VergiBilgisi => PackIconKind.FileDocumentOutline,
        FisBlokTuru.Metin => PackIconKind.FormatText,
        FisBlokTuru.Cizgi => PackIconKind.Minus,
        FisBlokTuru.Bosluk => PackIconKind.SquareOutline,
        FisBlokTuru.FisBasligi => PackIconKind.FormatTitle,
        FisBlokTuru.TarihSaat => PackIconKind.Clock,
        FisBlokTuru.FisNoKasa => PackIconKind.Pound,
        FisBlokTuru.Kasiyer => PackIconKind.AccountTie,
        FisBlokTuru.Musteri => PackIconKind.Account,
        FisBlokTuru.Urunler => PackIconKind.ClipboardList,
        FisBlokTuru.AraToplamIndirim => PackIconKind.Percent,
        FisBlokTuru.Toplam => PackIconKind.CurrencyTry,
        FisBlokTuru.AdetKdv => PackIconKind.Numeric,
        FisBlokTuru.KdvDokumu => PackIconKind.ReceiptText,
        FisBlokTuru.Odemeler => PackIconKind.CreditCardOutline,
        FisBlokTuru.ParaUstu => PackIconKind.Cash,
        FisBlokTuru.MusteriBakiyesi => PackIconKind.AccountBoxOutline,
        FisBlokTuru.FisBarkodu => PackIconKind.Barcode,
        FisBlokTuru.BilgiNotu => PackIconKind.InformationOutline,
        FisBlokTuru.OkcFisNo => PackIconKind.CashRegister,
        FisBlokTuru.QrKod => PackIconKind.Link,
        _ => PackIconKind.Shape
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
