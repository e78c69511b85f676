/*
 * Holds the enums shared by the model and service layers, each with explicit numbers so reordering
 * members never changes a value. Most start at 1, so a default of 0 matches no member.
 * KasaBaglantisi, EBelgeDurum, EtiketAlanTuru, FisBlokTuru, OdemeTipi, RaporHareketTuru,
 * ZincirRolu and LisansTuru define 0, so their default is Kapali, Taslak, UrunAdi, Logo,
 * Belirtilmedi, Tumu, Yok and Yok. Yetki is a bit-flag set that combines with | and is tested by
 * masking.
 */
namespace IxriRa.Kasa.Core.Modeller;

public enum CariHareketTur
{
    Satis = 1,
    SatisIade = 2,
    Tahsilat = 3,
    Odeme = 4,
    BorcEkle = 5,
    AlacakEkle = 6,
    Alis = 7,
    AlisIade = 8,
    Devir = 9,
}

public enum CariTur
{
    Musteri = 1,
    Tedarikci = 2,
}

public enum EBelgeDurum
{
    Taslak = 0,
    Kuyrukta = 1,
    Gonderildi = 2,
    Onaylandi = 3,
    Reddedildi = 4,
    Hata = 5,
    Iptal = 6,
}

public enum EBelgeTur
{
    EArsiv = 1,
    EFatura = 2,
}

public enum EtiketAlanTuru
{
    UrunAdi = 0,
    Fiyat = 1,
    EskiFiyat = 2,
    BirimFiyat = 3,
    Barkod = 4,
    BarkodNo = 5,
    Tarih = 6,
    Birim = 7,
    StokKodu = 8,
    RafNo = 9,
    Marka = 10,
    Grup = 11,
    Kdv = 12,
    FirmaAdi = 13,
    Logo = 14,
    SabitMetin = 15,
    Kutu = 16,
    Cizgi = 17,
}

public enum EtiketKagidi
{
    Rulo = 0,
    A4 = 1,
}

public enum FisBlokTuru
{
    Logo = 0,
    FirmaAdi = 1,
    Unvan = 2,
    Adres = 3,
    Telefon = 4,
    VergiBilgisi = 5,
    Metin = 6,
    Cizgi = 7,
    Bosluk = 8,
    FisBasligi = 9,
    TarihSaat = 10,
    FisNoKasa = 11,
    Kasiyer = 12,
    Musteri = 13,
    Urunler = 14,
    AraToplamIndirim = 15,
    Toplam = 16,
    AdetKdv = 17,
    KdvDokumu = 18,
    Odemeler = 19,
    ParaUstu = 20,
    MusteriBakiyesi = 21,
    FisBarkodu = 22,
    BilgiNotu = 23,
    OkcFisNo = 24,
    QrKod = 25,
}

public enum GelirGiderTur
{
    Gelir = 1,
    Gider = 2,
}

public enum KasaBaglantisi
{
    Kapali = 0,
    Bagli = 1,
    Cevrimdisi = 2,
}

public enum KasaHareketTur
{
    Acilis = 1,
    Giris = 2,
    Cikis = 3,
}

public enum LisansTuru
{
    /// <summary>Durum henüz sunucudan okunmadı.</summary>
    Yok = 0,
    Demo = 1,
    DemoBitti = 2,
    Lisansli = 3,
    SuresiDoldu = 4,
}

public enum OdemeTipi
{
    Belirtilmedi = 0,
    Nakit = 1,
    Kart = 2,
    Veresiye = 3,
    Havale = 4,
    Karma = 5,
    YemekKarti = 6,
}

public enum RaporHareketTuru
{
    Tumu = 0,
    Satislar = 1,
    Alislar = 2,
    IadeAlinanlar = 3,
    IadeEdilenler = 4,
}

public enum SatisDurum
{
    Tamam = 1,
    Iptal = 2,
}

public enum SatisTur
{
    Satis = 1,
    Iade = 2,
}

public enum TanimTur
{
    Grup = 1,
    Marka = 2,
    Birim = 3,
}

/// <summary>
/// Each single permission takes its own bit, 0 through 19, with Yonetici at bit 40. That bit needs
/// the long base type, because 1L &lt;&lt; 40 does not fit in an int.
/// </summary>
[Flags]
public enum Yetki : long
{
    Yok = 0,
    UrunGirisi = 1L << 0,
    Satis = 1L << 1,
    SatisIndirim = 1L << 2,
    Stoklar = 1L << 3,
    Raporlar = 1L << 4,
    GelirGider = 1L << 5,
    Musteriler = 1L << 6,
    Tedarikciler = 1L << 7,
    IadeAlma = 1L << 8,
    IadeEtme = 1L << 9,
    FiyatDegistirme = 1L << 10,
    FisIptal = 1L << 11,
    KasaIslemleri = 1L << 12,
    VeresiyeSatis = 1L << 13,
    StokSayim = 1L << 14,
    EBelge = 1L << 15,
    Ayarlar = 1L << 16,
    Kullanicilar = 1L << 17,
    Yedekleme = 1L << 18,
    UrunResmi = 1L << 19,
    Yonetici = 1L << 40,

    /// <summary>
    /// Kasiyer is a preset of four bits: 2 + 64 + 256 + 8192 = 8514.
    /// </summary>
    Kasiyer = Satis | Musteriler | IadeAlma | VeresiyeSatis,
    /// <summary>
    /// Tumu ORs every single flag: bits 0 to 19 give 1048575, and bit 40 adds 1099511627776, for
    /// 1099512676351 in total. A new permission flag must also be added here, or Tumu will not
    /// include it.
    /// </summary>
    Tumu = UrunGirisi | Satis | SatisIndirim | Stoklar | Raporlar | GelirGider | Musteriler
         | Tedarikciler | IadeAlma | IadeEtme | FiyatDegistirme | FisIptal | KasaIslemleri
         | VeresiyeSatis | StokSayim | EBelge | Ayarlar | Kullanicilar | Yedekleme | UrunResmi
         | Yonetici,
}

public enum ZincirRolu
{
    Yok = 0,
    GenelMerkez = 1,
    Sube = 2,
}
