/*
 * Exercises the server's head-office features against the server that Stand.Baslat runs:
 * registration and its kept secret, support tickets, error reports, cloud backup, signed commands,
 * and the replies when no head-office address is set. Most tests start that server first and pass
 * its Adres to TestSunucusu.Baslat. They then use Yokla to wake the server's head-office loop and
 * poll until either side shows the expected state, because that exchange runs in the background.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRaKasa.Tests.Sunucu;
using Stand = MerkezSunucusu.MerkezSunucusu;

namespace IxriRaKasa.Tests.Merkez;

/// <summary>The head-office jobs (support, error reports, link) with the server pointed at the
/// head-office stand-in (stubs/MerkezSunucusu).</summary>
public class MerkezTestleri
{
    /// <summary>Wakes the server's head-office loop (a yokla, then the error reports) and waits until
    /// the condition holds.</summary>
    internal static async Task Yokla(TestSunucusu t, Func<Task<bool>> kosul)
    {
        // Release wakes the loop waiting on _uyandir, so a round runs without waiting for its next
        // turn.
        t.Sunucu.Baglam.Merkez!._uyandir.Release();
        await Bekle(kosul);
    }

    internal static async Task Bekle(Func<Task<bool>> kosul, int saniye = 30)
    {
        // Polls every 100 ms on the wall clock. The condition is checked before the deadline, so
        // one that holds at the last check still passes, while one still false after saniye
        // seconds throws TimeoutException.
        for (var son = DateTime.Now.AddSeconds(saniye); !await kosul(); await Task.Delay(100))
            if (DateTime.Now > son) throw new TimeoutException("Beklenen durum " + saniye + " saniyede oluşmadı.");
    }

    [Fact]
    public async Task Kayit_yoklama_ve_gizli_yeniden_baslatmada_korunur()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var destek = t.Servis<IDestekServisi>();
        await Yokla(t, async () => (await destek.Durum()).Bagli);
        var k = Assert.Single(m.Kurulumlar());
        // One installation with one registration, carrying the firm name and a Demo licence type.
        Assert.Equal((1, TestSunucusu.Firma, "Demo"), (k.KayitSayisi, k.Bilgi!["firma"]!.ToString(), k.Bilgi["lisans_tur"]!.ToString()));
        // The secret is kept protected (DPAPI, here the stand-in under stubs/), never in plain text.
        var gizli = await t.Sunucu.Baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>("SELECT Deger FROM Ayar WHERE Anahtar='merkez_gizli'"));
        Assert.StartsWith("DPAPI1:", gizli);

        await t.Sunucu.DisposeAsync();
        // kur: false reopens the same folder without setting up again, so the second server starts
        // with only what the first one stored.
        await using var t2 = await TestSunucusu.Baslat(kur: false, klasor: t.Klasor, merkezAdresi: m.Adres);
        await TestSunucusu.Giris(t2.Istemci, "admin", TestSunucusu.AdminSifre);
        Assert.Empty(await t2.Servis<IDestekServisi>().Talepler());
        // Talepler succeeding and the count staying at 1 show that the stored secret was reused
        // and no new registration was made.
        Assert.Equal(1, Assert.Single(m.Kurulumlar()).KayitSayisi);
    }

    [Fact]
    public async Task Destek_talebi_ek_yanit_ve_kapatma()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var destek = t.Servis<IDestekServisi>();
        byte[] resim = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var id = await destek.TalepAc(new YeniDestekTalebi { Konu = "Yazıcı", Kategori = "Donanım", Metin = "Fiş çıkmıyor", Ek = resim, EkAdi = "fis.png" });
        m.DestekYaniti(id, "Kağıdı kontrol edin.");
        // Waits until the head office's reply reaches the server as one unread answer.
        await Yokla(t, async () => (await destek.Durum()).OkunmamisYanit == 1);
        await destek.Yanitla(id, "Düzeldi, teşekkürler.", null, null);

        var talep = await destek.Talep(id);
        Assert.Equal(("Yazıcı", "acik"), (talep.Konu, talep.Durum));
        // The order is customer, head office, customer: the ticket text, the head-office reply,
        // then the admin's reply.
        Assert.Equal(["musteri", "ixrira", "musteri"], talep.Mesajlar.Select(x => x.Yazan));
        Assert.Equal("Yönetici", talep.Mesajlar[2].Ad);
        Assert.Equal("fis.png", talep.Mesajlar[0].EkAdi);
        // The attachment sits on the first message and is read back byte for byte through that
        // message's Id.
        Assert.Equal(resim, await destek.Ek(talep.Mesajlar[0].Id));

        await destek.TalepKapat(id);
        Assert.Equal("kapali", Assert.Single(await destek.Talepler()).Durum);
        // Empty subject and an attachment over 3 MB are refused before anything is sent.
        await Assert.ThrowsAsync<IslemHatasi>(() => destek.TalepAc(new YeniDestekTalebi { Konu = " ", Metin = "x" }));
        // 3_145_729 is 3 × 1024 × 1024 + 1, one byte over the limit.
        await Assert.ThrowsAsync<IslemHatasi>(() => destek.Yanitla(id, "x", new byte[3_145_729], "b.png"));
    }

    [Fact]
    public async Task Hata_raporlari_anonim_ve_sunucudan_merkeze_ulasir()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        // A till that is not logged in reports twice the same error, once with an e-mail address.
        HataKaydi Kayit(string mesaj) => new() { Kaynak = "Kasa", Tur = "System.IO.IOException", Mesaj = mesaj, Ayrinti = "at Kasa.Yaz()", Surum = "test" };
        // YeniIstemci gives a client that has not logged in, and the two messages differ only in
        // e-mail address and number.
        await t.YeniIstemci().Servis<IDestekServisi>().HataBildir([Kayit("ali@ornek.com için 12 numaralı dosya yazılamadı"), Kayit("veli@ornek.com için 7 numaralı dosya yazılamadı")]);
        // An unexpected error inside an RPC call is reported by the server itself.
        await Assert.ThrowsAnyAsync<Exception>(() => t.Servis<IDestekServisi>().TalepAc(null!));

        // TalepAc(null!) above makes the server fail with a NullReferenceException, which it
        // reports under a "Sunucu · " source. The till's two reports arrive merged into one, so
        // exactly two entries are expected.
        await Yokla(t, () => Task.FromResult(m.Kurulumlar().SingleOrDefault()?.Hatalar.Length == 2));
        var hatalar = m.Kurulumlar().Single().Hatalar;
        var kasa = Assert.Single(hatalar, h => h["kaynak"]!.ToString() == "Kasa");
        Assert.Equal(2, (int)kasa["adet"]!);
        // The merged entry counts 2, and its text no longer holds the e-mail domain.
        Assert.DoesNotContain("@ornek.com", kasa["mesaj"]!.ToString());
        Assert.Contains(hatalar, h => h["kaynak"]!.ToString().StartsWith("Sunucu · ") && h["tur"]!.ToString() == typeof(NullReferenceException).FullName);
    }

    [Fact]
    public async Task Bulut_yedek_lisanssiz_reddedilir_sahte_komut_uygulanmaz()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var yedek = t.Servis<IYedekServisi>();
        var durum = await yedek.BulutDurum();
        Assert.False(durum.Hizmet);
        Assert.False(string.IsNullOrEmpty(durum.Mesaj));
        // With a key the head office cannot accept, the service stays refused and a backup ends in its message.
        await t.Sunucu.Baglam.Vt.Yaz((c, tx) => c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('lisans','SZL1-gecersiz')", null, tx));
        Assert.False((await yedek.BulutDurum()).Hizmet);
        await yedek.BulutaYedekle();
        // SonucNo grows with each finished backup, so waiting for it to pass the earlier value
        // waits for this backup's outcome.
        await Bekle(async () => (await yedek.BulutDurum()).SonucNo > durum.SonucNo);
        Assert.True((await yedek.BulutDurum()).SonucHata);
        // A backup folder that cannot hold the work folder fails that backup only; the next one starts.
        var klasor = t.Sunucu.Baglam.YedekKlasoru;
        if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
        // A file with the backup folder's name keeps the folder from being created for this
        // backup.
        File.WriteAllText(klasor, "");
        var onceki = (await yedek.BulutDurum()).SonucNo;
        await yedek.BulutaYedekle();
        await Bekle(async () => (await yedek.BulutDurum()).SonucNo > onceki);
        File.Delete(klasor);
        await yedek.BulutaYedekle();
        // onceki + 1 means that both backups started after the file was put in place have
        // finished.
        await Bekle(async () => (await yedek.BulutDurum()).SonucNo > onceki + 1);

        // A command signed with any key but the maker's is answered "hata" and not carried out.
        var no = m.Kurulumlar().Single().No;
        // URL-safe Base64 without padding, used for both the body and the signature.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var govde = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["k"] = no, ["id"] = "k1", ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["tur"] = "mesaj",
            ["v"] = new JsonObject { ["baslik"] = "Sahte", ["metin"] = "Uygulanmamalı" },
        }.ToJsonString()));
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The token is "SZK1-" + body + "." + signature, with the signature made over "SZK1." +
        // body using a P-256 key generated here.
        m.KomutEkle(no, "c1", $"SZK1-{govde}.{B64(anahtar.SignData(Encoding.ASCII.GetBytes("SZK1." + govde), HashAlgorithmName.SHA256))}");
        await Yokla(t, () => Task.FromResult(m.Kurulumlar().Single().Sonuclar.Length == 1));
        var sonuc = m.Kurulumlar().Single().Sonuclar.Single();
        Assert.Equal(("c1", "hata"), ((string?)sonuc["komut"], (string?)sonuc["durum"]));
        // The command asked the till to show a message, and none appears.
        Assert.Empty((await t.Servis<IDestekServisi>().Durum()).Mesajlar);
    }

    [Fact]
    public async Task Merkez_adresi_yokken_servisler_mesajla_yanit_verir()
    {
        await using var t = await TestSunucusu.Baslat();
        var destek = t.Servis<IDestekServisi>();
        var canli = t.Servis<ICanliServisi>();
        var zincir = t.Servis<IZincirServisi>();
        Assert.False((await destek.Durum()).Etkin);
        Assert.False((await zincir.Durum()).MerkezAcik);
        Assert.Empty(await canli.Mesajlarim());
        await canli.Olay("cekmece", "");
        // The status calls answer with their flags off and Olay is accepted, while each of these
        // calls throws IslemHatasi whose message contains "bağlantısı".
        foreach (var cagri in new Func<Task>[]
                 {
                     () => destek.Talepler(), () => canli.EslesmeKodu(), () => canli.OnayIste(Yetki.FisIptal, "Fiş iptali", null, null),
                     () => zincir.Kur("Zincir", false, null), () => t.Servis<IYedekServisi>().BulutDurum(),
                 })
            Assert.Contains("bağlantısı", (await Assert.ThrowsAsync<IslemHatasi>(cagri)).Message);
    }
}
