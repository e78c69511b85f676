/*
 * Carries the flat data a label render reads: a product, the price to print and an optional
 * previous price, plus a sample instance for preview and tests that is built anew on each read.
 */
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Yazdirma;

/// <summary>Etiket render'ına aktarılan düz veri.</summary>
public sealed class EtiketVerisi
{
    /// <summary>
    /// Starts as a new empty Urun, not null, when the initializer leaves it unset.
    /// </summary>
    public Urun Urun { get; init; } = new();

    /// <summary>
    /// Held apart from the product's own sale prices; the sample sets both to 84.50.
    /// </summary>
    public decimal Fiyat { get; init; }
    /// <summary>
    /// Null means no previous price; the sample gives 99.90 against a current 84.50.
    /// </summary>
    public decimal? EskiFiyat { get; init; }

    /// <summary>Canlı önizleme / test için sabit bir örnek ürün.</summary>
    public static EtiketVerisi Ornek => new()
    {
        Urun = new Urun
        {
            Ad = "ÖRNEK AYÇİÇEK YAĞI 1 LT",
            Barkod = Core.Yardimcilar.BarkodYardimci.Ean13Tamamla("869000000123"),
            StokKodu = "STK-0123",
            RafNo = "A-12",
            MarkaAdi = "ÖRNEK MARKA",
            GrupAdi = "TEMEL GIDA",
            BirimAdi = "ADET",
            KdvOrani = 1m,
            SatisFiyati1 = 84.50m,
        },
        Fiyat = 84.50m,
        EskiFiyat = 99.90m,
    };
}
