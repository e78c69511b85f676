/*
 * Defines the stock movement kinds, numbered explicitly from 1, and Tanim, one record type shared
 * by groups, brands and units whose string form is its Ad. A default StokHareketTur is 0, which
 * matches no named member.
 */
namespace IxriRa.Kasa.Core.Modeller;

public enum StokHareketTur
{
    Satis = 1,
    SatisIade = 2,
    Alis = 3,
    AlisIade = 4,
    Sayim = 5,
    Duzeltme = 6,
    Fire = 7,
    Acilis = 8,
    SatisIptal = 9,
    /// <summary>Silinen alış belgesinin stok etkisinin geri alınması.</summary>
    BelgeSilme = 10,
}

/// <summary>Tanim tablosundaki kayıt (grup, marka, birim)</summary>
public class Tanim
{
    public const string Kategorisizler = "KATEGORİSİZLER";
    public int Id { get; set; }
    public TanimTur Tur { get; set; }
    public string Ad { get; set; } = "";
    public string? Renk { get; set; }
    public bool Ondalikli { get; set; }
    public int Sira { get; set; }
    public int KullanimSayisi { get; set; }
    public override string ToString() => Ad;
}
