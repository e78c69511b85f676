/*
 * Records of e-Arşiv and e-Fatura documents issued for a sale's receipt, with the filter for
 * listing them. Also the recipient details sent with a document, the result of a taxpayer lookup
 * and the description of a provider.
 */
namespace IxriRa.Kasa.Core.Modeller;

/// <summary>Bir fiş için düzenlenen e-Arşiv / e-Fatura belgesi.</summary>
public class EBelgeKayit
{
    public int Id { get; set; }
    public int SatisId { get; set; }
    public string FisNo { get; set; } = "";
    public EBelgeTur Tur { get; set; }
    /// <summary>
    /// Empty until an identifier is assigned, never null on a new instance.
    /// </summary>
    public string Uuid { get; set; } = "";
    public string? BelgeNo { get; set; }
    public DateTime Tarih { get; set; }
    public EBelgeDurum Durum { get; set; }
    public string? AliciAdi { get; set; }
    public string? AliciVkn { get; set; }
    public decimal Tutar { get; set; }
    public string? Saglayici { get; set; }
    public string? Mesaj { get; set; }
    /// <summary>
    /// Only EFatura shows "e-Fatura"; any other Tur value shows "e-Arşiv".
    /// </summary>
    public string TurAdi => Tur == EBelgeTur.EFatura ? "e-Fatura" : "e-Arşiv";
    public string DurumAdi => Durum.Ad();
}

public class EBelgeFiltre
{
    public DateTime Baslangic { get; set; }
    /// <summary>
    /// Unlike AlisFiltre.Bitis there is no MaxValue default, so an unset Bitis stays
    /// DateTime.MinValue.
    /// </summary>
    public DateTime Bitis { get; set; }
    /// <summary>
    /// Nullable unlike the dates, so a filter can leave the status unset.
    /// </summary>
    public EBelgeDurum? Durum { get; set; }
}

public class EBelgeAlici
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string VknTckn { get; set; } = "";
    public string? Ad { get; set; }
    public string? Soyad { get; set; }
    public string? Unvan { get; set; }
    public string? VergiDairesi { get; set; }
    public string? Adres { get; set; }
    public string? Il { get; set; }
    public string? Ilce { get; set; }
    public string? Telefon { get; set; }
    public string? Eposta { get; set; }
    public string? PostaKutusuEtiketi { get; set; }
}

public class MukellefSorguSonuc
{
    public bool EFaturaMukellefi { get; set; }
    public string? Unvan { get; set; }
    /// <summary>
    /// Starts empty, so a result with no labels still has a list to read.
    /// </summary>
    public List<string> Etiketler { get; set; } = new();
    public string? Mesaj { get; set; }
}

public class EBelgeSaglayiciBilgi
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public bool Hazir { get; set; }
    public string Aciklama { get; set; } = "";
}
