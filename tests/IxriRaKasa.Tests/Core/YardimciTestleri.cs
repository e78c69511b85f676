/*
 * Checks the till's helper routines against fixed worked values: money and VAT arithmetic with
 * price rounding, a sale's VAT breakdown and line profit, EAN check digits, unit prices read from
 * product names, stock code series, and Turkish text and number handling. Each test builds its own
 * inputs and calls the helpers directly, so no state is shared between tests and their order does
 * not matter.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRaKasa.Tests.Core;

public class HesapTestleri
{
    /// <summary>
    /// 2.345 must give 2.35, so a trailing half at the third decimal rounds up rather than to the
    /// even 2.34.
    /// </summary>
    [Theory]
    [InlineData(2.345, 2.35)]
    public void Yuvarla_yariyi_sifirdan_uzaga_yuvarlar(decimal d, decimal beklenen) => Assert.Equal(beklenen, Hesap.Yuvarla(d));

    [Fact]
    public void Kdv_hesaplari_dahil_ve_haric_tutarlari_bulur()
    {
        // The amount is treated as VAT-inclusive: 120 − 120 / 1.20 = 20, and a zero rate gives no
        // VAT.
        Assert.Equal(20.00m, Hesap.KdvTutari(120m, 20));
        Assert.Equal(0m, Hesap.KdvTutari(120m, 0));
        Assert.Equal(100.00m, Hesap.KdvHaric(120m, 20));
        Assert.Equal(120m, Hesap.KdvHaric(120m, 0));
        Assert.Equal(118.00m, Hesap.KdvDahil(100m, 18));
        Assert.Equal(1.235m, Hesap.Yuvarla3(1.2345m));
        // The first argument is the cost: (15 − 10) / 10 × 100 = 50; a zero cost yields 0 instead
        // of a division error.
        Assert.Equal(50m, Hesap.KarYuzdesi(10m, 15m));
        Assert.Equal(0m, Hesap.KarYuzdesi(0m, 15m));
    }

    /// <summary>
    /// Method 1 gives a whole number (12.26 → 12), method 2 the nearest half (12.26 → 12.5), and
    /// the unknown method 9 falls back to two-decimal rounding (12.345 → 12.35).
    /// </summary>
    [Theory]
    [InlineData(12.26, 1, 12)]
    [InlineData(12.26, 2, 12.5)]
    [InlineData(4.32, 3, 4.39)]
    [InlineData(12.01, 3, 12.99)]
    [InlineData(12.345, 9, 12.35)]
    public void FiyatYuvarla_yonteme_gore(decimal fiyat, int yontem, decimal beklenen) => Assert.Equal(beklenen, Hesap.FiyatYuvarla(fiyat, yontem));

    [Fact]
    public void Satis_kdv_dokumu_oranlara_gore_gruplanir_ve_toplam_korunur()
    {
        // Tutar includes VAT, so the two 20% lines (120) split into 100 base and 20 VAT, and 10.80
        // at 8% splits into 10.00 and 0.80.
        var s = new SatisDetay
        {
            Satirlar =
            {
                new SatisSatir { Tutar = 60m, KdvOrani = 20, Miktar = 1, MaliyetFiyati = 40m },
                new SatisSatir { Tutar = 60m, KdvOrani = 20, Miktar = 2, MaliyetFiyati = 10m },
                new SatisSatir { Tutar = 10.80m, KdvOrani = 8 },
                new SatisSatir { Tutar = 5m, KdvOrani = 0 },
            },
        };
        var d = s.KdvDokumu().ToList();
        Assert.Equal(new[] { 0m, 8m, 20m }, d.Select(x => x.Oran));
        Assert.Equal((5m, 0m), (d[0].Matrah, d[0].Kdv));
        Assert.Equal((10.00m, 0.80m), (d[1].Matrah, d[1].Kdv));
        Assert.Equal((100.00m, 20.00m), (d[2].Matrah, d[2].Kdv));
        // Profit is Tutar minus Miktar × MaliyetFiyati: 60 − 1 × 40 = 20 and 60 − 2 × 10 = 40.
        Assert.Equal(20m, s.Satirlar[0].Kar);
        Assert.Equal(40m, s.Satirlar[1].Kar);
    }
}

public class BarkodTestleri
{
    [Fact]
    public void Ean13_kontrol_hanesi_ve_dogrulama()
    {
        // Weights alternate 1 and 3 from the left: 8 + 18 + 9 + 1 × 3 = 38, and 10 − 8 = 2.
        Assert.Equal(2, BarkodYardimci.Ean13KontrolHanesi("869000000001"));
        Assert.Equal("8690000000012", BarkodYardimci.Ean13Tamamla("869000000001"));
        Assert.True(BarkodYardimci.Ean13Gecerli("4006381333931"));
        Assert.False(BarkodYardimci.Ean13Gecerli("4006381333932"));
        Assert.False(BarkodYardimci.Ean13Gecerli("400638133393A"));
        Assert.False(BarkodYardimci.Ean13Gecerli(null));
        Assert.True(BarkodYardimci.Ean8Gecerli("96385074"));
        Assert.False(BarkodYardimci.Ean8Gecerli("96385075"));
        Assert.False(BarkodYardimci.Ean8Gecerli("9638507"));
        Assert.False(BarkodYardimci.Ean13Gecerli("400638133393"));
    }
}

public class BirimFiyatTestleri
{
    /// <summary>
    /// The price is divided by the quantity in the name: 250 GR at 10 gives 40 per KG, 6 × 1.5 L at
    /// 18 gives 2 per LT, 33 cl at 10 gives 30.30; "2 kilo 500 gr" gives 40, so only 0.5 kg counts
    /// there.
    /// </summary>
    [Theory]
    [InlineData("Süt 1 LT", null, 30, "30", "LT")]
    [InlineData("Peynir 250 GR", null, 10, "40", "KG")]
    [InlineData("Su 6X1,5L", null, 18, "2", "LT")]
    [InlineData("Şampuan 400 ml", null, 60, "150", "LT")]
    [InlineData("Un 2 kilo 500 gr", null, 20, "40", "KG")]
    [InlineData("Pirinç", "KG", 55, "55", "KG")]
    [InlineData("Ayran", "LT", 12, "12", "LT")]
    [InlineData("Gazoz 33 cl", null, 10, "30.30", "LT")]
    [InlineData("Kolye", null, 10, null, null)]
    [InlineData("Şeker 0 GR", null, 10, null, null)]
    [InlineData("Süt 1 LT", null, 0, null, null)]
    public void Birim_fiyat_addaki_miktardan_turetilir(string ad, string? birim, decimal fiyat, string? beklenen, string? etiket)
    {
        var r = BirimFiyat.Hesapla(new Urun { Ad = ad, BirimAdi = birim }, fiyat);
        Assert.Equal(beklenen is null ? null : (decimal.Parse(beklenen, System.Globalization.CultureInfo.InvariantCulture), etiket!), r);
    }
}

public class StokKoduTestleri
{
    [Fact]
    public void Sonraki_kod_en_yuksek_seriden_devam_eder_ve_verileni_ayirir()
    {
        // Codes match the upper-cased prefix case-insensitively; XY0100, the blank and ST0006A are
        // ignored, so the highest series is 5.
        var u = new StokKoduUretici("st", 4, new[] { "ST0001", "st0005", "XY0100", " ", "ST0006A" });
        Assert.Equal("ST0006", u.Sonraki());
        Assert.Equal("ST0007", u.Sonraki());
        // Each issued code is reserved, and the lookup ignores case and trailing spaces.
        Assert.True(u.Kullaniliyor("st0007 "));
    }

    [Fact]
    public void Seri_haneyi_asinca_kod_uzar_ve_sinirlar_kirpilir()
    {
        // With no width, "9" continues as "10"; the width is clamped to 10 and the prefix is
        // upper-cased with Turkish rules and cut to ten letters.
        var u = new StokKoduUretici("", 0, new[] { "9" });
        Assert.Equal("10", u.Sonraki());
        Assert.Equal(10, StokKoduUretici.HaneTemizle(99));
        Assert.Equal("ABCDEFGHİJ", StokKoduUretici.OnEkTemizle("abcdefghijklm"));
        Assert.Equal("İ007", StokKoduUretici.Ornek("i", 3, 7));
        Assert.Null(StokKoduUretici.SiraNo("ST1234567890", "ST"));
        Assert.Equal(12L, StokKoduUretici.SiraNo("st012", "ST"));
    }
}

public class MetinTestleri
{
    [Theory]
    [InlineData("  ÇİĞDEM Işık Şule ÖZÜ ", "cigdem isik sule ozu")]
    [InlineData("   ", "")]
    public void Normal_turkce_harfleri_indirger(string s, string beklenen) => Assert.Equal(beklenen, Metin.Normal(s));

    /// <summary>
    /// A comma with a dot or repeated dots act as thousands separators, and currency signs are
    /// stripped.
    /// </summary>
    [Theory]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("1,234.5", 1234.5)]
    [InlineData("12,5", 12.5)]
    [InlineData("1.234.567", 1234567)]
    [InlineData("12.5", 12.5)]
    [InlineData("₺ 45 TL", 45)]
    public void SayiCoz_ayiraclari_cozer(string s, decimal beklenen)
    {
        Assert.True(s.SayiCoz(out var d));
        Assert.Equal(beklenen, d);
    }

    [Fact]
    public void Sayi_cozulemeyince_varsayilani_verir_ve_bicimler_turkce()
    {
        Assert.False("abc".SayiCoz(out _));
        Assert.Equal(7m, "".Sayi(7));
        Assert.Equal("1.234,50 ₺", 1234.5m.ParaTl());
        Assert.Equal("1.234", 1234m.Miktar());
        Assert.Equal("1,25", 1.25m.Miktar());
        Assert.Equal("İSTANBUL", Metin.BuyukHarf(" istanbul "));
    }
}
