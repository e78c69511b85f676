/*
 * Data shapes for sales. SatisKayit, with its SatisSatirKayit lines, carries a sale to be
 * recorded. SatisSonuc holds what comes back for it: id, receipt number, time, total and change.
 * SatisFiltre describes a sales-list query, and SatisOzet is one row of that list. The types hold
 * no logic beyond property defaults and the three display-name properties of SatisOzet, whose
 * payment name comes from the OdemeTipi extension in SabitMetinler.
 */
namespace IxriRa.Kasa.Core.Modeller
{
    public class SatisKayit
    {
        /// <summary>
        /// By default a new record is a regular sale at price level 1, so callers set Tur only for
        /// another kind, such as a return.
        /// </summary>
        public SatisTur Tur { get; set; } = SatisTur.Satis;
        public int? CariId { get; set; }
        public int FiyatSeviyesi { get; set; } = 1;
        public decimal GenelIskonto { get; set; }
        /// <summary>
        /// Nakit, Kart, Veresiye, Havale and YemekKarti split the payment by method, and AlinanPara
        /// is a separate amount. Nothing in this class checks that any of them add up to the line
        /// totals.
        /// </summary>
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Havale { get; set; }
        public decimal YemekKarti { get; set; }
        public decimal AlinanPara { get; set; }
        public string? Not { get; set; }
        public string? PosOnayKodu { get; set; }
        public string? OkcFisNo { get; set; }
        /// <summary>İstemci tarafından üretilen benzersiz anahtar.</summary>
        public string IstemciNo { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Starts as an empty list rather than null, so lines can be added straight away without a
        /// null check.
        /// </summary>
        public List<SatisSatirKayit> Satirlar { get; set; } = new();

        /// <summary>Çevrimdışı kuyruğundan gönderilen fişte orijinal zaman damgası.</summary>
        public DateTime? CevrimdisiTarih { get; set; }
        /// <summary>Çevrimdışı kuyruğundan gönderilen fişte orijinal fiş numarası.</summary>
        public string? CevrimdisiFisNo { get; set; }
        /// <summary>Çevrimdışı fişin yapıldığı oturumun kullanıcı adı.</summary>
        public string? CevrimdisiKullanici { get; set; }
    }
    public class SatisSatirKayit
    {
        public int? UrunId { get; set; }
        public string Barkod { get; set; } = "";
        public string UrunAdi { get; set; } = "";
        public string? Birim { get; set; }
        public decimal Miktar { get; set; }
        public decimal BirimFiyat { get; set; }
        /// <summary>
        /// A per-line discount, kept apart from GenelIskonto on the whole record; the class does
        /// not combine the two.
        /// </summary>
        public decimal IskontoTutari { get; set; }
        public decimal KdvOrani { get; set; }
    }
    public class SatisSonuc
    {
        public int Id { get; set; }
        public string FisNo { get; set; } = "";
        public DateTime Tarih { get; set; }
        public decimal Toplam { get; set; }
        public decimal ParaUstu { get; set; }
    }
    public class SatisFiltre
    {
        public DateTime Baslangic { get; set; }
        public DateTime Bitis { get; set; }
        public int? KasaId { get; set; }
        public int? KullaniciId { get; set; }
        public int? CariId { get; set; }
        public SatisTur? Tur { get; set; }
        public string? Arama { get; set; }
        /// <summary>
        /// False unless set, so a default filter leaves cancelled receipts out of the choice it
        /// describes.
        /// </summary>
        public bool IptalleriGoster { get; set; }
        /// <summary>
        /// Caps the number of rows, 500 unless set. Baslangic and Bitis have no default and stay at
        /// DateTime.MinValue until assigned.
        /// </summary>
        public int Limit { get; set; } = 500;
    }
    /// <summary>Liste görünümü için; satır koleksiyonu yüklenmez.</summary>
    public class SatisOzet
    {
        public int Id { get; set; }
        public string FisNo { get; set; } = "";
        public DateTime Tarih { get; set; }
        public SatisTur Tur { get; set; }
        public SatisDurum Durum { get; set; }
        public int KasaId { get; set; }
        public string? KasaAdi { get; set; }
        public int KullaniciId { get; set; }
        public string? KullaniciAdi { get; set; }
        public int? CariId { get; set; }
        public string? CariAdi { get; set; }
        public decimal AraToplam { get; set; }
        public decimal IskontoTutari { get; set; }
        public decimal Toplam { get; set; }
        public decimal KdvToplam { get; set; }
        public decimal Kar { get; set; }
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Havale { get; set; }
        public decimal YemekKarti { get; set; }
        public decimal AlinanPara { get; set; }
        public decimal ParaUstu { get; set; }
        public OdemeTipi OdemeTipi { get; set; }
        public int SatirSayisi { get; set; }
        public decimal UrunAdedi { get; set; }
        public string? Not { get; set; }
        public string? PosOnayKodu { get; set; }
        public string? OkcFisNo { get; set; }
        public EBelgeDurum? EBelgeDurum { get; set; }
        public string? IptalNedeni { get; set; }
        /// <summary>
        /// Only Iade maps to "İade"; every other SatisTur value reads "Satış".
        /// </summary>
        public string TurAdi => Tur == SatisTur.Iade ? "İade" : "Satış";
        /// <summary>
        /// Goes through SabitMetinler.Ad(OdemeTipi), so any value without a case there reads
        /// "Belirtilmedi".
        /// </summary>
        public string OdemeAdi => this.OdemeTipi.Ad();
        /// <summary>
        /// Only Iptal maps to "İptal"; every other SatisDurum value reads "Tamam".
        /// </summary>
        public string DurumAdi => Durum == SatisDurum.Iptal ? "İptal" : "Tamam";
    }
}
