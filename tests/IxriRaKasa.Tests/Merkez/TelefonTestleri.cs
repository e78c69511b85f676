/*
 * Plays the owner's phone through the Telefon object that the head-office server returns on
 * pairing, against a TestSunucusu pointed at that head office. Eslestir must run first in each
 * test: it pairs from the till's QR text and waits until the server reports a phone and watching.
 * The phone then sends signed requests with Iste, reads answers with Yanit, decides approvals with
 * Karar and reads the live feed with Akis. The tests check the till's side through its services,
 * its session and its database.
 */
using System.Text.Json.Nodes;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRaKasa.Tests.Sunucu;
using MerkezSunucusu;
using Microsoft.Data.Sqlite;
using Stand = MerkezSunucusu.MerkezSunucusu;

namespace IxriRaKasa.Tests.Merkez;

/// <summary>The owner's phone through the head-office stand-in: pairing, signed requests, approvals
/// and the live feed.</summary>
public class TelefonTestleri
{
    /// <summary>Pairs a phone from the till's QR text and waits until the server's next yokla
    /// reports it watching.</summary>
    internal static async Task<Telefon> Eslestir(Stand m, TestSunucusu t, string ad = "Patron")
    {
        // The pairing code is asked for through the test's logged-in client, and its QrMetni is
        // what the phone would scan.
        var e = await t.Servis<ICanliServisi>().EslesmeKodu();
        var tel = m.TelefonEslestir(e.QrMetni, ad);
        var merkez = t.Sunucu.Baglam.Merkez!;
        // The server sees the pairing only on its next head-office round, so Yokla wakes that
        // round and waits for both TelefonSayisi and Izleniyor.
        await MerkezTestleri.Yokla(t, () => Task.FromResult(merkez.TelefonSayisi > 0 && merkez.Izleniyor));
        return tel;
    }

    /// <summary>
    /// Records a one-line cash sale with exactly price × quantity received.
    /// </summary>
    internal static Task<SatisSonuc> Sat(RpcIstemci i, Urun u, decimal miktar = 1) =>
        i.Servis<ISatisServisi>().Kaydet(new SatisKayit
        {
            Nakit = u.SatisFiyati1 * miktar, AlinanPara = u.SatisFiyati1 * miktar,
            Satirlar = [new SatisSatirKayit { UrunId = u.Id, Barkod = u.Barkod, UrunAdi = u.Ad, Miktar = miktar, BirimFiyat = u.SatisFiyati1, KdvOrani = u.KdvOrani }],
        });

    /// <summary>Sends the requests together and checks that each gets a signed "tamam" answer that passes its check.</summary>
    static async Task Yanitlar(Telefon tel, params (string Tur, object Veri, Func<JsonNode, bool> Dogru)[] istekler)
    {
        // ToList sends every request before any answer is awaited; the answers are then read in
        // request order.
        var idler = istekler.Select(x => tel.Iste(x.Tur, x.Veri)).ToList();
        for (var i = 0; i < idler.Count; i++)
        {
            var y = await tel.Yanit(idler[i]);
            // Each answer needs a "tamam" status, a valid MAC and the caller's condition, and the
            // failure message carries the request type and the answer JSON.
            Assert.True(y.Durum == "tamam" && y.MacDogru && istekler[i].Dogru(y.Sonuc!), istekler[i].Tur + ": " + y.Sonuc!.ToJsonString());
        }
    }

    /// <summary>
    /// A missing key makes this throw instead of returning an empty array, which fails the caller's
    /// check.
    /// </summary>
    static JsonArray D(JsonNode n, string ad) => n[ad]!.AsArray();

    [Fact]
    public async Task Eslesme_izinler_imza_ve_kasaya_mesaj()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var canli = t.Servis<ICanliServisi>();
        var tel = await Eslestir(m, t);
        var cihaz = Assert.Single(await canli.Telefonlar());
        // A newly paired phone has the price right by default.
        Assert.Equal(("Patron", true), (cihaz.Ad, cihaz.Yetkiler!.Fiyat));
        await canli.TelefonYetkileriKaydet(cihaz.Id, new TelefonYetkileri { Fiyat = false });
        Assert.False(Assert.Single(await canli.Telefonlar()).Yetkiler!.Fiyat);

        // Without the phone's right the request is refused, in a signed answer; a bad signature gets
        // an unsigned refusal.
        var fiyat = await tel.Yanit(tel.Iste("fiyat", new { id = 1, satis1 = 5 }));
        Assert.Equal(("hata", true), (fiyat.Durum, fiyat.MacDogru));
        Assert.Contains("fiyat değiştirme izni yok", fiyat.Sonuc!["hata"]!.ToString());
        var sahte = await tel.Yanit(tel.Iste("izinler", imzaBoz: true));
        Assert.Equal(("hata", null), (sahte.Durum, sahte.Mac));
        Assert.Contains("imzası doğrulanamadı", sahte.Sonuc!["hata"]!.ToString());

        // A message for every till reaches this till once.
        await Yanitlar(tel, ("mesaj", new { metin = "Kasayı sayıp kapatın" }, _ => true));
        Assert.Equal(("Patron", "Kasayı sayıp kapatın"), Assert.Single(await canli.Mesajlarim()) is var k ? (k.Gonderen, k.Metin) : default);
        // Reading the message consumes it, so a second call returns none.
        Assert.Empty(await canli.Mesajlarim());

        await canli.TelefonKaldir(cihaz.Id);
        Assert.Empty(await canli.Telefonlar());
    }

    [Fact]
    public async Task Telefon_raporlari_ve_listeleri_yanitlanir()
    {
        await using var m = await Stand.Baslat();
        // ornekVeri loads the sample products and customers that the lookups below rely on.
        await using var t = await TestSunucusu.Baslat(ornekVeri: true, merkezAdresi: m.Adres);
        var urunler = await t.Servis<IUrunServisi>().Ara(new UrunFiltre());
        var urun = urunler.First(u => u.SatisFiyati1 > 0);
        var satis = await Sat(t.Istemci, urun, 2);
        // A day end, a customer's debt, products added a month ago (dead stock needs an older card) and a low-margin product.
        var gs = await t.Servis<IKasaServisi>().GunSonuYap(satis.Toplam, 0, "Akşam");
        var mus = (await t.Servis<ICariServisi>().Liste(new CariFiltre())).First();
        await t.Servis<ICariServisi>().Islem(new CariIslemIstek { CariId = mus.Id, Tur = CariHareketTur.BorcEkle, Tutar = 75 });
        // Writes straight to the SQLite file with pooling off, so the connection really closes on
        // dispose; every product's creation date is set 30 days back.
        using (var v = new SqliteConnection("Data Source=" + Path.Combine(t.Klasor, "ixrira-kasa.db") + ";Pooling=False"))
            v.Execute("UPDATE Urun SET OlusturmaTarihi=@T", new { T = DateTime.Now.AddDays(-30) });
        // A stock-tracked product in stock, other than the one sold, which dead stock should list.
        var olu = urunler.First(u => u.Id != urun.Id && u.StokTakibi && u.Stok > 0);
        // Bought for over 90 % but under 100 % of its first sale price, so it makes only a small
        // profit.
        var dusuk = urunler.First(u => u.AlisFiyati > u.SatisFiyati1 * 0.9m && u.AlisFiyati < u.SatisFiyati1);
        var admin = Assert.Single(await t.Servis<IKullaniciServisi>().Liste()).Id;
        var tel = await Eslestir(m, t);
        // Reports are asked for today only, in yyyy-MM-dd form.
        var gun = DateTime.Today.ToString("yyyy-MM-dd");
        static bool Var(JsonNode y, string ad, Func<JsonNode, bool> kosul) => D(y, ad).Any(x => kosul(x!));
        // Each tuple is a request type, its data and the check on its answer. The ciro and fis
        // figures expect exactly the one sale made above, and the veresiye total expects only the
        // 75 debt. olu_stok asked for 3 days answers with 7 and lists the older product but not
        // the one sold today, and dusuk_kar must list only margins under 10.
        await Yanitlar(tel,
            ("izinler", new { }, y => (bool)y["izinler"]!["Personel"]!),
            ("rapor", new { bas = gun, bit = gun }, y => (decimal)y["ciro"]! == satis.Toplam && (int)y["fis"]! == 1),
            ("fis", new { id = satis.Id }, y => (decimal)D(y, "kalemler").Single()!["miktar"]! == 2),
            ("fisler", new { }, y => (string?)D(y, "fisler").Single()!["fis_no"] == satis.FisNo),
            ("stok", new { }, y => D(y, "urunler").Count > 0 && D(y, "urunler").All(u => (bool)u!["kritik"]!)),
            ("urun_ara", new { ara = urun.Barkod }, y => (int)D(y, "urunler").Single()!["id"]! == urun.Id),
            ("urun", new { id = urun.Id }, y => (string?)y["barkod"] == urun.Barkod),
            ("urun_getir", new { barkod = urun.Barkod }, y => (int)y["urun"]!["id"]! == urun.Id),
            ("urun_liste", new { adet = 5 }, y => (int)y["toplam"]! == urunler.Count && D(y, "urunler").Count == 5),
            ("urun_bilgi", new { }, y => D(y, "kategoriler").Count > 0),
            ("veresiye", new { }, y => (string?)y["firma"] == TestSunucusu.Firma && (decimal)y["toplam"]! == 75
                && Var(y, "kayitlar", k => (int)k["id"]! == mus.Id && (string?)k["ad"] == mus.Ad && (decimal)k["bakiye"]! == 75)),
            ("masraf_bilgi", new { }, y => D(y, "giderKategorileri").Count > 0 && D(y, "kasalar").Count == 1),
            ("siparis", new { }, y => D(y, "gruplar").Count > 0),
            ("kasiyer", new { }, y => D(y, "kasiyerler").Any(k => (string?)k!["ad"] == "Yönetici")),
            ("kasiyer", new { id = admin, bas = gun, bit = gun }, y => (string?)y["ad"] == "Yönetici" && (int)y["fis_adedi"]! == 1 && (decimal)y["ciro"]! == satis.Toplam),
            ("islem_kaydi", new { gun }, y => D(y, "kayitlar").Any(k => (string?)k!["Islem"] == "Giriş")),
            ("gunsonlari", new { }, y => D(y, "kayitlar").Single()! is var g && (int)g["Id"]! == gs.Id && (decimal)g["ToplamSatis"]! == satis.Toplam && (int)g["FisSayisi"]! == 1),
            ("uyari_ayar", new { }, y => (int)y["IndirimYuzde"]! == 10),
            ("aylik", new { }, y => D(y, "aylar").Count == 12),
            ("olu_stok", new { gun = 3 }, y => (int)y["gun"]! == 7 && Var(y, "sonuclar", u => (int)u["Id"]! == olu.Id) && !Var(y, "sonuclar", u => (int)u["Id"]! == urun.Id)),
            ("dusuk_kar", new { esik = 10 }, y => Var(y, "sonuclar", u => (int)u["id"]! == dusuk.Id) && D(y, "sonuclar").All(u => (decimal)u!["karOran"]! < 10)));
        // A receipt that does not exist, and the branch report outside a chain, are answered with their message.
        foreach (var (tur, hata) in new[] { ("fis", "Fiş bulunamadı."), ("sube_rapor", "Şube raporu yalnızca genel merkezde alınabilir.") })
            Assert.Equal(("hata", hata), await tel.Yanit(tel.Iste(tur, new { fis = "YOK" })) is var y ? (y.Durum, (string?)y.Sonuc!["hata"]) : default);
    }

    [Fact]
    public async Task Telefon_fiyat_masraf_urun_ve_stok_kaydeder()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(ornekVeri: true, merkezAdresi: m.Adres);
        var urunServisi = t.Servis<IUrunServisi>();
        // A stock-tracked product with a price, whose stock several of the requests below change.
        var urun = (await urunServisi.Ara(new UrunFiltre())).First(u => u.StokTakibi && u.SatisFiyati1 > 0);
        var tel = await Eslestir(m, t);
        // The answers depend on the requests being carried out in the order sent: the fire check
        // expects the five units from mal_kabul to be added already, giving the original stock + 5
        // − 1.
        await Yanitlar(tel,
            ("fiyat", new { id = urun.Id, satis1 = 99.5 }, y => (decimal)y["satis1"]! == 99.5m),
            ("masraf", new { tutar = 150, kategori = "Temizlik", aciklama = "Deterjan", odeme = "kart" }, y => (int)y["id"]! > 0),
            ("urun_kaydet", new { ad = "TELEFONDAN ÜRÜN", satis1 = 12, birim = "ADET", stok = 4 }, y => (string?)y["urun"]!["ad"] == "TELEFONDAN ÜRÜN"),
            ("urun_toplu", new { urunler = new object[] { new { barkod = urun.Barkod, asgari = 9 }, new { ad = "TOPLU YENİ", satis1 = 3 } } },
                y => (int)y["eklenen"]! == 1 && (int)y["guncellenen"]! == 1),
            ("mal_kabul", new { odeme = "kart", satirlar = new[] { new { urun_id = urun.Id, miktar = 5, alis = 10 } } }, y => y["toplam"] != null),
            ("fire", new { urun_id = urun.Id, miktar = 1, aciklama = "Kırık" }, y => (decimal)y["stok"]! == urun.Stok + 4),
            ("sayim", new { satirlar = new[] { new { urun_id = urun.Id, sayilan = 7 } } }, y => (int)y["duzeltilen"]! == 1),
            ("uyari_ayar", new { kaydet = new { cekmece_esik = 3, indirim_yuzde = 25 } }, y => (int)y["CekmeceEsik"]! == 3));

        var son = await urunServisi.Getir(urun.Id);
        // The price comes from fiyat, minimum stock 9 from urun_toplu matching the barcode, and
        // stock 7 from sayim setting the counted amount over the earlier changes.
        Assert.Equal((99.5m, 9m, 7m), (son.SatisFiyati1, son.AsgariStok, son.Stok));
        // The product added by urun_kaydet keeps its opening stock of 4.
        Assert.Contains(await urunServisi.Ara(new UrunFiltre { Arama = "TELEFONDAN" }), u => u.Stok == 4);
        // Filters from today to tomorrow, so the expense recorded today is included.
        var giderler = await t.Servis<IGelirGiderServisi>().Liste(new GelirGiderFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1) });
        Assert.Contains(giderler, g => g.Tutar == 150 && g.Aciklama == "Deterjan");
    }

    [Fact]
    public async Task Onay_telefondan_verilir_reddedilir_ve_iptal_edilir()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var tel = await Eslestir(m, t);
        // A cashier with only the Satis right, so every right asked for below can come only from
        // an approval.
        await t.Servis<IKullaniciServisi>().Kaydet(new Kullanici { AdSoyad = "Ayşe", KullaniciAdi = "ayse", Yetkiler = Yetki.Satis }, "1234");
        var kasiyer = await t.Oturum("ayse", "1234");
        var canli = kasiyer.Servis<ICanliServisi>();
        // The cashier's server-side session, read directly so that rights granted by approval can
        // be checked.
        var oturum = t.Sunucu.Baglam.Oturumlar.Bul(kasiyer.Token!)!;

        var id = await canli.OnayIste(Yetki.FisIptal, "Fiş iptali", "Fiş 12", 45m);
        Assert.Equal("bekliyor", (await canli.OnayDurum(id)).Durum);
        // While the request waits, the session lacks the right.
        Assert.False(oturum.Yetkili(Yetki.FisIptal));
        tel.Karar(id, true);
        Assert.Equal(("onaylandi", "Patron"), await canli.OnayDurum(id) is var d ? (d.Durum, d.Onaylayan) : default);
        // An approval adds the right to the cashier's live session, and the approver's name is the
        // paired phone's name.
        Assert.True(oturum.Yetkili(Yetki.FisIptal));

        var red = await canli.OnayIste(Yetki.IadeAlma, "İade", null, null);
        tel.Karar(red, false);
        Assert.Equal("reddedildi", (await canli.OnayDurum(red)).Durum);
        // A refusal leaves the right missing.
        Assert.False(oturum.Yetkili(Yetki.IadeAlma));

        var iptal = await canli.OnayIste(Yetki.SatisIndirim, "İndirim", null, 5m);
        await canli.OnayIptal(iptal);
        // Cancelled from the till side, it ends as "iptal" without any phone decision.
        Assert.Equal("iptal", (await canli.OnayDurum(iptal)).Durum);

        // A phone without the approval right cannot grant, and a right outside the approvable ones is not asked.
        await t.Servis<ICanliServisi>().TelefonYetkileriKaydet(Assert.Single(await t.Servis<ICanliServisi>().Telefonlar()).Id, new TelefonYetkileri { Onay = false });
        var izinsiz = await canli.OnayIste(Yetki.VeresiyeSatis, "Veresiye", null, 100m);
        tel.Karar(izinsiz, true);
        Assert.Equal("hata", (await canli.OnayDurum(izinsiz)).Durum);
        Assert.False(oturum.Yetkili(Yetki.VeresiyeSatis));
        await Assert.ThrowsAsync<IslemHatasi>(() => canli.OnayIste(Yetki.Ayarlar, "Ayarlar", null, null));
    }

    [Fact]
    public async Task Canli_sepet_ve_olay_telefona_akar()
    {
        await using var m = await Stand.Baslat();
        await using var t = await TestSunucusu.Baslat(merkezAdresi: m.Adres);
        var tel = await Eslestir(m, t);
        var canli = t.Servis<ICanliServisi>();
        await canli.Bildir(new CanliSepet { SatisEkraniAcik = true, Toplam = 64.5m, Adet = 1, Satirlar = [new CanliSepetSatiri { Ad = "ÇAMAŞIR SUYU", Miktar = 1, BirimFiyat = 64.5m, Tutar = 64.5m }] });
        await canli.Olay("cekmece", "");
        static bool Cekmece(JsonNode p) => p["olaylar"]!.AsArray().Any(o => (string?)o!["tur"] == "cekmece");
        // The feed is polled until some packet carries a drawer event, since earlier packets may
        // lack it.
        await MerkezTestleri.Bekle(() => Task.FromResult(tel.Akis().Any(Cekmece)));
        // The summary in the last packet with that event must show the firm and one connected till
        // holding the 64.50 basket.
        var ozet = tel.Akis().Last(Cekmece)["ozet"]!;
        Assert.Equal(TestSunucusu.Firma, (string?)ozet["firma"]);
        var kasa = ozet["kasalar"]!.AsArray().Single()!;
        Assert.Equal(("bagli", 64.5m), ((string?)kasa["durum"], (decimal)kasa["sepet"]!["toplam"]!));
    }
}
