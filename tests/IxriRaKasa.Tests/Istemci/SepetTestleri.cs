/*
 * Runs the client's Sepet against a TestSunucusu. Scanned barcodes are resolved, merged into lines
 * and discounted, then the basket's record is saved and read back so its totals, VAT, change and
 * stock can be compared. The theory checks GenelIskontoDagit on its own.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Satis;
using IxriRaKasa.Tests.Sunucu;

namespace IxriRaKasa.Tests.Istemci;

/// <summary>The sale screen's basket (Satis/SatisSepet.cs, compiled in from the client) and its record, saved on the server.</summary>
public class SepetTestleri
{
    [Fact]
    public async Task Okutulan_urunler_indirimle_sepete_girer_ve_satis_ayni_toplamla_kaydedilir()
    {
        await using var t = await TestSunucusu.Baslat();
        var urun = t.Servis<IUrunServisi>();
        await urun.Kaydet(new Urun { Barkod = "8690001", Ad = "Ekmek", SatisFiyati1 = 10, KdvOrani = 1, Stok = 10 });
        await urun.Kaydet(new Urun { Barkod = "8690002", Ad = "Peynir", SatisFiyati1 = 33.33m, KdvOrani = 10, Stok = 10 });

        // As SatisPenceresi.BarkodIsle/UrunEkle: resolve the code, add with merging on.
        var sepet = new Sepet("1. Satış Sayfası");
        foreach (var kod in new[] { "8690001", "8690002", "8690001" })
        {
            var b = (await urun.BarkodCoz(kod))!;
            sepet.Ekle(b.Urun, b.Miktar, null, b.OkunanBarkod, birlestir: true);
        }
        // The third scan of 8690001 merges into the first line because birlestir is true, giving
        // quantities 2 and 1.
        Assert.Equal([2m, 1m], sepet.Satirlar.Select(s => s.Miktar));
        sepet.Satirlar[0].SatirIskonto = 1;                 // 20.00 → 19.00
        sepet.GenelIskontoOrani = 10;                       // 10 % of 52.33 = 5.23, shared 1.90 / 3.33
        // 52.33 − 5.23 = 47.10; the discount total is the 1.00 line discount plus the 5.23 general
        // one, 6.23.
        Assert.Equal(47.10m, sepet.Toplam);
        Assert.Equal(6.23m, sepet.IskontoToplam);

        var kayit = sepet.KayitOlustur();
        kayit.Nakit = sepet.Toplam;
        kayit.AlinanPara = 50;
        var sonuc = await t.Servis<ISatisServisi>().Kaydet(kayit);
        var d = await t.Servis<ISatisServisi>().Getir(sonuc.Id);

        // Cash of 47.10 against 50 received leaves 2.90 change, and Ekmek's stock drops from 10 to
        // 8 for the two sold.
        Assert.Equal((sepet.Toplam, 2.90m), (sonuc.Toplam, sonuc.ParaUstu));
        Assert.Equal((sepet.IskontoToplam, sepet.KdvToplam), (d.IskontoTutari, d.KdvToplam));
        Assert.Equal(8m, (await urun.Getir(d.Satirlar[0].UrunId!.Value))!.Stok);
    }

    /// <summary>
    /// In the third case the sum is 5 + (−2) = 3, so the 10 asked for is cut to 3 and all of it
    /// goes to the positive line.
    /// </summary>
    [Theory]
    [InlineData(new[] { 10.0, 10.0, 10.0 }, 10.0, new[] { 3.34, 3.33, 3.33 })]   // the cent left over goes to the largest line
    [InlineData(new[] { 30.0, 70.0 }, 10.0, new[] { 3.0, 7.0 })]
    [InlineData(new[] { 5.0, -2.0 }, 10.0, new[] { 3.0, 0.0 })]                 // capped at the sum; a negative line takes none
    public void Genel_indirim_satirlara_tutarla_orantili_dagilir(double[] tutarlar, double genel, double[] beklenen)
        => Assert.Equal(beklenen.Select(x => (decimal)x), Sepet.GenelIskontoDagit(tutarlar.Select(x => (decimal)x).ToArray(), (decimal)genel));
}
