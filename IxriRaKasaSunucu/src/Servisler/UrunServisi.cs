/*
 * Serves the product catalogue on an SQLite database through Dapper: listing, barcode resolution,
 * saving, soft deletion, stock movements, bulk price changes, spreadsheet import, and the group,
 * brand and unit definitions. Reads run inside Vt.Oku callbacks. Writes run inside Vt.Yaz
 * callbacks, which receive a connection and a transaction, and the private helpers take that same
 * pair so their checks and updates stay inside the caller's transaction. Every stock change goes
 * through StokHareketiEkle, which updates Urun.Stok and records a StokHareket row with the
 * resulting balance. Products are only marked Silindi, so most queries filter on Silindi = 0.
 */
using System.Data;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

/// <summary>
/// Ürün, barkod, stok ve tanımlar.
/// </summary>
public sealed class UrunServisi(SunucuBaglami b) : ServisTabani(b), IUrunServisi
{
    /// <summary>
    /// Resim kolonu byte[] olarak dönerse Dapper her satırın resmini ayrı dizi yapar; (Resim IS NOT NULL) ResimVar ile boole olur.
    /// </summary>
    private const string Secim =
        """
        SELECT u.Id, u.Barkod, u.Ad, u.StokKodu, u.RafNo, u.GrupId, u.MarkaId, u.BirimId, u.TedarikciId, u.AlisFiyati,
               u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3, u.KdvOrani, u.AsgariStok, u.Stok, u.OrtalamaMaliyet, u.Tartili,
               u.TeraziKodu, u.StokTakibi, u.Aktif, (u.Resim IS NOT NULL) AS ResimVar, u.EtiketBekliyor, u.Aciklama,
               u.OlusturmaTarihi, u.GuncellemeTarihi,
               g.Ad AS GrupAdi, m.Ad AS MarkaAdi, br.Ad AS BirimAdi, COALESCE(br.Ondalikli, 0) AS BirimOndalikli, c.Ad AS TedarikciAdi
        FROM Urun u
        LEFT JOIN Tanim g ON g.Id = u.GrupId
        LEFT JOIN Tanim m ON m.Id = u.MarkaId
        LEFT JOIN Tanim br ON br.Id = u.BirimId
        LEFT JOIN Cari c ON c.Id = u.TedarikciId
        """;

    /// <summary>
    /// Builds its WHERE clause and parameters with Kosul, then appends the chosen ordering and a
    /// LIMIT, so the listing filters the same way as Ozet.
    /// </summary>
    public async Task<List<Urun>> Ara(UrunFiltre f) =>
        await Vt.Oku(async c =>
        {
            // Kosul returns a fresh DynamicParameters object each call, so adding "limit" below
            // cannot leak into another query.
            var (where, p) = Kosul(f);
            // Only these fixed column fragments are ever put into the ORDER BY text, and any
            // unknown or null value falls back to ordering by name. The user's Siralama string
            // itself never reaches the SQL.
            var siralama = f.Siralama switch
            {
                "BARKOD" => "u.Barkod",
                "STOK" => "u.Stok",
                "STOK_AZ" => "u.Stok",
                "FIYAT" => "u.SatisFiyati1 DESC",
                "YENI" => "u.Id DESC",
                "GRUP" => "g.Ad, u.Ad",
                _ => "u.Ad",
            };
            // A zero or negative limit means "no explicit limit" and is capped at 5000 rows. For
            // example, Limit = 0 gives LIMIT 5000 and Limit = 200 gives LIMIT 200.
            p.Add("limit", f.Limit <= 0 ? 5000 : f.Limit);
            return (await c.QueryAsync<Urun>($"{Secim} WHERE {where} ORDER BY {siralama} LIMIT @limit", p)).ToList();
        });

    /// <summary>Listeleme, özet ve toplu fiyat değişikliğinde ortak kullanılan WHERE koşulu.</summary>
    private static (string Sql, DynamicParameters P) Kosul(UrunFiltre f)
    {
        // Starts with the soft-delete filter so that every later condition can be appended with "
        // AND ".
        var sb = new StringBuilder("u.Silindi = 0");
        var p = new DynamicParameters();
        // Passive products are hidden unless the filter asks for them. TopluFiyatDegistir always
        // sets PasifleriDeGoster, so bulk price changes reach passive products too.
        if (!f.PasifleriDeGoster) sb.Append(" AND u.Aktif = 1");
        if (f.GrupId is { } g) { sb.Append(" AND u.GrupId = @g"); p.Add("g", g); }
        if (f.MarkaId is { } m) { sb.Append(" AND u.MarkaId = @m"); p.Add("m", m); }
        if (f.TedarikciId is { } t) { sb.Append(" AND u.TedarikciId = @t"); p.Add("t", t); }
        // Critical means stock tracking is on, a positive minimum is set, and stock has reached
        // it. With AsgariStok 5, stock 5 counts as critical and stock 6 does not. A minimum of 0
        // never counts.
        if (f.SadeceKritik) sb.Append(" AND u.StokTakibi = 1 AND u.AsgariStok > 0 AND u.Stok <= u.AsgariStok");
        if (f.SadeceEtiketBekleyen) sb.Append(" AND u.EtiketBekliyor = 1");
        // Whitespace-only search text adds no condition at all.
        if (!string.IsNullOrWhiteSpace(f.Arama))
        {
            // Her kelime AramaMetni içinde ayrı ayrı aranır ve AND'lenir.
            var parcalar = Metin.Normal(f.Arama).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Each word gets its own numbered parameter. For example, two words produce "AND
            // u.AramaMetni LIKE @k0 AND u.AramaMetni LIKE @k1" with values "%word1%" and
            // "%word2%", so a row must contain both.
            for (var i = 0; i < parcalar.Length; i++)
            {
                // The word is bound as a parameter and is not spliced into the SQL. Its % and _
                // characters still act as LIKE wildcards.
                sb.Append($" AND u.AramaMetni LIKE @k{i}");
                p.Add($"k{i}", "%" + parcalar[i] + "%");
            }
        }
        // Returns the SQL fragment together with its parameters. Callers must pass both to the
        // same query.
        return (sb.ToString(), p);
    }

    /// <summary>Ek barkodlarıyla birlikte tam ürün kaydı.</summary>
    public async Task<Urun?> Getir(int id) =>
        await Vt.Oku(async c =>
        {
            // Matches by Id alone, without a Silindi filter, so a soft-deleted product can still
            // be fetched this way.
            var u = await c.QuerySingleOrDefaultAsync<Urun>($"{Secim} WHERE u.Id = @id", new { id });
            // Extra barcodes are loaded in insertion order and only when the product exists. A
            // missing Id returns null.
            if (u is not null) u.EkBarkodlar = (await c.QueryAsync<EkBarkod>("SELECT * FROM UrunBarkod WHERE UrunId=@id ORDER BY Id", new { id })).ToList();
            return u;
        });

    /// <summary>Çevrimdışı satış: barkod çözümlemesi yapabilmek için silinmemiş tüm ürünler ve ek barkodlar bir seferde iner.</summary>
    public async Task<List<Urun>> CevrimdisiListe() =>
        await Vt.Oku(async c =>
        {
            // Loads all non-deleted products in one query, then all extra barcodes in a second
            // query, instead of one query per product.
            var urunler = (await c.QueryAsync<Urun>($"{Secim} WHERE u.Silindi = 0 ORDER BY u.Ad")).ToList();
            // The lookup also holds rows of deleted products, but only keys of listed products are
            // read below.
            var barkodlar = (await c.QueryAsync<EkBarkod>("SELECT * FROM UrunBarkod ORDER BY Id")).ToLookup(e => e.UrunId);
            // Indexing an ILookup with a missing key yields an empty sequence, so products without
            // extra barcodes get an empty list rather than null.
            foreach (var u in urunler) u.EkBarkodlar = barkodlar[u.Id].ToList();
            return urunler;
        });

    /// <summary>
    /// Resolves a scanned code in three stages, stopping at the first hit: the product's main
    /// barcode, then an extra barcode with its multiplier, then a weighing-scale barcode decoded by
    /// the settings. It returns null when nothing matches.
    /// </summary>
    public async Task<BarkodSonuc?> BarkodCoz(string barkod)
    {
        // A null input is treated as empty and returns null right away.
        barkod = (barkod ?? "").Trim();
        if (barkod.Length == 0) return null;
        // Settings are loaded before the read callback because the scale stage needs them inside
        // it.
        var ayar = await B.Ayarlar();
        return await Vt.Oku(async c =>
        {
            // The main barcode is compared exactly, with no case or digit normalisation.
            var u = await c.QuerySingleOrDefaultAsync<Urun>($"{Secim} WHERE u.Barkod = @barkod AND u.Silindi = 0", new { barkod });
            if (u is not null) return new BarkodSonuc { Urun = u, OkunanBarkod = barkod };
            // Ek barkod (ör. aynı malın koli barkodu); miktar çarpan kadar gelir.
            var ek = await c.QuerySingleOrDefaultAsync<EkBarkod>("SELECT * FROM UrunBarkod WHERE Barkod=@barkod", new { barkod });
            // The extra-barcode row itself has no deletion flag, so the product query below checks
            // Silindi and drops hits on deleted products.
            if (ek is not null)
            {
                u = await c.QuerySingleOrDefaultAsync<Urun>($"{Secim} WHERE u.Id = @UrunId AND u.Silindi = 0", new { ek.UrunId });
                // A multiplier of zero or less is read as 1. For example, a case barcode with
                // Carpan 12 returns Miktar 12.
                if (u is not null) return new BarkodSonuc { Urun = u, OkunanBarkod = barkod, Miktar = ek.Carpan <= 0 ? 1 : ek.Carpan };
            }

            // The scale stage only runs when scale barcodes are enabled and the code is exactly 13
            // digits. Anything else returns null.
            var tz = ayar.Terazi;
            if (!tz.Aktif || barkod.Length != 13 || !barkod.All(char.IsDigit)) return null;
            // Prefixes come from a comma-separated setting. Empty entries are dropped and spaces
            // trimmed, and the first prefix the code starts with wins, so the order of the setting
            // matters when prefixes overlap.
            var onek = tz.Onekler.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(o => barkod.StartsWith(o));
            if (onek is null) return null;
            // The product code length is kept between 4 and 6 digits whatever the setting holds.
            var uzunluk = Math.Clamp(tz.UrunKoduUzunlugu, 4, 6);
            // Worked example with prefix "27", length 5 and code 2712345012345: kod = 12345, kalan
            // = 12 - 2 - 5 = 5, deger = 1234 from "01234", and kisaBarkod = "2712345". The
            // thirteenth digit, the EAN-13 check digit, is never read.
            var kod = int.Parse(barkod.Substring(onek.Length, uzunluk));
            var kalan = 12 - onek.Length - uzunluk;                                  // ağırlık ya da tutar hanesi
            var deger = decimal.Parse(barkod.Substring(onek.Length + uzunluk, kalan));
            var kisaBarkod = barkod[..(onek.Length + uzunluk)];
            // Önce kısa barkodu (önek + ürün kodu) taşıyan ürün, yoksa terazi kodu eşleşen tartılı ürün.
            u = await c.QuerySingleOrDefaultAsync<Urun>($"{Secim} WHERE u.Silindi = 0 " +
                "AND (u.Barkod = @kisaBarkod OR (u.TeraziKodu = @kod AND u.Tartili = 1)) " +
                "ORDER BY (u.Barkod = @kisaBarkod) DESC LIMIT 1", new { kisaBarkod, kod });
            if (u is null) return null;
            // The divisor falls back to 1000 when it is zero or less. For example, deger 1234 /
            // 1000 gives Miktar 1.234.
            var bolen = tz.Bolen <= 0 ? 1000 : tz.Bolen;
            if (tz.DegerAgirlik) return new BarkodSonuc { Urun = u, OkunanBarkod = barkod, Miktar = Hesap.Yuvarla3(deger / bolen), TeraziBarkodu = true };
            // In price mode, the value field holds an amount in hundredths: 1234 becomes 12.34.
            // With SatisFiyati1 = 10 the quantity is 12.34 / 10 = 1.234. A product with no
            // positive price falls back to quantity 1 and keeps the amount.
            var tutar = Hesap.Yuvarla(deger / 100m);
            var birim = u.SatisFiyati1;
            return new BarkodSonuc { Urun = u, OkunanBarkod = barkod, Miktar = birim > 0 ? Hesap.Yuvarla3(tutar / birim) : 1, Tutar = tutar, TeraziBarkodu = true };
        });
    }

    /// <summary>
    /// Creates a product when Id is 0 and updates it otherwise, returning the product Id.
    /// Normalising and validation happen before the transaction. The uniqueness checks, the stock
    /// movements and the rewrite of extra barcodes all run inside one write callback.
    /// </summary>
    public async Task<int> Kaydet(Urun u)
    {
        // Settings decide name casing and automatic stock codes. They are read once, before the
        // write starts.
        var ayar = await B.Ayarlar();
        // Üretici barkodu tam eşleşmeli; büyük-küçük harf dönüşümü yanlış kodu getirir.
        u.Barkod = (u.Barkod ?? "").Trim();
        // "Adları büyük yaz" açıksa ad büyük harfe çevrilir.
        u.Ad = ayar.Satis.AdlariBuyukHarfYap ? Metin.BuyukHarf(u.Ad) : (u.Ad ?? "").Trim();
        // StokKoduUretici.Temizle may return null. A null code is what later allows automatic
        // generation.
        u.StokKodu = StokKoduUretici.Temizle(u.StokKodu);
        // Each validation runs after trimming, so a barcode of only spaces is rejected as empty.
        if (u.Barkod.Length == 0) throw ServisTabani.Hata("Barkod numarası boş olamaz.");
        if (u.Ad.Length == 0) throw ServisTabani.Hata("Ürün adı boş olamaz.");
        // Only SatisFiyati1 and AlisFiyati are checked for negatives here.
        if (u.SatisFiyati1 < 0 || u.AlisFiyati < 0) throw ServisTabani.Hata("Fiyatlar negatif olamaz.");
        // The range is inclusive, so 0 and 100 are both accepted.
        if (u.KdvOrani is < 0 or > 100) throw ServisTabani.Hata("KDV oranı 0 ile 100 arasında olmalı.");
        // Extra barcodes are cleaned before saving: blank ones are dropped, the rest trimmed, a
        // multiplier of zero or less becomes 1, only the first of duplicate codes is kept, and one
        // equal to the main barcode is removed. For example, [" 123 ", "123", "", main] leaves
        // only "123".
        var ekler = u.EkBarkodlar
            .Where(e => !string.IsNullOrWhiteSpace(e.Barkod))
            .Select(e => new EkBarkod { Barkod = e.Barkod.Trim(), Carpan = e.Carpan <= 0 ? 1 : e.Carpan })
            .GroupBy(e => e.Barkod).Select(g => g.First())
            .Where(e => e.Barkod != u.Barkod)
            .ToList();

        // The check order matters: barcode, extra barcodes, name and stock code are all validated
        // before any row is written.
        return await Vt.Yaz(async (c, t) =>
        {
            // Passing the product's own Id lets an update keep its current barcode without
            // clashing with itself. New products pass 0.
            await BarkodBenzersiz(c, t, u.Barkod, u.Id);
            foreach (var e in ekler) await BarkodBenzersiz(c, t, e.Barkod, u.Id);
            await AdBenzersiz(c, t, u.Ad, u.Id);
            // A given stock code is checked for uniqueness. A missing one is generated only for
            // new products with automatic codes on, so an existing product saved with a blank code
            // keeps it empty.
            if (u.StokKodu is not null) await StokKoduBenzersiz(c, t, u.StokKodu, u.Id);
            else if (u.Id == 0 && ayar.Satis.StokKoduOtomatik) u.StokKodu = (await StokKoduUreticisi(c, t, ayar.Satis.StokKoduOnEki, ayar.Satis.StokKoduHane)).Sonraki();
            // The scale code must be unique only among weighed, non-deleted products other than
            // this one. Products that are not weighed skip the check.
            if (u.Tartili && u.TeraziKodu is { } tk)
            {
                var digeri = await c.ExecuteScalarAsync<string?>(
                    "SELECT Ad FROM Urun WHERE TeraziKodu=@tk AND Tartili=1 AND Silindi=0 AND Id<>@Id", new { tk, u.Id }, t);
                if (digeri is not null) throw ServisTabani.Hata($"Terazi kodu {tk} zaten \"{digeri}\" ürününde kullanılıyor.");
            }

            // Arama metni ad, barkod, stok kodu ve ek barkodlardan üretilir.
            var arama = Metin.Normal($"{u.Ad} {u.Barkod} {u.StokKodu} {string.Join(' ', ekler.Select(e => e.Barkod))}");
            // One timestamp is used for both creation and update columns in this save.
            var simdi = Vt.Simdi();
            // Blank optional texts are stored as NULL through Bos. The scale code is saved only
            // for weighed products and cleared otherwise.
            var p = new
            {
                u.Id, u.Barkod, u.Ad, StokKodu = Bos(u.StokKodu), RafNo = Bos(u.RafNo), u.GrupId, u.MarkaId, u.BirimId, u.TedarikciId,
                u.AlisFiyati, u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3, u.KdvOrani, u.AsgariStok, u.Tartili, TeraziKodu = u.Tartili ? u.TeraziKodu : null,
                u.StokTakibi, u.Aktif, Aciklama = Bos(u.Aciklama), arama, simdi
            };
            int id;
            // Id 0 marks a new product. Any other Id must match an existing, non-deleted row, or
            // the save fails.
            if (u.Id == 0)
            {
                // A new product starts with Stok 0, average cost equal to the purchase price and
                // the label-pending flag set. The opening stock is then added as a movement, so
                // the history explains the balance.
                id = (int)await c.ExecuteScalarAsync<long>($@"
INSERT INTO Urun(Barkod,Ad,StokKodu,RafNo,GrupId,MarkaId,BirimId,TedarikciId,AlisFiyati,SatisFiyati1,SatisFiyati2,SatisFiyati3,
    KdvOrani,AsgariStok,Stok,OrtalamaMaliyet,Tartili,TeraziKodu,StokTakibi,Aktif,Aciklama,AramaMetni,EtiketBekliyor,OlusturmaTarihi,GuncellemeTarihi)
VALUES(@Barkod,@Ad,@StokKodu,@RafNo,@GrupId,@MarkaId,@BirimId,@TedarikciId,@AlisFiyati,@SatisFiyati1,@SatisFiyati2,@SatisFiyati3,
    @KdvOrani,@AsgariStok,0,@AlisFiyati,@Tartili,@TeraziKodu,@StokTakibi,@Aktif,@Aciklama,@arama,1,@simdi,@simdi);
SELECT last_insert_rowid();", p, t);
                // An opening stock of 0 writes no movement.
                if (u.Stok != 0) await StokHareketiEkle(c, t, id, StokHareketTur.Acilis, u.Stok, u.AlisFiyati, null, null, "Ürün kartı açılış stoğu");
                await Logla(c, t, "Ürün eklendi", u.Barkod + " " + u.Ad);
            }
            else
            {
                // The stored row is read before the update so that price and stock changes can be
                // detected against it.
                var mevcut = await c.QuerySingleOrDefaultAsync<Urun>("SELECT * FROM Urun WHERE Id=@Id AND Silindi=0", new { u.Id }, t)
                             ?? throw ServisTabani.Hata("Ürün bulunamadı.");
                id = u.Id;
                // Only the three selling prices decide the label flag. A change in purchase price
                // alone does not mark the label as pending.
                var fiyatDegisti = mevcut.SatisFiyati1 != u.SatisFiyati1 || mevcut.SatisFiyati2 != u.SatisFiyati2 || mevcut.SatisFiyati3 != u.SatisFiyati3;
                // The UPDATE leaves Stok, OrtalamaMaliyet and EtiketBekliyor alone. Stock changes
                // only through the movement below.
                await c.ExecuteAsync(@"UPDATE Urun SET Barkod=@Barkod, Ad=@Ad, StokKodu=@StokKodu, RafNo=@RafNo, GrupId=@GrupId, MarkaId=@MarkaId, BirimId=@BirimId,
    TedarikciId=@TedarikciId, AlisFiyati=@AlisFiyati, SatisFiyati1=@SatisFiyati1, SatisFiyati2=@SatisFiyati2, SatisFiyati3=@SatisFiyati3,
    KdvOrani=@KdvOrani, AsgariStok=@AsgariStok, Tartili=@Tartili, TeraziKodu=@TeraziKodu, StokTakibi=@StokTakibi, Aktif=@Aktif,
    Aciklama=@Aciklama, AramaMetni=@arama, GuncellemeTarihi=@simdi
WHERE Id=@Id", p, t);
                if (fiyatDegisti)
                {
                    // Set in a separate statement only when a price changed, so an earlier pending
                    // flag is never cleared here.
                    await c.ExecuteAsync("UPDATE Urun SET EtiketBekliyor=1 WHERE Id=@Id", new { u.Id }, t);
                    // The log shows only the change in SatisFiyati1, even if it was price 2 or 3
                    // that changed.
                    await Logla(c, t, "Fiyat değişti", $"{u.Ad}: {Metin.Para(mevcut.SatisFiyati1)} → {Metin.Para(u.SatisFiyati1)}");
                }
                // A different stock value on the card is applied only for users with the
                // stock-count permission. Otherwise it is silently ignored. With stored 10 and new
                // 7, a movement of -3 is written.
                if (mevcut.Stok != u.Stok && O.Yetkili(Yetki.StokSayim))
                    await StokHareketiEkle(c, t, id, StokHareketTur.Duzeltme, u.Stok - mevcut.Stok, u.AlisFiyati, null, null, "Ürün kartından stok düzeltme");
            }

            // Ek barkodlar baştan yazılır.
            await c.ExecuteAsync("DELETE FROM UrunBarkod WHERE UrunId=@id", new { id }, t);
            // Rows are inserted from the cleaned list, so the multiplier is always at least 1 and
            // there are no duplicates.
            foreach (var e in ekler)
                await c.ExecuteAsync("INSERT INTO UrunBarkod(UrunId,Barkod,Carpan) VALUES(@id,@Barkod,@Carpan)", new { id, e.Barkod, e.Carpan }, t);
            // Returns the new row Id for inserts, or the given Id for updates.
            return id;
        });
    }

    /// <summary>
    /// Turns null, empty or whitespace into NULL and trims everything else, so optional columns
    /// never hold blank strings.
    /// </summary>
    private static string? Bos(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Ada göre karşılaştırma anahtarı; fazla boşluklar tek boşluğa iner.</summary>
    internal static string AdAnahtari(string ad) => string.Join(' ', Metin.Normal(ad).Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Maps the name key of every non-deleted product to its Id, name and barcode, for
    /// duplicate-name checks during import.
    /// </summary>
    private static async Task<Dictionary<string, (int Id, string Ad, string Barkod)>> AdDizini(SqliteConnection c, SqliteTransaction? t)
    {
        var dizin = new Dictionary<string, (int, string, string)>();
        foreach (var u in await c.QueryAsync<Urun>(
                     "SELECT Id, Ad, Barkod FROM Urun WHERE Silindi=0 ORDER BY Id", transaction: t))
            dizin.TryAdd(AdAnahtari(u.Ad), (u.Id, u.Ad, u.Barkod));
        return dizin;
    }

    /// <summary>
    /// Builds the duplicate-name error shared by the save path. The import path writes its own
    /// message instead.
    /// </summary>
    private static IslemHatasi AyniAdHatasi(string ad, string barkod) =>
        new($"\"{ad}\" adında bir ürün zaten kayıtlı (barkod {barkod}).\nBarkodu ya da fiyatı farklı olsa bile aynı adla ikinci ürün eklenemez. Adı farklılaştırın (ör. marka, gramaj, model ekleyin).");

    /// <summary>Aynı ada sahip ikinci ürün engellenir.</summary>
    private static async Task AdBenzersiz(SqliteConnection c, SqliteTransaction t, string ad, int urunId)
    {
        // Names are compared by key, not raw text, so spacing differences still count as
        // duplicates. For example, "ÇAY  1KG" and "ÇAY 1KG" collide.
        var anahtar = AdAnahtari(ad);
        // An existing product whose stored name already has the same key skips the scan, so
        // re-saving a product that already shares a name with another is not blocked.
        if (urunId > 0 &&
            AdAnahtari(await c.ExecuteScalarAsync<string>("SELECT Ad FROM Urun WHERE Id=@urunId", new { urunId }, t)) == anahtar)
            return;  // Ad değişmediyse ürün kendisiyle çakışmış sayılmaz
        // Every other non-deleted product is loaded and keyed in memory, so the cost grows with
        // catalogue size.
        foreach (var diger in await c.QueryAsync<Urun>(
                     "SELECT Id, Ad, Barkod FROM Urun WHERE Silindi=0 AND Id<>@urunId", new { urunId }, t))
            if (AdAnahtari(diger.Ad) == anahtar) throw AyniAdHatasi(diger.Ad, diger.Barkod);
    }

    /// <summary>
    /// A barcode may appear only once across main barcodes and extra barcodes of non-deleted
    /// products, excluding the product being saved.
    /// </summary>
    private static async Task BarkodBenzersiz(SqliteConnection c, SqliteTransaction t, string barkod, int urunId)
    {
        // LIMIT 1 applies to the whole UNION ALL, and the first name found is used in the message.
        // No row means the barcode is free.
        var mevcut = await c.ExecuteScalarAsync<string>(
            "SELECT Ad FROM Urun WHERE Barkod=@barkod AND Silindi=0 AND Id<>@urunId " +
            "UNION ALL " +
            "SELECT u.Ad FROM UrunBarkod b JOIN Urun u ON u.Id=b.UrunId WHERE b.Barkod=@barkod AND b.UrunId<>@urunId AND u.Silindi=0 LIMIT 1",
            new { barkod, urunId }, t);
        if (mevcut is not null) throw new IslemHatasi($"{barkod} barkodu zaten \"{mevcut}\" ürününde kayıtlı.");
    }

    /// <summary>Stok kodu büyük-küçük harf ayırt edilmeden benzersiz tutulur; iki ürünün aynı stok kodunu taşıması engellenir.</summary>
    private static async Task StokKoduBenzersiz(SqliteConnection c, SqliteTransaction t, string kod, int urunId)
    {
        // An update that keeps the same code, case-insensitively, is accepted without searching
        // further.
        if (urunId > 0 && string.Equals(await c.ExecuteScalarAsync<string>("SELECT StokKodu FROM Urun WHERE Id=@urunId", new { urunId }, t), kod, StringComparison.OrdinalIgnoreCase)) return;
        // NOCASE makes the search case-insensitive on SQLite's side, matching the
        // OrdinalIgnoreCase check above.
        var mevcut = await c.ExecuteScalarAsync<string>(
            "SELECT Ad FROM Urun WHERE StokKodu=@kod COLLATE NOCASE AND Silindi=0 AND Id<>@urunId LIMIT 1", new { kod, urunId }, t);
        if (mevcut is not null) throw ServisTabani.Hata($"{kod} stok kodu zaten \"{mevcut}\" ürününde kullanılıyor.\nBaşka bir kod yazın ya da \"Otomatik\" düğmesiyle sıradaki kodu alın.");
    }

    /// <summary>Kayıtlı stok kodlarıyla beslenmiş stok kodu üreticisi.</summary>
    private static async Task<StokKoduUretici> StokKoduUreticisi(SqliteConnection c, SqliteTransaction? t, string onEk, int hane)
    {
        // The generator is seeded with every non-blank stock code, including those of deleted
        // products, so their codes are never handed out again.
        return new StokKoduUretici(onEk, hane, await c.QueryAsync<string>(
            "SELECT StokKodu FROM Urun WHERE StokKodu IS NOT NULL AND StokKodu<>''", transaction: t));
    }

    /// <summary>
    /// Previews the next automatic stock code outside a transaction. It writes nothing, so two
    /// callers can see the same code.
    /// </summary>
    public async Task<string> YeniStokKodu()
    {
        var ayar = await B.Ayarlar();
        var ayarlar = ayar.Satis;
        return await Vt.Oku(async c => (await StokKoduUreticisi(c, null, ayarlar.StokKoduOnEki, ayarlar.StokKoduHane)).Sonraki());
    }

    /// <summary>Stok kodu boş olan ürünlere sıradaki kodlar verilir.</summary>
    public Task<int> StokKoduVer(string onEk, int hane) => Vt.Yaz(async (c, t) =>
    {
        // One generator is built first and then advanced once per product, so codes are handed out
        // in sequence within this transaction.
        var uretici = await StokKoduUreticisi(c, t, onEk, hane);
        // Only non-deleted products with NULL or whitespace-only codes are filled, lowest Id
        // first.
        var bos = (await c.QueryAsync<long>("SELECT Id FROM Urun WHERE Silindi=0 AND (StokKodu IS NULL OR TRIM(StokKodu)='') ORDER BY Id", transaction: t)).ToList();
        var simdi = Vt.Simdi();
        string? ilk = null, son = null;
        foreach (var id in bos)
        {
            var kod = uretici.Sonraki();
            // Keeps the first and last codes handed out for the log line. For example, three
            // products get the range "first – third".
            ilk ??= kod;
            son = kod;
            // The new code is appended to the existing search text, rather than rebuilding it, so
            // the code becomes searchable.
            await c.ExecuteAsync("UPDATE Urun SET StokKodu=@kod, AramaMetni=TRIM(COALESCE(AramaMetni,'') || ' ' || @arama), GuncellemeTarihi=@simdi WHERE Id=@id",
                new { kod, arama = Metin.Normal(kod), simdi, id }, t);
        }
        // No log entry is written when no product needed a code. The return value is then 0.
        if (bos.Count > 0) await Logla(c, t, "Stok kodu verildi", $"{bos.Count} ürün: {ilk} – {son}");
        return bos.Count;
    });

    /// <summary>Stok güncelleme ve stok hareket satırı tek transaction olmalı. Toplam stok üründe tutulur, hareket toplamı geçmiş içindir.</summary>
    internal static async Task StokHareketiEkle(SqliteConnection c, SqliteTransaction t, int urunId, StokHareketTur tur, decimal miktar, decimal birimFiyat, int? belgeId, string? belgeNo, string? aciklama)
    {
        // miktar is signed: positive adds stock, negative removes it. The balance is updated in
        // the row first and then read back, so StokSonrasi records the stored result.
        await c.ExecuteAsync("UPDATE Urun SET Stok = Stok + @miktar WHERE Id=@urunId", new { miktar, urunId }, t);
        var sonra = await c.ExecuteScalarAsync<decimal>("SELECT Stok FROM Urun WHERE Id=@urunId", new { urunId }, t);
        // User and till come from the current session and are stored as NULL when there is none.
        await c.ExecuteAsync(@"INSERT INTO StokHareket(UrunId,Tarih,Tur,Miktar,BirimFiyat,StokSonrasi,BelgeId,BelgeNo,Aciklama,KullaniciId,KasaId)
VALUES(@urunId,@T,@tur,@miktar,@birimFiyat,@stok,@belgeId,@belgeNo,@aciklama,@K,@Ka)",
            new { urunId, T = Vt.Simdi(), tur = (int)tur, miktar, birimFiyat, stok = sonra, belgeId, belgeNo, aciklama, K = OturumBaglami.Mevcut?.KullaniciId, Ka = OturumBaglami.Mevcut?.KasaId }, t);
    }

    /// <summary>Ürün kaydı silinmez, silindi olarak işaretlenir ve pasifleşir; rapor geçmişi korunur.</summary>
    public Task Sil(int id) => Vt.Yaz(async (c, t) =>
    {
        // The name is read without a Silindi filter, so deleting an already deleted product
        // succeeds again and logs again. Only a missing Id throws.
        var ad = await c.ExecuteScalarAsync<string>("SELECT Ad FROM Urun WHERE Id=@id", new { id }, t)
                 ?? throw ServisTabani.Hata("Ürün bulunamadı.");
        // The row stays in place for reports. Aktif is also cleared, so the product drops out of
        // default listings from both flags.
        await c.ExecuteAsync("UPDATE Urun SET Silindi=1, Aktif=0, GuncellemeTarihi=@T WHERE Id=@id", new { id, T = Vt.Simdi() }, t);
        // Ek barkodlar ve hızlı tuşlar ürünle birlikte silinir.
        await c.ExecuteAsync("DELETE FROM UrunBarkod WHERE UrunId=@id", new { id }, t);
        // Quick-key rows for the product are removed in the same transaction as the soft delete.
        await c.ExecuteAsync("DELETE FROM HizliTus WHERE UrunId=@id", new { id }, t);
        await Logla(c, t, "Ürün silindi", ad);
    });

    /// <summary>Tek transaction ve tek günlük kaydı.</summary>
    public Task<int> TopluSil(List<int> idler) => Vt.Yaz(async (c, t) =>
    {
        // n counts only rows the UPDATE actually changed, so it can be lower than the number of
        // Ids given.
        var n = 0;
        var adlar = new List<string>();
        // Duplicate Ids are processed once.
        foreach (var id in idler.Distinct())
        {
            var ad = await c.ExecuteScalarAsync<string>("SELECT Ad FROM Urun WHERE Id=@id AND Silindi=0", new { id }, t);
            if (ad is null) continue;    // Sayfadayken başka kasada silinmiş ise atlanır
            n += await c.ExecuteAsync("UPDATE Urun SET Silindi=1, Aktif=0, GuncellemeTarihi=@T WHERE Id=@id AND Silindi=0", new { id, T = Vt.Simdi() }, t);
            await c.ExecuteAsync("DELETE FROM UrunBarkod WHERE UrunId=@id", new { id }, t);
            await c.ExecuteAsync("DELETE FROM HizliTus WHERE UrunId=@id", new { id }, t);
            adlar.Add(ad);
        }
        // At most 20 names are listed in the log. For example, with 25 deletions the first 20 are
        // followed by "… ve 5 ürün daha". One log entry is written even when nothing was deleted.
        await Logla(c, t, "Toplu ürün silme", $"{n} ürün: {string.Join(", ", adlar.Take(20))}" + (adlar.Count > 20 ? $" … ve {adlar.Count - 20} ürün daha" : ""));
        return n;
    });

    /// <summary>Fiyat alanı 0 (alış) ile 3 arasında olmalı; kolon adı bu sayıdan üretilir.</summary>
    public Task<int> TopluFiyatDegistir(TopluFiyatIstek istek)
    {
        // Checked before the transaction opens. Because the value is limited to 0 to 3, the column
        // name built next can only be one of four known columns.
        if (istek.FiyatAlani is < 0 or > 3) throw ServisTabani.Hata("Geçersiz fiyat alanı.");
        // 0 maps to AlisFiyati, and 1 to 3 map to SatisFiyati1 to SatisFiyati3.
        var alan = istek.FiyatAlani == 0 ? "AlisFiyati" : $"SatisFiyati{istek.FiyatAlani}";
        return Vt.Yaz(async (c, t) =>
        {
            // Reuses Kosul with only group and brand filters, and passive products are included.
            var (where, p) = Kosul(new UrunFiltre { GrupId = istek.GrupId, MarkaId = istek.MarkaId, PasifleriDeGoster = true });
            var urunler = (await c.QueryAsync<Urun>($"SELECT u.Id, u.AlisFiyati, u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3 FROM Urun u WHERE {where}", p, t)).ToList();
            // Ekranda seçilen ürünler varsa yalnız onlar alınır
            if (istek.UrunIdler is { Count: > 0 } ids)
            {
                // The screen selection only narrows the group or brand result. An Id outside those
                // filters is not updated.
                var secili = ids.ToHashSet();
                urunler = urunler.Where(u => secili.Contains(u.Id)).ToList();
            }
            var n = 0;
            foreach (var u in urunler)
            {
                // Reads the current value of the chosen field, so unchanged rows can be skipped.
                var eski = istek.FiyatAlani switch { 0 => u.AlisFiyati, 1 => u.SatisFiyati1, 2 => u.SatisFiyati2, _ => u.SatisFiyati3 };
                decimal yeni;
                // "Margin on purchase" applies only to selling fields. It builds the price from
                // AlisFiyati and skips products without a positive purchase price. For example,
                // purchase 40 with Deger 25 gives 50.
                if (istek.AlistanKarla && istek.FiyatAlani > 0)
                {
                    if (u.AlisFiyati <= 0) continue;
                    yeni = u.AlisFiyati * (1 + istek.Deger / 100m);
                }
                else
                {
                    // A percentage change skips non-positive prices. A fixed amount is added to
                    // any price. For example, 10 percent on 50 gives 55, and +5 on 0 gives 5.
                    if (eski <= 0 && istek.Yuzde) continue;
                    yeni = istek.Yuzde ? eski * (1 + istek.Deger / 100m) : eski + istek.Deger;
                }
                // Rounding is applied first, then negative results are floored at 0.
                yeni = Hesap.FiyatYuvarla(yeni, istek.Yuvarlama);
                if (yeni < 0) yeni = 0;
                // Rows whose value is unchanged after rounding are neither written nor counted.
                if (yeni == eski) continue;
                // Only selling-price changes mark labels as pending. A purchase-price change
                // leaves EtiketBekliyor as it was.
                await c.ExecuteAsync($"UPDATE Urun SET {alan}=@yeni, EtiketBekliyor=CASE WHEN @etiket THEN 1 ELSE EtiketBekliyor END, GuncellemeTarihi=@T WHERE Id=@Id",
                    new { yeni, etiket = istek.FiyatAlani > 0, T = Vt.Simdi(), u.Id }, t);
                n++;
            }
            await Logla(c, t, "Toplu fiyat değişikliği", $"{alan} {(istek.Yuzde ? "%" : "")}{istek.Deger} — {n} ürün");
            return n;
        });
    }

    /// <summary>
    /// Returns the stored image bytes, or null when none is stored.
    /// </summary>
    public Task<byte[]?> Resim(int id) => Vt.Oku(c => c.ExecuteScalarAsync<byte[]?>("SELECT Resim FROM Urun WHERE Id=@id", new { id }));

    public Task ResimKaydet(int id, byte[]? resim)
    {
        // The size limit is 2,000,000 bytes. A null image is allowed and clears the stored one,
        // after which ResimVar in listings becomes false.
        if (resim is not null && resim.Length > 2_000_000) throw ServisTabani.Hata("Resim çok büyük (en fazla 2 MB).");
        return Vt.Yaz(async (c, t) => await c.ExecuteAsync("UPDATE Urun SET Resim=@resim, GuncellemeTarihi=@T WHERE Id=@id", new { id, resim, T = Vt.Simdi() }, t));
    }

    /// <summary>
    /// Suggests a free barcode without reserving it, so the value is checked again when the product
    /// is saved.
    /// </summary>
    public Task<string> YeniBarkod(bool tartili) => Vt.Oku(async c =>
    {
        // Tartılı üründe '27' + 5 haneli sıradaki boş kod; bulunamazsa ya da tartılı değilse '20' önekli rastgele EAN-13.
        if (tartili)
        {
            // Starts after the highest scale code of weighed products, with deleted ones included.
            // For example, a maximum of 41 tries "2700042" first. That is the
            // prefix-plus-five-digit short form that BarkodCoz matches against Urun.Barkod.
            var son = await c.ExecuteScalarAsync<long?>("SELECT MAX(TeraziKodu) FROM Urun WHERE Tartili=1") ?? 0;
            for (var kod = son + 1; kod < 99999; kod++)
            {
                var b = "27" + kod.ToString("00000");
                // This branch checks only main barcodes of non-deleted products, not extra
                // barcodes.
                if (await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Urun WHERE Barkod=@b AND Silindi=0", new { b }) == 0) return b;
            }
        }
        // Falls through to here when the product is not weighed, or when every scale code above
        // the maximum was taken.
        var rnd = Random.Shared;
        // Up to 50 random tries are made before giving up with an error.
        for (var deneme = 0; deneme < 50; deneme++)
        {
            const string onek = "20";
            // "20" plus a random 10-digit number gives 12 digits before Ean13Tamamla is applied.
            var b = BarkodYardimci.Ean13Tamamla(onek + rnd.NextInt64(1_000_000_000, 9_999_999_999));
            // Ek barkod olarak da kullanılmamış olmalı.
            if (await c.ExecuteScalarAsync<long>("SELECT (SELECT COUNT(*) FROM Urun WHERE Barkod=@b AND Silindi=0) + (SELECT COUNT(*) FROM UrunBarkod WHERE Barkod=@b)", new { b }) == 0) return b;
        }
        // Reached only when all 50 random candidates were already in use.
        throw ServisTabani.Hata("Barkod üretilemedi.");
    });

    /// <summary>Ürün barkodları ve silinmemiş ürünlerin ek barkodları birlikte denetlenir.</summary>
    public Task<bool> BarkodKullaniliyor(string barkod, int haricUrunId) => Vt.Oku(async c =>
        await c.ExecuteScalarAsync<long>(
            "SELECT (SELECT COUNT(*) FROM Urun WHERE Barkod=@barkod AND Silindi=0 AND Id<>@haricUrunId) + " +
            "(SELECT COUNT(*) FROM UrunBarkod b JOIN Urun u ON u.Id=b.UrunId WHERE b.Barkod=@barkod AND b.UrunId<>@haricUrunId AND u.Silindi=0)",
            new { barkod, haricUrunId }) > 0);

    /// <summary>
    /// Uses the same filter as the listing, but without LIMIT, so the totals cover every matching
    /// row.
    /// </summary>
    public Task<StokOzet> Ozet(UrunFiltre f) => Vt.Oku(async c =>
    {
        var (where, p) = Kosul(f);
        // Stock values count only tracked products with positive stock. Cost uses the average cost
        // when it is positive, else the purchase price. For example, stock 4 with average cost 0
        // and purchase price 10 adds 40. COALESCE makes every sum 0 on an empty result.
        return await c.QuerySingleAsync<StokOzet>($@"
SELECT COALESCE(SUM(CASE WHEN u.Stok > 0 AND u.StokTakibi=1 THEN u.Stok * (CASE WHEN u.OrtalamaMaliyet > 0 THEN u.OrtalamaMaliyet ELSE u.AlisFiyati END) ELSE 0 END), 0) AS AlisDegeri,
       COALESCE(SUM(CASE WHEN u.Stok > 0 AND u.StokTakibi=1 THEN u.Stok * u.SatisFiyati1 ELSE 0 END), 0) AS SatisDegeri,
       COALESCE(SUM(CASE WHEN u.Stok > 0 AND u.StokTakibi=1 THEN u.Stok ELSE 0 END), 0) AS ToplamAdet,
       COUNT(*) AS KayitSayisi,
       COALESCE(SUM(CASE WHEN u.StokTakibi=1 AND u.AsgariStok > 0 AND u.Stok <= u.AsgariStok THEN 1 ELSE 0 END), 0) AS KritikSayisi
FROM Urun u WHERE {where}", p);
    });

    /// <summary>
    /// BETWEEN includes both ends. Rows come newest first, with Id breaking ties at the same time.
    /// </summary>
    public Task<List<StokHareketSatir>> Hareketler(int urunId, DateTime baslangic, DateTime bitis) => Vt.Oku(async c =>
        (await c.QueryAsync<StokHareketSatir>(@"
SELECT h.Id, h.UrunId, h.Tarih, h.Tur, h.Miktar, h.BirimFiyat, h.BelgeNo, h.Aciklama, h.StokSonrasi,
       k.AdSoyad AS KullaniciAdi, ka.Ad AS KasaAdi
FROM StokHareket h
LEFT JOIN Kullanici k ON k.Id = h.KullaniciId
LEFT JOIN Kasa ka ON ka.Id = h.KasaId
WHERE h.UrunId=@urunId AND h.Tarih BETWEEN @baslangic AND @bitis
ORDER BY h.Tarih DESC, h.Id DESC",
            new { urunId, baslangic, bitis })).ToList());

    /// <summary>
    /// Sets a product's stock through one movement of the given type. The movement is priced at the
    /// product's cost, and a zero difference writes nothing.
    /// </summary>
    public Task StokDuzelt(int urunId, decimal yeniStok, StokHareketTur tur, string? aciklama) => Vt.Yaz(async (c, t) =>
    {
        var u = await c.QuerySingleOrDefaultAsync<Urun>("SELECT * FROM Urun WHERE Id=@urunId AND Silindi=0", new { urunId }, t)
                ?? throw ServisTabani.Hata("Ürün bulunamadı.");
        // Fire girilen miktar kadar stoktan düşer; diğer türlerde yeni stok ile fark alınır.
        var fark = tur == StokHareketTur.Fire ? -Math.Abs(yeniStok) : yeniStok - u.Stok;
        if (fark == 0) return;
        await StokHareketiEkle(c, t, urunId, tur, fark, u.Maliyet, null, null, aciklama);
        await Logla(c, t, tur == StokHareketTur.Fire ? "Fire girişi" : "Stok düzeltme", u.Ad + ": " + Metin.Miktar(fark));
    });

    /// <summary>Sayım sonucu toplu uygulanır; tek transaction, her değişen satır ayrı stok hareketi olur.</summary>
    public Task<int> SayimUygula(List<SayimSatir> satirlar, string? aciklama) => Vt.Yaz(async (c, t) =>
    {
        // n counts only products whose balance actually changed.
        var n = 0;
        foreach (var s in satirlar)
        {
            // Rows for missing or deleted products are skipped without error.
            var u = await c.QuerySingleOrDefaultAsync<Urun>("SELECT * FROM Urun WHERE Id=@UrunId AND Silindi=0", new { s.UrunId }, t);
            if (u is null) continue;
            // Each counted value is compared with the balance stored at this moment, inside the
            // transaction. A product listed twice is therefore only moved toward the later count.
            var fark = s.Sayilan - u.Stok;
            if (fark == 0) continue;
            await StokHareketiEkle(c, t, u.Id, StokHareketTur.Sayim, fark, u.Maliyet, null, null, aciklama ?? "Stok sayımı");
            n++;
        }
        // The log records both the rows received and the products changed, even when nothing
        // changed.
        await Logla(c, t, "Stok sayımı uygulandı", $"{satirlar.Count} satır, {n} ürün değişti. {aciklama}");
        return n;
    });

    /// <summary>
    /// Imports product rows in one write transaction and returns counts of added, updated and
    /// skipped rows plus per-row messages. A row that throws is counted as skipped and the loop
    /// moves on to the next row.
    /// </summary>
    public async Task<IceAktarSonuc> IceAktar(List<Urun> urunler, bool varolanlariGuncelle)
    {
        var ayar = await B.Ayarlar();
        var sonuc = new IceAktarSonuc();
        await Vt.Yaz(async (c, t) =>
        {
            // Definitions are loaded once and cached in this list, so repeated names across rows
            // reuse one Id.
            var tanimlar = (await c.QueryAsync<Tanim>("SELECT * FROM Tanim", transaction: t)).ToList();

            // Finds a definition by type and name, case-insensitively, after converting to upper
            // case, and creates it if it is missing. A blank name yields null. Through the
            // COALESCE updates below, null leaves an existing product's value unchanged.
            async Task<int?> TanimId(TanimTur tur, string? ad)
            {
                if (string.IsNullOrWhiteSpace(ad)) return null;
                ad = Metin.BuyukHarf(ad);
                var varolanTanim = tanimlar.FirstOrDefault(x => x.Tur == tur && string.Equals(x.Ad, ad, StringComparison.CurrentCultureIgnoreCase));
                if (varolanTanim is not null) return varolanTanim.Id;
                var yeniId = (int)await c.ExecuteScalarAsync<long>("INSERT INTO Tanim(Tur,Ad) VALUES(@tur,@ad); SELECT last_insert_rowid();",
                    new { tur = (int)tur, ad }, t);
                tanimlar.Add(new Tanim { Id = yeniId, Tur = tur, Ad = ad });
                return yeniId;
            }

            // Aynı adla ikinci ürün açılmaz.
            var adlar = await AdDizini(c, t);
            // The generator exists only when automatic codes are on. Otherwise the
            // null-conditional calls below do nothing and a blank code stays NULL.
            var skUretici = ayar.Satis.StokKoduOtomatik ? await StokKoduUreticisi(c, t, ayar.Satis.StokKoduOnEki, ayar.Satis.StokKoduHane) : null;
            // Incremented before each row, so the first product is reported as "Satır 2".
            var satir = 1;
            foreach (var u in urunler)
            {
                satir++;
                try
                {
                    u.Barkod = (u.Barkod ?? "").Trim();
                    u.Ad = ayar.Satis.AdlariBuyukHarfYap ? Metin.BuyukHarf(u.Ad) : (u.Ad ?? "").Trim();
                    if (u.Barkod.Length == 0 || u.Ad.Length == 0) { sonuc.Atlanan++; sonuc.Hatalar.Add($"Satır {satir}: barkod veya ad boş"); continue; }
                    u.GrupId = await TanimId(TanimTur.Grup, u.GrupAdi);
                    u.MarkaId = await TanimId(TanimTur.Marka, u.MarkaAdi);
                    // A missing unit defaults to "ADET", so imported products always get a unit.
                    u.BirimId = await TanimId(TanimTur.Birim, string.IsNullOrWhiteSpace(u.BirimAdi) ? "ADET" : u.BirimAdi!);
                    u.StokKodu = StokKoduUretici.Temizle(u.StokKodu);
                    // Existing products are matched by main barcode only. Extra barcodes are not
                    // considered.
                    var mevcut = await c.QuerySingleOrDefaultAsync<Urun>("SELECT * FROM Urun WHERE Barkod=@Barkod AND Silindi=0", new { u.Barkod }, t);
                    var anahtar = AdAnahtari(u.Ad);
                    // A name clash blocks the row when the name belongs to a product other than
                    // the barcode match, and the row would insert or update. A row whose barcode
                    // exists while updating is off skips without this message.
                    if (adlar.TryGetValue(anahtar, out var varolan) && varolan.Id != (mevcut?.Id ?? -1) && (mevcut is null || varolanlariGuncelle))
                    {
                        sonuc.Atlanan++; sonuc.Hatalar.Add($"Satır {satir}: \"{varolan.Ad}\" adında ürün zaten var (barkod {varolan.Barkod}); aynı adla ikinci ürün eklenmez"); continue;
                    }
                    if (mevcut is null)
                    {
                        // Given codes are registered with the generator, so later automatic codes
                        // do not repeat them. Given codes are not checked for uniqueness here.
                        if (u.StokKodu is null) u.StokKodu = skUretici?.Sonraki();   // Stok kodu boşsa otomatik kod verilir.
                        else skUretici?.Ekle(u.StokKodu);
                        var arama = Metin.Normal($"{u.Ad} {u.Barkod} {u.StokKodu}");
                        // Imported products start tracked and active with Stok 0. The opening
                        // quantity then goes through a movement.
                        var id = (int)await c.ExecuteScalarAsync<long>(@"INSERT INTO Urun(Barkod,Ad,StokKodu,RafNo,GrupId,MarkaId,BirimId,AlisFiyati,SatisFiyati1,SatisFiyati2,SatisFiyati3,KdvOrani,
    AsgariStok,Stok,OrtalamaMaliyet,StokTakibi,Aktif,AramaMetni,OlusturmaTarihi,GuncellemeTarihi)
VALUES(@Barkod,@Ad,@StokKodu,@RafNo,@GrupId,@MarkaId,@BirimId,@AlisFiyati,@SatisFiyati1,@SatisFiyati2,@SatisFiyati3,@KdvOrani,
    @AsgariStok,0,@AlisFiyati,1,1,@arama,@T,@T);
SELECT last_insert_rowid();",
                            new { u.Barkod, u.Ad, u.StokKodu, u.RafNo, u.GrupId, u.MarkaId, u.BirimId, u.AlisFiyati, u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3, u.KdvOrani, u.AsgariStok, arama, T = Vt.Simdi() }, t);
                        if (u.Stok != 0) await StokHareketiEkle(c, t, id, StokHareketTur.Acilis, u.Stok, u.AlisFiyati, null, null, "Excel'den aktarım");
                        // Registers the new name, so a later row with the same name is blocked.
                        adlar[anahtar] = (id, u.Ad, u.Barkod);
                        sonuc.Eklenen++;
                    }
                    else if (varolanlariGuncelle)
                    {
                        skUretici?.Ekle(u.StokKodu);
                        // Search text uses the stored stock code when the file leaves it blank,
                        // matching the COALESCE in the update.
                        var arama = Metin.Normal($"{u.Ad} {u.Barkod} {u.StokKodu ?? mevcut.StokKodu}");
                        // Blank group, brand, unit, shelf and code leave stored values alone.
                        // Prices, VAT and the minimum are always overwritten. The label flag is
                        // set only when SatisFiyati1 changes.
                        await c.ExecuteAsync(@"UPDATE Urun SET Ad=@Ad, StokKodu=COALESCE(@StokKodu,StokKodu), RafNo=COALESCE(@RafNo,RafNo), GrupId=COALESCE(@GrupId,GrupId),
    MarkaId=COALESCE(@MarkaId,MarkaId), BirimId=COALESCE(@BirimId,BirimId), AlisFiyati=@AlisFiyati, SatisFiyati1=@SatisFiyati1,
    SatisFiyati2=@SatisFiyati2, SatisFiyati3=@SatisFiyati3, KdvOrani=@KdvOrani, AsgariStok=@AsgariStok, AramaMetni=@arama,
    EtiketBekliyor = CASE WHEN SatisFiyati1<>@SatisFiyati1 THEN 1 ELSE EtiketBekliyor END, GuncellemeTarihi=@T
WHERE Id=@Id",
                            new { mevcut.Id, u.Ad, u.StokKodu, u.RafNo, u.GrupId, u.MarkaId, u.BirimId, u.AlisFiyati, u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3, u.KdvOrani, u.AsgariStok, arama, T = Vt.Simdi() }, t);
                        // As in Kaydet, stock differences apply only with the stock-count
                        // permission.
                        if (u.Stok != mevcut.Stok && O.Yetkili(Yetki.StokSayim))
                            await StokHareketiEkle(c, t, mevcut.Id, StokHareketTur.Duzeltme, u.Stok - mevcut.Stok, u.AlisFiyati, null, null, "Excel'den aktarım");
                        // The old name key is dropped only if it still points to this product,
                        // then the new name is claimed. That way a later row may reuse the freed
                        // name.
                        var eskiAnahtar = AdAnahtari(mevcut.Ad);
                        if (adlar.TryGetValue(eskiAnahtar, out var eski) && eski.Id == mevcut.Id)
                            adlar.Remove(eskiAnahtar);   // Ürünün eski adı artık başka satırları engellemez.
                        adlar[anahtar] = (mevcut.Id, u.Ad, u.Barkod);
                        sonuc.Guncellenen++;
                    }
                    else { sonuc.Atlanan++; }
                }
                catch (Exception ex) { sonuc.Atlanan++; sonuc.Hatalar.Add($"Satır {satir}: {ex.Message}"); }
            }
            // The summary log is written once, after all rows, inside the same transaction.
            await Logla(c, t, "Excel'den ürün aktarımı", $"{sonuc.Eklenen} eklendi, {sonuc.Guncellenen} güncellendi, {sonuc.Atlanan} atlandı");
        });
        // The counts are filled by the callback above and returned after Vt.Yaz completes.
        return sonuc;
    }

    public Task EtiketBasildi(List<int> idler) => Vt.Yaz(async (c, t) =>
    {
        // Clears the pending-label flag for each given Id. There is no Silindi filter, and unknown
        // Ids simply match no row.
        foreach (var id in idler) await c.ExecuteAsync("UPDATE Urun SET EtiketBekliyor=0 WHERE Id=@id", new { id }, t);
    });

    // ---------- Tanımlar ----------

    public Task<List<Tanim>> Tanimlar(TanimTur tur) => Vt.Oku(async c =>
    {
        // The usage column is chosen by type. Any type other than group or brand counts against
        // BirimId.
        var kolon = tur switch { TanimTur.Grup => "GrupId", TanimTur.Marka => "MarkaId", _ => "BirimId" };
        return (await c.QueryAsync<Tanim>(
            $@"SELECT t.*, (SELECT COUNT(*) FROM Urun u WHERE u.{kolon}=t.Id AND u.Silindi=0) AS KullanimSayisi
FROM Tanim t WHERE t.Tur=@tur ORDER BY t.Sira, t.Ad", new { tur = (int)tur })).ToList();
    });

    /// <summary>
    /// Creates a definition when Id is 0 or renames and edits an existing one. Names are stored in
    /// upper case and must be unique within their type.
    /// </summary>
    public async Task<int> TanimKaydet(Tanim tanim)
    {
        // Upper-casing happens before the empty check, so the check sees the final stored text.
        var ad = Metin.BuyukHarf(tanim.Ad);
        if (ad.Length == 0) throw ServisTabani.Hata("Ad boş olamaz.");
        return await Vt.Yaz(async (c, t) =>
        {
            // The clash check excludes the definition's own Id, so saving without renaming passes.
            var cakisan = await c.ExecuteScalarAsync<long?>(
                "SELECT Id FROM Tanim WHERE Tur=@Tur AND Ad=@ad COLLATE NOCASE AND Id<>@Id", new { Tur = (int)tanim.Tur, ad, tanim.Id }, t);
            if (cakisan is not null) throw ServisTabani.Hata($"\"{ad}\" zaten kayıtlı.");
            if (tanim.Id == 0)
            {
                var yeni = (int)await c.ExecuteScalarAsync<long>(
                    "INSERT INTO Tanim(Tur,Ad,Renk,Ondalikli,Sira) VALUES(@Tur,@ad,@Renk,@Ondalikli,@Sira); SELECT last_insert_rowid();",
                    new { Tur = (int)tanim.Tur, ad, tanim.Renk, tanim.Ondalikli, tanim.Sira }, t);
                await Logla(c, t, TanimAdi(tanim.Tur) + " eklendi", ad);
                return yeni;
            }
            // An update is rejected when the Id no longer exists for that type.
            var eski = await c.ExecuteScalarAsync<string>("SELECT Ad FROM Tanim WHERE Id=@Id AND Tur=@Tur", new { tanim.Id, Tur = (int)tanim.Tur }, t)
                       ?? throw ServisTabani.Hata("Kayıt bulunamadı (başka bir kasada silinmiş olabilir).");
            await c.ExecuteAsync("UPDATE Tanim SET Ad=@ad, Renk=@Renk, Ondalikli=@Ondalikli, Sira=@Sira WHERE Id=@Id",
                new { ad, tanim.Renk, tanim.Ondalikli, tanim.Sira, tanim.Id }, t);
            // A rename is logged only when the stored name actually changed. Colour, decimal or
            // order changes alone write no log.
            if (eski != ad) await Logla(c, t, TanimAdi(tanim.Tur) + " adı değişti", eski + " → " + ad);
            return tanim.Id;
        });
    }

    /// <summary>
    /// Maps a definition type to the Urun foreign-key column that refers to it. Unknown types fall
    /// back to BirimId.
    /// </summary>
    private static string TanimKolonu(TanimTur tur) => tur switch { TanimTur.Grup => "GrupId", TanimTur.Marka => "MarkaId", _ => "BirimId" };

    /// <summary>
    /// Gives the log label for a definition type. Any type other than group or brand is labelled as
    /// a unit.
    /// </summary>
    private static string TanimAdi(TanimTur tur) => tur switch
    {
        TanimTur.Grup => "Ürün grubu",
        TanimTur.Marka => "Marka",
        _ => "Ölçü birimi",
    };

    /// <summary>
    /// Ürünleri olan bir grup silinirse ürünler KATEGORİSİZLER grubuna taşınır (grup yoksa oluşturulur);
    /// diğer tanımlarda ürünlerin bu bilgisi boşaltılır, sonra tanım silinir.
    /// </summary>
    public Task TanimSil(TanimTur tur, int id) => Vt.Yaz(async (c, t) =>
    {
        // A missing definition returns quietly without error.
        var ad = await c.ExecuteScalarAsync<string>("SELECT Ad FROM Tanim WHERE Id=@id AND Tur=@tur", new { id, tur = (int)tur }, t);
        if (ad is null) return;
        var kolon = TanimKolonu(tur);
        var T = Vt.Simdi();
        int? hedef = null;
        // Products move only when a non-deleted product uses a group other than KATEGORİSİZLER
        // itself. Deleting KATEGORİSİZLER, or an unused group, just clears references.
        var tasinanlar = tur == TanimTur.Grup && ad != "KATEGORİSİZLER" &&
                         await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Urun WHERE GrupId=@id AND Silindi=0", new { id }, t) > 0;
        if (tasinanlar)
        {
            var k = await c.ExecuteScalarAsync<long?>(
                "SELECT Id FROM Tanim WHERE Tur=@tur AND Ad=@k", new { tur = (int)tur, k = "KATEGORİSİZLER" }, t);
            // Reuses the existing KATEGORİSİZLER group or creates it with Sira 0.
            hedef = k is { } kid ? (int)kid : (int)await c.ExecuteScalarAsync<long>(
                "INSERT INTO Tanim(Tur,Ad,Sira) VALUES(@tur,@k,0); SELECT last_insert_rowid();", new { tur = (int)tur, k = "KATEGORİSİZLER" }, t);
        }
        // Only non-deleted products are moved. n stays 0 when there is no target.
        var n = hedef is { } h
            ? await c.ExecuteAsync($"UPDATE Urun SET GrupId=@h, GuncellemeTarihi=@T WHERE GrupId=@id AND Silindi=0", new { h, id, T = T }, t)
            : 0;
        // Runs after the move, so it only clears rows still pointing at the definition: deleted
        // products, or every product for brands and units.
        var bosalan = await c.ExecuteAsync(
            $"UPDATE Urun SET {kolon}=NULL, GuncellemeTarihi=@T WHERE {kolon}=@id", new { id, T = T }, t);
        // The definition row is deleted last, after no product refers to it anymore.
        await c.ExecuteAsync("DELETE FROM Tanim WHERE Id=@id AND Tur=@tur", new { id, tur = (int)tur }, t);
        await Logla(c, t, TanimAdi(tur) + " silindi", n > 0 ? $"{ad} → {n} ürün KATEGORİSİZLER altına taşındı" :
            bosalan > 0 ? $"{ad} ({bosalan} ürünün bu bilgisi boşaldı)" : ad);
    });

    /// <summary>Eş anlamlı tanımlar tek tanımda toplanır; kullananlar önce hedefe taşınır, sonra eski kayıt silinir.</summary>
    public Task<int> TanimBirlestir(TanimTur tur, int id, int hedefId) => Vt.Yaz(async (c, t) =>
    {
        // Merging a definition into itself is rejected before any query runs.
        if (id == hedefId) throw ServisTabani.Hata("Ürünler aynı yere taşınamaz; başka bir seçim yapın.");
        // Both Ids must exist and be of the given type. Otherwise a missing key stops the merge
        // before anything changes.
        var adlar = (await c.QueryAsync<(long Id, string Ad)>("SELECT Id, Ad FROM Tanim WHERE Tur=@tur AND Id IN (@id, @hedefId)",
            new { tur = (int)tur, id, hedefId }, t)).ToDictionary(x => (int)x.Id, x => x.Ad);
        if (!adlar.ContainsKey(id) || !adlar.ContainsKey(hedefId))
            throw ServisTabani.Hata("Kayıt bulunamadı (başka bir kasada silinmiş olabilir). Listeyi yenileyip tekrar deneyin.");
        var kolon = TanimKolonu(tur);
        // Moves every product, deleted ones included, so no row keeps the Id that is deleted next.
        var n = await c.ExecuteAsync($"UPDATE Urun SET {kolon}=@hedefId, GuncellemeTarihi=@T WHERE {kolon}=@id",
            new { id, hedefId, T = Vt.Simdi() }, t);
        await c.ExecuteAsync("DELETE FROM Tanim WHERE Id=@id AND Tur=@tur", new { id, tur = (int)tur }, t);
        // Returns and logs the number of products moved, which can be 0 when the merged definition
        // was unused.
        await Logla(c, t, TanimAdi(tur) + " silindi", $"{adlar[id]} → {n} ürün {adlar[hedefId]} altına taşındı");
        return n;
    });
}
