/*
 * Runs a freshly started till server end to end: each test starts one through TestSunucusu,
 * reaches its services through typed proxies on RPC clients, and checks the results and the
 * exceptions they raise. IslemHatasi marks a refused operation, OturumHatasi a missing session and
 * YetkiHatasi a missing right. Most tests rely on the default start, which runs the first setup
 * and logs the admin client in; those passing kur: false see a server before setup or one opened
 * on a prepared database. Every test disposes its server with await using, which disposes its
 * clients, stops the server and deletes its data folder, so tests share no state.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;
using Microsoft.Data.Sqlite;

namespace IxriRaKasa.Tests.Sunucu;

/// <summary>The till server's setup, login, users, settings, licence and database jobs, over RPC.</summary>
public class SunucuTestleri
{
    [Fact]
    public async Task Kurulumdan_once_saglik_ve_bilgi_yanit_verir()
    {
        // With kur: false no setup or login has happened, so the health check and the info call
        // must both answer without a session.
        await using var t = await TestSunucusu.Baslat(kur: false);
        Assert.True(await t.Istemci.Saglikli(TimeSpan.FromSeconds(4)));
        var bilgi = await t.Servis<IOturumServisi>().Bilgi();
        Assert.True(bilgi.KurulumGerekli);
        Assert.Equal("test", bilgi.Surum);

        // A port that was free a moment ago has nothing listening, so the health check returns
        // false within its two-second wait instead of throwing.
        using var bos = new RpcIstemci($"http://127.0.0.1:{TestSunucusu.BosPort()}", null);
        Assert.False(await bos.Saglikli(TimeSpan.FromSeconds(2)));
    }

    /// <summary>
    /// Runs once without and once with sample data; the product count is non-zero exactly when
    /// sample data was asked for.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Kurulum_giris_ve_cikis(bool ornekVeri)
    {
        await using var t = await TestSunucusu.Baslat(ornekVeri: ornekVeri);
        var oturum = t.Servis<IOturumServisi>();
        var bilgi = await oturum.Bilgi();
        Assert.False(bilgi.KurulumGerekli);
        Assert.Equal(TestSunucusu.Firma, bilgi.FirmaAdi);
        // The product search is what the till's product page calls first.
        var urunler = await t.Servis<IUrunServisi>().Ara(new UrunFiltre());
        Assert.Equal(ornekVeri, urunler.Count > 0);
        // Setup is one-time: a second attempt on an installed server is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => oturum.Kur(new KurulumBilgi { FirmaAdi = "İkinci", YoneticiSifre = "12345" }));

        // A wrong password gets the message that does not say which of the two fields was wrong.
        var yanlis = await Assert.ThrowsAsync<IslemHatasi>(() => t.Oturum("admin", "yanlis-sifre"));
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", yanlis.Message);
        Assert.Contains(await oturum.GirisKullanicilari(), k => k.KullaniciAdi == "admin");

        // After logout the same client's token no longer opens a session, so a call needing one
        // fails with OturumHatasi rather than YetkiHatasi.
        await oturum.Cikis();
        await Assert.ThrowsAsync<OturumHatasi>(() => t.Servis<IKullaniciServisi>().Liste());
    }

    [Fact]
    public async Task Kullanici_yetki_sifre_onay_silme_ve_loglar()
    {
        await using var t = await TestSunucusu.Baslat();
        var kullanicilar = t.Servis<IKullaniciServisi>();
        // Save returns the new user's id, which is used at the end to delete the user and check
        // that the list no longer holds it.
        int id = await kullanicilar.Kaydet(new Kullanici { AdSoyad = "Ayşe Kasiyer", KullaniciAdi = "ayse", Yetkiler = Yetki.Kasiyer }, "1234");

        var kasiyer = t.YeniIstemci();
        Assert.Equal(Yetki.Kasiyer, (await TestSunucusu.Giris(kasiyer, "ayse", "1234")).Kullanici.Yetkiler);
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.Servis<IKullaniciServisi>().Liste());
        await kasiyer.Servis<IOturumServisi>().SifreDegistir("1234", "5678");
        // The old client is replaced by a fresh login with the new password, which also proves the
        // change took effect.
        kasiyer = await t.Oturum("ayse", "5678");

        // A supervisor's password lends the cashier a right that approvals may grant: the
        // cancel call then gets past the right check and fails only on the unknown receipt.
        var satis = kasiyer.Servis<ISatisServisi>();
        await Assert.ThrowsAsync<YetkiHatasi>(() => satis.Iptal(999, "deneme"));
        Assert.True(await kasiyer.Servis<IOturumServisi>().YoneticiOnayi("admin", TestSunucusu.AdminSifre, Yetki.FisIptal));
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => satis.Iptal(999, "deneme"));
        Assert.Equal("Fiş bulunamadı.", h.Message);
        // The cashier's own password does not refill the guess budget: the fifth wrong guess
        // locks approvals, a right one included.
        var onay = kasiyer.Servis<IOturumServisi>();
        for (int i = 0; i < 4; i++) Assert.False(await onay.YoneticiOnayi("admin", "yanlis", Yetki.FisIptal));
        Assert.False(await onay.YoneticiOnayi("ayse", "5678", Yetki.FisIptal));
        Assert.False(await onay.YoneticiOnayi("admin", "yanlis", Yetki.FisIptal));
        // Once locked, the call throws IslemHatasi instead of returning, even for the correct
        // password that returned true above.
        await Assert.ThrowsAsync<IslemHatasi>(() => onay.YoneticiOnayi("admin", TestSunucusu.AdminSifre, Yetki.FisIptal));

        // A user manager without the administrator right can neither change nor delete an administrator.
        var admin = (await kullanicilar.Liste()).Single(k => k.KullaniciAdi == "admin");
        // Saves a user holding only the user-management right and returns a client already logged
        // in as that user.
        var yonetmen = (await t.Kullanici("yonetmen", Yetki.Kullanicilar)).Servis<IKullaniciServisi>();
        // Even resaving the administrator under the same name with a new password is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => yonetmen.Kaydet(new Kullanici { Id = admin.Id, AdSoyad = admin.AdSoyad, KullaniciAdi = "admin", Yetkiler = Yetki.Kullanicilar }, "9999"));
        await Assert.ThrowsAsync<IslemHatasi>(() => yonetmen.Sil(admin.Id));

        // Deletes through the admin client, whose own session stays valid.
        await kullanicilar.Sil(id);
        // Deleting a user ends their open sessions.
        await Assert.ThrowsAsync<OturumHatasi>(() => kasiyer.Servis<IOturumServisi>().Cikis());
        Assert.DoesNotContain(await kullanicilar.Liste(), k => k.Id == id);

        // The window from today's midnight to tomorrow's covers everything this test did; the
        // third argument is left null.
        var loglar = (await kullanicilar.Loglar(DateTime.Today, DateTime.Today.AddDays(1), null)).Select(l => l.Islem).ToList();
        Assert.Contains("Kullanıcı eklendi", loglar);
        Assert.Contains("Şifre değiştirildi", loglar);
        Assert.Contains("Yönetici onayı", loglar);
        Assert.Contains("Kullanıcı silindi", loglar);
    }

    [Fact]
    public async Task Ayarlar_logo_ve_etiket_sablonlari_saklanir()
    {
        await using var t = await TestSunucusu.Baslat();
        var ayar = t.Servis<IAyarServisi>();
        var a = await ayar.Getir();
        a.Firma.FirmaAdi = "Yeni Market";
        a.Fis.AltMetin = "Yine bekleriz";
        await ayar.Kaydet(a);
        var okunan = await ayar.Getir();
        // Both sections round-trip, and the new company name also reaches the info call.
        Assert.Equal(("Yeni Market", "Yine bekleriz"), (okunan.Firma.FirmaAdi, okunan.Fis.AltMetin));
        Assert.Equal("Yeni Market", (await t.Servis<IOturumServisi>().Bilgi()).FirmaAdi);
        // A name of only whitespace counts as empty and is refused with this message.
        okunan.Firma.FirmaAdi = " ";
        Assert.Equal("Firma adı boş olamaz.", (await Assert.ThrowsAsync<IslemHatasi>(() => ayar.Kaydet(okunan))).Message);

        // The content is arbitrary; the test checks that the bytes come back unchanged and that
        // saving null clears the logo.
        byte[] logo = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        await ayar.LogoKaydet(logo);
        Assert.Equal(logo, await ayar.Logo());
        await ayar.LogoKaydet(null);
        Assert.Null(await ayar.Logo());

        await ayar.EtiketSablonlariKaydet([new EtiketSablonu { Ad = "Raf etiketi", Genislik = 58, Yukseklik = 40 }]);
        var s = Assert.Single(await ayar.EtiketSablonlari());
        Assert.Equal(("Raf etiketi", 58d), (s.Ad, s.Genislik));
    }

    [Fact]
    public async Task Yeni_veritabaninda_deneme_suruyor_uydurma_anahtar_reddedilir()
    {
        await using var t = await TestSunucusu.Baslat();
        var lisans = t.Servis<ILisansServisi>();
        var d = await lisans.Durum();
        Assert.Equal(LisansTuru.Demo, d.Tur);
        Assert.True(d.SatisAcik);
        Assert.InRange(d.KalanGun, 1, 15);
        // A made-up key is refused and leaves the licence type unchanged.
        await Assert.ThrowsAsync<IslemHatasi>(() => lisans.Etkinlestir("SZL1-UYDURMA.ANAHTAR"));
        Assert.Equal(LisansTuru.Demo, (await lisans.Durum()).Tur);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public async Task Eski_surum_veritabani_4e_yukseltilir(int surum)
    {
        // An older database: the schema without the chain section (and before 3 without
        // GelirGider.Belge), with a user holding only UrunGirisi.
        var klasor = TestSunucusu.YeniKlasor();
        // The server is later started on this folder and finds this file, so the old user created
        // below can log in.
        var yol = Path.Combine(klasor, "ixrira-kasa.db");
        new Vt(yol).Hazirla();
        // Pooling=False makes disposing the connection close the file, so the server opens it with
        // no leftover handle; the same holds at the check connection.
        using (var c = new SqliteConnection("Data Source=" + yol + ";Pooling=False"))
        {
            // Dropping the three chain tables and, below version 3, the Belge column rolls the
            // schema back; the final assertions show the upgrade recreates both.
            c.Execute("DROP TABLE Sube; DROP TABLE SubeGunOzeti; DROP TABLE ZincirPaket;");
            if (surum < 3) c.Execute("ALTER TABLE GelirGider DROP COLUMN Belge");
            c.Execute("INSERT INTO Kullanici(AdSoyad,KullaniciAdi,SifreHash,Yetkiler,OlusturmaTarihi) VALUES('Eski','eski',@S,1,'2024-01-01 00:00:00')",
                new { S = SifreYardimci.Hashle("1234") });
            // The version stored here decides which upgrade steps run on start; for example 1 runs
            // every step up to 4.
            c.Execute($"PRAGMA user_version={surum}");
        }

        // kur: false because the prepared database already holds a user, who logs in on the
        // not-yet-authenticated admin client.
        await using var t = await TestSunucusu.Baslat(kur: false, klasor: klasor);
        var giris = await TestSunucusu.Giris(t.Istemci, "eski", "1234");
        // Step 1→2 gives product-image rights to holders of product entry.
        Assert.Equal(surum < 2 ? Yetki.UrunGirisi | Yetki.UrunResmi : Yetki.UrunGirisi, giris.Kullanici.Yetkiler);
        using var v = new SqliteConnection("Data Source=" + yol + ";Pooling=False");
        Assert.Equal(4L, v.ExecuteScalar<long>("PRAGMA user_version"));
        Assert.Equal(3L, v.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('Sube','SubeGunOzeti','ZincirPaket')"));
        Assert.Contains("Belge", v.Query<string>("SELECT name FROM pragma_table_info('GelirGider')"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Cikis_yedegi_ayar_aciksa_alinir(bool acik)
    {
        await using var t = await TestSunucusu.Baslat();
        var ayar = t.Servis<IAyarServisi>();
        var a = await ayar.Getir();
        a.Yedek.CikistaYedek = acik;
        await ayar.Kaydet(a);

        // Called on the server object directly, not over RPC; it yields null when the setting is
        // off and otherwise a record of the written file.
        var yedek = await t.Sunucu.KapanirkenYedekle();
        Assert.Equal(acik, yedek != null);
        // The backup lands in the Yedekler subfolder of the data folder, under a name ending in
        // -cikis.db.
        if (yedek != null) Assert.True(File.Exists(Path.Combine(t.Klasor, "Yedekler", yedek.Ad)) && yedek.Ad.EndsWith("-cikis.db"));
    }
}
