/*
 * Exercises the product and quick-key services end to end over RPC. Each test starts its own
 * TestSunucusu and takes service proxies from it with Servis<T>, so every test builds its own
 * state from nothing. Settings changed through Ayarla apply to later calls in the same test, which
 * is how scale barcodes and automatic stock codes are switched on partway through. Rule breaks are
 * expected as IslemHatasi. Missing rights are expected as YetkiHatasi, using proxies for other
 * users from Kullanici or Oturum.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRaKasa.Tests.Sunucu;

/// <summary>Products, definitions, stock and quick keys (IUrunServisi, IHizliTusServisi), over RPC.</summary>
public class UrunTestleri
{
    /// <summary>
    /// Builds a minimal card whose purchase price is half the sale price, so Yeni("1", "Ekmek", 5)
    /// gives purchase 2.5 and sale 5; stock defaults to 0.
    /// </summary>
    private static Urun Yeni(string barkod, string ad, decimal fiyat = 10, decimal stok = 0) =>
        new() { Barkod = barkod, Ad = ad, AlisFiyati = fiyat / 2, SatisFiyati1 = fiyat, Stok = stok };

    /// <summary>
    /// Looks up a unit definition's id by its stored name. Single throws if the name is absent or
    /// appears twice, so this relies on units such as ADET and KG being present exactly once on a
    /// fresh server.
    /// </summary>
    private static async Task<int> Birim(IUrunServisi u, string ad) => (await u.Tanimlar(TanimTur.Birim)).Single(t => t.Ad == ad).Id;

    [Fact]
    public async Task Urun_karti_kaydet_getir_duzenle_ve_sil()
    {
        // await using disposes the test server when the test ends.
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var grup = await u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "içecek" });
        var marka = await u.TanimKaydet(new Tanim { Tur = TanimTur.Marka, Ad = "Şölen" });
        var urun = new Urun
        {
            Barkod = " 8690001 ", Ad = "Kola 1 L", StokKodu = "K-1", GrupId = grup, MarkaId = marka, BirimId = await Birim(u, "ADET"),
            AlisFiyati = 20, SatisFiyati1 = 30, SatisFiyati2 = 28, KdvOrani = 10, AsgariStok = 2, Stok = 12,
            EkBarkodlar = [new() { Barkod = "8690006", Carpan = 6 }, new() { Barkod = "8690001" }, new() { Barkod = " " }],
        };
        // Kaydet with no Id inserts and returns the new id; with an existing Id it updates, as the
        // later call with g shows.
        var id = await u.Kaydet(urun);

        var g = await u.Getir(id);
        // The spaces around the barcode are trimmed, and definition names come back upper-cased by
        // Turkish rules, so içecek becomes İÇECEK with a dotted capital.
        Assert.Equal(("8690001", "Kola 1 L", "K-1", "İÇECEK", "ŞÖLEN", "ADET"), (g.Barkod, g.Ad, g.StokKodu, g.GrupAdi, g.MarkaAdi, g.BirimAdi));
        // OrtalamaMaliyet starts equal to the purchase price, 20, since the opening 12 is the only
        // stock so far.
        Assert.Equal((20m, 30m, 28m, 10m, 12m, 20m), (g.AlisFiyati, g.SatisFiyati1, g.SatisFiyati2, g.KdvOrani, g.Stok, g.OrtalamaMaliyet));
        // The extra barcode equal to the main one and the blank one are dropped.
        var ek = Assert.Single(g.EkBarkodlar);
        Assert.Equal(("8690006", 6m), (ek.Barkod, ek.Carpan));
        // A newly saved card is flagged as waiting for a label.
        Assert.True(g.EtiketBekliyor);
        // The opening stock of 12 is written as one Acilis movement dated today, with a quantity
        // of 12 and stock after of 12.
        var acilis = Assert.Single(await u.Hareketler(id, DateTime.Today, DateTime.Today.AddDays(1)));
        Assert.Equal((StokHareketTur.Acilis, 12m, 12m), (acilis.Tur, acilis.Miktar, acilis.StokSonrasi));

        g.Ad = "Kola 1 Lt";
        g.SatisFiyati1 = 32;
        // The label flag is cleared before the edit, so the assert below shows that the sale-price
        // change set it again.
        await u.EtiketBasildi([id]);
        // Saving an existing card returns its own id rather than a new one.
        Assert.Equal(id, await u.Kaydet(g));
        g = await u.Getir(id);
        Assert.Equal(("Kola 1 Lt", 32m, true), (g.Ad, g.SatisFiyati1, g.EtiketBekliyor));

        // Barcode (main or extra), stock code (any case) and name must be unique.
        foreach (var (b, kod, ad, parca) in new[]
                 {
                     ("8690001", null, "Başka", "barkodu zaten"), ("8690006", null, "Başka", "barkodu zaten"),
                     ("111", "k-1", "Başka", "stok kodu zaten"), ("111", null, "kola  1 lt", "adında bir ürün zaten"),
                 })
        {
            // Each case clashes with the saved card in one way: the main barcode, the extra
            // barcode 8690006, the stock code in lower case, or the name in another case with a
            // doubled space. The message must contain the matching fragment.
            var h = await Assert.ThrowsAsync<IslemHatasi>(() => u.Kaydet(new Urun { Barkod = b, StokKodu = kod, Ad = ad, SatisFiyati1 = 1 }));
            Assert.Contains(parca, h.Message);
        }
        // A negative sale price is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => u.Kaydet(new Urun { Barkod = "112", Ad = "Eksi", SatisFiyati1 = -1 }));

        var b1 = await u.Kaydet(Yeni("201", "Birinci"));
        var b2 = await u.Kaydet(Yeni("202", "İkinci"));
        // Deleting the card first makes id an already-deleted id in the batch below.
        await u.Sil(id);
        // TopluSil counts only the products it actually removes. b1 and b2 count once each, while
        // the repeated b2 and the deleted id add nothing, giving 2.
        Assert.Equal(2, await u.TopluSil([b1, b2, b2, id]));
        // Deleting again returns 0 rather than throwing.
        Assert.Equal(0, await u.TopluSil([b1]));
        // Even with passive products shown, the search is empty, so deleted cards are out of every
        // listing.
        Assert.Empty(await u.Ara(new UrunFiltre { PasifleriDeGoster = true }));
        // A deleted product's barcodes are free again.
        Assert.False(await u.BarkodKullaniliyor("8690006", 0));
        // The old barcode and name can be used again, and the new card gets a fresh id.
        Assert.NotEqual(id, await u.Kaydet(Yeni("8690001", "Kola 1 Lt")));
    }

    [Fact]
    public async Task Ara_ad_barkod_grup_kritik_ve_cevrimdisi_liste()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var grup = await u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "Şekerleme" });
        // Stock 1 is under the minimum of 3, and the extra barcode 3009 stands for a pack of 24.
        var cik = await u.Kaydet(new Urun { Barkod = "300", Ad = "Çikolatalı Gofret", GrupId = grup, SatisFiyati1 = 5, Stok = 1, AsgariStok = 3,
            EkBarkodlar = [new() { Barkod = "3009", Carpan = 24 }] });
        var isik = await u.Kaydet(new Urun { Barkod = "301", Ad = "IŞIK Lamba", SatisFiyati1 = 50, Stok = 5, AsgariStok = 3 });
        await u.Kaydet(new Urun { Barkod = "302", Ad = "Şeker Kesme", GrupId = grup, SatisFiyati1 = 40, Stok = 0, AsgariStok = 0 });
        // A passive card is left out of searches unless PasifleriDeGoster is set.
        await u.Kaydet(new Urun { Barkod = "303", Ad = "Eski Sakız", SatisFiyati1 = 1, Aktif = false });

        // Local helper that keeps only the names, in the order Ara returns them.
        async Task<string[]> Adlar(UrunFiltre f) => (await u.Ara(f)).Select(x => x.Ad).ToArray();
        // Matching ignores case by Turkish rules, so ÇİKOLATA finds Çikolatalı.
        Assert.Equal(["Çikolatalı Gofret"], await Adlar(new() { Arama = "ÇİKOLATA" }));
        // Word order does not matter, and cikolatali still matches Çikolatalı, so Turkish letters
        // also match their plain Latin forms.
        Assert.Equal(["Çikolatalı Gofret"], await Adlar(new() { Arama = "gofret cikolatali" }));
        Assert.Equal(["IŞIK Lamba"], await Adlar(new() { Arama = "ışık" }));
        // An extra barcode finds its product as well.
        Assert.Equal(["Çikolatalı Gofret"], await Adlar(new() { Arama = "3009" }));
        Assert.Equal(["Şeker Kesme"], await Adlar(new() { Arama = "302" }));
        Assert.Equal(["Çikolatalı Gofret", "Şeker Kesme"], await Adlar(new() { GrupId = grup }));
        // Stock 1 ≤ 3 is critical; 5 > 3 is not; a minimum of 0 never is.
        Assert.Equal(["Çikolatalı Gofret"], await Adlar(new() { SadeceKritik = true }));
        // FIYAT sorts by sale price from highest to lowest, 50, 40 and 5; the passive 1 TL card is
        // not listed.
        Assert.Equal(["IŞIK Lamba", "Şeker Kesme", "Çikolatalı Gofret"], await Adlar(new() { Siralama = "FIYAT" }));
        // With passives shown, all four cards are counted.
        Assert.Equal(4, (await u.Ara(new UrunFiltre { PasifleriDeGoster = true })).Count);
        // Limit caps the number of rows returned.
        Assert.Single(await u.Ara(new UrunFiltre { Siralama = "YENI", Limit = 1 }));

        await u.Sil(isik);
        // Of the four cards, one is deleted, leaving three; the count of 3 shows that the passive
        // card is included.
        var liste = await u.CevrimdisiListe();
        Assert.Equal(3, liste.Count);
        // Each offline entry carries its extra barcodes with their multipliers.
        Assert.Equal(24m, liste.Single(x => x.Id == cik).EkBarkodlar.Single().Carpan);
    }

    [Fact]
    public async Task Barkod_coz_ana_ek_ve_terazi_barkodu_yeni_barkod()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var kg = await Birim(u, "KG");
        // YeniBarkod(true) gives a scale barcode; with no scale products yet, the first one is
        // 2700001.
        var elma = await u.Kaydet(new Urun { Barkod = await u.YeniBarkod(true), Ad = "Elma", Tartili = true, TeraziKodu = 1, BirimId = kg, SatisFiyati1 = 30 });
        Assert.Equal("2700001", (await u.Getir(elma)).Barkod);
        // The next scale barcode counts up past the ones already in use.
        Assert.Equal("2700002", await u.YeniBarkod(true));
        var normal = await u.YeniBarkod(false);
        // A normal new barcode starts with 20 and has a valid EAN-13 check digit; the value itself
        // is the failure message.
        Assert.True(normal.StartsWith("20") && BarkodYardimci.Ean13Gecerli(normal), normal);
        var su = await u.Kaydet(new Urun { Barkod = normal, Ad = "Su", SatisFiyati1 = 5, EkBarkodlar = [new() { Barkod = "8690012", Carpan = 12 }] });
        // Scale code 1 already belongs to Elma, so a second weighed product with that code is
        // refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => u.Kaydet(new Urun { Barkod = "999", Ad = "Armut", Tartili = true, TeraziKodu = 1, SatisFiyati1 = 1 }));

        // A main barcode resolves to quantity 1 and is not a scale barcode.
        var ana = await u.BarkodCoz(normal);
        Assert.Equal((su, 1m, false), (ana.Urun.Id, ana.Miktar, ana.TeraziBarkodu));
        // An extra barcode yields its multiplier, 12, as the quantity.
        var ek = await u.BarkodCoz("8690012");
        Assert.Equal((su, 12m), (ek.Urun.Id, ek.Miktar));
        // The second argument is the product id to ignore. With 0, every product is checked;
        // passing su's own id leaves su out, so su's own barcode is not reported as taken.
        Assert.True(await u.BarkodKullaniliyor("8690012", 0));
        Assert.False(await u.BarkodKullaniliyor("8690012", su));
        Assert.False(await u.BarkodKullaniliyor("123", 0));

        // Scale labels are read only when the scale is on.
        Assert.Null(await u.BarkodCoz("2700001012500"));
        // Prefixes 27 and 28 are accepted, with a 5-digit product code.
        await s.Ayarla(a => { a.Terazi.Aktif = true; a.Terazi.Onekler = "27, 28"; a.Terazi.UrunKoduUzunlugu = 5; });
        // 2700001012505 splits into prefix 27, product code 00001 (Elma's scale code 1), value
        // 01250 read as 1.250 kg, and a final check digit.
        var tartim = await u.BarkodCoz("2700001012505");
        // A weight label leaves Tutar null.
        Assert.Equal((elma, 1.25m, true, (decimal?)null), (tartim.Urun.Id, tartim.Miktar, tartim.TeraziBarkodu, tartim.Tutar));
        // Prefix 29 is not in the configured list, so nothing resolves.
        Assert.Null(await u.BarkodCoz("2900001012505"));
        // Product code 00099 matches no scale code.
        Assert.Null(await u.BarkodCoz("2700099012505"));
        // Price labels: 00450 is 4.50 TL; at 30 TL a kilo that is 0.15 kg. A 4-digit code too.
        await s.Ayarla(a => { a.Terazi.DegerAgirlik = false; a.Terazi.UrunKoduUzunlugu = 4; });
        // With four code digits, 2800010004505 splits into prefix 28, code 0001, value 00450 and a
        // final check digit.
        var fiyat = await u.BarkodCoz("2800010004505");
        Assert.Equal((elma, 0.15m, (decimal?)4.50m), (fiyat.Urun.Id, fiyat.Miktar, fiyat.Tutar));
    }

    [Fact]
    public async Task Stok_kodu_onek_ve_hane_ile_verilir()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        // While automatic codes are off, a new card keeps a null stock code.
        var bos1 = await u.Kaydet(Yeni("1", "Kodsuz Bir"));
        var bos2 = await u.Kaydet(Yeni("2", "Kodsuz İki"));
        Assert.Null((await u.Getir(bos1)).StokKodu);

        // The prefix ab is stored upper-cased, and the 3-digit counter continues from the highest
        // existing code, so the hand-typed AB007 makes the next one AB008.
        await s.Ayarla(a => { a.Satis.StokKoduOtomatik = true; a.Satis.StokKoduOnEki = "ab"; a.Satis.StokKoduHane = 3; });
        await u.Kaydet(new Urun { Barkod = "3", Ad = "Elle", StokKodu = "AB007", SatisFiyati1 = 1 });
        // YeniStokKodu only previews the number, since the next saved card still gets AB008.
        Assert.Equal("AB008", await u.YeniStokKodu());
        Assert.Equal("AB008", (await u.Getir(await u.Kaydet(Yeni("4", "Otomatik")))).StokKodu);
        // Editing never fills a missing code.
        await u.Kaydet(await u.Getir(bos1));
        Assert.Null((await u.Getir(bos1)).StokKodu);

        // StokKoduVer gives codes with prefix x and 2 digits to cards that have none, and returns
        // how many it gave. bos1, saved first, gets X01 and bos2 gets X02, while AB007 and AB008
        // keep theirs.
        Assert.Equal(2, await u.StokKoduVer("x", 2));
        Assert.Equal(("X01", "X02"), ((await u.Getir(bos1)).StokKodu, (await u.Getir(bos2)).StokKodu));
        // Search also matches stock codes regardless of case.
        Assert.Equal(bos2, Assert.Single(await u.Ara(new UrunFiltre { Arama = "x02" })).Id);
        // On a second run no card lacks a code, so 0 are given.
        Assert.Equal(0, await u.StokKoduVer("x", 2));
    }

    [Fact]
    public async Task Stok_duzelt_fire_sayim_hareketler_ve_ozet()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var a = await u.Kaydet(new Urun { Barkod = "1", Ad = "Un", AlisFiyati = 4, SatisFiyati1 = 6, Stok = 10, AsgariStok = 8 });
        var b = await u.Kaydet(new Urun { Barkod = "2", Ad = "Tuz", AlisFiyati = 1, SatisFiyati1 = 2, Stok = 5 });
        // An untracked product, there to check the summary totals below.
        await u.Kaydet(new Urun { Barkod = "3", Ad = "Hizmet", AlisFiyati = 1, SatisFiyati1 = 2, Stok = 50, StokTakibi = false });

        // Duzeltme sets an absolute count: 10 becomes 7, recorded as a movement of -3.
        await u.StokDuzelt(a, 7, StokHareketTur.Duzeltme, "elle");
        // Fire takes a signed change instead, so -2 turns 7 into 5.
        await u.StokDuzelt(a, -2, StokHareketTur.Fire, "kırık");
        await u.StokDuzelt(a, 5, StokHareketTur.Duzeltme, "aynı");   // no change, no movement
        // Only lines that change stock count. Un goes from 5 to 9, a +4 Sayim movement. Tuz is
        // already 5, and product 999 is skipped without an error, so the result is 1.
        Assert.Equal(1, await u.SayimUygula([new() { UrunId = a, Sayilan = 9 }, new() { UrunId = b, Sayilan = 5 }, new() { UrunId = 999, Sayilan = 1 }], null));
        // Unlike the count, a single correction on an unknown product throws.
        await Assert.ThrowsAsync<IslemHatasi>(() => u.StokDuzelt(999, 1, StokHareketTur.Duzeltme, ""));

        // Movements come back newest first, as the expected list shows.
        var h = await u.Hareketler(a, DateTime.Today, DateTime.Today.AddDays(1));
        Assert.Equal([(StokHareketTur.Sayim, 4m, 9m), (StokHareketTur.Fire, -2m, 5m), (StokHareketTur.Duzeltme, -3m, 7m), (StokHareketTur.Acilis, 10m, 10m)],
            h.Select(x => (x.Tur, x.Miktar, x.StokSonrasi)));
        // A count gets the fixed description Stok sayımı, while a correction keeps the text it was
        // given.
        Assert.Equal(("Stok sayımı", "elle"), (h[0].Aciklama, h[2].Aciklama));
        // Each movement records the name of the user who made it.
        Assert.False(string.IsNullOrEmpty(h[0].KullaniciAdi));
        // A date range before today returns no movements.
        Assert.Empty(await u.Hareketler(a, DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-8)));

        // Untracked stock is left out of the values; Un (9 over a minimum of 8) is not critical until it is 8.
        var o = await u.Ozet(new UrunFiltre());
        // Purchase value 9×4 + 5×1 = 41, sale value 9×6 + 5×2 = 64, quantity 14. KayitSayisi is 3,
        // so Hizmet is counted as a record even though its stock is not.
        Assert.Equal((9 * 4m + 5 * 1m, 9 * 6m + 5 * 2m, 14m, 3, 0), (o.AlisDegeri, o.SatisDegeri, o.ToplamAdet, o.KayitSayisi, o.KritikSayisi));
        // Setting Un to 8 reaches its minimum of 8, which counts as critical; a null description
        // is accepted.
        await u.StokDuzelt(a, 8, StokHareketTur.Duzeltme, null!);
        // Ozet takes the same filter as Ara.
        Assert.Equal(1, (await u.Ozet(new UrunFiltre { Arama = "un" })).KritikSayisi);
    }

    [Fact]
    public async Task Toplu_fiyat_yuzde_ve_tutar_etiket_bekleyenler()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var grup = await u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "Süt" });
        var p1 = await u.Kaydet(new Urun { Barkod = "1", Ad = "Süt", GrupId = grup, AlisFiyati = 8, SatisFiyati1 = 10 });
        var p2 = await u.Kaydet(new Urun { Barkod = "2", Ad = "Ayran", GrupId = grup, SatisFiyati1 = 20, Aktif = false });
        var p3 = await u.Kaydet(new Urun { Barkod = "3", Ad = "Ekmek", AlisFiyati = 5, SatisFiyati1 = 7 });
        // Clearing all label flags first means every flag seen later was set by the price changes.
        await u.EtiketBasildi([p1, p2, p3]);
        Assert.Empty(await u.Ara(new UrunFiltre { SadeceEtiketBekleyen = true, PasifleriDeGoster = true }));

        // A 10 % rise on the group changes both of its products, including the passive Ayran: 10
        // becomes 11 and 20 becomes 22.
        Assert.Equal(2, await u.TopluFiyatDegistir(new TopluFiyatIstek { GrupId = grup, Yuzde = true, Deger = 10 }));
        // A fixed amount of -2 takes Ekmek from 7 to 5.
        Assert.Equal(1, await u.TopluFiyatDegistir(new TopluFiyatIstek { UrunIdler = [p3], Yuzde = false, Deger = -2 }));
        // The purchase price does not mark a label; cost-plus skips a product without a cost.
        Assert.Equal(1, await u.TopluFiyatDegistir(new TopluFiyatIstek { UrunIdler = [p1], FiyatAlani = 0, Yuzde = false, Deger = 1 }));
        // FiyatAlani 2 with AlistanKarla sets the second sale price to purchase plus 50 %. Süt,
        // using the purchase price of 9 set just before, gets 9 × 1.5 = 13.5. Ayran has no
        // purchase price and is skipped, so the result is 1.
        Assert.Equal(1, await u.TopluFiyatDegistir(new TopluFiyatIstek { GrupId = grup, FiyatAlani = 2, AlistanKarla = true, Deger = 50 }));
        // A price field of 4 is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => u.TopluFiyatDegistir(new TopluFiyatIstek { FiyatAlani = 4 }));

        var f = (await u.Ara(new UrunFiltre { PasifleriDeGoster = true })).ToDictionary(x => x.Id);
        Assert.Equal((9m, 11m, 13.5m), (f[p1].AlisFiyati, f[p1].SatisFiyati1, f[p1].SatisFiyati2));
        // Ekmek's purchase price stays 5, since only its sale price was lowered.
        Assert.Equal((22m, 0m, 5m, 5m), (f[p2].SatisFiyati1, f[p2].SatisFiyati2, f[p3].SatisFiyati1, f[p3].AlisFiyati));
        var bekleyen = await u.Ara(new UrunFiltre { SadeceEtiketBekleyen = true, PasifleriDeGoster = true });
        // All three now wait for a label, the passive p2 included.
        Assert.Equal([p1, p2, p3], bekleyen.Select(x => x.Id).Order());
        await u.EtiketBasildi([p1, p3]);
        Assert.Equal(p2, Assert.Single(await u.Ara(new UrunFiltre { SadeceEtiketBekleyen = true, PasifleriDeGoster = true })).Id);
    }

    [Fact]
    public async Task Resim_kaydedilir_okunur_ve_silinir()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var id = await u.Kaydet(Yeni("1", "Resimli"));
        // A product without a picture returns null.
        Assert.Null(await u.Resim(id));
        byte[] resim = [0xFF, 0xD8, 0xFF, 1, 2, 3];
        await u.ResimKaydet(id, resim);
        Assert.Equal(resim, await u.Resim(id));
        Assert.True((await u.Getir(id)).ResimVar);
        // A picture of 2,000,001 bytes is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => u.ResimKaydet(id, new byte[2_000_001]));
        // Saving null removes the picture and clears ResimVar.
        await u.ResimKaydet(id, null);
        Assert.Null(await u.Resim(id));
        Assert.False((await u.Getir(id)).ResimVar);
    }

    [Fact]
    public async Task Excelden_ice_aktarim_yeni_varolan_ve_hatali_satir()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var var1 = await u.Kaydet(new Urun { Barkod = "100", Ad = "Pirinç", SatisFiyati1 = 50, Stok = 3 });
        // Pirinç's label flag is cleared, so the update below can be seen to set it again.
        await u.EtiketBasildi([var1]);
        await u.Kaydet(Yeni("101", "Bulgur"));
        List<Urun> satirlar =
        [
            new() { Barkod = "200", Ad = "Mercimek", GrupAdi = "bakliyat", MarkaAdi = "Yayla", SatisFiyati1 = 40, KdvOrani = 1, Stok = 6 },
            new() { Barkod = "100", Ad = "Pirinç Baldo", SatisFiyati1 = 55, Stok = 10 },
            new() { Barkod = "", Ad = "Boş barkod" },
            new() { Barkod = "201", Ad = "bulgur", SatisFiyati1 = 1 },
            new() { Barkod = "202", Ad = "Nohut", GrupAdi = "BAKLİYAT", BirimAdi = "kg", SatisFiyati1 = 30 },
        ];
        // true lets a row whose barcode already exists update that card.
        var r = await u.IceAktar(satirlar, true);
        // Mercimek and Nohut are added and Pirinç is updated. Two rows are skipped: the one with
        // an empty barcode, and bulgur, whose name matches the existing Bulgur apart from case.
        Assert.Equal((2, 1, 2), (r.Eklenen, r.Guncellenen, r.Atlanan));
        // Rows are numbered from 2, so the third entry is Satır 4; for Satır 5 only the prefix of
        // the message is compared.
        Assert.Equal(["Satır 4: barkod veya ad boş", "Satır 5"], r.Hatalar.Select(h => h.StartsWith("Satır 5") ? "Satır 5" : h));

        var l = (await u.Ara(new UrunFiltre())).ToDictionary(x => x.Barkod);
        // Definitions named in the rows are created as needed and upper-cased; a row with no unit
        // gets ADET.
        Assert.Equal(("BAKLİYAT", "YAYLA", "ADET", 6m, 1m), (l["200"].GrupAdi, l["200"].MarkaAdi, l["200"].BirimAdi, l["200"].Stok, l["200"].KdvOrani));
        Assert.Equal(("BAKLİYAT", "KG"), (l["202"].GrupAdi, l["202"].BirimAdi));
        // The update replaces the name, price and stock, and sets the label flag again.
        Assert.Equal(("Pirinç Baldo", 55m, 10m, true), (l["100"].Ad, l["100"].SatisFiyati1, l["100"].Stok, l["100"].EtiketBekliyor));
        // bakliyat and BAKLİYAT map to one group, so the second of those rows reused the group the
        // first one made.
        Assert.Single(await u.Tanimlar(TanimTur.Grup), t => t.Ad == "BAKLİYAT");

        // Without updating, existing rows are only skipped.
        r = await u.IceAktar([new() { Barkod = "100", Ad = "Pirinç", SatisFiyati1 = 1 }], false);
        // The existing barcode is skipped without an error.
        Assert.Equal((0, 0, 1), (r.Eklenen, r.Guncellenen, r.Atlanan));
        Assert.Empty(r.Hatalar);
        Assert.Equal(55m, (await u.Getir(var1)).SatisFiyati1);
    }

    [Fact]
    public async Task Tanimlar_kaydet_sil_ve_birlestir()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var meyve = await u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "meyve" });
        var sebze = await u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "Sebze" });
        // Within a type, names are trimmed and compared regardless of case; the message quotes the
        // trimmed, upper-cased name.
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "MEYVE " }));
        Assert.Equal("\"MEYVE\" zaten kayıtlı.", h.Message);
        await u.TanimKaydet(new Tanim { Tur = TanimTur.Marka, Ad = "Meyve" });   // another type may share the name
        // A blank name is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => u.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = " " }));
        // Saving with an existing Id renames the definition and returns that Id.
        Assert.Equal(sebze, await u.TanimKaydet(new Tanim { Id = sebze, Tur = TanimTur.Grup, Ad = "sebzeler" }));

        var m1 = await u.TanimKaydet(new Tanim { Tur = TanimTur.Marka, Ad = "Birinci" });
        var m2 = await u.TanimKaydet(new Tanim { Tur = TanimTur.Marka, Ad = "İkinci" });
        var a = await u.Kaydet(new Urun { Barkod = "1", Ad = "Elma", GrupId = meyve, MarkaId = m1, SatisFiyati1 = 1 });
        var b = await u.Kaydet(new Urun { Barkod = "2", Ad = "Armut", GrupId = meyve, MarkaId = m1, SatisFiyati1 = 1 });
        var c = await u.Kaydet(new Urun { Barkod = "3", Ad = "Havuç", GrupId = sebze, MarkaId = m2, SatisFiyati1 = 1 });
        var gruplar = await u.Tanimlar(TanimTur.Grup);
        // The list also holds a GENEL group with no products; KullanimSayisi counts the products
        // in each group.
        Assert.Equal([("GENEL", 0), ("MEYVE", 2), ("SEBZELER", 1)], gruplar.Select(t => (t.Ad, t.KullanimSayisi)));

        // A group with products hands them to KATEGORİSİZLER; a brand just leaves them without one.
        await u.TanimSil(TanimTur.Grup, meyve);
        // Tanim.Kategorisizler holds the name the products are moved to.
        Assert.Equal(Tanim.Kategorisizler, (await u.Getir(a)).GrupAdi);
        await u.TanimSil(TanimTur.Marka, m2);
        Assert.Null((await u.Getir(c)).MarkaId);
        await u.TanimSil(TanimTur.Marka, sebze);   // wrong type: nothing happens
        Assert.Equal("SEBZELER", (await u.Getir(c)).GrupAdi);

        var m3 = await u.TanimKaydet(new Tanim { Tur = TanimTur.Marka, Ad = "Üçüncü" });
        // Merging m1 into m3 moves m1's two products and returns 2; m1 is then gone.
        Assert.Equal(2, await u.TanimBirlestir(TanimTur.Marka, m1, m3));
        Assert.Equal("ÜÇÜNCÜ", (await u.Getir(b)).MarkaAdi);
        Assert.DoesNotContain(await u.Tanimlar(TanimTur.Marka), t => t.Id == m1);
        // Merging a definition into itself is refused, as is a target of another type (sebze is a
        // group).
        await Assert.ThrowsAsync<IslemHatasi>(() => u.TanimBirlestir(TanimTur.Marka, m3, m3));
        await Assert.ThrowsAsync<IslemHatasi>(() => u.TanimBirlestir(TanimTur.Marka, m3, sebze));
    }

    [Fact]
    public async Task Hizli_tus_gruplari_ve_tuslar()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var ht = s.Servis<IHizliTusServisi>();
        var ekmek = await u.Kaydet(Yeni("1", "Ekmek", 5));
        var simit = await u.Kaydet(Yeni("2", "Simit", 10));
        var pogaca = await u.Kaydet(Yeni("3", "Poğaça", 15));

        // A fresh server has one quick-key group, TEMEL ÜRÜNLER, at position 0.
        var temel = Assert.Single(await ht.Gruplar());
        Assert.Equal(("TEMEL ÜRÜNLER", 0), (temel.Ad, temel.Sira));
        var firin = await ht.GrupKaydet(new HizliTusGrup { Ad = "fırın", Renk = "#2563EB" });
        // TusAta puts a product on a key index within a group; null clears that key.
        await ht.TusAta(firin, 0, ekmek);
        await ht.TusAta(firin, 4, simit);
        await ht.TusAta(temel.Id, 0, ekmek);   // the same product in another group is fine
        // The same product twice in one group is refused; the message numbers the existing key
        // from 1, so index 0 shows as 1. tuş.
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => ht.TusAta(firin, 2, ekmek));
        Assert.Contains("1. tuş", h.Message);
        // Another key: same place, another product; then clear it.
        await ht.TusAta(firin, 4, pogaca);
        await ht.TusAta(firin, 0, null);

        var g = (await ht.Gruplar()).Single(x => x.Id == firin);
        // The name is stored upper-cased, and the new group took the next position, 1.
        Assert.Equal(("FIRIN", "#2563EB", 1), (g.Ad, g.Renk, g.Sira));
        var tus = Assert.Single(g.Tuslar);
        // Keys show the product's name and first sale price. After the changes, only index 4 with
        // Poğaça remains.
        Assert.Equal((4, pogaca, "Poğaça", 15m), (tus.Sira, tus.UrunId, tus.UrunAdi, tus.SatisFiyati1));

        g.Ad = "Unlu Mamul";
        await ht.GrupKaydet(g);
        await Assert.ThrowsAsync<IslemHatasi>(() => ht.GrupKaydet(new HizliTusGrup { Ad = "  " }));
        // A deleted product leaves its keys; a deleted group takes its keys with it.
        await u.Sil(ekmek);
        Assert.Empty((await ht.Gruplar()).Single(x => x.Id == temel.Id).Tuslar);
        await ht.GrupSil(firin);
        Assert.Equal(["TEMEL ÜRÜNLER"], (await ht.Gruplar()).Select(x => x.Ad));
    }

    [Fact]
    public async Task Yetkiler_urun_girisi_stoklar_ve_resim()
    {
        await using var s = await TestSunucusu.Baslat();
        var u = s.Servis<IUrunServisi>();
        var id = await u.Kaydet(Yeni("1", "Çay", 10, 5));
        var grup = (await s.Servis<IHizliTusServisi>().Gruplar())[0].Id;

        // A cashier can search products but cannot save cards or definitions, or adjust stock.
        var kasiyer = (await s.Kullanici("kasiyer", Yetki.Kasiyer)).Servis<IUrunServisi>();
        Assert.Single(await kasiyer.Ara(new UrunFiltre()));
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.Kaydet(Yeni("2", "Kahve")));
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.TanimKaydet(new Tanim { Tur = TanimTur.Grup, Ad = "X" }));
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.StokDuzelt(id, 1, StokHareketTur.Duzeltme, ""));
        // A session for the same cashier can read the quick keys but cannot assign them.
        var kasiyerTus = (await s.Oturum("kasiyer", "1234")).Servis<IHizliTusServisi>();
        Assert.NotEmpty(await kasiyerTus.Gruplar());
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyerTus.TusAta(grup, 0, id));

        // Product entry alone saves the card but not its stock, prices in bulk or pictures.
        var giris = (await s.Kullanici("giris", Yetki.UrunGirisi)).Servis<IUrunServisi>();
        var kart = await giris.Getir(id);
        (kart.Stok, kart.SatisFiyati1) = (50, 12);
        await giris.Kaydet(kart);
        // The stock change to 50 is dropped without an error while the price 12 is saved, so stock
        // stays 5.
        Assert.Equal((5m, 12m), ((await u.Getir(id)).Stok, (await u.Getir(id)).SatisFiyati1));
        // The right that StokDuzelt asks for lets the card's stock edit through.
        var sayimci = (await s.Kullanici("sayim", Yetki.UrunGirisi | Yetki.StokSayim)).Servis<IUrunServisi>();
        // With StokSayim as well, the same card sets the stock to 50.
        await sayimci.Kaydet(kart);
        Assert.Equal(50m, (await u.Getir(id)).Stok);
        await Assert.ThrowsAsync<YetkiHatasi>(() => giris.TopluFiyatDegistir(new TopluFiyatIstek { Deger = 5 }));
        await Assert.ThrowsAsync<YetkiHatasi>(() => giris.ResimKaydet(id, [1]));
    }
}
