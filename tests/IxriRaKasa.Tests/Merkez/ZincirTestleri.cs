using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRaKasa.Tests.Sunucu;
using Stand = MerkezSunucusu.MerkezSunucusu;

namespace IxriRaKasa.Tests.Merkez;

/// <summary>The branch chain: head office and branches as separate servers through the same
/// head-office stand-in.</summary>
public class ZincirTestleri
{
    /// <summary>Invites a branch, lets it join and approves it; the branch's poll completes the join.</summary>
    static async Task<IZincirServisi> Katil(IZincirServisi gm, TestSunucusu sube, string kod, string ad)
    {
        var z = sube.Servis<IZincirServisi>();
        var davet = await gm.SubeDavetEt(kod, ad, false);
        var bekleme = await z.Katil(davet.Kod.Insert(4, "-").ToLowerInvariant());
        Assert.Equal(("istek", kod), (bekleme.Durum, bekleme.SubeKodu));
        // Both sides show the same verification number before the head office approves.
        Assert.Equal(bekleme.DogrulamaNo, (await gm.Durum()).Davetler.Single(d => d.Kod == davet.Kod).DogrulamaNo);
        await gm.KatilimiOnayla(davet.Kod, true);
        Assert.Equal(ZincirRolu.Sube, (await z.Esitle()).Rol);
        return z;
    }

    [Fact]
    public async Task Sube_katilir_ozetini_gonderir_ve_sinir_korunur()
    {
        await using var m = await Stand.Baslat();
        await using var merkez = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        await using var sube = await TestSunucusu.Baslat(ornekVeri: true, merkezAdresi: m.Adres);
        await using var sube2 = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var gm = merkez.Servis<IZincirServisi>();
        var kurulum = await gm.Kur("Test Zinciri", false, null);
        Assert.Equal((16, null), (kurulum.ZincirId.Length, kurulum.Uyari));

        var z = await Katil(gm, sube, "02", "Çarşı");
        var urun = (await sube.Servis<IUrunServisi>().Ara(new UrunFiltre())).First(u => u.SatisFiyati1 > 0);
        var satis = await TelefonTestleri.Sat(sube.Istemci, urun);
        var durum = await z.Esitle();
        Assert.Equal(("02", "Test Zinciri", null), (durum.SubeKodu, durum.ZincirAdi, durum.Hata));
        // The branch's day summary travels as a packet; the head office's report shows it.
        await gm.Esitle();
        var satir = Assert.Single((await gm.Rapor(DateTime.Today, DateTime.Today)).Satirlar);
        Assert.Equal(("02", "Çarşı", false, satis.Toplam, 1), (satir.Kod, satir.Ad, satir.VeriEski, satir.Ciro, satir.FisSayisi));
        Assert.NotNull(satir.SonVeri);
        // The owner's phone paired with the head office gets the same report.
        var tel = await TelefonTestleri.Eslestir(m, merkez);
        var gun = DateTime.Today.ToString("yyyy-MM-dd");
        var y = await tel.Yanit(tel.Iste("sube_rapor", new { bas = gun, bit = gun }));
        var s = y.Sonuc!["subeler"]!.AsArray().Single()!;
        Assert.Equal(("tamam", "02", "Çarşı", satis.Toplam, 1), (y.Durum, (string?)s["Kod"], (string?)s["Ad"], (decimal)s["Ciro"]!, (int)s["FisSayisi"]!));

        // Withdrawing a join request locally, then joining again with the same code.
        var davet = await gm.SubeDavetEt("03", "Sahil", false);
        var z2 = sube2.Servis<IZincirServisi>();
        await z2.Katil(davet.Kod);
        await z2.KatilimdanVazgec();
        Assert.Null((await z2.Durum()).Katilim);
        await z2.Katil(davet.Kod);
        await gm.KatilimiOnayla(davet.Kod, true);
        Assert.Equal(ZincirRolu.Sube, (await z2.Esitle()).Rol);

        // The trial allows two branches: a third is refused, inviting a member again is not.
        Assert.Equal(2, (await gm.Durum()).SubeSiniri);
        Assert.Contains("en fazla 2 şube", (await Assert.ThrowsAsync<IslemHatasi>(() => gm.SubeDavetEt("04", "Yeni", false))).Message);
        var yeniden = await gm.SubeDavetEt("02", "Çarşı", true);
        await gm.DavetSil(yeniden.Kod);
        Assert.DoesNotContain((await gm.Durum()).Davetler, d => d.Kod == yeniden.Kod);
    }

    [Fact]
    public async Task Cikarma_ayrilma_ret_ve_kurtarma()
    {
        await using var m = await Stand.Baslat();
        await using var merkez = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        await using var sube = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        await using var sube2 = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var gm = merkez.Servis<IZincirServisi>();
        var kurulum = await gm.Kur("Test Zinciri", true, "Merkez mağaza");
        var z = await Katil(gm, sube, "02", "Çarşı");
        var z2 = await Katil(gm, sube2, "03", "Sahil");

        // A removed branch learns it on its next sync; joining again, it can be refused.
        await gm.SubeCikar("03");
        Assert.DoesNotContain((await gm.Durum()).Subeler, s => s.Kod == "03");
        var cikarilan = await z2.Esitle();
        Assert.Equal(ZincirRolu.Yok, cikarilan.Rol);
        Assert.Contains("çıkarıldı", cikarilan.SonDurum);
        var davet = await gm.SubeDavetEt("03", "Sahil", true);
        await z2.Katil(davet.Kod);
        await gm.KatilimiOnayla(davet.Kod, false);
        var red = await z2.Esitle();
        Assert.Equal((ZincirRolu.Yok, "reddedildi"), (red.Rol, red.Katilim!.Durum));

        await z.Ayril();
        Assert.Equal(ZincirRolu.Yok, (await z.Durum()).Rol);
        Assert.Equal(["01"], (await gm.Esitle()).Subeler.Select(s => s.Kod));

        // Recovery: the first code stops working once a new one is made; with the new code the
        // former branch becomes the head office and the old head office drops out.
        var kod = await gm.YeniKurtarmaKodu();
        await Assert.ThrowsAsync<IslemHatasi>(() => z.Kurtar(kurulum.ZincirId, kurulum.KurtarmaKodu));
        await z.Kurtar(kurulum.ZincirId.ToUpperInvariant(), kod);
        var yeni = await z.Durum();
        Assert.Equal((ZincirRolu.GenelMerkez, "01", true), (yeni.Rol, yeni.SubeKodu, yeni.MerkezSatisYapar));
        Assert.Equal(ZincirRolu.Yok, (await gm.Esitle()).Rol);
    }
}
