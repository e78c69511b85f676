/*
 * Data shapes for goods-in and supplier-return documents. A caller fills AlisKayit with its
 * AlisSatirKayit rows to record one. AlisOzet carries a stored document back with its totals, user
 * and till, and AlisDetay adds its rows. AlisFiltre narrows a listing by date, supplier and search
 * text. The Iade flag alone tells a purchase from a return, in both the record and the summary.
 */
namespace IxriRa.Kasa.Core.Modeller;

/// <summary>Ürün girişi (alış) ya da tedarikçiye iade belgesi.</summary>
public class AlisKayit
{
    public int? TedarikciId { get; set; }
    public string? BelgeNo { get; set; }
    /// <summary>Boş bırakılırsa kayıt anı.</summary>
    public DateTime Tarih { get; set; }
    public bool Iade { get; set; }
    public OdemeTipi OdemeTipi { get; set; }
    public decimal GenelIskonto { get; set; }
    public string? Aciklama { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new record never carries null rows unless a caller sets them
    /// to null.
    /// </summary>
    public List<AlisSatirKayit> Satirlar { get; set; } = new();
}

public class AlisSatirKayit
{
    public int UrunId { get; set; }
    public decimal Miktar { get; set; }
    public decimal BirimFiyat { get; set; }
    /// <summary>Yüzde.</summary>
    public decimal IskontoOrani { get; set; }
    public decimal KdvOrani { get; set; }
    public bool AlisFiyatiniGuncelle { get; set; }
    public decimal? YeniSatisFiyati { get; set; }
}

public class AlisOzet
{
    public int Id { get; set; }
    public string? BelgeNo { get; set; }
    public DateTime Tarih { get; set; }
    public bool Iade { get; set; }
    public int? TedarikciId { get; set; }
    public string? TedarikciAdi { get; set; }
    public OdemeTipi OdemeTipi { get; set; }
    public decimal AraToplam { get; set; }
    public decimal IskontoTutari { get; set; }
    public decimal KdvToplam { get; set; }
    public decimal Toplam { get; set; }
    public string? Aciklama { get; set; }
    public int? KullaniciId { get; set; }
    public string? KullaniciAdi { get; set; }
    public int? KasaId { get; set; }
    public DateTime KayitTarihi { get; set; }
    public int SatirSayisi { get; set; }
    /// <summary>
    /// Read-only display text: Iade true gives "İade", false gives "Giriş".
    /// </summary>
    public string TurAdi => Iade ? "İade" : "Giriş";
    public string OdemeAdi => OdemeTipi.Ad();
}

/// <summary>
/// Inherits every summary field, so a detail can be used wherever an AlisOzet is expected.
/// </summary>
public class AlisDetay : AlisOzet
{
    /// <summary>
    /// These are stored rows with Id, barcode, name and Tutar, unlike the input rows of AlisKayit.
    /// </summary>
    public List<AlisSatir> Satirlar { get; set; } = new();
}

public class AlisSatir
{
    public int Id { get; set; }
    public int AlisId { get; set; }
    public int UrunId { get; set; }
    public string? Barkod { get; set; }
    public string? UrunAdi { get; set; }
    public decimal Miktar { get; set; }
    public decimal BirimFiyat { get; set; }
    public decimal IskontoOrani { get; set; }
    public decimal KdvOrani { get; set; }
    public decimal Tutar { get; set; }
}

public class AlisFiltre
{
    /// <summary>
    /// Left unset it stays DateTime.MinValue, the counterpart of the MaxValue default on Bitis.
    /// </summary>
    public DateTime Baslangic { get; set; }
    /// <summary>Verilmezse üst sınır yoktur.</summary>
    public DateTime Bitis { get; set; } = DateTime.MaxValue;
    public int? TedarikciId { get; set; }
    public string? Arama { get; set; }
}
