/*
 * Fills a freshly created SQLite database with starter rows and, on request, a demo catalogue, all
 * inside a transaction that the caller owns. Ekle writes units, a default group, income and
 * expense categories, and the first quick-key group. OrnekVeriEkle reads some of those rows back,
 * so it must run after Ekle on the same connection and transaction. OrnekVeriEkle then adds
 * groups, suppliers, customers and products, creates brands as it meets them, and keeps new row
 * ids in dictionaries that later steps look up by name. Every statement goes through Dapper with t
 * passed, so nothing is committed here.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.Veri;

/// <summary>
/// Yeni veritabanının temel içeriği ve istenirse eklenen örnek çalışma verisi.
/// </summary>
internal static class TemelVeri
{
    /// <summary>Yeni kurulan her veritabanına yerleşen, boş tablonun öncesinde gereken temel veriler.</summary>
    public static async Task Ekle(SqliteConnection c, SqliteTransaction t)
    {
        // Birimler: ad, ondalıklı miktar kabul edip etmediği ve sırası.
        var sira = 0;
        // Each unit's Sira comes from its position, from 0 for ADET up to 6 for GRAM, because the
        // post-increment passes the current value to the insert before counting up. Only KG, LT
        // and METRE are flagged as accepting fractional quantities.
        foreach (var (ad, ondalikli) in new[] { ("ADET", false), ("KG", true), ("LT", true),
            ("METRE", true), ("PAKET", false), ("KOLİ", false), ("GRAM", false) })
            await c.ExecuteAsync("INSERT INTO Tanim(Tur,Ad,Ondalikli,Sira) VALUES(@Tur,@ad,@ondalikli,@sira)",
                new { Tur = (int)TanimTur.Birim, ad, ondalikli, sira = sira++ }, t);
        // The single default group is stored with Sira 0, and the demo groups added by
        // OrnekVeriEkle continue from Sira 1.
        await c.ExecuteAsync("INSERT INTO Tanim(Tur,Ad,Renk,Sira) VALUES(@Tur,'GENEL','#64748B',0)",
            new { Tur = (int)TanimTur.Grup }, t);
        // The thirteen names here go into the category table with Tur 2, and the four names in the
        // next loop go in with Tur 1.
        foreach (var ad in new[] { "Kira", "Elektrik", "Su", "Doğalgaz", "İnternet / Telefon", "Personel Maaşı",
            "Vergi / SGK", "Yemek", "Yakıt / Ulaşım", "Kırtasiye", "Temizlik", "Bakım / Onarım", "Diğer Giderler" })
            await c.ExecuteAsync("INSERT INTO GelirGiderKategori(Tur,Ad) VALUES(2,@ad)", new { ad }, t);
        foreach (var ad in new[] { "Kasa Fazlası", "Komisyon Geliri", "Kira Geliri", "Diğer Gelirler" })
            await c.ExecuteAsync("INSERT INTO GelirGiderKategori(Tur,Ad) VALUES(1,@ad)", new { ad }, t);
        // OrnekVeriEkle finds this row as the first quick-key group by ordering on Sira, so it
        // must keep the lowest Sira.
        await c.ExecuteAsync("INSERT INTO HizliTusGrup(Ad,Renk,Sira) VALUES('TEMEL ÜRÜNLER','#16A34A',0)", transaction: t);
    }

    /// <summary>
    /// Boş bir veritabanına örnek gruplar, markalar, tedarikçiler, müşteriler, ürünler ve
    /// hızlı tuşlar ekler.
    /// </summary>
    public static async Task OrnekVeriEkle(SqliteConnection c, SqliteTransaction t)
    {
        // ---- Ürün grupları ----------------------------------------------
        var gruplar = new[]
        {
            ("MARKET", "#2563EB"), ("MANAV", "#16A34A"), ("KASAP", "#DC2626"),
            ("ŞARKÜTERİ", "#D97706"), ("KURUYEMİŞ", "#92400E"), ("FIRIN", "#CA8A04"),
            ("İÇECEK", "#0891B2"), ("ŞEKERLEME", "#DB2777"), ("TEMİZLİK", "#7C3AED"),
            ("ZÜCCACİYE", "#0D9488"), ("ELEKTRONİK", "#475569"), ("YAPI MARKET", "#EA580C"),
        };
        // Maps each demo group name to its new row id. The id is read back with
        // last_insert_rowid() in the same batch as the insert, and products look up their group
        // here by name.
        var grupId = new Dictionary<string, long>();
        var sira = 1;
        foreach (var (ad, renk) in gruplar)
            grupId[ad] = await c.ExecuteScalarAsync<long>(
                "INSERT INTO Tanim(Tur,Ad,Renk,Sira) VALUES(1,@ad,@renk,@s); SELECT last_insert_rowid();",
                new { ad, renk, s = sira++ }, t);

        // Birim adları Id'lerine eşlenir.
        var birimId = (await c.QueryAsync<(long Id, string Ad)>("SELECT Id, Ad FROM Tanim WHERE Tur=3", transaction: t))
            .ToDictionary(x => x.Ad, x => x.Id);
        // This is filled during the product loop, so each distinct brand is inserted only once,
        // however many products share it.
        var markaId = new Dictionary<string, long>();

        // ---- Tedarikçiler -----------------------------------------------
        var tedarikciAdlari = new[] { ("ÖZ GIDA TOPTAN", "0500 000 00 11"), ("ANADOLU MANAV HALİ", "0500 000 00 12"), ("TEKNO DAĞITIM A.Ş.", "0500 000 00 13") };
        // Positions in this list matter: indexes 0, 1 and 2 follow the order of tedarikciAdlari
        // and are picked by product group further down.
        var tedarikciId = new List<long>();
        foreach (var (ad, tel) in tedarikciAdlari)
            tedarikciId.Add(await c.ExecuteScalarAsync<long>(
                "INSERT INTO Cari(Tur,Ad,Telefon1,AramaMetni,OlusturmaTarihi) VALUES(2,@ad,@tel,@a,@T); SELECT last_insert_rowid();",
                new { ad, tel, a = Metin.Normal(ad), T = Vt.Simdi() }, t));

        // ---- Müşteriler -------------------------------------------------
        foreach (var (ad, tel, limit) in new[] { ("ÖRNEK MÜŞTERİ 1", "0500 000 00 01", 5000m), ("ÖRNEK MÜŞTERİ 2", "0500 000 00 02", 2500m), ("ÖRNEK MÜŞTERİ 3", "0500 000 00 03", 0m) })
            await c.ExecuteAsync(
                "INSERT INTO Cari(Tur,Ad,Telefon1,KrediLimiti,AramaMetni,OlusturmaTarihi) VALUES(1,@ad,@tel,@limit,@a,@T)",
                new { ad, tel, limit, a = Metin.Normal(ad), T = Vt.Simdi() }, t);

        // ---- Ürünler ----------------------------------------------------
        var urunler = new[]
        {
            // MARKET
            new OrnekUrun("ÇAYKUR TİRYAKİ ÇAY 1000 GR", "MARKET", "ÇAYKUR", "ADET", 165m, 189.90m, 1m, 40m),
            new OrnekUrun("ÇAYKUR RİZE TURİST ÇAY 500 GR", "MARKET", "ÇAYKUR", "ADET", 95m, 109.50m, 1m, 35m),
            new OrnekUrun("TORKU TOZ ŞEKER 1 KG", "MARKET", "TORKU", "ADET", 38m, 44.90m, 1m, 60m),
            new OrnekUrun("YUDUM AYÇİÇEK YAĞI 1 LT", "MARKET", "YUDUM", "ADET", 72m, 84.50m, 1m, 48m),
            new OrnekUrun("FİLİZ SPAGETTİ MAKARNA 500 GR", "MARKET", "FİLİZ", "ADET", 14m, 18.90m, 1m, 120m),
            new OrnekUrun("YUMURTA 30'LU (L)", "MARKET", null, "ADET", 115m, 139m, 1m, 25m),
            new OrnekUrun("PINAR SÜT 1 LT", "ŞARKÜTERİ", "PINAR", "ADET", 28m, 34.75m, 1m, 80m, Asgari: 20m),
            new OrnekUrun("SÜTAŞ YOĞURT 1500 GR", "ŞARKÜTERİ", "SÜTAŞ", "ADET", 68m, 84.90m, 1m, 30m),
            new OrnekUrun("SÜTAŞ AYRAN 300 ML", "İÇECEK", "SÜTAŞ", "ADET", 10m, 13.50m, 1m, 96m, Asgari: 24m),
            new OrnekUrun("COCA-COLA 1 LT", "İÇECEK", "COCA-COLA", "ADET", 26m, 32.50m, 20m, 72m),
            new OrnekUrun("ERİKLİ SU 5 LT", "İÇECEK", "ERİKLİ", "ADET", 18m, 24m, 10m, 40m),
            new OrnekUrun("ÜLKER ÇİKOLATALI GOFRET 36 GR", "ŞEKERLEME", "ÜLKER", "ADET", 6.5m, 9m, 10m, 144m),
            new OrnekUrun("ETİ BROWNİ İNTENSE 50 GR", "ŞEKERLEME", "ETİ", "ADET", 11m, 15m, 10m, 3m), // kritik stok
            new OrnekUrun("EKMEK 250 GR", "FIRIN", null, "ADET", 10m, 12.50m, 1m, 0m, StokTakibi: false, Asgari: 0m),
            new OrnekUrun("SİMİT", "FIRIN", null, "ADET", 7m, 10m, 1m, 0m, StokTakibi: false, Asgari: 0m),
            new("YERLİ MUZ (ANTALYA)", "MANAV", null, "KG", 48m, 62m, 1m, 35m, Terazi: 1),
            new("DOMATES", "MANAV", null, "KG", 25m, 34.90m, 1m, 60m, Terazi: 2),
            new("SALATALIK", "MANAV", null, "KG", 18m, 26.50m, 1m, 40m, Terazi: 3),
            new("ELMA STARKİNG", "MANAV", null, "KG", 22m, 32m, 1m, 50m, Terazi: 4),
            new("ŞEKER PORTAKALI (ROMAN)", "MANAV", null, "KG", 55m, 75m, 1m, 30m, Terazi: 5),
            new("DANA KIYMA", "KASAP", null, "KG", 520m, 650m, 1m, 18m, Terazi: 10),
            new("DANA ANTRİKOT", "KASAP", null, "KG", 656.50m, 720m, 1m, 12m, Terazi: 11),
            new("BEYAZ PEYNİR (TAM YAĞLI)", "ŞARKÜTERİ", null, "KG", 280m, 349m, 1m, 15m, Terazi: 30),
            new("KAŞAR PEYNİRİ", "ŞARKÜTERİ", null, "KG", 380m, 469m, 1m, 10m, Terazi: 31),
            new("KANGAL SUCUK", "ŞARKÜTERİ", null, "KG", 540m, 689m, 1m, 8m, Terazi: 32),
            new("KAVRULMUŞ İÇ ANTEP FISTIĞI", "KURUYEMİŞ", null, "KG", 1150m, 1450m, 1m, 6m, Terazi: 20),
            // TEMİZLİK
            new("FAIRY BULAŞIK DETERJANI 650 ML", "TEMİZLİK", "FAIRY", "ADET", 52m, 69.90m, 20m, 24m),
            new("ABC ÇAMAŞIR SUYU 3,5 LT", "TEMİZLİK", "ABC", "ADET", 48m, 64.50m, 20m, 18m),
            new("SELPAK TUVALET KAĞIDI 32'Lİ", "TEMİZLİK", "SELPAK", "ADET", 210m, 259m, 20m, 2m), // kritik stok
            // ZÜCCACİYE
            new("PAŞABAHÇE BORCAM TEPSİ", "ZÜCCACİYE", "PAŞABAHÇE", "ADET", 140m, 185m, 20m, 10m),
            // ELEKTRONİK
            new("BLUETOOTH KULAKLIK", "ELEKTRONİK", null, "ADET", 1194m, 1299m, 20m, 6m, Asgari: 2),
            new("HIZLI ŞARJ CİHAZI (20W)", "ELEKTRONİK", null, "ADET", 360m, 450m, 20m, 9m, Asgari: 2),
            // YAPI MARKET
            new("AKÜLÜ VİDALAMA (18V)", "YAPI MARKET", null, "ADET", 1710m, 1850m, 20m, 4m, Asgari: 1),
        };
        // The fixed seed makes the random barcode sequence repeat from run to run, so the demo
        // products get the same barcodes each time.
        var rnd = new Random(1907);
        // Product ids are keyed by exact name. The quick-key loops at the end index this
        // dictionary with literal names, so a name that does not match a product here throws
        // KeyNotFoundException.
        var urunIdleri = new Dictionary<string, long>();
        // Deconstruction follows the record's parameter order, so the eleven variables line up
        // with Ad through Asgari. Omitted optional arguments arrive as Terazi null, StokTakibi
        // true and Asgari 5. The unit lookup birimId[birim] needs a Tur 3 row named ADET or KG, or
        // it throws.
        foreach (var (ad, grup, marka, birim, alis, satis, kdv, stok, terazi, stokTakibi, asgari) in urunler)
        {
            // Marka henüz yoksa bir kez eklenir ve Id'si saklanır.
            long? markaIdv = null;
            // Products without a brand store a null MarkaId.
            if (marka != null)
            {
                if (!markaId.TryGetValue(marka, out var m))
                {
                    // Brands go into Tanim with Tur 2 and no Sira, and the id comes back in the
                    // same statement batch.
                    m = await c.ExecuteScalarAsync<long>(
                        "INSERT INTO Tanim(Tur,Ad) VALUES(2,@Marka); SELECT last_insert_rowid();", new { Marka = marka }, t);
                    markaId[marka] = m;
                }
                markaIdv = m;
            }
            // Tartılı ürünlerin barkodu "27" ve beş haneli terazi kodudur; diğerleri
            // "869" ile başlayan rastgele bir EAN-13 barkodu alır.
            var barkod = terazi.HasValue
                ? "27" + terazi.Value.ToString("00000")
                : BarkodYardimci.Ean13Tamamla("869" + rnd.NextInt64(100_000_000, 999_999_999));
            // Worked barcode example: DANA KIYMA has Terazi 10, so it gets "27" plus "00010",
            // which gives 2700010. Non-weighed products pass a 12-digit string to Ean13Tamamla:
            // "869" followed by nine digits from 100000000 to 999999998. For the supplier, MANAV
            // and KASAP take index 1, ELEKTRONİK and YAPI MARKET take index 2, and every other
            // group takes index 0, so weighed ŞARKÜTERİ cheese falls to index 0.
            long tedarikci = grup is "MANAV" or "KASAP" ? tedarikciId[1]
                : grup is "ELEKTRONİK" or "YAPI MARKET" ? tedarikciId[2] : tedarikciId[0];
            // Ortalama maliyet başlangıçta alış fiyatıdır.
            var urunId = await c.ExecuteScalarAsync<long>(
                """
                INSERT INTO Urun(Barkod,Ad,GrupId,MarkaId,BirimId,TedarikciId,AlisFiyati,SatisFiyati1,KdvOrani,AsgariStok,Stok,OrtalamaMaliyet,
                                 Tartili,TeraziKodu,StokTakibi,AramaMetni,OlusturmaTarihi,GuncellemeTarihi)
                VALUES(@barkod,@Ad,@grup,@marka,@birim,@tedarikci,@Alis,@Satis,@Kdv,@Asgari,@Stok,@Alis,@tartili,@Terazi,@StokTakibi,@arama,@T,@T);
                SELECT last_insert_rowid();
                """,
                new { barkod, Ad = ad, grup = grupId[grup], marka = markaIdv, birim = birimId[birim], tedarikci, Alis = alis, Satis = satis, Kdv = kdv, Asgari = asgari, Stok = stok,
                    tartili = terazi.HasValue, Terazi = terazi, StokTakibi = stokTakibi, arama = Metin.Normal(ad + " " + barkod), T = Vt.Simdi() }, t);
            // AramaMetni above is Metin.Normal applied to the name, a space and the barcode. The
            // id is stored here for the quick-key links, whether or not an opening movement
            // follows.
            urunIdleri[ad] = urunId;

            // Only products with nonzero opening stock get an opening movement, whose
            // StokSonrasi equals the opening quantity because it is the first movement. Ekmek and
            // simit start at 0 and get none.
            if (stok != 0)
                await c.ExecuteAsync(
                    "INSERT INTO StokHareket(UrunId,Tarih,Tur,Miktar,BirimFiyat,StokSonrasi,Aciklama) VALUES(@id,@T,@Tur,@Stok,@Alis,@Stok,'Örnek veri açılış stoğu')",
                    new { id = urunId, T = Vt.Simdi(), Tur = (int)StokHareketTur.Acilis, Stok = stok, Alis = alis }, t);
        }

        // Hızlı tuşlar: ilk grup temel ürünlere, eklenen iki grup manav ve kasap ürünlerine ayrılır.
        var temel = await c.ExecuteScalarAsync<long>(
            "SELECT Id FROM HizliTusGrup ORDER BY Sira LIMIT 1", transaction: t);
        // TEMEL ÜRÜNLER from Ekle holds Sira 0, so the two new groups take Sira 1 and 2 and sort
        // after it.
        var manav = await c.ExecuteScalarAsync<long>(
            "INSERT INTO HizliTusGrup(Ad,Renk,Sira) VALUES('MANAV','#16A34A',1); SELECT last_insert_rowid();", transaction: t);
        var kasap = await c.ExecuteScalarAsync<long>(
            "INSERT INTO HizliTusGrup(Ad,Renk,Sira) VALUES('KASAP & ŞARKÜTERİ','#DC2626',2); SELECT last_insert_rowid();", transaction: t);
        // Sira inside each quick-key group restarts at 0, which is why i is reset before each
        // loop. Each slot follows the order of the name array.
        var i = 0;
        foreach (var urun in new[] { "EKMEK 250 GR", "SİMİT", "SÜTAŞ AYRAN 300 ML", "ERİKLİ SU 5 LT", "PINAR SÜT 1 LT",
            "YUMURTA 30'LU (L)", "ÇAYKUR TİRYAKİ ÇAY 1000 GR", "TORKU TOZ ŞEKER 1 KG", "COCA-COLA 1 LT", "ÜLKER ÇİKOLATALI GOFRET 36 GR" })
            await HizliTusBagla(temel, i++, urun);
        i = 0;
        foreach (var urun in new[] { "YERLİ MUZ (ANTALYA)", "DOMATES", "SALATALIK", "ELMA STARKİNG", "ŞEKER PORTAKALI (ROMAN)" })
            await HizliTusBagla(manav, i++, urun);
        i = 0;
        foreach (var urun in new[] { "DANA KIYMA", "DANA ANTRİKOT", "BEYAZ PEYNİR (TAM YAĞLI)", "KAŞAR PEYNİRİ",
            "KANGAL SUCUK", "KAVRULMUŞ İÇ ANTEP FISTIĞI" })
            await HizliTusBagla(kasap, i++, urun);

        // This local function captures c, t and urunIdleri. It looks up the product id by name and
        // links it to the given group and slot.
        async Task HizliTusBagla(long grup, int sira, string urun)
            => await c.ExecuteAsync("INSERT INTO HizliTus(GrupId,Sira,UrunId) VALUES(@grup,@sira,@id)",
                new { grup, sira, id = urunIdleri[urun] }, t);
    }

    // Örnek ürün tablosunun bir satırı.
    private sealed record OrnekUrun(string Ad, string Grup, string? Marka, string Birim, decimal Alis, decimal Satis,
        decimal Kdv, decimal Stok, int? Terazi = null, bool StokTakibi = true, decimal Asgari = 5m);
}
