/*
 * Customer and supplier accounts share the Cari shape and are told apart by Tur. CariFiltre
 * narrows account listings, and CariHareket is one line of an account's statement. CariIslemIstek
 * is what a caller sends to post a movement. It carries one Tutar with a Tur, while a stored
 * CariHareket holds separate Borc and Alacak amounts.
 */
namespace IxriRa.Kasa.Core.Modeller;

/// <summary>Müşteri ya da tedarikçi hesabı. Bakiye (borç − alacak) sorguda hesaplanır.</summary>
public class Cari
{
    public int Id { get; set; }
    /// <summary>
    /// A Cari built without setting Tur is a customer.
    /// </summary>
    public CariTur Tur { get; set; } = CariTur.Musteri;
    public string Ad { get; set; } = "";
    public string? Unvan { get; set; }
    public string? VergiDairesi { get; set; }
    public string? VergiNo { get; set; }
    public string? Telefon1 { get; set; }
    public string? Telefon2 { get; set; }
    public string? Eposta { get; set; }
    public string? Adres { get; set; }
    public string? Il { get; set; }
    public string? Ilce { get; set; }
    public string? Not { get; set; }
    public decimal KrediLimiti { get; set; }
    public int FiyatSeviyesi { get; set; } = 1;
    public decimal IskontoOrani { get; set; }
    public bool Aktif { get; set; } = true;
    /// <summary>
    /// Follows the borç − alacak rule: borç 500 and alacak 200 give 300.
    /// </summary>
    public decimal Bakiye { get; set; }
    public DateTime? SonIslemTarihi { get; set; }
}

public class CariFiltre
{
    /// <summary>
    /// Defaults to Musteri like Cari.Tur, so a filter must set Tedarikci explicitly to ask for
    /// suppliers.
    /// </summary>
    public CariTur Tur { get; set; } = CariTur.Musteri;
    public string? Arama { get; set; }
    public bool PasifleriDeGoster { get; set; }
    public bool SadeceBakiyeli { get; set; }
}

public class CariHareket
{
    public int Id { get; set; }
    public int CariId { get; set; }
    public DateTime Tarih { get; set; }
    public CariHareketTur Tur { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
    public OdemeTipi OdemeTipi { get; set; }
    public int? BelgeId { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public int? KullaniciId { get; set; }
    public int? KasaId { get; set; }
    public string? KullaniciAdi { get; set; }
    /// <summary>Ekstrede bu satırdan sonraki yürüyen bakiye.</summary>
    public decimal Bakiye { get; set; }
    /// <summary>
    /// Display text comes from the Ad() extension on the movement type.
    /// </summary>
    public string TurAdi => Tur.Ad();
}

public class CariIslemIstek
{
    public int CariId { get; set; }
    public CariHareketTur Tur { get; set; }
    public decimal Tutar { get; set; }
    public OdemeTipi OdemeTipi { get; set; }
    public DateTime? Tarih { get; set; }
    public string? Aciklama { get; set; }
}
