/*
 * Receipts go through the sales service as admin or as limited users, and the tests then read
 * stock, accounts, till state and reports back from the same server. `UrunEkle` saves a product
 * and reads it back, so `Satir` can copy the stored Id, barcode, price and VAT into a line. `Fis`
 * builds a plain cash receipt, and `Bugun` builds a report filter for today. Settings changed with
 * `s.Ayarla` stay in effect for the rest of that test.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;

namespace IxriRaKasa.Tests.Sunucu;

/// <summary>
/// Sales and returns, till cash and day end, and reports, over RPC. Receipts are built by hand the
/// way the till's basket (SatisSepet.KayitOlustur) builds them: each line's discount is its own
/// discount plus its share of the basket discount, and the payment is filled in afterwards.
/// </summary>
public class SatisTestleri
{
    /// <summary>
    /// Saves the product and reads it back, so the returned object carries the server-assigned Id.
    /// </summary>
    private static async Task<Urun> UrunEkle(TestSunucusu s, string barkod, string ad, decimal fiyat, decimal kdv, decimal stok, decimal alis, int? grupId = null)
    {
        var u = s.Servis<IUrunServisi>();
        return await u.Getir(await u.Kaydet(new Urun { Barkod = barkod, Ad = ad, SatisFiyati1 = fiyat, KdvOrani = kdv, Stok = stok, AlisFiyati = alis, GrupId = grupId }));
    }

    /// <summary>One line as KayitOlustur maps a basket line.</summary>
    private static SatisSatirKayit Satir(Urun u, decimal miktar, decimal iskonto = 0, decimal? fiyat = null) => new()
    {
        UrunId = u.Id, Barkod = u.Barkod, UrunAdi = u.Ad, Birim = "ADET", Miktar = miktar,
        BirimFiyat = fiyat ?? u.SatisFiyati1, IskontoTutari = iskonto, KdvOrani = u.KdvOrani,
    };

    /// <summary>
    /// The cash handed over equals the cash due, so these receipts give no change.
    /// </summary>
    private static SatisKayit Fis(decimal nakit, params SatisSatirKayit[] satirlar) =>
        new() { Satirlar = [.. satirlar], Nakit = nakit, AlinanPara = nakit };

    private static async Task<decimal> Stok(TestSunucusu s, int id) => (await s.Servis<IUrunServisi>().Getir(id)).Stok;

    /// <summary>
    /// The range ends one second before midnight, which covers all of today.
    /// </summary>
    private static RaporFiltre Bugun(RaporHareketTuru tur = RaporHareketTuru.Tumu) =>
        new() { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1).AddSeconds(-1), HareketTuru = tur };

    /// <summary>
    /// Covers totals, discount spread, VAT breakdown, stock drop and per-till receipt numbering.
    /// </summary>
    [Fact]
    public async Task Satis_kaydedilir_stok_duser_fis_no_kasaya_gore_ilerler()
    {
        await using var s = await TestSunucusu.Baslat();
        var cay = await UrunEkle(s, "8690000000011", "ÇAY 1 KG", 100m, 20m, 10m, 60m);
        var sut = await UrunEkle(s, "8690000000028", "SÜT 1 L", 25m, 10m, 20m, 15m);
        // Basket: 2 × 100 with a 10 line discount (190) and 3 × 25 (75); a 5 % basket discount of
        // 13.25 is shared 9.50 / 3.75 over the lines in proportion to their amounts.
        var kayit = new SatisKayit
        {
            GenelIskonto = 13.25m, Nakit = 251.75m, AlinanPara = 300m,
            Satirlar = [Satir(cay, 2, 10m + 9.50m), Satir(sut, 3, 3.75m)],
        };
        var satis = s.Servis<ISatisServisi>();
        var sonuc = await satis.Kaydet(kayit);
        // Lines: 200 − 19.50 = 180.50 and 75 − 3.75 = 71.25, total 251.75; change is 300 − 251.75
        // = 48.25. The number has a two-digit till prefix and a six-digit running count.
        Assert.Equal(("01-000001", 251.75m, 48.25m), (sonuc.FisNo, sonuc.Toplam, sonuc.ParaUstu));
        // Stock drops by the quantities sold: 10 − 2 = 8 and 20 − 3 = 17.
        Assert.Equal((8m, 17m), (await Stok(s, cay.Id), await Stok(s, sut.Id)));

        var d = (await satis.Getir(sonuc.Id))!;
        // Subtotal 275 = 200 + 75 before discounts. The discount of 23.25 = 10 + 13.25 includes
        // the line discount, and 36.56 = 6.48 + 30.08 from the breakdown below.
        Assert.Equal((275m, 23.25m, 251.75m, 36.56m, OdemeTipi.Nakit), (d.AraToplam, d.IskontoTutari, d.Toplam, d.KdvToplam, d.OdemeTipi));
        Assert.Equal([180.50m, 71.25m], d.Satirlar.Select(x => x.Tutar));
        // VAT is taken out of the inclusive amounts: 71.25 / 1.10 = 64.77 base with 6.48 VAT, and
        // 180.50 / 1.20 = 150.42 with 30.08. Rates are listed in ascending order.
        Assert.Equal([(10m, 64.77m, 6.48m), (20m, 150.42m, 30.08m)], d.KdvDokumu().Select(k => (k.Oran, k.Matrah, k.Kdv)));
        // Lookup by receipt number ignores surrounding spaces; an unknown number returns null.
        Assert.Equal(sonuc.Id, (await satis.FisNoIleGetir(" 01-000001 "))!.Id);
        Assert.Null(await satis.FisNoIleGetir("99-999999"));

        Assert.Equal("01-000002", (await satis.Kaydet(Fis(25m, Satir(sut, 1)))).FisNo);
        // Another till numbers its own receipts from 1.
        var ikinci = s.YeniIstemci();
        ikinci.KasaKodu = "TEST2";
        await TestSunucusu.Giris(ikinci, "admin", TestSunucusu.AdminSifre);
        Assert.Equal("02-000001", (await ikinci.Servis<ISatisServisi>().Kaydet(Fis(25m, Satir(sut, 1)))).FisNo);

        // Filtering on till 1 leaves out the "02" receipt and lists newest first.
        var liste = await satis.Liste(new SatisFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1), KasaId = 1 });
        Assert.Equal(["01-000002", "01-000001"], liste.Select(x => x.FisNo));
        Assert.Equal(2, liste[1].SatirSayisi);
        // Search matches a product name inside the receipt's lines.
        Assert.Equal(["01-000001"], (await satis.Liste(new SatisFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1), Arama = "çay" })).Select(x => x.FisNo));
        // The recent receipts here are only till 1's; the "02" receipt is not among them.
        Assert.Equal(["01-000002", "01-000001"], (await satis.SonFisler(5)).Select(x => x.FisNo));
    }

    /// <summary>
    /// Covers split payment, credit sales with a credit limit, returns, and a line with no product.
    /// </summary>
    [Fact]
    public async Task Parcali_odeme_veresiye_ve_iade()
    {
        await using var s = await TestSunucusu.Baslat();
        var un = await UrunEkle(s, "8690000000035", "UN 5 KG", 150m, 1m, 10m, 100m);
        var satis = s.Servis<ISatisServisi>();
        // Split: 100 cash (120 handed over) + 200 card.
        var karma = await satis.Kaydet(new SatisKayit { Satirlar = [Satir(un, 2)], Nakit = 100m, AlinanPara = 120m, Kart = 200m });
        var d = (await satis.Getir(karma.Id))!;
        // 100 cash + 200 card covers 2 × 150; 120 handed over for the cash part gives 20 change.
        Assert.Equal((OdemeTipi.Karma, 100m, 200m, 20m), (d.OdemeTipi, d.Nakit, d.Kart, d.ParaUstu));
        // 100 paid against 150 due is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => satis.Kaydet(new SatisKayit { Satirlar = [Satir(un, 1)], Nakit = 100m }));

        var cari = s.Servis<ICariServisi>();
        int musteri = await cari.Kaydet(new Cari { Ad = "Mehmet Bey", KrediLimiti = 400m });
        var veresiye = await satis.Kaydet(new SatisKayit { CariId = musteri, Satirlar = [Satir(un, 2)], Veresiye = 300m });
        d = (await satis.Getir(veresiye.Id))!;
        // The receipt records the customer's balance after the sale, 300.
        Assert.Equal((OdemeTipi.Veresiye, 300m, 300m), (d.OdemeTipi, d.CariBakiye, (await cari.Getir(musteri))!.Bakiye));
        // Credit without a customer is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => satis.Kaydet(new SatisKayit { Satirlar = [Satir(un, 1)], Veresiye = 150m }));
        // Over the 400 limit: allowed while the setting is off, refused once it is on.
        await satis.Kaydet(new SatisKayit { CariId = musteri, Satirlar = [Satir(un, 1)], Veresiye = 150m });
        await s.Ayarla(a => a.Satis.VeresiyeLimitKontrol = true);
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => satis.Kaydet(new SatisKayit { CariId = musteri, Satirlar = [Satir(un, 1)], Veresiye = 150m }));
        Assert.StartsWith("Mehmet Bey için kredi limiti aşılıyor.", h.Message);
        // The refused sale changed nothing: the balance stays 450 and stock stays 10 − 2 − 2 − 1 =
        // 5.
        Assert.Equal(450m, (await cari.Getir(musteri))!.Bakiye);
        Assert.Equal(5m, await Stok(s, un.Id));

        // A return of one, taken off the customer's account: stock comes back, the debt falls.
        var iade = await satis.Kaydet(new SatisKayit { Tur = SatisTur.Iade, CariId = musteri, Satirlar = [Satir(un, 1)], Veresiye = 150m });
        // A credit return adds stock back (5 + 1) and takes 150 off the balance: 450 − 150 = 300.
        Assert.Equal((6m, 300m), (await Stok(s, un.Id), (await cari.Getir(musteri))!.Bakiye));
        Assert.Equal(SatisTur.Iade, (await satis.Getir(iade.Id))!.Tur);
        // A cash return.
        await satis.Kaydet(new SatisKayit { Tur = SatisTur.Iade, Satirlar = [Satir(un, 1)], Nakit = 150m });
        Assert.Equal(7m, await Stok(s, un.Id));
        // Filtering by type lists only the two returns.
        Assert.Equal(2, (await satis.Liste(new SatisFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1), Tur = SatisTur.Iade })).Count);

        // A quick-key line with no product, paid by transfer: no stock, the line is kept.
        var serbest = await satis.Kaydet(new SatisKayit { Satirlar = [new() { UrunAdi = "POŞET", Miktar = 2, BirimFiyat = 0.5m, KdvOrani = 20m }], Havale = 1m });
        d = (await satis.Getir(serbest.Id))!;
        // The line has no product, and its amount is 2 × 0.5 = 1.
        Assert.Equal((OdemeTipi.Havale, (int?)null, 1m), (d.OdemeTipi, d.Satirlar[0].UrunId, d.Satirlar[0].Tutar));
    }

    /// <summary>
    /// Covers duplicate submission and offline-till resends.
    /// </summary>
    [Fact]
    public async Task Ayni_fis_iki_kez_gonderilince_bir_kez_kaydedilir()
    {
        await using var s = await TestSunucusu.Baslat();
        var un = await UrunEkle(s, "8690000000035", "UN 5 KG", 150m, 1m, 10m, 100m);
        var satis = s.Servis<ISatisServisi>();
        var kayit = Fis(150m, Satir(un, 1));
        var ilk = await satis.Kaydet(kayit);
        // The same `SatisKayit` object is sent twice and gets back the same id and number.
        var ikinci = await satis.Kaydet(kayit);
        Assert.Equal((ilk.Id, ilk.FisNo), (ikinci.Id, ikinci.FisNo));
        // Stock dropped only once (10 − 1) and only one receipt exists.
        Assert.Equal(9m, await Stok(s, un.Id));
        Assert.Single(await satis.SonFisler(10));

        // An offline till resends with its own receipt number and time, under a user it names.
        var cevrimdisi = Fis(150m, Satir(un, 1));
        (cevrimdisi.CevrimdisiTarih, cevrimdisi.CevrimdisiFisNo, cevrimdisi.CevrimdisiKullanici) = (DateTime.Now.AddMinutes(-5), "C01-000007", "kimse");
        var c1 = await satis.Kaydet(cevrimdisi);
        // The resend maps to the first record, and the receipt keeps the till's own offline
        // number.
        Assert.Equal((c1.Id, "C01-000007"), ((await satis.Kaydet(cevrimdisi)).Id, c1.FisNo));
        Assert.Equal("Ana kasa kapalıyken yapıldı (çevrimdışı satış)", (await satis.Getir(c1.Id))!.Not);
        // The offline sale is stored despite naming an unknown user; that user is reported in the
        // audit log instead.
        Assert.Equal(8m, await Stok(s, un.Id));
        var loglar = await s.Servis<IKullaniciServisi>().Loglar(DateTime.Today, DateTime.Today.AddDays(1), null);
        Assert.Contains(loglar, l => l.Islem == "Satış denetim uyarısı" && l.Detay!.Contains("(kimse) bulunamadı"));
        // A receipt dated ahead of the server's clock is refused.
        var ileri = Fis(150m, Satir(un, 1));
        ileri.CevrimdisiTarih = DateTime.Now.AddHours(1);
        // An offline time an hour ahead of the server is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => satis.Kaydet(ileri));
    }

    /// <summary>
    /// Rights and settings for returns, credit, discounts, selling below zero stock, and price
    /// changes.
    /// </summary>
    [Fact]
    public async Task Indirim_eksi_stok_ve_fiyat_degisikligi_kurallari()
    {
        await using var s = await TestSunucusu.Baslat();
        var un = await UrunEkle(s, "8690000000035", "UN 5 KG", 100m, 1m, 2m, 60m);
        var satis = s.Servis<ISatisServisi>();
        // The product is saved a second before the cashier logs in (times are kept to the second).
        await Task.Delay(1100);
        // The cashier has only the cashier right, and its login time is used when checking price
        // changes below.
        var kasiyer = (await s.Kullanici("ayse", Yetki.Kasiyer)).Servis<ISatisServisi>();

        // Returns and credit need their own rights.
        var ali = (await s.Kullanici("ali", Yetki.Satis)).Servis<ISatisServisi>();
        int musteri = await s.Servis<ICariServisi>().Kaydet(new Cari { Ad = "Mehmet Bey" });
        await Assert.ThrowsAsync<YetkiHatasi>(() => ali.Kaydet(new SatisKayit { Tur = SatisTur.Iade, Satirlar = [Satir(un, 1)], Nakit = 100m }));
        await Assert.ThrowsAsync<YetkiHatasi>(() => ali.Kaydet(new SatisKayit { CariId = musteri, Satirlar = [Satir(un, 1)], Veresiye = 100m }));

        // Discount: a cashier without the discount right is refused any discount; over the
        // settings' maximum is refused for everyone.
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.Kaydet(Fis(95m, Satir(un, 1, 5m))));
        await s.Ayarla(a => a.Satis.MaksimumIndirimYuzdesi = 10);
        // A 20 discount on 100 is 20 %, over the 10 % maximum, and the admin is refused too.
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => satis.Kaydet(Fis(80m, Satir(un, 1, 20m))));
        Assert.Equal("İndirim oranı izin verilen en yüksek değeri (%10) aşıyor.", h.Message);
        // Exactly 10 % is allowed; stock falls from 2 to 1.
        await satis.Kaydet(Fis(90m, Satir(un, 1, 10m)));

        // Stock: 1 left; selling 2 is refused until the setting allows selling below zero.
        h = await Assert.ThrowsAsync<IslemHatasi>(() => kasiyer.Kaydet(Fis(200m, Satir(un, 2))));
        Assert.StartsWith("\"UN 5 KG\" için yeterli stok yok.", h.Message);
        await s.Ayarla(a => a.Satis.EksiStokIzin = true);
        await kasiyer.Kaydet(Fis(200m, Satir(un, 2)));
        // Once allowed, stock goes to 1 − 2 = −1.
        Assert.Equal(-1m, await Stok(s, un.Id));

        // Price: another price than the list needs the price-change right; a lower price on a
        // return and a product changed since the cashier's login pass.
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.Kaydet(Fis(80m, Satir(un, 1, fiyat: 80m))));
        await satis.Kaydet(Fis(80m, Satir(un, 1, fiyat: 80m)));
        await kasiyer.Kaydet(new SatisKayit { Tur = SatisTur.Iade, Satirlar = [Satir(un, 1, fiyat: 80m)], Nakit = 80m });
        un.SatisFiyati1 = 110m;
        await s.Servis<IUrunServisi>().Kaydet(un);
        // The price is now 110, yet 100 passes because the product was saved after the cashier
        // logged in; the audit log records a warning.
        await kasiyer.Kaydet(Fis(100m, Satir(un, 1, fiyat: 100m)));
        var loglar = await s.Servis<IKullaniciServisi>().Loglar(DateTime.Today, DateTime.Today.AddDays(1), null);
        Assert.Contains(loglar, l => l.Islem == "Satış denetim uyarısı" && l.Detay!.Contains("ürün bu arada güncellenmiş"));
    }

    /// <summary>
    /// Cancelling reverses stock and the customer's account for a sale and for a return.
    /// </summary>
    [Fact]
    public async Task Iptal_stoku_ve_cari_hesabi_geri_alir()
    {
        await using var s = await TestSunucusu.Baslat();
        var un = await UrunEkle(s, "8690000000035", "UN 5 KG", 150m, 1m, 10m, 100m);
        int musteri = await s.Servis<ICariServisi>().Kaydet(new Cari { Ad = "Mehmet Bey" });
        var satis = s.Servis<ISatisServisi>();
        // 2 × 150 paid as 100 cash + 200 on credit; stock 10 − 2 = 8, then the return below brings
        // it to 9.
        var v = await satis.Kaydet(new SatisKayit { CariId = musteri, Satirlar = [Satir(un, 2)], Nakit = 100m, AlinanPara = 100m, Veresiye = 200m });
        var iade = await satis.Kaydet(new SatisKayit { Tur = SatisTur.Iade, Satirlar = [Satir(un, 1)], Nakit = 150m });
        Assert.Equal(9m, await Stok(s, un.Id));

        // A blank reason is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => satis.Iptal(v.Id, " "));
        await satis.Iptal(v.Id, "Müşteri vazgeçti");
        Assert.Equal(11m, await Stok(s, un.Id));
        // Stock gets its 2 units back (9 + 2) and the 200 credit is taken off, leaving the balance
        // at 0.
        Assert.Equal(0m, (await s.Servis<ICariServisi>().Getir(musteri))!.Bakiye);
        var d = (await satis.Getir(v.Id))!;
        Assert.Equal((SatisDurum.Iptal, "Müşteri vazgeçti"), (d.Durum, d.IptalNedeni));
        Assert.Equal("Bu fiş zaten iptal edilmiş.", (await Assert.ThrowsAsync<IslemHatasi>(() => satis.Iptal(v.Id, "yine"))).Message);
        // Cancelling a return takes its stock back out.
        await satis.Iptal(iade.Id, "Yanlış iade");
        // Cancelling the return takes its unit back out: 11 − 1 = 10.
        Assert.Equal(10m, await Stok(s, un.Id));

        var filtre = new SatisFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1) };
        // Cancelled receipts are hidden unless `IptalleriGoster` is set.
        Assert.Empty(await satis.Liste(filtre));
        filtre.IptalleriGoster = true;
        Assert.Equal(2, (await satis.Liste(filtre)).Count);
    }

    /// <summary>
    /// Till renaming, cash movements, expected cash, day end with carry-over, and till rights.
    /// </summary>
    [Fact]
    public async Task Kasa_hareketleri_durum_ve_gun_sonu()
    {
        await using var s = await TestSunucusu.Baslat();
        var kasa = s.Servis<IKasaServisi>();
        var k = Assert.Single(await kasa.Kasalar());
        Assert.Equal(("TEST", "Test kasası"), (k.Kod, k.Ad));
        k.Ad = "  Ana kasa ";
        await kasa.KasaKaydet(k);
        // The name is trimmed before saving, and an empty name is refused.
        Assert.Equal("Ana kasa", (await kasa.Kasalar())[0].Ad);
        k.Ad = "";
        await Assert.ThrowsAsync<IslemHatasi>(() => kasa.KasaKaydet(k));

        await kasa.Hareket(KasaHareketTur.Acilis, 100m, "Sabah");
        await kasa.Hareket(KasaHareketTur.Giris, 50m, "Bozuk para");
        await kasa.Hareket(KasaHareketTur.Cikis, 30m, "Kargo");
        await Assert.ThrowsAsync<IslemHatasi>(() => kasa.Hareket(KasaHareketTur.Giris, 0m, ""));
        var un = await UrunEkle(s, "8690000000035", "UN 5 KG", 150m, 1m, 10m, 100m);
        var satis = s.Servis<ISatisServisi>();
        await satis.Kaydet(new SatisKayit { Satirlar = [Satir(un, 2)], Nakit = 100m, AlinanPara = 100m, Kart = 200m });
        await satis.Kaydet(new SatisKayit { Tur = SatisTur.Iade, Satirlar = [Satir(un, 1, fiyat: 40m)], Nakit = 40m });
        var iptal = await satis.Kaydet(Fis(150m, Satir(un, 1)));
        // The cancelled sale counts neither in cash sales nor in the receipt count below.
        await satis.Iptal(iptal.Id, "Deneme");

        var d = await kasa.Durum(null);
        Assert.Equal((100m, 100m, 40m, 50m, 30m, 200m, 300m, 40m, 1), (d.Acilis, d.NakitSatis, d.NakitIade, d.Giris, d.Cikis, d.KartSatis, d.ToplamSatis, d.ToplamIade, d.FisSayisi));
        // Expected cash: 100 opening + 100 cash sales − 40 cash return + 50 in − 30 out = 180.
        Assert.Equal(180m, d.Beklenen);
        // Passing the till's own id gives the same figure as `null` here.
        Assert.Equal(180m, (await kasa.Durum(k.Id)).Beklenen);
        var hareketler = await kasa.Hareketler(null, DateTime.Today, DateTime.Today.AddDays(1));
        // Only the three manual movements are listed, not the sales.
        Assert.Equal(["Açılış", "Para Girişi", "Para Çıkışı"], hareketler.OrderBy(h => h.Id).Select(h => h.TurAdi));
        Assert.All(hareketler, h => Assert.Equal("Yönetici", h.KullaniciAdi));

        // Carrying 120 over out of 100 counted is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => kasa.GunSonuYap(100m, 120m, null!));
        var g = await kasa.GunSonuYap(170m, 20m, null!);
        // Difference = counted − expected = 170 − 180 = −10; 20 is carried over.
        Assert.Equal((180m, 170m, -10m, 20m, 300m, 200m, 1), (g.Beklenen, g.Sayilan, g.Fark, g.Devreden, g.ToplamSatis, g.Kart, g.FisSayisi));
        // The new period opens with the carried-over amount only.
        d = await kasa.Durum(null);
        Assert.Equal((20m, 0m, 0, 20m), (d.Acilis, d.NakitSatis, d.FisSayisi, d.Beklenen));
        // The new period starts at the day-end time, with only the 20 carried over.
        Assert.Equal(g.Tarih, d.Baslangic);
        await satis.Kaydet(Fis(150m, Satir(un, 1)));
        // 20 carried over + 150 cash sale = 170 expected.
        Assert.Equal(170m, (await kasa.Durum(null)).Beklenen);
        var gs = Assert.Single(await kasa.GunSonlari(DateTime.Today, DateTime.Today.AddDays(1)));
        Assert.Equal((g.Id, "Ana kasa", "Yönetici", -10m), (gs.Id, gs.KasaAdi, gs.KullaniciAdi, gs.Fark));

        // A cashier has no till rights.
        var kasiyer = (await s.Kullanici("ayse", Yetki.Kasiyer)).Servis<IKasaServisi>();
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.Hareket(KasaHareketTur.Giris, 5m, ""));
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.GunSonuYap(0m, 0m, ""));
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.KasaKaydet(k));
    }

    /// <summary>
    /// Builds one day of sales, a return, a cancellation and two purchases, then checks every
    /// report against it.
    /// </summary>
    [Fact]
    public async Task Raporlar_satis_iade_ve_iptalli_gunu_toplar()
    {
        await using var s = await TestSunucusu.Baslat();
        int gida = await s.Servis<IUrunServisi>().TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "GIDA" });
        var cay = await UrunEkle(s, "8690000000011", "ÇAY 1 KG", 100m, 20m, 10m, 60m, gida);
        var sut = await UrunEkle(s, "8690000000028", "SÜT 1 L", 25m, 10m, 20m, 15m);
        var satis = s.Servis<ISatisServisi>();
        var kasiyer = await s.Kullanici("ayse", Yetki.Kasiyer);
        // The day: 2 tea for cash (admin), 6 milk by card (cashier), 1 tea returned for cash,
        // a cancelled tea sale, then a cash purchase of 10 milk and 2 milk sent back.
        await satis.Kaydet(Fis(200m, Satir(cay, 2)));
        await kasiyer.Servis<ISatisServisi>().Kaydet(new SatisKayit { Satirlar = [Satir(sut, 6)], Kart = 150m });
        await satis.Kaydet(new SatisKayit { Tur = SatisTur.Iade, Satirlar = [Satir(cay, 1)], Nakit = 100m });
        await satis.Iptal((await satis.Kaydet(Fis(100m, Satir(cay, 1)))).Id, "Yanlış ürün");
        var alis = s.Servis<IAlisServisi>();
        await alis.Kaydet(new AlisKayit { OdemeTipi = OdemeTipi.Nakit, Satirlar = [new() { UrunId = sut.Id, Miktar = 10, BirimFiyat = 15m, KdvOrani = 10m }] });
        await alis.Kaydet(new AlisKayit { Iade = true, OdemeTipi = OdemeTipi.Nakit, Satirlar = [new() { UrunId = sut.Id, Miktar = 2, BirimFiyat = 15m, KdvOrani = 10m }] });

        var rapor = s.Servis<IRaporServisi>();
        var o = await rapor.Ozet(Bugun());
        // Sales total 200 cash + 150 card = 350 over 2 receipts; the cancelled sale is left out.
        Assert.Equal((350m, 200m, 150m, 2), (o.Satislar.Toplam, o.Satislar.Nakit, o.Satislar.Kart, o.SatisFisSayisi));
        Assert.Equal((100m, 100m, 1), (o.IadeAlinan.Toplam, o.IadeAlinan.Nakit, o.IadeFisSayisi));
        // Profit 80 + 60 - 40; VAT 33.33 + 13.64 - 16.67; items 2 + 6 - 1.
        Assert.Equal((100m, 30.30m, 7m, 250m), (o.ToplamKar, o.ToplamKdv, o.UrunAdedi, o.NetCiro));
        // Purchases are 10 × 15 = 150 in cash, and 2 × 15 = 30 was sent back.
        Assert.Equal((150m, 150m, 30m, 30m), (o.UrunGirisi.Toplam, o.UrunGirisi.Nakit, o.IadeEdilen.Toplam, o.IadeEdilen.Nakit));
        var sutOzet = await rapor.Ozet(new RaporFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1), UrunArama = "süt" });
        // The product filter keeps only the milk: its 150 sale and 150 purchase, with no returns.
        Assert.Equal((150m, 0m, 150m), (sutOzet.Satislar.Toplam, sutOzet.IadeAlinan.Toplam, sutOzet.UrunGirisi.Toplam));
        var f = Bugun();
        (f.KasaId, f.KullaniciId) = (1, (await s.Servis<IKullaniciServisi>().Liste()).Single(k => k.KullaniciAdi == "ayse").Id);
        var ayse = await rapor.Ozet(f);
        // Filtered to Ayşe on till 1: her one card sale, and none of the admin's returns or
        // purchases.
        Assert.Equal((150m, 1, 0m, 0m), (ayse.Satislar.Toplam, ayse.SatisFisSayisi, ayse.IadeAlinan.Toplam, ayse.UrunGirisi.Toplam));

        // Five movements: two sales, one return received, one purchase and one purchase return;
        // the cancelled sale is not one of them.
        Assert.Equal(5, (await rapor.Hareketler(Bugun())).Count);
        Assert.Equal(["Satış", "Satış"], (await rapor.Hareketler(Bugun(RaporHareketTuru.Satislar))).Select(h => h.IslemTuru));
        var iade = Assert.Single(await rapor.Hareketler(Bugun(RaporHareketTuru.IadeAlinanlar)));
        // The return row carries a profit of 40 with `Eksi` set, so it counts as a deduction.
        Assert.Equal(("İade Alındı", "Nakit", true, -40m), (iade.IslemTuru, iade.OdemeAdi, iade.Eksi, -iade.Kar));
        Assert.Equal("Ürün Girişi", Assert.Single(await rapor.Hareketler(Bugun(RaporHareketTuru.Alislar))).IslemTuru);
        Assert.Equal("İade Edildi", Assert.Single(await rapor.Hareketler(Bugun(RaporHareketTuru.IadeEdilenler))).IslemTuru);

        var urunler = await rapor.UrunBazinda(Bugun(), 0);
        // Tea nets out to 2 − 1 = 1 unit, 200 − 100 = 100 in amount and 80 − 40 = 40 in profit.
        Assert.Equal([("SÜT 1 L", 6m, 150m, 60m), ("ÇAY 1 KG", 1m, 100m, 40m)], urunler.Select(u => (u.UrunAdi, u.Miktar, u.Tutar, u.Kar)));
        Assert.Single(await rapor.UrunBazinda(Bugun(), 1));
        var gun = Assert.Single(await rapor.Gunluk(Bugun()));
        Assert.Equal((DateTime.Today, 250m, 100m, 2), (gun.Gun, gun.Ciro, gun.Kar, gun.FisSayisi));
        // A three-day range returns three rows, including the two days with no sales.
        Assert.Equal(3, (await rapor.Gunluk(new RaporFiltre { Baslangic = DateTime.Today.AddDays(-2), Bitis = DateTime.Today })).Count);
        // Milk has no group and is reported under "GRUPSUZ".
        Assert.Equal([("GRUPSUZ", 150m, 60m), ("GIDA", 100m, 40m)], (await rapor.GrupBazinda(Bugun())).Select(g => (g.Etiket, g.Deger, g.Ek)));
        Assert.Equal([("ayse", 150m, 1m), ("Yönetici", 100m, 1m)], (await rapor.KullaniciBazinda(Bugun())).Select(g => (g.Etiket, g.Deger, g.Ek)));
        var saatlik = await rapor.Saatlik(Bugun());
        // Twenty-four hourly buckets that add up to the net 250.
        Assert.Equal((24, 250m), (saatlik.Length, saatlik.Sum()));

        var pano = await rapor.Pano();
        Assert.Equal((250m, 100m, 2, 100m), (pano.BugunCiro, pano.BugunKar, pano.BugunFis, pano.BugunIade));
        // Cash is 200 − 100 = 100 and card is 150, out of five payment entries.
        Assert.Equal([100m, 150m, 0m, 0m, 0m], pano.OdemeDagilimi.Select(e => e.Deger));
        // The till's cash: 200 sales - 100 return - (150 - 30) purchases.
        Assert.Equal((-20m, 250m, 2), (pano.KasadakiNakit, pano.Kasalar[0].Ciro, pano.Kasalar[0].Fis));
        // Thirty daily points end with today's 250. The four recent receipts include the return
        // and the cancelled sale.
        Assert.Equal((30, 250m, 4, 2), (pano.Son30Gun.Count, pano.Son30Gun[^1].Ciro, pano.SonFisler.Count, pano.EnCokSatanlar.Count));
        // With `true` passed, the 30-day series comes back empty.
        Assert.Empty((await rapor.Pano(true)).Son30Gun);
        // Without the reports right: counts stay, money figures are left out.
        var kr = kasiyer.Servis<IRaporServisi>();
        // Without the reports right, the summary is refused, while the dashboard is still served.
        await Assert.ThrowsAsync<YetkiHatasi>(() => kr.Ozet(Bugun()));
        var gizli = await kr.Pano();
        Assert.Equal((0m, 0m, 2, 2), (gizli.BugunCiro, gizli.BugunKar, gizli.BugunFis, gizli.Kasalar[0].Fis));
        Assert.Equal((0m, 0m), (gizli.Kasalar[0].Ciro, gizli.Son30Gun.Sum(g => g.Ciro)));
        Assert.Empty(gizli.OdemeDagilimi);
        Assert.Empty(gizli.SonFisler);
    }
}
