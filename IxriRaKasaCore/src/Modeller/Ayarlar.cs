/*
 * Settings shared by the tills, grouped under GenelAyarlar as firm identity, receipt, sales, scale
 * barcodes, backups and e-documents. Each group is created with its defaults, so a freshly built
 * GenelAyarlar has no null section unless one is later set to null. FisAyarlari also decides which
 * receipt blocks are printed and whether the program signature line appears.
 */
namespace IxriRa.Kasa.Core.Modeller;

/// <summary>Sunucuda 'genel' anahtarıyla JSON olarak saklanan ortak ayarlar.</summary>
public class GenelAyarlar
{
    /// <summary>
    /// Each section starts as a new object, so code such as the main window can read
    /// Ayarlar.Yedek.CikistaYedek on a fresh instance without a null check.
    /// </summary>
    public FirmaAyarlari Firma { get; set; } = new();
    public FisAyarlari Fis { get; set; } = new();
    public SatisAyarlari Satis { get; set; } = new();
    public TeraziAyarlari Terazi { get; set; } = new();
    public YedekAyarlari Yedek { get; set; } = new();
    public EBelgeAyarlari EBelge { get; set; } = new();
}

public class FirmaAyarlari
{
    /// <summary>
    /// The only firm field that starts as an empty string instead of null.
    /// </summary>
    public string FirmaAdi { get; set; } = "";
    public string? Unvan { get; set; }
    public string? VergiNo { get; set; }
    public string? VergiDairesi { get; set; }
    public string? MersisNo { get; set; }
    public string? Adres { get; set; }
    public string? Il { get; set; }
    public string? Ilce { get; set; }
    public string? Telefon { get; set; }
    public string? Eposta { get; set; }
    public string? Web { get; set; }
}

public class FisAyarlari
{
    public string? UstMetin { get; set; }
    public string? AltMetin { get; set; }
    public bool KdvDokumu { get; set; }
    public bool MusteriBakiyesiniYaz { get; set; }
    public bool BarkodYaz { get; set; }
    public bool BilgiFisiNotu { get; set; }
    /// <summary>Kullanıcı tasarımı; null ise klasik düzen basılır.</summary>
    public List<FisBlogu>? Tasarim { get; set; }
    public string? Sablon { get; set; }
    /// <summary>Yazı ölçeği; 0 ve altı 1 sayılır.</summary>
    public double Olcek { get; set; }
    /// <summary>Kâğıt genişliğinin kullanılan oranı (0.5–1); 0 ve altı 1 sayılır.</summary>
    public double GenislikOrani { get; set; }
    public double Kayma { get; set; }
    public bool ImzaYaz { get; set; }

    /// <summary>
    /// A saved user design wins. Only a null Tasarim falls back to FisSablonlari.Klasik built from
    /// these settings, so an empty but non-null list is returned as it is.
    /// </summary>
    public List<FisBlogu> Bloklar() => Tasarim ?? FisSablonlari.Klasik(this);

    /// <summary>Alttaki program yazısı yalnız tam lisansta kapatılabilir.</summary>
    public bool ImzaBasilir(LisansTuru tur) => tur != LisansTuru.Lisansli || ImzaYaz;
}

public class SatisAyarlari
{
    public bool AdlariBuyukHarfYap { get; set; }
    public bool AyniUrunuBirlestir { get; set; }
    public bool EksiStokIzin { get; set; }
    /// <summary>
    /// A percentage. The default of 100 leaves the limit at the whole amount.
    /// </summary>
    public decimal MaksimumIndirimYuzdesi { get; set; } = 100;
    public bool VeresiyeLimitKontrol { get; set; }
    public bool StokKoduOtomatik { get; set; }
    public string StokKoduOnEki { get; set; } = "";
    public int StokKoduHane { get; set; } = 5;
    public decimal VarsayilanKdv { get; set; } = 20;
}

public class TeraziAyarlari
{
    public bool Aktif { get; set; }
    /// <summary>Virgülle ayrılmış barkod önekleri, ör. "27,28".</summary>
    public string Onekler { get; set; } = "27";
    public int UrunKoduUzunlugu { get; set; } = 5;
    public int Bolen { get; set; } = 1000;
    /// <summary>Barkoddaki değer ağırlık ise true, tutar ise false.</summary>
    public bool DegerAgirlik { get; set; } = true;
}

public class YedekAyarlari
{
    public bool OtomatikYedek { get; set; }
    public int SaatAraligi { get; set; } = 6;
    /// <summary>
    /// The main window reads this when it closes. With it on and a server set, it hides, logs out
    /// and runs the exit backup before closing again.
    /// </summary>
    public bool CikistaYedek { get; set; }
    public int SaklanacakSayi { get; set; } = 30;
    public string? EkKlasor { get; set; }
}

public class EBelgeAyarlari
{
    public bool Aktif { get; set; }
    /// <summary>
    /// A provider code held as a string, "TEST" until another is chosen.
    /// </summary>
    public string Saglayici { get; set; } = "TEST";
    public string? KullaniciAdi { get; set; }
    public string? Sifre { get; set; }
    public string? ApiAnahtari { get; set; }
    public string? GondericiEtiket { get; set; }
    public string? EArsivSeri { get; set; }
    public string? EFaturaSeri { get; set; }
    public bool TestOrtami { get; set; }
}
