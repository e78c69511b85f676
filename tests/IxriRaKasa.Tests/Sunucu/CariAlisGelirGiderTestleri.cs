/*
 * Each test starts its own server, disposed at the end by `await using`, and calls the
 * customer/supplier, purchase and income/expense services over RPC, by default as the
 * administrator. `s.Kullanici` gives a second client limited to one right, so permission checks
 * run against the same data. Where the RPC surface shows no detail, such as deleted document lines
 * or a stored file name, `Vt` opens the server's SQLite file directly. The helpers return the ids
 * that `Kaydet` hands back, and later steps use those ids to read, change or delete the records.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using Microsoft.Data.Sqlite;

namespace IxriRaKasa.Tests.Sunucu;

/// <summary>Customers and suppliers, goods receipt and purchase returns, income and expense, over RPC.</summary>
public class CariAlisGelirGiderTestleri
{
    /// <summary>
    /// Names the product "Ürün " plus its barcode, so a later assertion can expect "Ürün
    /// 8690000000011", and returns the id `Kaydet` assigns.
    /// </summary>
    private static async Task<int> Urun(TestSunucusu s, string barkod, decimal stok, decimal alis, decimal satis) =>
        await s.Servis<IUrunServisi>().Kaydet(new Urun { Barkod = barkod, Ad = "Ürün " + barkod, Stok = stok, AlisFiyati = alis, SatisFiyati1 = satis });

    /// <summary>
    /// Only the type and name are set, so every other field keeps its model default; the new
    /// account's id is returned.
    /// </summary>
    private static Task<int> Cari(ICariServisi c, CariTur tur, string ad) => c.Kaydet(new Cari { Tur = tur, Ad = ad });

    /// <summary>
    /// With `Pooling=False`, disposing the connection closes the database file instead of handing
    /// it back to a pool; callers wrap it in `using` for a single query.
    /// </summary>
    private static SqliteConnection Vt(TestSunucusu s) => new("Data Source=" + Path.Combine(s.Klasor, "ixrira-kasa.db") + ";Pooling=False");

    /// <summary>
    /// Covers the account life cycle: saving, updating, searching, deleting a record with a
    /// balance, and bulk import.
    /// </summary>
    [Fact]
    public async Task Cari_kaydet_getir_liste_sil_ve_ice_aktar()
    {
        await using var s = await TestSunucusu.Baslat();
        var cari = s.Servis<ICariServisi>();
        int ali = await cari.Kaydet(new Cari { Ad = "Ali Veli", Telefon1 = "0555 111 22 33", KrediLimiti = 500 });
        int ted = await Cari(cari, CariTur.Tedarikci, "Toptan Gıda");
        int pasif = await cari.Kaydet(new Cari { Ad = "Ali Pasif", Aktif = false });

        var g = await cari.Getir(ali);
        // A new account starts at zero balance and has no last-movement date until a movement is
        // posted.
        Assert.Equal(("Ali Veli", 500m, 0m, (DateTime?)null), (g!.Ad, g.KrediLimiti, g.Bakiye, g.SonIslemTarihi));
        g.Unvan = "Veli Ticaret";
        // Saving a record that already has an Id updates it and returns the same id instead of
        // inserting a new one.
        Assert.Equal(ali, await cari.Kaydet(g));
        Assert.Equal("Veli Ticaret", (await cari.Getir(ali))!.Unvan);

        // Search: every word must match, Turkish letters are folded; suppliers are a separate list.
        async Task<int[]> Ara(string? arama, bool pasif = false, bool bakiyeli = false) =>
            [.. (await cari.Liste(new CariFiltre { Arama = arama, PasifleriDeGoster = pasif, SadeceBakiyeli = bakiyeli })).Select(x => x.Id)];
        // "ali" matches the name and "555" matches the phone, so the words can hit different
        // fields; "ali xyz" fails because "xyz" matches nothing.
        Assert.Equal([ali], await Ara("ali 555"));
        Assert.Empty(await Ara("ali xyz"));
        // The inactive record comes back only when `PasifleriDeGoster` is set.
        Assert.Equal([pasif, ali], await Ara("ali", pasif: true));
        Assert.Equal([ted], (await cari.Liste(new CariFiltre { Tur = CariTur.Tedarikci, Arama = "GIDA" })).Select(x => x.Id));

        await cari.Islem(new CariIslemIstek { CariId = ali, Tur = CariHareketTur.BorcEkle, Tutar = 75 });
        // A 75 debit makes the balance non-zero, so the `SadeceBakiyeli` filter now lists the
        // account.
        Assert.Equal([ali], await Ara(null, bakiyeli: true));
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => cari.Sil(ali));
        Assert.StartsWith("Bakiyesi olan kayıt silinemez.", h.Message);
        // A 75 collection brings the balance back to 0, which is the condition `Sil` checks.
        await cari.Islem(new CariIslemIstek { CariId = ali, Tur = CariHareketTur.Tahsilat, Tutar = 75, OdemeTipi = OdemeTipi.Kart });
        await cari.Sil(ali);
        Assert.Empty(await Ara("ali"));
        // After deletion the account drops out of the list, yet `Getir` still returns it, so
        // deleting hides the row rather than removing it.
        Assert.NotNull(await cari.Getir(ali));

        // Import: names are uppercased, blank and repeated names are skipped, a balance becomes
        // one opening movement (debit when positive, credit when negative).
        var sonuc = await cari.IceAktar([
            new Cari { Ad = "Yeni Müşteri", Bakiye = 150 }, new Cari { Ad = "yeni müşteri" }, new Cari { Ad = " " },
            new Cari { Tur = CariTur.Tedarikci, Ad = "Un Deposu", Bakiye = -80 }]);
        // Of the four inputs, "Yeni Müşteri" and "Un Deposu" are added. "yeni müşteri" is skipped
        // as a repeat once uppercased, and " " is skipped as blank.
        Assert.Equal((2, 2), (sonuc.Eklenen, sonuc.Atlanan));
        var yeni = Assert.Single(await cari.Liste(new CariFiltre { Arama = "yeni" }));
        // Uppercasing follows Turkish rules, so the dotted i becomes "İ".
        Assert.Equal(("YENİ MÜŞTERİ", 150m), (yeni.Ad, yeni.Bakiye));
        var acilis = Assert.Single(await cari.Ekstre(yeni.Id, DateTime.Today, DateTime.Today.AddDays(1)));
        Assert.Equal((CariHareketTur.Devir, 150m), (acilis.Tur, acilis.Borc));
        // The negative import balance is kept as is on the supplier, as -80.
        Assert.Equal(-80m, (await cari.Liste(new CariFiltre { Tur = CariTur.Tedarikci, Arama = "un" })).Single().Bakiye);
    }

    /// <summary>
    /// Permission checks depend on the account type: `Musteriler` covers customers only and
    /// `Tedarikciler` covers suppliers only.
    /// </summary>
    [Fact]
    public async Task Cari_yetkisi_turune_gore_denetlenir()
    {
        await using var s = await TestSunucusu.Baslat();
        int ted = await Cari(s.Servis<ICariServisi>(), CariTur.Tedarikci, "Toptancı");
        var cari = (await s.Kullanici("kasiyer", Yetki.Musteriler)).Servis<ICariServisi>();
        int mus = await Cari(cari, CariTur.Musteri, "Müşteri");
        await Assert.ThrowsAsync<YetkiHatasi>(() => Cari(cari, CariTur.Tedarikci, "Yeni toptancı"));
        // An update is checked against the stored type, not the one sent.
        await Assert.ThrowsAsync<YetkiHatasi>(() => cari.Kaydet(new Cari { Id = ted, Tur = CariTur.Musteri, Ad = "Ele geçen" }));
        // Posting a movement to a supplier is refused for a customer-only user, even for a 5
        // payment.
        await Assert.ThrowsAsync<YetkiHatasi>(() => cari.Islem(new CariIslemIstek { CariId = ted, Tur = CariHareketTur.Odeme, Tutar = 5 }));
        // The import is refused as a whole because one row is a supplier, so row "A" is not added
        // either, as the list check below shows.
        await Assert.ThrowsAsync<YetkiHatasi>(() => cari.IceAktar([new Cari { Ad = "A" }, new Cari { Tur = CariTur.Tedarikci, Ad = "B" }]));
        // The supplier can still be read by id, and its name shows the rejected update above did
        // not change it.
        Assert.Equal("Toptancı", (await cari.Getir(ted))!.Ad);
        // This user's unfiltered list shows only the customer it created, not the supplier.
        Assert.Equal([mus], (await cari.Liste(new CariFiltre())).Select(x => x.Id));
        // The supplier right alone works the other way round.
        var alimci = (await s.Kullanici("alimci", Yetki.Tedarikciler)).Servis<ICariServisi>();
        await Cari(alimci, CariTur.Tedarikci, "Yeni toptancı");
        await Assert.ThrowsAsync<YetkiHatasi>(() => Cari(alimci, CariTur.Musteri, "Yeni müşteri"));
    }

    /// <summary>
    /// Posts movements on a customer and a supplier, then checks the statement, the totals,
    /// movement deletion and input validation.
    /// </summary>
    [Fact]
    public async Task Cari_hareketleri_ekstre_hareket_silme_ve_toplam_bakiye()
    {
        await using var s = await TestSunucusu.Baslat();
        var cari = s.Servis<ICariServisi>();
        int mus = await Cari(cari, CariTur.Musteri, "Ayşe");
        int ted = await Cari(cari, CariTur.Tedarikci, "Toptancı");
        var bugun = DateTime.Today;
        Task<int> Islem(int id, CariHareketTur tur, decimal tutar, DateTime? tarih = null, OdemeTipi ot = OdemeTipi.Nakit) =>
            cari.Islem(new CariIslemIstek { CariId = id, Tur = tur, Tutar = tutar, Tarih = tarih, OdemeTipi = ot });

        // This carry-over is dated ten days back, before the statement range below, so it is
        // folded into the opening row.
        await Islem(mus, CariHareketTur.Devir, 100, bugun.AddDays(-10));
        await Islem(mus, CariHareketTur.BorcEkle, 50, bugun.AddDays(-5));
        await Islem(mus, CariHareketTur.Tahsilat, 30);
        int alacak = await Islem(mus, CariHareketTur.AlacakEkle, 20);
        await Islem(ted, CariHareketTur.AlacakEkle, 100);
        await Islem(ted, CariHareketTur.Odeme, 40, ot: OdemeTipi.Havale);

        // Before the range: the opening balance of 100 is carried over; then a running balance.
        var ekstre = await cari.Ekstre(mus, bugun.AddDays(-7), bugun.AddDays(1).AddSeconds(-1));
        Assert.Equal([CariHareketTur.Devir, CariHareketTur.BorcEkle, CariHareketTur.Tahsilat, CariHareketTur.AlacakEkle], ekstre.Select(x => x.Tur));
        // Running balance: opening 100, +50 debit = 150, −30 collection = 120, −20 credit = 100.
        Assert.Equal([100m, 150m, 120m, 100m], ekstre.Select(x => x.Bakiye));
        // The opening row is synthetic: its Id is 0 and its date is the range start, not the
        // original movement's date.
        Assert.Equal((0, bugun.AddDays(-7), 100m), (ekstre[0].Id, ekstre[0].Tarih, ekstre[0].Borc));
        // Only collections and payments keep their payment type.
        Assert.Equal([OdemeTipi.Belirtilmedi, OdemeTipi.Nakit, OdemeTipi.Belirtilmedi], ekstre.Skip(1).Select(x => x.OdemeTipi));
        // Each movement records the posting user's display name; the test server's admin shows as
        // "Yönetici".
        Assert.Equal("Yönetici", ekstre[1].KullaniciAdi);

        // Customer total is 100 + 50 − 30 − 20 = 100. Supplier: a 100 credit gives −100, and
        // paying 40 raises it to −60.
        Assert.Equal((100m, -60m), (await cari.ToplamBakiye(CariTur.Musteri), await cari.ToplamBakiye(CariTur.Tedarikci)));
        await cari.HareketSil(alacak);
        // Removing the 20 credit raises the balance from 100 back to 120.
        Assert.Equal(120m, (await cari.Getir(mus))!.Bakiye);
        // The movement is already gone, so a second delete of the same id fails.
        await Assert.ThrowsAsync<IslemHatasi>(() => cari.HareketSil(alacak));

        // A zero amount and a sale-type movement are refused with fixed messages; an unknown
        // account id 999 is refused as well.
        Assert.Equal("Tutar sıfırdan büyük olmalı.", (await Assert.ThrowsAsync<IslemHatasi>(() => Islem(mus, CariHareketTur.Tahsilat, 0))).Message);
        Assert.Equal("Bu işlem türü elle girilemez.", (await Assert.ThrowsAsync<IslemHatasi>(() => Islem(mus, CariHareketTur.Satis, 5))).Message);
        await Assert.ThrowsAsync<IslemHatasi>(() => Islem(999, CariHareketTur.Tahsilat, 5));
    }

    /// <summary>
    /// Goods receipt on credit: stock, average cost, purchase and sale prices, and the supplier's
    /// balance, then failed receipts and a purchase return.
    /// </summary>
    [Fact]
    public async Task Mal_kabul_stok_maliyet_fiyat_ve_tedarikci_hesabi()
    {
        await using var s = await TestSunucusu.Baslat();
        var urun = s.Servis<IUrunServisi>();
        var alis = s.Servis<IAlisServisi>();
        var cari = s.Servis<ICariServisi>();
        int a = await Urun(s, "8690000000011", 10, 8, 15);
        int b = await Urun(s, "8690000000028", 0, 0, 20);
        int ted = await Cari(cari, CariTur.Tedarikci, "Toptancı");

        // A: 10×12 = 120 at 20 % VAT, takes the net cost as its purchase price; B: 5×20 less 10 % =
        // 90 at 10 % VAT, gets a new sale price. The 10 document discount is spread over both.
        int id = await alis.Kaydet(new AlisKayit
        {
            TedarikciId = ted, BelgeNo = "FTR-1", OdemeTipi = OdemeTipi.Veresiye, GenelIskonto = 10,
            Satirlar = [
                new AlisSatirKayit { UrunId = a, Miktar = 10, BirimFiyat = 12, KdvOrani = 20, AlisFiyatiniGuncelle = true },
                new AlisSatirKayit { UrunId = b, Miktar = 5, BirimFiyat = 20, IskontoOrani = 10, KdvOrani = 10, YeniSatisFiyati = 30 }]
        });
        var d = (await alis.Getir(id))!;
        // Subtotal 120 + 90 = 210, less the 10 document discount gives 200. Split 120:90, that
        // discount leaves A at 114.29 and B at 85.71. VAT is taken as already included:
        // 114.29×20/120 ≈ 19.05 plus 85.71×10/110 ≈ 7.79 gives 26.84.
        Assert.Equal((210m, 10m, 26.84m, 200m, 2), (d.AraToplam, d.IskontoTutari, d.KdvToplam, d.Toplam, d.SatirSayisi));
        var ua = await urun.Getir(a);
        var ub = await urun.Getir(b);
        // Average cost of A: (10 × 8 + 10 × 11.43) / 20.
        Assert.Equal((20m, 9.72m, 11.43m, 15m), (ua.Stok, ua.OrtalamaMaliyet, ua.AlisFiyati, ua.SatisFiyati1));
        // B has cost 85.71 / 5 ≈ 17.14. Its purchase price stays 0 because `AlisFiyatiniGuncelle`
        // is unset, and its sale price becomes the sent 30.
        Assert.Equal((5m, 17.14m, 0m, 30m), (ub.Stok, ub.OrtalamaMaliyet, ub.AlisFiyati, ub.SatisFiyati1));
        // The receipt's supplier is written onto the product.
        Assert.Equal(ted, ua.TedarikciId);
        // A credit purchase posts the 200 total against the supplier, leaving a balance of −200.
        Assert.Equal(-200m, (await cari.Getir(ted))!.Bakiye);
        // The document's own movement cannot be deleted by hand.
        var hareket = (await cari.Ekstre(ted, DateTime.Today, DateTime.Today.AddDays(1))).Single();
        Assert.Equal((CariHareketTur.Alis, 200m, "FTR-1"), (hareket.Tur, hareket.Alacak, hareket.BelgeNo));
        await Assert.ThrowsAsync<IslemHatasi>(() => cari.HareketSil(hareket.Id));

        // Paid at once: the supplier's account nets to zero.
        await alis.Kaydet(new AlisKayit { TedarikciId = ted, OdemeTipi = OdemeTipi.Nakit, Satirlar = [new AlisSatirKayit { UrunId = b, Miktar = 1, BirimFiyat = 18 }] });
        // The balance stays at −200, so the 18 cash purchase left no open amount on the account.
        Assert.Equal(-200m, (await cari.Getir(ted))!.Bakiye);

        // A credit receipt with no supplier is refused before any line is applied.
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => alis.Kaydet(new AlisKayit { OdemeTipi = OdemeTipi.Veresiye, Satirlar = [new AlisSatirKayit { UrunId = a, Miktar = 1, BirimFiyat = 1 }] }));
        Assert.Equal("Açık hesap (borç) için tedarikçi seçmelisiniz.", h.Message);
        // A zero quantity is refused; the next call mixes a valid line with unknown product 999.
        await Assert.ThrowsAsync<IslemHatasi>(() => alis.Kaydet(new AlisKayit { Satirlar = [new AlisSatirKayit { UrunId = a, Miktar = 0, BirimFiyat = 1 }] }));
        await Assert.ThrowsAsync<IslemHatasi>(() => alis.Kaydet(new AlisKayit { Satirlar = [new AlisSatirKayit { UrunId = a, Miktar = 1 }, new AlisSatirKayit { UrunId = 999, Miktar = 1 }] }));
        // Stock is still 20, so the valid line of the failed mixed receipt was not applied either.
        Assert.Equal(20m, (await urun.Getir(a)).Stok);

        // A return to the supplier takes stock out and lowers the debt; cost and prices stay.
        var iade = new AlisKayit { TedarikciId = ted, Iade = true, OdemeTipi = OdemeTipi.Veresiye, Satirlar = [new AlisSatirKayit { UrunId = a, Miktar = 3, BirimFiyat = 12, AlisFiyatiniGuncelle = true }] };
        // `UrunGirisi` alone covers goods receipt but not a return to the supplier.
        var depocu = (await s.Kullanici("depocu", Yetki.UrunGirisi)).Servis<IAlisServisi>();
        await Assert.ThrowsAsync<YetkiHatasi>(() => depocu.Kaydet(iade));
        await alis.Kaydet(iade);
        ua = await urun.Getir(a);
        // Stock falls 20 − 3 = 17. Average cost and purchase price stay the same even though the
        // return line asks for a purchase-price update.
        Assert.Equal((17m, 9.72m, 11.43m), (ua.Stok, ua.OrtalamaMaliyet, ua.AlisFiyati));
        // The returned 3 × 12 = 36 lowers the debt: −200 + 36 = −164.
        Assert.Equal(-164m, (await cari.Getir(ted))!.Bakiye);
    }

    /// <summary>
    /// Filters the purchase list, reads a document, and deletes one, checking that stock, supplier
    /// balance and lines are reversed.
    /// </summary>
    [Fact]
    public async Task Alis_listesi_getir_ve_silme_geri_alir()
    {
        await using var s = await TestSunucusu.Baslat();
        var alis = s.Servis<IAlisServisi>();
        var cari = s.Servis<ICariServisi>();
        int a = await Urun(s, "8690000000011", 4, 8, 15);
        int ted = await Cari(cari, CariTur.Tedarikci, "Toptancı");
        int diger = await Cari(cari, CariTur.Tedarikci, "Başka Toptancı");
        // This receipt is dated ten days back under the other supplier; product a goes from 4 to
        // 5.
        int eski = await alis.Kaydet(new AlisKayit { TedarikciId = diger, BelgeNo = "ESKI-7", Tarih = DateTime.Today.AddDays(-10), Satirlar = [new AlisSatirKayit { UrunId = a, Miktar = 1, BirimFiyat = 8 }] });
        // A credit receipt of 6 × 10 raises a to 11 and leaves the supplier's balance at −60.
        int id = await alis.Kaydet(new AlisKayit { TedarikciId = ted, BelgeNo = "FTR-2", OdemeTipi = OdemeTipi.Veresiye, Aciklama = "Haftalık",
            Satirlar = [new AlisSatirKayit { UrunId = a, Miktar = 6, BirimFiyat = 10, KdvOrani = 20 }] });

        // The client asks with a start date only.
        async Task<int[]> Liste(AlisFiltre f) => [.. (await alis.Liste(f)).Select(x => x.Id)];
        // Newest comes first; a start of three days back drops the ten-day-old receipt.
        Assert.Equal([id, eski], await Liste(new AlisFiltre { Baslangic = DateTime.Today.AddDays(-90) }));
        Assert.Equal([id], await Liste(new AlisFiltre { Baslangic = DateTime.Today.AddDays(-3) }));
        // An end date alone, five days back, keeps only the old receipt.
        Assert.Equal([eski], await Liste(new AlisFiltre { Bitis = DateTime.Today.AddDays(-5) }));
        Assert.Equal([eski], await Liste(new AlisFiltre { TedarikciId = diger }));
        // Search ignores case on the document number, and "baska" matches the supplier name "Başka
        // Toptancı".
        Assert.Equal([id], await Liste(new AlisFiltre { Arama = "ftr" }));
        Assert.Equal([eski], await Liste(new AlisFiltre { Arama = "baska" }));

        var d = (await alis.Getir(id))!;
        // A receipt that is not a return reports its type as "Giriş".
        Assert.Equal(("FTR-2", "Toptancı", "Haftalık", "Giriş", "Yönetici"), (d.BelgeNo, d.TedarikciAdi, d.Aciklama, d.TurAdi, d.KullaniciAdi));
        var satir = Assert.Single(d.Satirlar);
        // The line amount is 6 × 10 = 60; the 20 % VAT is not added on top.
        Assert.Equal(("8690000000011", "Ürün 8690000000011", 6m, 60m), (satir.Barkod, satir.UrunAdi, satir.Miktar, satir.Tutar));
        // An unknown id returns null here, not an error.
        Assert.Null(await alis.Getir(999));

        var depocu = await s.Kullanici("depocu", Yetki.UrunGirisi);
        // A goods-receipt user may not delete a purchase document.
        await Assert.ThrowsAsync<YetkiHatasi>(() => depocu.Servis<IAlisServisi>().Sil(id));
        await alis.Sil(id);
        // Stock, the supplier's account and the document lines are all gone with it.
        Assert.Equal(5m, (await s.Servis<IUrunServisi>().Getir(a)).Stok);
        // The supplier's 60 credit is removed with the document.
        Assert.Equal(0m, (await cari.Getir(ted))!.Bakiye);
        Assert.Null(await alis.Getir(id));
        // The line rows are checked in the database directly, since no RPC call lists lines of a
        // missing document.
        using (var v = Vt(s)) Assert.Equal(0L, v.ExecuteScalar<long>("SELECT COUNT(*) FROM AlisSatir WHERE AlisId=@id", new { id }));
        // The supplier's balance is zero again, so it can now be deleted.
        await cari.Sil(ted);
        Assert.Equal("Belge bulunamadı.", (await Assert.ThrowsAsync<IslemHatasi>(() => alis.Sil(id))).Message);
    }

    /// <summary>
    /// Covers categories, saving and filtering income and expense records, deleting a category and
    /// a record, and rights.
    /// </summary>
    [Fact]
    public async Task Gelir_gider_kaydet_liste_sil_ve_kategoriler()
    {
        await using var s = await TestSunucusu.Baslat();
        var gg = s.Servis<IGelirGiderServisi>();
        // Leading and trailing spaces are trimmed, so the list later shows the category as "Kira".
        int kira = await gg.KategoriKaydet(new GelirGiderKategori { Tur = GelirGiderTur.Gider, Ad = " Kira " });
        int hurda = await gg.KategoriKaydet(new GelirGiderKategori { Tur = GelirGiderTur.Gelir, Ad = "Hurda" });
        // Saving with an existing Id renames the category and returns the same id.
        Assert.Equal(hurda, await gg.KategoriKaydet(new GelirGiderKategori { Id = hurda, Tur = GelirGiderTur.Gelir, Ad = "Hurda satışı" }));
        await Assert.ThrowsAsync<IslemHatasi>(() => gg.KategoriKaydet(new GelirGiderKategori { Ad = " " }));

        var bugun = DateTime.Today;
        int gider = await gg.Kaydet(new GelirGider { Tur = GelirGiderTur.Gider, KategoriId = kira, Tutar = 500, BelgeNo = "K-1", Aciklama = "Mart kirası" });
        // The income is dated three days back at noon, inside the default 30-day range but before
        // today.
        int gelir = await gg.Kaydet(new GelirGider { Tur = GelirGiderTur.Gelir, KategoriId = hurda, Tutar = 120, Tarih = bugun.AddDays(-3).AddHours(12) });
        await Assert.ThrowsAsync<IslemHatasi>(() => gg.Kaydet(new GelirGider { Tutar = 0 }));

        // Lists from 30 days back, unless `bas` is given, up to tomorrow, returning ids in the
        // server's order.
        async Task<int[]> Liste(GelirGiderTur? tur = null, int? kategori = null, DateTime? bas = null) =>
            [.. (await gg.Liste(new GelirGiderFiltre { Baslangic = bas ?? bugun.AddDays(-30), Bitis = bugun.AddDays(1), Tur = tur, KategoriId = kategori })).Select(x => x.Id)];
        // Newest first: today's expense comes before the income from three days ago.
        Assert.Equal([gider, gelir], await Liste());
        Assert.Equal([gelir], await Liste(GelirGiderTur.Gelir));
        Assert.Equal([gider], await Liste(kategori: kira));
        // Starting today leaves out the income from three days ago.
        Assert.Equal([gider], await Liste(bas: bugun));
        // User 1 is the admin; the record carries its till and user names.
        var k = (await gg.Liste(new GelirGiderFiltre { Baslangic = bugun, Bitis = bugun.AddDays(1), KullaniciId = 1 })).Single();
        Assert.Equal(("Kira", "Mart kirası", "Test kasası", "Yönetici", 500m), (k.KategoriAdi, k.Aciklama, k.KasaAdi, k.KullaniciAdi, k.Tutar));

        // A deleted category leaves its records in place, without a category.
        await gg.KategoriSil(kira);
        var kategoriler = await gg.Kategoriler();
        Assert.DoesNotContain(kategoriler, x => x.Id == kira);
        Assert.Equal(("Hurda satışı", GelirGiderTur.Gelir), kategoriler.Where(x => x.Id == hurda).Select(x => (x.Ad, x.Tur)).Single());
        // The expense outlives its category, and its `KategoriId` comes back null.
        Assert.Null((await gg.Liste(new GelirGiderFiltre { Baslangic = bugun, Bitis = bugun.AddDays(1) })).Single().KategoriId);

        await gg.Sil(gider);
        Assert.Equal([gelir], await Liste());
        // Deleting again gives a fixed "not found" message.
        Assert.Equal("Kayıt bulunamadı.", (await Assert.ThrowsAsync<IslemHatasi>(() => gg.Sil(gider))).Message);

        // Any user reads the categories; the ledger itself needs its right.
        var kasiyer = (await s.Kullanici("kasiyer", Yetki.Kasiyer)).Servis<IGelirGiderServisi>();
        // A cashier sees the same number of categories as the admin.
        Assert.Equal(kategoriler.Count, (await kasiyer.Kategoriler()).Count);
        await Assert.ThrowsAsync<YetkiHatasi>(() => kasiyer.Liste(new GelirGiderFiltre { Bitis = bugun }));
    }

    /// <summary>
    /// Entries dated an hour ago fall inside the period that the day end below closes.
    /// </summary>
    [Fact]
    public async Task Gun_sonundan_once_nakit_kayit_yazilamaz()
    {
        await using var s = await TestSunucusu.Baslat();
        var gg = s.Servis<IGelirGiderServisi>();
        var cari = s.Servis<ICariServisi>();
        int mus = await Cari(cari, CariTur.Musteri, "Ayşe");
        var saatOnce = DateTime.Now.AddHours(-1);
        int id = await gg.Kaydet(new GelirGider { Tutar = 40, Tarih = saatOnce, Aciklama = "Çay" });
        int nakit = await cari.Islem(new CariIslemIstek { CariId = await Cari(cari, CariTur.Musteri, "Veli"), Tur = CariHareketTur.Tahsilat, Tutar = 5, OdemeTipi = OdemeTipi.Nakit, Tarih = saatOnce });
        // Closes the till with 0 counted and 0 carried over, which locks cash entries up to now.
        await s.Servis<IKasaServisi>().GunSonuYap(0, 0, "kapanış");
        // Deleting a closed day's cash entry would change that day's cash too.
        await Assert.ThrowsAsync<IslemHatasi>(() => cari.HareketSil(nakit));
        await Assert.ThrowsAsync<IslemHatasi>(() => gg.Sil(id));

        // A new cash expense dated into the closed period is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => gg.Kaydet(new GelirGider { Tutar = 10, Tarih = saatOnce }));
        // A card expense is not cash: it passes the closed day and stays a card record.
        int kart = await gg.Kaydet(new GelirGider { Tutar = 10, Tarih = saatOnce, OdemeTipi = OdemeTipi.Kart });
        // A cash collection dated into the closed period is refused, while the transfer below
        // passes and brings Ayşe's balance to −10.
        await Assert.ThrowsAsync<IslemHatasi>(() => cari.Islem(new CariIslemIstek { CariId = mus, Tur = CariHareketTur.Tahsilat, Tutar = 10, OdemeTipi = OdemeTipi.Nakit, Tarih = saatOnce }));
        await cari.Islem(new CariIslemIstek { CariId = mus, Tur = CariHareketTur.Tahsilat, Tutar = 10, OdemeTipi = OdemeTipi.Havale, Tarih = saatOnce });
        Assert.Equal(-10m, (await cari.Getir(mus))!.Bakiye);

        // A closed-day record keeps its cash fields; only the text may still change.
        var gun = new GelirGiderFiltre { Baslangic = saatOnce.AddMinutes(-1), Bitis = DateTime.Now.AddDays(1) };
        var kayit = (await gg.Liste(gun)).Single(x => x.Id == id);
        kayit.Aciklama = "Çay ve şeker";
        await gg.Kaydet(kayit);
        kayit.Tutar = 45;
        // Changing the amount of the closed-day record is refused, while changing its description
        // succeeded.
        await Assert.ThrowsAsync<IslemHatasi>(() => gg.Kaydet(kayit));
        var son = (await gg.Liste(gun)).Single(x => x.Id == id);
        Assert.Equal(OdemeTipi.Kart, (await gg.Liste(gun)).Single(x => x.Id == kart).OdemeTipi);
        // The failed save left the amount at 40, and the new description was kept.
        Assert.Equal((id, "Çay ve şeker", 40m), (son.Id, son.Aciklama, son.Tutar));
    }

    /// <summary>
    /// Reads a stored photo for an income/expense record and checks that deleting the record
    /// removes the file.
    /// </summary>
    [Fact]
    public async Task Gelir_gider_belgesi_okunur_ve_kayitla_silinir()
    {
        await using var s = await TestSunucusu.Baslat();
        var gg = s.Servis<IGelirGiderServisi>();
        int id = await gg.Kaydet(new GelirGider { Tutar = 75, OdemeTipi = OdemeTipi.Veresiye });
        // A record with no file name returns null rather than an error.
        Assert.Null(await gg.Belge(id));

        // The photo is stored as the phone's expense entry stores it: a file in Belgeler, named in the row.
        byte[] foto = [255, 216, 255, 224, 1, 2, 3];
        var klasor = Path.Combine(s.Klasor, "Belgeler");
        Directory.CreateDirectory(klasor);
        File.WriteAllBytes(Path.Combine(klasor, "masraf-1.jpg"), foto);
        // Sets the file name on the row in the database directly, as no RPC call here attaches a
        // file.
        using (var v = Vt(s)) v.Execute("UPDATE GelirGider SET Belge='masraf-1.jpg' WHERE Id=@id", new { id });
        // `Belge` reads the named file from the `Belgeler` folder and returns its bytes unchanged.
        Assert.Equal(foto, await gg.Belge(id));
        Assert.True((await gg.Liste(new GelirGiderFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1) })).Single().BelgeVar);

        await gg.Sil(id);
        // Deleting the record also deletes its file from disk.
        Assert.False(File.Exists(Path.Combine(klasor, "masraf-1.jpg")));
    }
}
