/*
 * Covers backups, restore, maintenance and e-documents over RPC, each test on a fresh server. The
 * Sql helper opens the server's database file directly, to plant rows and to read back what the
 * services do not expose. Fis records one fixed cash sale that the e-document tests turn into
 * e-archive or e-invoice documents. Backups live in a Yedekler folder under the test folder, named
 * yedek-date-time-reason.db, and some tests write such names by hand to stand for old or broken
 * backups. Permission tests repeat calls as users with fewer rights and expect YetkiHatasi.
 */
using System.Xml.Linq;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using Microsoft.Data.Sqlite;

namespace IxriRaKasa.Tests.Sunucu;

/// <summary>Backup and restore, and the e-archive / e-invoice documents of a receipt, over RPC.</summary>
public class YedekEBelgeTestleri
{
    /// <summary>
    /// The main backup folder under the server's folder; a configured extra folder receives a
    /// second copy.
    /// </summary>
    static string YedekKlasoru(TestSunucusu t) => Path.Combine(t.Klasor, "Yedekler");

    /// <summary>Runs SQL straight on the server's database file (set-up and checks the RPC cannot reach).</summary>
    static T Sql<T>(TestSunucusu t, Func<SqliteConnection, T> f)
    {
        // Pooling=False releases the file when the connection is disposed, so no pooled connection
        // keeps the database open between calls.
        using var c = new SqliteConnection("Data Source=" + Path.Combine(t.Klasor, "ixrira-kasa.db") + ";Pooling=False");
        // Dapper opens the closed connection itself for each call.
        return f(c);
    }

    /// <summary>A cash receipt of 2 × 10.00 at 10 % VAT and 1 × 60.00 at 20 % VAT (total 80.00, VAT 11.82).</summary>
    static async Task<SatisSonuc> Fis(TestSunucusu t) => await t.Servis<ISatisServisi>().Kaydet(new SatisKayit
    {
        Nakit = 80, AlinanPara = 100,
        Satirlar =
        [
            new SatisSatirKayit { UrunAdi = "Ekmek", Barkod = "869000000001", Birim = "Adet", Miktar = 2, BirimFiyat = 10, KdvOrani = 10 },
            new SatisSatirKayit { UrunAdi = "Peynir", Birim = "KG", Miktar = 1, BirimFiyat = 60, KdvOrani = 20 },
        ],
    });

    /// <summary>
    /// The buyer number has spaces that come back removed, as 11111111111.
    /// </summary>
    static EBelgeAlici Kisi => new() { VknTckn = "111 111 111 11", Ad = "Ali Veli Yılmaz", Adres = "Çarşı 1", Il = "Ankara" };

    [Fact]
    public async Task Yedek_alinir_listelenir_indirilir_ve_bilgi_verir()
    {
        await using var t = await TestSunucusu.Baslat();
        var ek = Path.Combine(t.Klasor, "Ek");
        // The extra folder gets its own copy of each backup.
        await t.Ayarla(a => a.Yedek.EkKlasor = ek);
        await Fis(t);
        var yedek = t.Servis<IYedekServisi>();

        var y = await yedek.YedekAl("elle");
        // The name carries date and time digits and ends with the reason given.
        Assert.Matches(@"^yedek-\d{8}-\d{6}-elle\.db$", y.Ad);
        Assert.True(File.Exists(Path.Combine(ek, y.Ad)));
        // The list shows the backup once, although it exists in two folders.
        Assert.Equal(y.Ad, Assert.Single(await yedek.Yedekler()).Ad);

        var b = await yedek.Bilgi();
        // Bilgi counts the one sale and reports the main folder, not the extra one.
        Assert.Equal((1, YedekKlasoru(t)), (b.SatisSayisi, b.YedekKlasoru));
        Assert.NotNull(b.SonYedek);

        var veri = await yedek.YedekIndir(y.Ad);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(YedekKlasoru(t), y.Ad)), veri);
        // The first 16 bytes are the SQLite header string, so the download is the database file
        // itself.
        Assert.Equal("SQLite format 3\0"u8.ToArray(), veri[..16]);
        // Only the file name counts: a path cannot reach the live database beside the folder.
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => yedek.YedekIndir("../ixrira-kasa.db"));
        Assert.Equal("Yedek dosyası bulunamadı.", h.Message);
    }

    [Theory]
    [InlineData(false, null, false)]
    [InlineData(true, "yeni", false)]
    [InlineData(true, "bozuk", true)]
    public async Task Otomatik_yedek_araligi_dolunca_alinir(bool acik, string? onceki, bool alinir)
    {
        await using var t = await TestSunucusu.Baslat();
        await t.Ayarla(a => { a.Yedek.OtomatikYedek = acik; a.Yedek.SaatAraligi = 6; });
        if (onceki != null)
        {
            // A backup 1 h old (inside the 6 h interval); a broken file (no full SQLite page) does not count.
            var y = await t.Servis<IYedekServisi>().YedekAl("elle");
            var yol = Path.Combine(YedekKlasoru(t), y.Ad);
            // The new backup is renamed to a time one hour earlier, so the interval check sees it
            // as recent.
            var ad = Path.Combine(YedekKlasoru(t), $"yedek-{DateTime.Now.AddHours(-1):yyyyMMdd-HHmmss}-elle.db");
            // For bozuk, the real backup is deleted and the back-dated name holds only the header
            // text.
            if (onceki == "bozuk") { File.Delete(yol); File.WriteAllText(ad, "SQLite format 3"); }
            else File.Move(yol, ad);
        }

        // Runs one automatic-backup check directly.
        await t.Sunucu.OtomatikYedek();
        // Exactly one *-otomatik.db must exist when alinir is true, and none otherwise.
        Assert.Equal(alinir, Directory.Exists(YedekKlasoru(t)) && Directory.GetFiles(YedekKlasoru(t), "*-otomatik.db").Length == 1);
    }

    [Fact]
    public async Task Otomatik_yedeklerin_eskileri_saklanan_sayinin_otesinde_budanir()
    {
        await using var t = await TestSunucusu.Baslat();
        // A kept count below 5 still keeps 5; manual backups are never pruned.
        await t.Ayarla(a => { a.Yedek.OtomatikYedek = true; a.Yedek.SaklanacakSayi = 2; });
        Directory.CreateDirectory(YedekKlasoru(t));
        // Six empty automatic backups whose names sort oldest first, plus one older manual backup.
        for (var g = 1; g <= 6; g++) File.WriteAllText(Path.Combine(YedekKlasoru(t), $"yedek-2020010{g}-120000-otomatik.db"), "");
        File.WriteAllText(Path.Combine(YedekKlasoru(t), "yedek-20190101-120000-elle.db"), "");

        // The run adds a seventh automatic backup and keeps the five newest. The two oldest
        // planted files go and the manual one stays, leaving six names.
        await t.Sunucu.OtomatikYedek();
        var adlar = (await t.Servis<IYedekServisi>().Yedekler()).Select(y => y.Ad).ToList();
        Assert.Equal(6, adlar.Count);
        Assert.Contains("yedek-20190101-120000-elle.db", adlar);
        Assert.DoesNotContain("yedek-20200101-120000-otomatik.db", adlar);
        Assert.DoesNotContain("yedek-20200102-120000-otomatik.db", adlar);
        // The backup just taken is among those kept.
        Assert.Contains(adlar, a => !a.StartsWith("yedek-20200") && a.EndsWith("-otomatik.db"));
    }

    [Fact]
    public async Task Geri_yukleme_veriyi_geri_getirir_korunan_anahtarlari_tutar()
    {
        await using var t = await TestSunucusu.Baslat();
        var urun = t.Servis<IUrunServisi>();
        await urun.Kaydet(new Urun { Ad = "Yedekteki ürün", Barkod = "1000", SatisFiyati1 = 5 });
        // merkez_no and zincir are in the backup with the values eski and {}.
        Sql(t, c => c.Execute("INSERT INTO Ayar(Anahtar,Deger) VALUES('merkez_no','eski'),('zincir','{}')"));
        var yedek = t.Servis<IYedekServisi>();
        var y = await yedek.YedekAl("elle");

        await urun.Kaydet(new Urun { Ad = "Sonradan eklenen", Barkod = "2000", SatisFiyati1 = 5 });
        await t.Ayarla(a => a.Firma.FirmaAdi = "Sonraki ad");
        // After the backup, merkez_no becomes yeni and zincir is removed.
        Sql(t, c => c.Execute("UPDATE Ayar SET Deger='yeni' WHERE Anahtar='merkez_no'; DELETE FROM Ayar WHERE Anahtar='zincir'"));

        // The later product and the changed firm name are gone after the restore.
        await yedek.GeriYukle(y.Ad);
        Assert.Equal(["1000"], (await urun.Ara(new UrunFiltre())).Select(u => u.Barkod));
        Assert.Equal(TestSunucusu.Firma, (await t.Servis<IAyarServisi>().Getir()).Firma.FirmaAdi);
        // The licence, head-office and chain keys stay as they were before the restore.
        Assert.Equal(["merkez_no=yeni"], Sql(t, c => c.Query<string>("SELECT Anahtar||'='||Deger FROM Ayar WHERE Anahtar IN ('merkez_no','zincir')")));
        // Before restoring, the current database is backed up under a -geriyuklemeoncesi name.
        Assert.Contains(await yedek.Yedekler(), x => x.Ad.EndsWith("-geriyuklemeoncesi.db"));
        Assert.Contains("Yedekten geri yüklendi", (await t.Servis<IKullaniciServisi>().Loglar(DateTime.Today, DateTime.Today.AddDays(1), null)).Select(l => l.Islem));
        // An unknown backup name is refused.
        await Assert.ThrowsAsync<IslemHatasi>(() => yedek.GeriYukle("yok.db"));
    }

    [Fact]
    public async Task Bakim_eski_loglari_siler_ve_once_yedek_alir()
    {
        await using var t = await TestSunucusu.Baslat();
        // Two log rows, one three years old and one a year old.
        Sql(t, c => c.Execute("INSERT INTO IslemLogu(Tarih,Islem) VALUES(@T,'Çok eski'),(@Y,'Geçen yıl')",
            new { T = DateTime.Now.AddYears(-3), Y = DateTime.Now.AddYears(-1) }));

        // The three-year-old row is removed and the one-year-old row kept, so the cut-off lies
        // between them; the run logs itself and leaves a -bakimoncesi backup.
        await t.Servis<IYedekServisi>().Bakim();
        var islemler = Sql(t, c => c.Query<string>("SELECT Islem FROM IslemLogu").ToList());
        Assert.DoesNotContain("Çok eski", islemler);
        Assert.Contains("Geçen yıl", islemler);
        Assert.Contains("Veritabanı bakımı", islemler);
        Assert.Contains(await t.Servis<IYedekServisi>().Yedekler(), x => x.Ad.EndsWith("-bakimoncesi.db"));
    }

    [Fact]
    public async Task EArsiv_olusturulur_gonderilir_sorgulanir_ve_xml_saklanir()
    {
        await using var t = await TestSunucusu.Baslat();
        await t.Ayarla(a => { a.Firma.VergiNo = "1234567890"; a.Firma.Unvan = "Test Market Ltd."; });
        var fis = await Fis(t);
        var eb = t.Servis<IEBelgeServisi>();

        // e-documents are off by default: the document stays a draft with the TEST provider.
        var k = await eb.Olustur(fis.Id, EBelgeTur.EArsiv, Kisi);
        // The number is the SZG series, the current year and a 9-digit counter starting at 1.
        Assert.Equal((EBelgeDurum.Taslak, $"SZG{DateTime.Now.Year}000000001", "Ali Veli Yılmaz", "11111111111", 80m, "TEST", fis.FisNo),
            (k.Durum, k.BelgeNo, k.AliciAdi, k.AliciVkn, k.Tutar, k.Saglayici, k.FisNo));
        var f = new EBelgeFiltre { Baslangic = DateTime.Today, Bitis = DateTime.Today.AddDays(1) };
        Assert.Equal(k.Id, Assert.Single(await eb.Liste(f)).Id);
        // Filtering on Gonderildi finds nothing while the document is a draft.
        Assert.Empty(await eb.Liste(new EBelgeFiltre { Baslangic = f.Baslangic, Bitis = f.Bitis, Durum = EBelgeDurum.Gonderildi }));
        Assert.Empty(await eb.Liste(new EBelgeFiltre { Baslangic = DateTime.Today.AddDays(-9), Bitis = DateTime.Today.AddDays(-1) }));
        // A receipt gets only one document.
        Assert.Equal("Bu fiş için zaten bir e-belge düzenlenmiş.",
            (await Assert.ThrowsAsync<IslemHatasi>(() => eb.Olustur(fis.Id, EBelgeTur.EArsiv, Kisi))).Message);

        // Sending writes the XML into EBelgeler as BelgeNo_Uuid.xml.
        var g = await eb.Gonder(k.Id);
        Assert.Equal(EBelgeDurum.Gonderildi, g.Durum);
        Assert.Single(Directory.GetFiles(Path.Combine(t.Klasor, "EBelgeler"), $"{k.BelgeNo}_{k.Uuid}.xml"));
        Assert.Equal("Bu belge zaten gönderilmiş.", (await Assert.ThrowsAsync<IslemHatasi>(() => eb.Gonder(k.Id))).Message);
        // The TEST provider reports a sent document as approved.
        Assert.Equal(EBelgeDurum.Onaylandi, (await eb.DurumSorgula(k.Id)).Durum);
        Assert.Equal(k.Id, Assert.Single(await eb.Liste(new EBelgeFiltre { Baslangic = f.Baslangic, Bitis = f.Bitis, Durum = EBelgeDurum.Onaylandi })).Id);

        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
                   cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        // The XML is UBL; the elements below are read from its basic and aggregate component
        // namespaces.
        var x = XDocument.Parse((await eb.Xml(k.Id))!).Root!;
        Assert.Equal((k.BelgeNo, k.Uuid, "EARSIVFATURA"), (x.Element(cbc + "ID")!.Value, x.Element(cbc + "UUID")!.Value, x.Element(cbc + "ProfileID")!.Value));
        var alici = x.Element(cac + "AccountingCustomerParty")!.Element(cac + "Party")!;
        var id = alici.Element(cac + "PartyIdentification")!.Element(cbc + "ID")!;
        // An 11-digit number is tagged TCKN; the name is split so that its last word is the family
        // name.
        Assert.Equal(("TCKN", "11111111111"), (id.Attribute("schemeID")!.Value, id.Value));
        Assert.Equal(("Ali Veli", "Yılmaz"), (alici.Element(cac + "Person")!.Element(cbc + "FirstName")!.Value, alici.Element(cac + "Person")!.Element(cbc + "FamilyName")!.Value));
        // The seller's first ID is the firm's tax number.
        Assert.Equal("1234567890", x.Element(cac + "AccountingSupplierParty")!.Descendants(cbc + "ID").First().Value);
        var toplam = x.Element(cac + "LegalMonetaryTotal")!;
        // The tax-exclusive amount is 80.00 - 11.82 = 68.18.
        Assert.Equal(("68.18", "80.00"), (toplam.Element(cbc + "TaxExclusiveAmount")!.Value, toplam.Element(cbc + "PayableAmount")!.Value));
        var kdv = x.Element(cac + "TaxTotal")!;
        Assert.Equal("11.82", kdv.Element(cbc + "TaxAmount")!.Value);
        // VAT is split per rate: 20 at 10 % included gives 20 - 20/1.1 = 1.82, and 60 at 20 %
        // gives 60 - 60/1.2 = 10.00.
        Assert.Equal(["10:1.82", "20:10.00"], kdv.Elements(cac + "TaxSubtotal").Select(s => s.Element(cbc + "Percent")!.Value + ":" + s.Element(cbc + "TaxAmount")!.Value));
        // The unit Adet is sent as C62 and KG as KGM.
        Assert.Equal(["C62", "KGM"], x.Elements(cac + "InvoiceLine").Select(l => l.Element(cbc + "InvoicedQuantity")!.Attribute("unitCode")!.Value));

        // The TEST provider answers that the number is not a taxpayer, with a message.
        var m = await eb.MukellefSorgula("1234567890");
        Assert.False(m.EFaturaMukellefi);
        Assert.NotNull(m.Mesaj);
        var s = await eb.Saglayicilar();
        // Ten providers are listed, and only TEST is ready.
        Assert.Equal(10, s.Count);
        Assert.Equal(["TEST"], s.Where(x => x.Hazir).Select(x => x.Kod));

        // A receipt whose document has gone out can't be cancelled here.
        var h = await Assert.ThrowsAsync<IslemHatasi>(() => t.Servis<ISatisServisi>().Iptal(fis.Id, "yanlış fiş"));
        Assert.StartsWith("Bu fiş için e-belge düzenlenmiş.", h.Message);
    }

    [Fact]
    public async Task EBelge_alici_ve_fis_kurallari()
    {
        await using var t = await TestSunucusu.Baslat();
        var eb = t.Servis<IEBelgeServisi>();
        var fis = await Fis(t);
        async Task<string> Red(EBelgeTur tur, EBelgeAlici a, int? satisId = null) =>
            (await Assert.ThrowsAsync<IslemHatasi>(() => eb.Olustur(satisId ?? fis.Id, tur, a))).Message;

        // Without a tax number, the firm settings are asked for before anything else.
        Assert.StartsWith("Önce Ayarlar > Firma", await Red(EBelgeTur.EArsiv, Kisi));
        // The e-invoice series ef shows up as EFX in the number below.
        await t.Ayarla(a => { a.Firma.VergiNo = "1234567890"; a.EBelge.EFaturaSeri = "ef"; });
        // A 9-digit number is neither a 10-digit VKN nor an 11-digit TCKN.
        Assert.StartsWith("Alıcı VKN 10, TCKN 11", await Red(EBelgeTur.EArsiv, new EBelgeAlici { VknTckn = "123456789", Ad = "Ali" }));
        Assert.Equal("Alıcı adı / unvanı boş olamaz.", await Red(EBelgeTur.EArsiv, new EBelgeAlici { VknTckn = "11111111111" }));
        // An e-invoice needs a taxpayer: a person's number without a mailbox label is refused.
        Assert.StartsWith("e-Fatura için alıcının e-Fatura mükellefi olması gerekir.", await Red(EBelgeTur.EFatura, Kisi));
        // An unknown sale id.
        Assert.Equal("Satış bulunamadı.", await Red(EBelgeTur.EArsiv, Kisi, 999));

        // A 10-digit VKN with a trade name is accepted for an e-invoice, and the trade name
        // becomes the buyer name.
        var ef = await eb.Olustur(fis.Id, EBelgeTur.EFatura, new EBelgeAlici { VknTckn = "9876543210", Unvan = "Alıcı A.Ş." });
        Assert.Equal(($"EFX{DateTime.Now.Year}000000001", "Alıcı A.Ş."), (ef.BelgeNo, ef.AliciAdi));
        // The e-invoice profile is TEMELFATURA.
        Assert.Contains("<cbc:ProfileID>TEMELFATURA</cbc:ProfileID>", await eb.Xml(ef.Id));

        // A draft document does not stop the cancel; a cancelled receipt gets no document.
        var iptal = await Fis(t);
        await eb.Olustur(iptal.Id, EBelgeTur.EArsiv, Kisi);
        // The draft made for this receipt does not block cancelling it.
        await t.Servis<ISatisServisi>().Iptal(iptal.Id, "deneme");
        var ikinci = await Fis(t);
        await t.Servis<ISatisServisi>().Iptal(ikinci.Id, "deneme");
        Assert.Equal("İptal edilmiş fiş için e-belge düzenlenemez.", await Red(EBelgeTur.EArsiv, Kisi, ikinci.Id));
    }

    [Fact]
    public async Task Etkin_ebelge_hemen_gonderilir_hazir_olmayan_saglayici_mesajini_verir()
    {
        await using var t = await TestSunucusu.Baslat();
        // With e-documents on, Olustur sends the document at once.
        await t.Ayarla(a => { a.Firma.VergiNo = "1234567890"; a.EBelge.Aktif = true; });
        var eb = t.Servis<IEBelgeServisi>();
        var test = await eb.Olustur((await Fis(t)).Id, EBelgeTur.EArsiv, Kisi);
        Assert.Equal(EBelgeDurum.Gonderildi, test.Durum);

        await t.Ayarla(a => a.EBelge.Saglayici = "NILVERA");
        const string mesaj = "Nilvera bağlantısı henüz etkin değil.";
        // The send fails at once; the document is kept as a draft with the provider's message.
        var k = await eb.Olustur((await Fis(t)).Id, EBelgeTur.EArsiv, Kisi);
        Assert.Equal((EBelgeDurum.Taslak, "NILVERA"), (k.Durum, k.Saglayici));
        Assert.StartsWith(mesaj, k.Mesaj);
        Assert.StartsWith(mesaj, (await Assert.ThrowsAsync<IslemHatasi>(() => eb.Gonder(k.Id))).Message);
        Assert.StartsWith(mesaj, (await Assert.ThrowsAsync<IslemHatasi>(() => eb.DurumSorgula(k.Id))).Message);
        // Each call that reaches the provider fails with the same message.
        Assert.StartsWith(mesaj, (await Assert.ThrowsAsync<IslemHatasi>(() => eb.MukellefSorgula("1234567890"))).Message);
        // The status is asked of the provider that got the document.
        Assert.Equal(EBelgeDurum.Onaylandi, (await eb.DurumSorgula(test.Id)).Durum);
    }

    [Fact]
    public async Task Yedek_ve_ebelge_yetkisi_olmayan_reddedilir()
    {
        await using var t = await TestSunucusu.Baslat();
        // An admin backup, with a null reason, for the download and restore checks below.
        var y = await t.Servis<IYedekServisi>().YedekAl(null!);
        var kasiyer = await t.Kullanici("kasiyer", Yetki.Kasiyer);
        var ky = kasiyer.Servis<IYedekServisi>();
        var ke = kasiyer.Servis<IEBelgeServisi>();
        // Every backup and e-document call listed is refused for a cashier.
        foreach (var c in new Func<Task>[] { () => ky.YedekAl("x"), () => ky.Yedekler(), () => ky.Bilgi(),
                     () => ke.Liste(new EBelgeFiltre()), () => ke.Olustur(1, EBelgeTur.EArsiv, Kisi), () => ke.Gonder(1),
                     () => ke.DurumSorgula(1), () => ke.Xml(1), () => ke.MukellefSorgula("1234567890") })
            await Assert.ThrowsAsync<YetkiHatasi>(c);
        // Listing the providers needs no right.
        Assert.NotEmpty(await ke.Saglayicilar());

        // The backup right lets one back up but not restore, download or run maintenance.
        var yy = (await t.Kullanici("yedekci", Yetki.Yedekleme)).Servis<IYedekServisi>();
        // The backup right can list backups; the only one is the admin's.
        Assert.Single(await yy.Yedekler());
        await yy.YedekAl("x");
        // Restore, download and maintenance each need more than the backup right.
        foreach (var c in new Func<Task>[] { () => yy.GeriYukle(y.Ad), () => yy.YedekIndir(y.Ad), () => yy.Bakim() })
            await Assert.ThrowsAsync<YetkiHatasi>(c);
    }
}
