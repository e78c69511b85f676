/*
 * Builds receipt layouts and carries management-side results and display names. FisSablonlari
 * returns three receipt templates as ordered FisBlogu lists, where list order is print order and
 * each block holds alignment, size, bold, text, top spacing and line style. Only Klasik reads a
 * FisAyarlari; Sade and Kurumsal are fixed. The plain classes carry licence, update, report and
 * dashboard data, and RaporOzet and PanoVerisi compute their ratios on read, returning 0 instead
 * of dividing by zero. SabitMetinler maps permission, payment, account-movement, stock-movement
 * and e-document enum values to Turkish labels.
 */
namespace IxriRa.Kasa.Core.Modeller
{
    public static class FisSablonlari
    {
        /// <summary>
        /// Shortens block creation. The defaults are alignment 1, scale 1, not bold, no text, no
        /// top space and line style 0. Only these seven properties are set here, so blocks that
        /// need TekSatir, UrunKdv or UrunBarkodu are built with an object initializer instead.
        /// </summary>
        private static FisBlogu B(FisBlokTuru t, int hiza = 1, double boyut = 1, bool kalin = false, string? metin = null, double ust = 0, int cizgi = 0)
            => new FisBlogu { Tur = t, Hiza = hiza, Boyut = boyut, Kalin = kalin, Metin = metin, UstBosluk = ust, CizgiStili = cizgi };
        /// <summary>
        /// The header, the title and info lines, the products and the totals are always included;
        /// optional blocks are added only when their flag is set or their text is non-blank.
        /// Because call order is print order, a new block must be added at the point where it
        /// should appear. For example, with KdvDokumu false and AltMetin blank, AdetKdv is followed
        /// directly by Cizgi, Odemeler and ParaUstu.
        /// </summary>
        public static List<FisBlogu> Klasik(FisAyarlari f)
        {
            var b = new List<FisBlogu>
            {
                B(FisBlokTuru.Logo),
                B(FisBlokTuru.FirmaAdi, kalin: true, boyut: 1.35), B(FisBlokTuru.Unvan, boyut: .92),
                B(FisBlokTuru.Adres, boyut: .92), B(FisBlokTuru.Telefon, metin: "Tel: ", boyut: .92),
                B(FisBlokTuru.VergiBilgisi, boyut: .92),
            };
            // Null, empty and whitespace-only text all count as absent, so no blank header line is
            // printed; when present, the text gets 4 units of top space.
            if (!string.IsNullOrWhiteSpace(f.UstMetin)) b.Add(B(FisBlokTuru.Metin, metin: f.UstMetin, boyut: .92, ust: 4));
            b.AddRange(new[]
            {
                B(FisBlokTuru.Cizgi), B(FisBlokTuru.FisBasligi, kalin: true, boyut: 1.1),
                B(FisBlokTuru.TarihSaat, hiza: 0), B(FisBlokTuru.FisNoKasa, hiza: 0),
                B(FisBlokTuru.Kasiyer, hiza: 0), B(FisBlokTuru.Musteri, hiza: 0, kalin: true),
                B(FisBlokTuru.Cizgi), B(FisBlokTuru.Urunler, hiza: 0),
                B(FisBlokTuru.Cizgi), B(FisBlokTuru.AraToplamIndirim, hiza: 0),
                B(FisBlokTuru.Toplam, hiza: 0, kalin: true, boyut: 1.45), B(FisBlokTuru.AdetKdv, hiza: 0),
            });
            // The VAT breakdown brings its own separator, so turning it off leaves no doubled
            // line.
            if (f.KdvDokumu) b.AddRange(new[] { B(FisBlokTuru.Cizgi), B(FisBlokTuru.KdvDokumu, hiza: 0) });
            b.AddRange(new[] { B(FisBlokTuru.Cizgi), B(FisBlokTuru.Odemeler, hiza: 0), B(FisBlokTuru.ParaUstu, hiza: 0, kalin: true) });
            if (f.MusteriBakiyesiniYaz) b.Add(B(FisBlokTuru.MusteriBakiyesi, hiza: 0, kalin: true));
            if (!string.IsNullOrWhiteSpace(f.AltMetin)) b.Add(B(FisBlokTuru.Metin, metin: f.AltMetin, ust: 8));
            if (f.BarkodYaz) b.Add(B(FisBlokTuru.FisBarkodu, ust: 8));
            if (f.BilgiFisiNotu) b.Add(B(FisBlokTuru.BilgiNotu, kalin: true, boyut: .92, ust: 6));
            // Added unconditionally as the final block, whatever the settings.
            b.Add(B(FisBlokTuru.OkcFisNo, boyut: .92, ust: 4));
            return b;
        }
        /// <summary>
        /// A fixed, minimal layout that ignores FisAyarlari. It has no logo, title, address, tax
        /// info, cashier or customer lines. Products print on one line each without per-line VAT,
        /// separators use line style 1, and it ends with a built-in thank-you text. The totals
        /// block is scaled to 1.7, the largest of the three templates.
        /// </summary>
        public static List<FisBlogu> Sade() => new List<FisBlogu>
        {
            B(FisBlokTuru.FirmaAdi, kalin: true, boyut: 1.5),
            B(FisBlokTuru.Telefon, metin: "Tel: ", boyut: .9),
            B(FisBlokTuru.Cizgi, ust: 4, cizgi: 1), B(FisBlokTuru.TarihSaat, hiza: 0, boyut: .9), B(FisBlokTuru.FisNoKasa, hiza: 0, boyut: .9),
            B(FisBlokTuru.Cizgi, cizgi: 1),
            new FisBlogu{ Tur = FisBlokTuru.Urunler, Hiza = 0, TekSatir = true, UrunKdv = false },
            B(FisBlokTuru.Cizgi, cizgi: 1), B(FisBlokTuru.AraToplamIndirim, hiza: 0), B(FisBlokTuru.Toplam, hiza: 0, kalin: true, boyut: 1.7),
            B(FisBlokTuru.Odemeler, hiza: 0, boyut: .9), B(FisBlokTuru.ParaUstu, hiza: 0, kalin: true),
            B(FisBlokTuru.Metin, metin: "Teşekkür ederiz, yine bekleriz!", ust: 10),
            B(FisBlokTuru.BilgiNotu, boyut: .85, ust: 4), B(FisBlokTuru.OkcFisNo, boyut: .85),
        };
        /// <summary>
        /// A fixed, full layout that ignores FisAyarlari, so the UstMetin and AltMetin texts are
        /// never printed here. It frames the receipt title with style-2 lines and shows product
        /// barcodes. It always includes the VAT breakdown, customer balance and receipt barcode,
        /// which Klasik adds only when their flags are on.
        /// </summary>
        public static List<FisBlogu> Kurumsal() => new List<FisBlogu>
        {
            B(FisBlokTuru.Logo),
            B(FisBlokTuru.FirmaAdi, kalin: true, boyut: 1.3), B(FisBlokTuru.Unvan, boyut: .9),
            B(FisBlokTuru.Adres, boyut: .9), B(FisBlokTuru.Telefon, metin: "Tel: ", boyut: .9),
            B(FisBlokTuru.VergiBilgisi, boyut: .9), B(FisBlokTuru.Cizgi, ust: 4, cizgi: 2),
            B(FisBlokTuru.FisBasligi, kalin: true, boyut: 1.2), B(FisBlokTuru.Cizgi, cizgi: 2),
            B(FisBlokTuru.TarihSaat, hiza: 0), B(FisBlokTuru.FisNoKasa, hiza: 0), B(FisBlokTuru.Kasiyer, hiza: 0), B(FisBlokTuru.Musteri, hiza: 0, kalin: true),
            B(FisBlokTuru.Cizgi),
            new FisBlogu{ Tur = FisBlokTuru.Urunler, Hiza = 0, UrunBarkodu = true },
            B(FisBlokTuru.Cizgi), B(FisBlokTuru.AraToplamIndirim, hiza: 0),
            B(FisBlokTuru.Toplam, hiza: 0, kalin: true, boyut: 1.5), B(FisBlokTuru.AdetKdv, hiza: 0),
            B(FisBlokTuru.Cizgi, cizgi: 1), B(FisBlokTuru.KdvDokumu, hiza: 0), B(FisBlokTuru.Cizgi, cizgi: 1),
            B(FisBlokTuru.Odemeler, hiza: 0), B(FisBlokTuru.ParaUstu, hiza: 0, kalin: true), B(FisBlokTuru.MusteriBakiyesi, hiza: 0, kalin: true),
            B(FisBlokTuru.Metin, metin: "Bizi tercih ettiğiniz için teşekkür ederiz.", ust: 8),
            B(FisBlokTuru.FisBarkodu, ust: 8), B(FisBlokTuru.BilgiNotu, kalin: true, boyut: .9, ust: 6),
            B(FisBlokTuru.OkcFisNo, boyut: .9),
        };
    }

    /// <summary>Kurulum/lisans kontrolü sonucu.</summary>
    public class LisansDurum
    {
        public LisansTuru Tur { get; set; }
        public bool SatisAcik { get; set; }
        public int KalanGun { get; set; }
        public DateTime? Bitis { get; set; }
        public string? Musteri { get; set; }
        public int KasaSiniri { get; set; }
        public int? SubeSiniri { get; set; }
        public DateTime KurulumTarihi { get; set; }
        public string MakineKodu { get; set; } = "";
        public string Mesaj { get; set; } = "";
        public string? AnahtarNo { get; set; }
        public bool Iptal { get; set; }
        /// <summary>
        /// True for both an active and an expired demo. SatisAcik and KalanGun must be read to tell
        /// whether selling is still allowed.
        /// </summary>
        public bool Demo => Tur is LisansTuru.Demo or LisansTuru.DemoBitti;
    }

    /// <summary>Güncelleme yetkisi sonucu.</summary>
    public class GuncellemeYetkisi
    {
        public bool Lisansli { get; set; }
        public string MakineKodu { get; set; } = "";
        public string Mesaj { get; set; } = "";
        public string? Anahtar { get; set; }
    }

    /// <summary>Raporlar sekmesi filtresi.</summary>
    public class RaporFiltre
    {
        public DateTime Baslangic { get; set; }
        public DateTime Bitis { get; set; }
        public RaporHareketTuru HareketTuru { get; set; }
        public int? KasaId { get; set; }
        public int? KullaniciId { get; set; }
        public int? GrupId { get; set; }
        public int? MarkaId { get; set; }
        public string? UrunArama { get; set; }
    }

    public class OdemeDagilim
    {
        public decimal Toplam { get; set; }
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Havale { get; set; }
        public decimal YemekKarti { get; set; }
        public decimal Diger { get; set; }
    }

    public class RaporOzet
    {
        public decimal ToplamKar { get; set; }
        public decimal ToplamKdv { get; set; }
        public decimal ToplamIskonto { get; set; }
        public decimal UrunAdedi { get; set; }
        public decimal DigerGelirler { get; set; }
        public decimal DigerGiderler { get; set; }
        public int SatisFisSayisi { get; set; }
        public int IadeFisSayisi { get; set; }
        public OdemeDagilim Satislar { get; set; } = new();
        public OdemeDagilim IadeAlinan { get; set; } = new();
        public OdemeDagilim UrunGirisi { get; set; } = new();
        public OdemeDagilim IadeEdilen { get; set; } = new();
        public OdemeDagilim MusteriOdemesi { get; set; } = new();
        public OdemeDagilim TedarikciOdemesi { get; set; } = new();
        /// <summary>
        /// Subtracts only returns taken back from customers. For example, sales of 1,000 with
        /// IadeAlinan of 150 give 850; purchases, supplier returns and payments do not enter it.
        /// </summary>
        public decimal NetCiro => Satislar.Toplam - IadeAlinan.Toplam;
        /// <summary>
        /// Sales total divided by sale receipt count: 1,000 over 8 receipts gives 125. With zero
        /// receipts it returns 0 instead of letting decimal division throw DivideByZeroException.
        /// </summary>
        public decimal OrtalamaSepet => SatisFisSayisi != 0 ? Satislar.Toplam / SatisFisSayisi : 0;
        /// <summary>
        /// Adds other income to the sales profit and subtracts other expenses: 300 + 50 − 80 gives
        /// 270.
        /// </summary>
        public decimal NetKar => ToplamKar + DigerGelirler - DigerGiderler;
    }

    public class RaporSatir
    {
        public DateTime Tarih { get; set; }
        public string IslemTuru { get; set; } = "";
        public string? BelgeNo { get; set; }
        public string? Barkod { get; set; }
        public string? UrunAdi { get; set; }
        public decimal BirimFiyat { get; set; }
        public decimal Miktar { get; set; }
        public decimal Tutar { get; set; }
        public decimal Kar { get; set; }
        public decimal Kdv { get; set; }
        public string? OdemeAdi { get; set; }
        public string? CariAdi { get; set; }
        public string? KullaniciAdi { get; set; }
        public string? KasaAdi { get; set; }
        public bool Eksi { get; set; }
    }

    public class GunDeger
    {
        public DateTime Gun { get; set; }
        public decimal Ciro { get; set; }
        public decimal Kar { get; set; }
        public int FisSayisi { get; set; }
    }

    public class EtiketDeger
    {
        public string Etiket { get; set; } = "";
        public decimal Deger { get; set; }
        public decimal Ek { get; set; }
    }

    /// <summary>Kontrol Paneli ekranı için toplu özet.</summary>
    public class PanoVerisi
    {
        /// <summary>
        /// Both arrays are created with 24 slots so they can be indexed without a null check; the
        /// setters still allow arrays of another length.
        /// </summary>
        public decimal[] SaatlikCiro { get; set; } = new decimal[24];
        public decimal[] DunSaatlikCiro { get; set; } = new decimal[24];
        public decimal BugunCiro { get; set; }
        public decimal BugunKar { get; set; }
        public int BugunFis { get; set; }
        public decimal BugunIade { get; set; }
        public decimal DunCiro { get; set; }
        public decimal AyCiro { get; set; }
        public decimal MusteriAlacak { get; set; }
        public decimal TedarikciBorc { get; set; }
        public int KritikStokSayisi { get; set; }
        public int UrunSayisi { get; set; }
        public decimal KasadakiNakit { get; set; }
        public int GecikenVeresiye { get; set; }
        public DateTime? SonYedek { get; set; }
        public List<GunDeger> Son30Gun { get; set; } = new();
        public List<EtiketDeger> OdemeDagilimi { get; set; } = new();
        public List<EtiketDeger> GrupDagilimi { get; set; } = new();
        public List<UrunSatisOzet> EnCokSatanlar { get; set; } = new();
        public List<Urun> KritikStoklar { get; set; } = new();
        public List<SatisOzet> SonFisler { get; set; } = new();
        public List<KasaGunOzeti> Kasalar { get; set; } = new();
        /// <summary>Bugünün ortalama sepet tutarı (ciro / fiş sayısı). Fiş yoksa 0.</summary>
        public decimal BugunOrtalamaSepet => BugunFis != 0 ? BugunCiro / BugunFis : 0;
    }
    /// <summary>Panodaki bir kasa satırı: bugünkü fiş sayısı, ciro, canlı bağlantı.</summary>
    public class KasaGunOzeti
    {
        public int Id { get; set; }
        public string Ad { get; set; } = "";
        public int Fis { get; set; }
        public decimal Ciro { get; set; }
        public KasaBaglantisi Baglanti { get; set; }
    }

    public static class SabitMetinler
    {
        /// <summary>
        /// A fixed, ordered set of 21 permissions, each with its own label in Ad(Yetki) below.
        /// </summary>
        public static readonly Yetki[] TekliYetkiler =
        {
            Yetki.Satis, Yetki.SatisIndirim, Yetki.FiyatDegistirme, Yetki.IadeAlma, Yetki.VeresiyeSatis, Yetki.FisIptal,
            Yetki.UrunGirisi, Yetki.UrunResmi, Yetki.Stoklar, Yetki.StokSayim, Yetki.IadeEtme,
            Yetki.Musteriler, Yetki.Tedarikciler, Yetki.Raporlar, Yetki.GelirGider, Yetki.KasaIslemleri, Yetki.EBelge,
            Yetki.Ayarlar, Yetki.Kullanicilar, Yetki.Yedekleme, Yetki.Yonetici,
        };
        /// <summary>
        /// Any value with no case falls back to ToString, so a Yetki member added later shows its
        /// identifier until a label is written for it.
        /// </summary>
        public static string Ad(this Yetki y) => y switch
        {
            Yetki.Satis => "Satış İşlemi",
            Yetki.SatisIndirim => "Satışlarda İndirim",
            Yetki.FiyatDegistirme => "Satışta Fiyat Değiştirme",
            Yetki.IadeAlma => "İade Alma",
            Yetki.VeresiyeSatis => "Veresiye Satış",
            Yetki.FisIptal => "Fiş İptali",
            Yetki.UrunGirisi => "Ürün Girişi",
            Yetki.UrunResmi => "Ürünlere Fotoğraf Ekleme",
            Yetki.Stoklar => "Stoklar",
            Yetki.StokSayim => "Stok Sayımı",
            Yetki.IadeEtme => "Tedarikçiye İade",
            Yetki.Musteriler => "Müşteriler",
            Yetki.Tedarikciler => "Tedarikçiler",
            Yetki.Raporlar => "Raporlar",
            Yetki.GelirGider => "Gelir - Gider",
            Yetki.KasaIslemleri => "Kasa / Gün Sonu",
            Yetki.EBelge => "e-Fatura / e-Arşiv",
            Yetki.Ayarlar => "Ayarlar",
            Yetki.Kullanicilar => "Kullanıcılar",
            Yetki.Yedekleme => "Yedekleme",
            Yetki.Yonetici => "Yönetici Hesabı",
            _ => y.ToString()
        };
        /// <summary>
        /// Unlike the other overloads, an unmatched payment type reads "Belirtilmedi" rather than
        /// the enum name.
        /// </summary>
        public static string Ad(this OdemeTipi t) => t switch
        {
            OdemeTipi.Nakit => "Nakit",
            OdemeTipi.Kart => "Kredi Kartı",
            OdemeTipi.Veresiye => "Veresiye",
            OdemeTipi.Havale => "Havale/EFT",
            OdemeTipi.YemekKarti => "Yemek Kartı",
            OdemeTipi.Karma => "Parçalı",
            _ => "Belirtilmedi"
        };
        /// <summary>
        /// An unmatched movement type falls back to its enum name. Satis is labelled as a credit
        /// sale, since account movements here come from credit sales.
        /// </summary>
        public static string Ad(this CariHareketTur t) => t switch
        {
            CariHareketTur.Satis => "Veresiye Satış",
            CariHareketTur.SatisIade => "Satış İadesi",
            CariHareketTur.Tahsilat => "Tahsilat",
            CariHareketTur.Odeme => "Ödeme",
            CariHareketTur.BorcEkle => "Borç Ekleme",
            CariHareketTur.AlacakEkle => "Alacak Ekleme",
            CariHareketTur.Alis => "Alış",
            CariHareketTur.AlisIade => "Alış İadesi",
            CariHareketTur.Devir => "Devir",
            _ => t.ToString()
        };
        /// <summary>
        /// SatisIptal and BelgeSilme have labels separate from Satis and SatisIade, so
        /// cancellations and document deletions stay distinct in stock history. Unmatched values
        /// fall back to the enum name.
        /// </summary>
        public static string Ad(this StokHareketTur t) => t switch
        {
            StokHareketTur.Satis => "Satış",
            StokHareketTur.SatisIade => "İade Alındı",
            StokHareketTur.Alis => "Ürün Girişi",
            StokHareketTur.AlisIade => "İade Edildi",
            StokHareketTur.Sayim => "Stok Sayımı",
            StokHareketTur.Duzeltme => "Düzeltme",
            StokHareketTur.Fire => "Fire",
            StokHareketTur.Acilis => "Açılış",
            StokHareketTur.SatisIptal => "Fiş İptali",
            StokHareketTur.BelgeSilme => "Belge Silme",
            _ => t.ToString()
        };
        /// <summary>
        /// Every listed e-document state has a label, and any other value shows its enum name
        /// through ToString.
        /// </summary>
        public static string Ad(this EBelgeDurum d) => d switch
        {
            EBelgeDurum.Taslak => "Taslak",
            EBelgeDurum.Kuyrukta => "Kuyrukta",
            EBelgeDurum.Gonderildi => "Gönderildi",
            EBelgeDurum.Onaylandi => "Onaylandı",
            EBelgeDurum.Reddedildi => "Reddedildi",
            EBelgeDurum.Hata => "Hata",
            EBelgeDurum.Iptal => "İptal",
            _ => d.ToString()
        };
    }
}
