namespace IxriRa.Kasa.Core.Modeller;

public class SatisDetay : SatisOzet
{
    public List<SatisSatir> Satirlar { get; set; } = new();

    public string? CariTelefon { get; set; }
    public string? CariAdres { get; set; }
    public string? CariVergiNo { get; set; }
    public string? CariVergiDairesi { get; set; }
    public decimal CariBakiye { get; set; }

    /// <summary>KDV oranlarına göre matrah ve KDV dökümü</summary>
    public IEnumerable<KdvDokum> KdvDokumu() =>
        Satirlar
            .GroupBy(s => s.KdvOrani)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // satırlar KDV dahil girildiği varsayılır (perakende kasa)
                var dahil = g.Sum(x => x.Tutar);
                // VAT is taken out of the group's VAT-inclusive total once, so the net base plus
                // VAT always equals the summed line amounts. For example, 120.00 at 20% gives VAT
                // 20.00 and a base of 100.00.
                var kdv = Hesap.KdvTutari(dahil, g.Key);
                // Groups come out in ascending rate order, and a zero rate gives all of the amount
                // as the base.
                return new KdvDokum { Oran = g.Key, Matrah = dahil - kdv, Kdv = kdv };
            });
}

public class SatisSatir
{
    public int Id { get; set; }
    public int SatisId { get; set; }
    public int? UrunId { get; set; }
    public string UrunAdi { get; set; } = "";
    public string Barkod { get; set; } = "";
    public string? Birim { get; set; }
    public decimal Miktar { get; set; }
    public decimal BirimFiyat { get; set; }
    public decimal IskontoTutari { get; set; }
    /// <summary>
    /// Kar and the VAT breakdown both treat this amount as VAT-inclusive and already net of
    /// discount.
    /// </summary>
    public decimal Tutar { get; set; }                // iskonto sonrası (KDV dahil)
    public decimal KdvOrani { get; set; }
    public decimal MaliyetFiyati { get; set; }

    /// <summary>Satırın bu satış üzerindeki kârı (KDV dahil satış − maliyet)</summary>
    public decimal Kar => Tutar - MaliyetFiyati * Miktar;
}

public class KdvDokum
{
    public decimal Oran { get; set; }
    public decimal Matrah { get; set; }
    public decimal Kdv { get; set; }
}

public static class Hesap
{
    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35, not the banker's 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

    /// <summary>Üç basamağa yuvarlar</summary>
    public static decimal Yuvarla3(decimal d) => Math.Round(d, 3, MidpointRounding.AwayFromZero);

    /// <summary>KDV dahil tutarın KDV'si</summary>
    public static decimal KdvTutari(decimal kdvDahilTutar, decimal oran) =>
        oran <= 0 ? 0 : Yuvarla(kdvDahilTutar - kdvDahilTutar / (1 + oran / 100m));

    /// <summary>KDV dahil tutardan KDV hariç tutar</summary>
    public static decimal KdvHaric(decimal kdvDahil, decimal oran) =>
        oran <= 0 ? kdvDahil : Yuvarla(kdvDahil / (1 + oran / 100m));

    /// <summary>KDV hariç tutardan KDV dahil tutar</summary>
    public static decimal KdvDahil(decimal kdvHaric, decimal oran) =>
        Yuvarla(kdvHaric * (1 + oran / 100m));

    /// <summary>Kâr yüzdesi: alış üzerinden</summary>
    public static decimal KarYuzdesi(decimal alis, decimal satis) =>
        alis <= 0 ? 0 : Math.Round((satis - alis) / alis * 100, 2);

    /// <summary>
    /// Fiyatı seçilen yönteme göre yuvarlar (1 Tam TL, 2 Yarım TL, 3 sonu 9 ile biten fiyat).
    /// </summary>
    public static decimal FiyatYuvarla(decimal fiyat, int yontem)
    {
        // Method 2 snaps to the nearest half, so 12.26 becomes 12.50. Method 3 under 10 ceils to
        // the tenth then subtracts a cent, so 4.32 becomes 4.39. From 10 up it ceils to the whole
        // then subtracts a cent, so 12.01 becomes 12.99. An exact whole like 13 becomes 12.99. Any
        // other method value falls back to two-decimal rounding.
        return yontem switch
        {
            1 => Math.Round(fiyat, 0, MidpointRounding.AwayFromZero),
            2 => Math.Round(fiyat * 2, 0, MidpointRounding.AwayFromZero) / 2,
            3 => fiyat < 10
                ? Math.Ceiling(fiyat * 10) / 10 - 0.01m
                : Math.Ceiling(fiyat) - 0.01m,
            _ => Yuvarla(fiyat)
        };
    }
}
