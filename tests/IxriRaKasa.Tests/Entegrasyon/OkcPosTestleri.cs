/*
 * Drives the fiscal-register and card-terminal back ends that OkcCihazlari.Bul and
 * PosTerminalleri.Bul return for "SIMULATOR", plus the devices in Tumu whose Hazir is false. The
 * register test needs its calls in this order: two receipts, a Z report, a third receipt, then the
 * log file read back.
 */
using Xunit;
using IxriRa.Kasa.Entegrasyon.Okc;
using IxriRa.Kasa.Entegrasyon.Pos;

namespace IxriRaKasa.Tests.Entegrasyon;

public class OkcPosTestleri
{
    [Fact]
    public async Task OkcSimulator_fis_no_ilerler_Z_raporuyla_sifirlanir()
    {
        // GunlukDosyasi is static, so each run points it at a new temp file and the log read at
        // the end holds only this test's lines.
        OkcSimulator.GunlukDosyasi = Path.Combine(Path.GetTempPath(), $"okc-{Guid.NewGuid():N}.log");
        var okc = OkcCihazlari.Bul("SIMULATOR");
        var ayar = new OkcAyarlari();
        var fis = new OkcFis { Nakit = 30, Satirlar = [new OkcSatir { Ad = "Çay", Miktar = 2, BirimFiyat = 15, KdvOrani = 10 }] };
        var a = await okc.FisKes(fis, ayar);
        var b = await okc.FisKes(fis, ayar);
        Assert.True((await okc.ZRaporu(ayar)).Basarili);
        var c = await okc.FisKes(fis, ayar);
        Assert.Equal(int.Parse(a.FisNo!) + 1, int.Parse(b.FisNo!));
        // After the Z report the receipt counter restarts at "0001" and the Z number is one past
        // the one printed with receipt a.
        Assert.Equal(("0001", int.Parse(a.ZNo!) + 1), (c.FisNo, int.Parse(c.ZNo!)));
        var gunluk = File.ReadAllText(OkcSimulator.GunlukDosyasi);
        Assert.Contains("Toplam 30", gunluk);
        Assert.Contains("KDV%10 D2", gunluk);
        Assert.Contains($"Z RAPORU #{int.Parse(a.ZNo!)}", gunluk);
    }

    [Fact]
    public async Task PosSimulator_odeme_ve_iade_onaylar_iptal_edilebilir()
    {
        var pos = PosTerminalleri.Bul("SIMULATOR");
        var odeme = await pos.Odeme(150, 3, new PosAyarlari(), default);
        Assert.True(odeme.Onaylandi && odeme.Taksit == 3 && odeme.OnayKodu!.Length == 6);
        Assert.True((await pos.Iade(150, odeme.OnayKodu, new PosAyarlari(), default)).Onaylandi);
        // A token created already cancelled must end the payment with OperationCanceledException
        // or a type derived from it, as ThrowsAnyAsync allows.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pos.Odeme(1, 1, new PosAyarlari(), new CancellationToken(true)));
    }

    [Fact]
    public async Task Hazir_olmayan_markalar_mesajla_yanit_verir()
    {
        var okc = await OkcCihazlari.Tumu.First(c => !c.Hazir).FisKes(new OkcFis(), new OkcAyarlari());
        Assert.False(okc.Basarili);
        Assert.Contains("henüz etkin değil", okc.Mesaj);
        var pos = await PosTerminalleri.Tumu.First(c => !c.Hazir).Odeme(10, 1, new PosAyarlari(), default);
        Assert.False(pos.Onaylandi);
        Assert.Contains("henüz etkin değil", pos.Mesaj);
    }
}
