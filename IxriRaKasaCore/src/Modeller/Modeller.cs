/*
 * Plain data classes that carry state between parts of the program. Most are property bags with
 * defaults. The logic sits in a few computed properties: a drawer total formula, a bitwise
 * permission check, Turkish-culture initials, byte-size text, a labels-per-page count and
 * status-to-text mappings. BulutYedegi reuses BulutDurumu.Boyut, and GelirGider hands its payment
 * label to SabitMetinler.Ad. None of the classes reference each other's state beyond these calls
 * and nested properties, so they can be built and filled in any order.
 */
using System.Globalization;

namespace IxriRa.Kasa.Core.Modeller;

#region Destek

public class DestekDurumu
{
    public bool Etkin { get; set; }
    public bool Bagli { get; set; }
    public DateTime? SonBaglanti { get; set; }
    public string Hata { get; set; }
    public int OkunmamisYanit { get; set; }
    public DestekOturumIstegi BekleyenIstek { get; set; }
    public DateTime? OturumBitis { get; set; }
    /// <summary>
    /// Mesajlar starts as an empty list, so callers can enumerate it at once. Hata and
    /// BekleyenIstek have no initializer and stay null until set.
    /// </summary>
    public List<MerkezMesaji> Mesajlar { get; set; } = new();
}

public class DestekOturumIstegi
{
    public string Id { get; set; } = "";
    public string Sebep { get; set; }
    /// <summary>
    /// Dakika is 60 unless the sender supplies another value.
    /// </summary>
    public int Dakika { get; set; } = 60;
    public DateTime Tarih { get; set; }
}

public class MerkezMesaji
{
    public string Id { get; set; } = "";
    public DateTime Tarih { get; set; }
    public string Baslik { get; set; } = "";
    public string Metin { get; set; } = "";
    public bool Okundu { get; set; }
}

public class DestekTalebi
{
    public int Id { get; set; }
    public DateTime Olusturma { get; set; }
    public DateTime Guncelleme { get; set; }
    public string Konu { get; set; } = "";
    public string Kategori { get; set; } = "";
    public string Durum { get; set; } = "acik";
    public bool Okunmamis { get; set; }
    /// <summary>
    /// Only the exact values "yanitlandi" and "kapali" get their own names. Every other value shows
    /// as "Açık", including the default "acik", null and a differently cased "Kapali".
    /// </summary>
    public string DurumAdi => Durum switch { "yanitlandi" => "Yanıtlandı", "kapali" => "Kapandı", _ => "Açık" };
    public List<DestekMesaji> Mesajlar { get; set; } = new();
}

public class DestekMesaji
{
    public int Id { get; set; }
    public DateTime Tarih { get; set; }
    /// <summary>
    /// This holds one of the two values in the trailing comment. IxriRa depends on the exact
    /// spelling.
    /// </summary>
    public string Yazan { get; set; } = "musteri";   // musteri | ixrira
    public string Ad { get; set; } = "";
    public string Metin { get; set; } = "";
    public string EkAdi { get; set; }
    /// <summary>
    /// This is an exact, case-sensitive compare. Only the value "ixrira" marks a message as
    /// coming from the support side.
    /// </summary>
    public bool IxriRa => Yazan == "ixrira";
}

public class YeniDestekTalebi
{
    public string Konu { get; set; } = "";
    public string Kategori { get; set; } = "Genel soru";
    public string Metin { get; set; } = "";
    /// <summary>
    /// Ek and EkAdi have no initializer and stay null unless set, unlike the string fields above
    /// that default to "".
    /// </summary>
    public byte[] Ek { get; set; }
    public string EkAdi { get; set; }
}

public class HataKaydi
{
    public string Kaynak { get; set; } = "";
    public string Tur { get; set; } = "";
    public string Mesaj { get; set; } = "";
    public string Ayrinti { get; set; } = "";
    public string Surum { get; set; } = "";
    /// <summary>
    /// A new record starts with Adet 1, and Ilk and Son both equal the local time of construction.
    /// </summary>
    public int Adet { get; set; } = 1;
    public DateTime Ilk { get; set; } = DateTime.Now;
    public DateTime Son { get; set; } = DateTime.Now;
}

#endregion

#region Sonuçlar

public class Kullanici
{
    public int Id { get; set; }
    /// <summary>Kullanıcıyı tanımlayan benzersiz ad.</summary>
    public string KullaniciAdi { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string? Telefon { get; set; }
    public string? Adres { get; set; }
    public string? Not { get; set; }
    public string? Renk { get; set; }
    /// <summary>
    /// A new user gets Yetki.Kasiyer unless Yetkiler is assigned.
    /// </summary>
    public Yetki Yetkiler { get; set; } = Yetki.Kasiyer;
    public bool Aktif { get; set; } = true;
    public DateTime? SonGiris { get; set; }
    public DateTime OlusturmaTarihi { get; set; }

    /// <summary>
    /// If Yetkiler shares any bit with Yetki.Yonetici, the check passes for every y. Otherwise all
    /// bits of y must be present, so a combined y needs each of its flags. A y with no bits set
    /// passes for anyone.
    /// </summary>
    public bool Yetkili(Yetki y) => (Yetkiler & Yetki.Yonetici) != 0 || (Yetkiler & y) == y;

    /// <summary>
    /// Splits on spaces and drops empty pieces, then upper-cases the first character of at most two
    /// words with Turkish casing. "ali veli can" gives "AV", and "ismail" gives "İ". An empty or
    /// all-space AdSoyad gives "".
    /// </summary>
    public string BasHarfler =>
        string.Concat(AdSoyad.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
            .Select(p => char.ToUpper(p[0], new CultureInfo("tr-TR"))));

    public override string ToString() => AdSoyad;
}

/// <summary>Kasada oturum açıp satış yapanlar: yalnızca bilgiler gelir, şifre ve yetki yoktur.</summary>
public class GirisKullanicisi
{
    public int Id { get; set; }
    public string KullaniciAdi { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string? Renk { get; set; }

    /// <summary>
    /// Same computation as Kullanici.BasHarfler, so both types show the same initials for the same
    /// name.
    /// </summary>
    public string BasHarfler =>
        string.Concat(AdSoyad.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
            .Select(p => char.ToUpper(p[0], new CultureInfo("tr-TR"))));

    public override string ToString() => AdSoyad;
}

public class SunucuBilgi
{
    public string FirmaAdi { get; set; } = "";
    public string Surum { get; set; } = "";
    public bool KurulumGerekli { get; set; }
    public DateTime SunucuSaati { get; set; }
    public int KasaSayisi { get; set; }
    /// <summary>Sunucunun çalıştığı bilgisayar adı.</summary>
    public string? MakineAdi { get; set; }
}

public class OturumSonuc
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Kullanici, Kasa and Sunucu start as new instances, so they are non-null unless a null is
    /// assigned.
    /// </summary>
    public Kullanici Kullanici { get; set; } = new();
    /// <summary>Bu istemcinin çalıştığı tezgah.</summary>
    public KasaBilgi Kasa { get; set; } = new();
    public SunucuBilgi Sunucu { get; set; } = new();
}

/// <summary>Tek seferlik kurulum sihirbazının gönderdiği bilgiler.</summary>
public class KurulumBilgi
{
    public string FirmaAdi { get; set; } = "";
    /// <summary>
    /// These defaults prefill the first administrator's name and user name. YoneticiSifre starts
    /// empty.
    /// </summary>
    public string YoneticiAdSoyad { get; set; } = "Yönetici";
    public string YoneticiKullaniciAdi { get; set; } = "admin";
    public string YoneticiSifre { get; set; } = "";
    public bool OrnekVeri { get; set; }
}

public class KasaBilgi
{
    public int Id { get; set; }
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public bool Aktif { get; set; } = true;
    public DateTime? SonGorulme { get; set; }
    public string? MakineAdi { get; set; }
    public override string ToString() => Ad;
}

public class KasaDurum
{
    public int KasaId { get; set; }
    /// <summary>
    /// KasaAdi has no initializer and is null until set.
    /// </summary>
    public string KasaAdi { get; set; }
    public DateTime Baslangic { get; set; }
    public decimal Acilis { get; set; }

    // Nakit hareketleri
    public decimal NakitSatis { get; set; }
    public decimal NakitIade { get; set; }
    public decimal NakitTahsilat { get; set; }
    public decimal NakitTedarikciOdeme { get; set; }
    public decimal NakitAlis { get; set; }
    public decimal NakitGelir { get; set; }
    public decimal NakitGider { get; set; }
    public decimal Giris { get; set; }
    public decimal Cikis { get; set; }

    public decimal KartSatis { get; set; }
    public decimal KartIade { get; set; }
    public decimal VeresiyeSatis { get; set; }
    public decimal HavaleSatis { get; set; }
    public decimal YemekKartiSatis { get; set; }

    public decimal ToplamSatis { get; set; }
    public decimal ToplamIade { get; set; }
    public int FisSayisi { get; set; }

    /// <summary>Çekmecede bulunması gereken tutar.</summary>
    public decimal Beklenen => Acilis + NakitSatis - NakitIade + NakitTahsilat
                                - NakitTedarikciOdeme - NakitAlis + NakitGelir - NakitGider + Giris - Cikis;
}

public class KasaHareket
{
    public int Id { get; set; }
    public int KasaId { get; set; }
    public DateTime Tarih { get; set; }
    public KasaHareketTur Tur { get; set; }
    public decimal Tutar { get; set; }
    public string? Aciklama { get; set; }
    public string? KullaniciAdi { get; set; }
    /// <summary>
    /// Only Acilis and Giris have their own text. Every other KasaHareketTur value reads "Para
    /// Çıkışı".
    /// </summary>
    public string TurAdi => Tur switch
    {
        KasaHareketTur.Acilis => "Açılış",
        KasaHareketTur.Giris => "Para Girişi",
        _ => "Para Çıkışı",
    };
}

public class GunSonu
{
    public int Id { get; set; }
    public int KasaId { get; set; }
    public string? KasaAdi { get; set; }
    public DateTime Tarih { get; set; }
    public DateTime Baslangic { get; set; }
    public decimal ToplamSatis { get; set; }
    public decimal ToplamIade { get; set; }
    public decimal Kart { get; set; }
    public decimal Veresiye { get; set; }
    public decimal Beklenen { get; set; }
    public decimal Sayilan { get; set; }
    /// <summary>
    /// Positive when more was counted than expected. Sayilan 480 against Beklenen 500 gives −20.
    /// Beklenen here is a stored value, not computed as in KasaDurum.
    /// </summary>
    public decimal Fark => Sayilan - Beklenen;
    public decimal Devreden { get; set; }
    public int FisSayisi { get; set; }
    public string? KullaniciAdi { get; set; }
    public string? Aciklama { get; set; }
}

public class GelirGider
{
    public int Id { get; set; }
    /// <summary>
    /// A new entry is dated now and defaults to an expense paid in cash.
    /// </summary>
    public DateTime Tarih { get; set; } = DateTime.Now;
    public GelirGiderTur Tur { get; set; } = GelirGiderTur.Gider;
    public int? KategoriId { get; set; }
    public string? KategoriAdi { get; set; }

    public decimal Tutar { get; set; }
    public OdemeTipi OdemeTipi { get; set; } = OdemeTipi.Nakit;
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public string? KullaniciAdi { get; set; }
    public string? KasaAdi { get; set; }

    public string Belge { get; set; }
    /// <summary>
    /// Any non-empty Belge counts as present. FotoMetni then reads "Var"; otherwise it is blank.
    /// </summary>
    public bool BelgeVar => !string.IsNullOrEmpty(Belge);
    public string FotoMetni => BelgeVar ? "Var" : "";
    public string TurAdi => Tur == GelirGiderTur.Gelir ? "Gelir" : "Gider";
    /// <summary>
    /// The payment name comes from SabitMetinler.Ad for the current OdemeTipi.
    /// </summary>
    public string OdemeAdi => Modeller.SabitMetinler.Ad(OdemeTipi);
}

public class GelirGiderFiltre
{
    public DateTime Baslangic { get; set; }
    public DateTime Bitis { get; set; }
    public GelirGiderTur? Tur { get; set; }
    public int? KategoriId { get; set; }
    public int? KullaniciId { get; set; }
}

public class GelirGiderKategori
{
    public int Id { get; set; }
    public string Ad { get; set; } = "";
    public GelirGiderTur Tur { get; set; }
    public override string ToString() => Ad;
}

public class HizliTusGrup
{
    public int Id { get; set; }
    public string Ad { get; set; } = "";
    public string? Renk { get; set; }
    public int Sira { get; set; }
    /// <summary>
    /// Tuslar starts empty, so a group with no keys enumerates as an empty list.
    /// </summary>
    public List<HizliTus> Tuslar { get; set; } = new();
    public override string ToString() => Ad;
}

public class HizliTus
{
    public int Id { get; set; }
    public int GrupId { get; set; }
    public int Sira { get; set; }
    public int UrunId { get; set; }
    public string? UrunAdi { get; set; }
    public string? Barkod { get; set; }
    public decimal SatisFiyati1 { get; set; }
    public decimal SatisFiyati2 { get; set; }
    public decimal SatisFiyati3 { get; set; }
    public bool ResimVar { get; set; }
    public bool Tartili { get; set; }
    public string? Renk { get; set; }
}

public class IslemLogu
{
    public int Id { get; set; }
    public DateTime Tarih { get; set; }
    /// <summary>
    /// Declared nullable but initialized to "", so it is null only when assigned null.
    /// </summary>
    public string? Islem { get; set; } = "";
    public string? KullaniciAdi { get; set; }
    public string? KasaAdi { get; set; }
    public string? Detay { get; set; }
}

public class YedekBilgi
{
    public string Ad { get; set; } = "";
    public DateTime Tarih { get; set; }
    public long Boyut { get; set; }
    /// <summary>
    /// Sizes above 1,048,576 bytes show as MB with one decimal, and others as KB with none.
    /// 3,145,728 gives "3.0 MB", and exactly 1,048,576 gives "1,024 KB". Separators follow the
    /// current culture.
    /// </summary>
    public string BoyutMetin => Boyut > 1048576 ? $"{Boyut / 1048576.0:N1} MB" : $"{Boyut / 1024.0:N0} KB";
}

public class CanliSepet
{
    public List<CanliSepetSatiri> Satirlar { get; set; } = new();
    public decimal Toplam { get; set; }
    public decimal Adet { get; set; }
    public bool SatisEkraniAcik { get; set; }
    public bool Iade { get; set; }
    public int BekleyenCevrimdisi { get; set; }
}

public class CanliSepetSatiri
{
    public string Ad { get; set; } = "";
    public decimal Miktar { get; set; }
    public string? Birim { get; set; }
    public decimal BirimFiyat { get; set; }
    public decimal Tutar { get; set; }
}

/// <summary>Telefonu bu kasaya bağlamak için açılmış eşleme penceresi.</summary>
public class TelefonEslesme
{
    public string Kod { get; set; } = "";
    public string QrMetni { get; set; } = "";
    public DateTime Bitis { get; set; }
}

public class TelefonCihazi
{
    public string Id { get; set; } = "";
    public string Ad { get; set; } = "";
    public string? Platform { get; set; }
    public DateTime? Olusturma { get; set; }
    public DateTime? SonGorulme { get; set; }
    public bool Bildirim { get; set; }
    public string BildirimMetni => Bildirim ? "Açık" : "Kapalı";

    /// <summary>
    /// Yetkiler has no initializer and can be null. YetkiMetni falls back to a fixed text in that
    /// case.
    /// </summary>
    public TelefonYetkileri Yetkiler { get; set; }
    /// <summary>Liste satırında yazacak kısa özet.</summary>
    public string YetkiMetni => Yetkiler?.Metin ?? "Yalnızca izleme (yeniden eşleştirin)";
}

public class TelefonYetkileri
{
    public bool Onay { get; set; } = true;
    public bool Fiyat { get; set; } = true;
    public bool Mesaj { get; set; } = true;
    public bool Masraf { get; set; } = true;
    public bool Urun { get; set; } = true;
    public bool Stok { get; set; } = true;
    public bool Personel { get; set; } = true;

    public string Metin
    {
        get
        {
            var l = new List<string>();
            if (Onay) l.Add("onay");
            if (Fiyat) l.Add("fiyat");
            if (Mesaj) l.Add("mesaj");
            if (Masraf) l.Add("masraf");
            if (Urun) l.Add("ürün");
            if (Stok) l.Add("stok");
            if (Personel) l.Add("personel");
            // Enabled flags are listed in a fixed order. With only Onay and Stok set, the result
            // is "İzleme + onay, stok". All flags false gives "Yalnızca izleme". A new instance
            // has every flag true and lists all seven.
            return l.Count == 0 ? "Yalnızca izleme" : "İzleme + " + string.Join(", ", l);
        }
    }
}

public class OnayDurumu
{
    /// <summary>
    /// A new status reads "bekliyor" until Durum is assigned.
    /// </summary>
    public string Durum { get; set; } = "bekliyor";
    public string? Onaylayan { get; set; }
    public string? Mesaj { get; set; }
}

public class KasaMesaji
{
    public string Id { get; set; } = "";
    public string Gonderen { get; set; } = "";
    public string Metin { get; set; } = "";
    public DateTime Tarih { get; set; }
}

public class BulutDurumu
{
    public bool Hizmet { get; set; }
    public bool Aktif { get; set; }
    public string? Mesaj { get; set; }
    public DateTime? Bitis { get; set; }
    public long Kota { get; set; }
    public long Kullanilan { get; set; }
    /// <summary>
    /// True only when Hizmet is set, Kota is positive and Kullanilan reaches 90% of Kota. Integer
    /// division truncates the threshold: Kota 1000 gives 900, and Kota 15 gives 135/10 = 13.
    /// </summary>
    public bool AlanDolu => Hizmet && Kota > 0 && Kullanilan >= Kota * 9 / 10;
    public int Saklama { get; set; }
    public DateTime? SonYedek { get; set; }
    public string? SonHata { get; set; }
    public string? Islem { get; set; }
    public int Yuzde { get; set; }
    public string? Sonuc { get; set; }
    public bool SonucHata { get; set; }
    public long SonucNo { get; set; }
    public List<BulutYedegi> Yedekler { get; set; } = new();

    /// <summary>
    /// At least 1 GiB shows as GB and above 1 MiB shows as MB, each with one decimal. Everything
    /// else shows as whole KB. The boundaries differ: exactly 1&lt;&lt;30 is "1.0 GB", but exactly
    /// 1&lt;&lt;20 is "1,024 KB". For example, 1,572,864 gives "1.5 MB".
    /// </summary>
    public static string Boyut(long b) =>
        b >= 1L << 30 ? $"{b / (double)(1L << 30):N1} GB" :
        b > (1 << 20) ? $"{b / (1024.0 * 1024.0):N1} MB" :
        $"{b / 1024.0:N0} KB";
}

public class BulutYedegi
{
    public long Id { get; set; }
    public DateTime Tarih { get; set; }
    public long Boyut { get; set; }
    public string? Firma { get; set; }
    public string? Surum { get; set; }
    public string? Aciklama { get; set; }
    /// <summary>
    /// Reuses BulutDurumu.Boyut, so cloud backups get the GB tier that YedekBilgi.BoyutMetin lacks.
    /// </summary>
    public string BoyutMetin => BulutDurumu.Boyut(Boyut);
}

/// <summary>Veritabanı boyutu ve satır sayıları.</summary>
public class VeritabaniBilgi
{
    public long Boyut { get; set; }
    public int UrunSayisi { get; set; }
    public int SatisSayisi { get; set; }
    public int CariSayisi { get; set; }
    public DateTime? SonYedek { get; set; }
    public string Yol { get; set; } = "";
    public string YedekKlasoru { get; set; } = "";
}

public class EtiketSablonu
{
    /// <summary>
    /// Each new template gets a fresh GUID as 32 hex digits without hyphens. A deserializer or
    /// caller that sets Id replaces it.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Ad { get; set; } = "Yeni şablon";
    public double Genislik { get; set; } = 50;
    public double Yukseklik { get; set; } = 30;
    public EtiketKagidi Kagit { get; set; }
    public int Sutun { get; set; } = 3;
    public int Satir { get; set; } = 8;
    public double SolBosluk { get; set; }
    public double UstBosluk { get; set; }
    public double YatayAralik { get; set; }
    public double DikeyAralik { get; set; }
    public string Zemin { get; set; } = "#FFFFFF";
    public string Cerceve { get; set; }
    public double CerceveKalinlik { get; set; } = 0.3;
    public double KoseYaricap { get; set; }

    /// <summary>
    /// Only A4 paper lays labels out in a grid. Sutun and Satir are clamped to at least 1, so the
    /// defaults give 3×8 = 24, and Sutun 0 gives 1×8 = 8. Any other Kagit gives one label per page.
    /// </summary>
    public int SayfaBasina => Kagit == EtiketKagidi.A4 ? Math.Max(1, Sutun) * Math.Max(1, Satir) : 1;

    /// <summary>
    /// Alanlar starts empty, so a new template has no fields to draw.
    /// </summary>
    public List<EtiketAlani> Alanlar { get; set; } = new();
    public override string ToString() => Ad;
    public bool Hazir { get; set; }
    public string Kaynak { get; set; }
}

public class EtiketAlani
{
    public EtiketAlanTuru Tur { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Gen { get; set; } = 20;
    public double Yuk { get; set; } = 6;
    public double YaziBoyutu { get; set; } = 10;
    public string YaziTipi { get; set; } = "Segoe UI";
    public bool Kalin { get; set; }
    public bool Italik { get; set; }
    public int Hiza { get; set; }
    public int DikeyHiza { get; set; } = 1;
    public bool BuyukHarf { get; set; }
    /// <summary>
    /// Sigdir and the display flags below default to true, so a new field has them on unless
    /// cleared.
    /// </summary>
    public bool Sigdir { get; set; } = true;
    public string Metin { get; set; }
    public int SatirSayisi { get; set; } = 2;
    public string Renk { get; set; } = "#000000";
    public double Kalinlik { get; set; } = 0.3;
    public string ZeminRengi { get; set; }
    public double KoseYaricap { get; set; }
    public bool KurusKucuk { get; set; } = true;
    public bool ParaSimgesi { get; set; } = true;
    public bool BirimEki { get; set; } = true;
    public bool UstuCizili { get; set; } = true;
    public bool BarkodNoGoster { get; set; } = true;
    /// <summary>
    /// TarihBicimi is a .NET custom date format string, defaulting to day.month.year separated by
    /// dots.
    /// </summary>
    public string TarihBicimi { get; set; } = "dd.MM.yyyy";
}

public class FisBlogu
{
    public FisBlokTuru Tur { get; set; }
    public string Metin { get; set; }
    public bool Kalin { get; set; }
    public bool Italik { get; set; }
    /// <summary>
    /// Hiza defaults to 1 here, while EtiketAlani.Hiza defaults to 0.
    /// </summary>
    public int Hiza { get; set; } = 1;
    /// <summary>
    /// Boyut defaults to 1, and UrunKdv is the only flag here that starts true.
    /// </summary>
    public double Boyut { get; set; } = 1;
    public bool BuyukHarf { get; set; }
    public double UstBosluk { get; set; }
    public int CizgiStili { get; set; }
    public bool UrunBarkodu { get; set; }
    public bool UrunKdv { get; set; } = true;
    public bool TekSatir { get; set; }
}
#endregion
