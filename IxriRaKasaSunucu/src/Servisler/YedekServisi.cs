/*
 * Creates, lists, checks and restores SQLite backup files in the server's backup folder, and hands
 * cloud backup jobs to the central cloud-backup component. Yedekle writes a timestamped copy
 * through the database layer, copies it to an optional extra folder and prunes old automatic
 * copies. KoruyarakGeriYukle reads the protected settings, takes a safety backup, swaps the
 * database in, then writes those settings back and rechecks the licence. File names from callers
 * pass through GuvenliYol, which keeps only the file-name part. Bakim also takes a backup first,
 * then checks integrity, trims old logs and compacts the file.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class YedekServisi : ServisTabani, IYedekServisi
{
    /// <summary>
    /// The 16-byte header that every SQLite database file starts with; GecerliYedek compares a
    /// file's first 16 bytes against it.
    /// </summary>
    private static readonly byte[] SqliteBasligi = "SQLite format 3\0"u8.ToArray();
    // Geri yüklemede yerinde kalan lisans, merkez, bulut ve zincir ayarları.
    static readonly string[] Korunanlar = ["lisans", "lisans_k", "lisans_s", "lisans_iptal",
        "merkez_no", "merkez_gizli", "merkez_islenen", "merkez_mesajlar", "bulut_son", "bulut_hata", "bulut_yok", "bulut_deneme",
        "patron_telefonlar", "patron_sabah", "zincir"];
    // Eski kopyaları tür tür ayrı budanan otomatik yedek türleri.
    internal static readonly string[] OtomatikTurler = ["otomatik", "cikis"];

    public YedekServisi(SunucuBaglami b) : base(b) { }

    public async Task<YedekBilgi> YedekAl(string? aciklama)
    {
        // The file is written first and logged in a separate write transaction, so a failed backup
        // leaves no log entry.
        var y = await Yedekle(B, aciklama);
        await Vt.Yaz(async (c, t) => await Logla(c, t, "Yedek alındı", y.Ad));
        return y;
    }

    // Servis örneği olmadan da çağrılabilsin diye bağlam parametre olarak alınıyor.
    internal static async Task<YedekBilgi> Yedekle(SunucuBaglami b, string? aciklama)
    {
        Directory.CreateDirectory(b.YedekKlasoru);
        // The description keeps only letters and digits, capped at 20 characters; for example
        // "bakim-oncesi" becomes the suffix "-bakimoncesi", and a null or blank description gives
        // no suffix.
        var ek = string.IsNullOrWhiteSpace(aciklama) ? "" : "-" + string.Concat(aciklama.Where(char.IsLetterOrDigit).Take(20));
        var ad = $"yedek-{DateTime.Now:yyyyMMdd-HHmmss}{ek}.db";
        var yol = Path.Combine(b.YedekKlasoru, ad);
        await b.Vt.Yedekle(yol);
        var ayar = await b.Ayarlar();
        // Retention never drops below 5 per type: a setting of 3 still keeps 5, while a setting of
        // 10 keeps 10.
        var sakla = Math.Max(5, ayar.Yedek.SaklanacakSayi);
        // Ek klasöre kopya — asıl yedekten bağımsız, hata olursa loglanır.
        if (!string.IsNullOrWhiteSpace(ayar.Yedek.EkKlasor))
            try
            {
                Directory.CreateDirectory(ayar.Yedek.EkKlasor);
                File.Copy(yol, Path.Combine(ayar.Yedek.EkKlasor, ad), true);
                // The extra folder is pruned with the same count; any failure here is only logged,
                // and the main backup, already written, still succeeds.
                EskileriSil(ayar.Yedek.EkKlasor, sakla);
            }
            catch (Exception ex) { b.Logla("Ek yedek klasörüne kopyalanamadı: " + ex.Message); }

        EskileriSil(b.YedekKlasoru, sakla);

        var f = new FileInfo(yol);
        return new YedekBilgi { Ad = ad, Tarih = f.CreationTime, Boyut = f.Length };
    }

    /// <summary>Tur başına ayrı kontenjan (bkz. OtomatikTurler).</summary>
    static void EskileriSil(string klasor, int sakla)
    {
        // Only files named yedek-*-otomatik.db or yedek-*-cikis.db are pruned, each type keeping
        // its own newest copies; backups with other descriptions are left alone. Order uses the
        // timestamp in the name, or the last write time when the name doesn't parse. A delete
        // failure is swallowed, so a file in use stays until a later run.
        foreach (var tur in OtomatikTurler)
            foreach (var f in new DirectoryInfo(klasor).GetFiles("yedek-*-" + tur + ".db")
                         .OrderByDescending(f => AdZamani(f.Name) ?? f.LastWriteTime).Skip(sakla))
                try { f.Delete(); } catch { /* dosya kullanımda olabilir */ }
    }

    /// <summary>Yedek klasöründeki en son SAĞLAM yedeğin zamanı; alınmamış ya da hepsi bozuksa null.</summary>
    internal static DateTime? SonYedekZamani(string klasor)
    {
        if (!Directory.Exists(klasor)) return null;
        DateTime? sonuc = null;
        // Files that fail GecerliYedek are skipped, so a truncated or non-SQLite file never counts
        // as the latest backup.
        foreach (var f in new DirectoryInfo(klasor).GetFiles("*.db"))
        {
            if (!GecerliYedek(f)) continue;
            var zaman = AdZamani(f.Name) ?? f.LastWriteTime;
            if (sonuc == null || zaman > sonuc) sonuc = zaman;
        }
        return sonuc;
    }

    /// <summary>En az 512 bayt olup SQLite başlığıyla başlayan dosya sağlam yedek sayılır.</summary>
    private static bool GecerliYedek(FileInfo f)
    {
        // Anything under 512 bytes, the smallest SQLite page size, is rejected without being
        // opened.
        if (f.Length < 512) return false;
        try
        {
            // The ReadWrite and Delete share modes let a file that another handle has open still
            // be checked; IO or access errors count as invalid.
            using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> baslik = stackalloc byte[16];
            return fs.ReadAtLeast(baslik, 16, false) == 16 && System.MemoryExtensions.SequenceEqual(baslik, SqliteBasligi);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static DateTime? AdZamani(string ad)
    {
        // Reads the timestamp from names shaped yedek-yyyyMMdd-HHmmss; any other name gives null,
        // and callers fall back to file times.
        var m = Regex.Match(ad, @"^yedek-(\d{8}-\d{6})");
        return m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? t : null;
    }

    public Task<List<YedekBilgi>> Yedekler()
    {
        if (!Directory.Exists(B.YedekKlasoru)) return Task.FromResult(new List<YedekBilgi>());
        // Sorted newest first by creation time, which Bilgi relies on when it takes the first
        // entry as the last backup.
        return Task.FromResult(new DirectoryInfo(B.YedekKlasoru).GetFiles("*.db").OrderByDescending(f => f.CreationTime)
            .Select(f => new YedekBilgi { Ad = f.Name, Tarih = f.CreationTime, Boyut = f.Length }).ToList());
    }

    private string GuvenliYol(string ad)
    {
        var dosyaAdi = Path.GetFileName(ad ?? "");   // klasör atlatmayı engelle
        var yol = Path.Combine(B.YedekKlasoru, dosyaAdi);
        // Only files directly inside YedekKlasoru can be reached, because "../x.db" resolves to
        // YedekKlasoru/x.db; a missing file raises a user-facing error.
        if (!File.Exists(yol)) throw Hata("Yedek dosyası bulunamadı.");
        return yol;
    }

    public async Task GeriYukle(string ad)
    {
        await KoruyarakGeriYukle(B, GuvenliYol(ad));
        await Vt.Yaz(async (c, t) => await Logla(c, t, "Yedekten geri yüklendi", ad));
    }

    private static async Task KoruyarakGeriYukle(SunucuBaglami b, string yol)
    {
        // The protected keys are read before the swap, and a key absent from the table is absent
        // from the dictionary.
        var once = await b.Vt.Oku(async c => (await c.QueryAsync<(string, string)>("SELECT Anahtar, Deger FROM Ayar WHERE Anahtar IN @Korunanlar",
            new { Korunanlar })).ToDictionary(x => x.Item1, x => x.Item2));
        // The current database is saved before it is overwritten, with the suffix
        // "-geriyuklemeoncesi".
        await Yedekle(b, "geriyukleme-oncesi");
        await b.Vt.GeriYukle(yol);
        b.Vt.Hazirla();
        await b.Vt.Yaz(async (c, t) =>
        {
            // Each protected key returns to its state before the restore: stored values overwrite
            // whatever the backup held, and keys that were absent are deleted, so the backup's
            // licence, central and chain settings never survive.
            foreach (var k in Korunanlar)
                if (once.TryGetValue(k, out var d)) await c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES(@k,@d)", new { k, d }, t);
                else await c.ExecuteAsync("DELETE FROM Ayar WHERE Anahtar=@k", new { k }, t);
        });
        b.AyarlariYenile();
        // Korunan ayarlar geri yazıldıktan sonra lisans durumu yeniden doğrulanıyor.
        await b.Lisans.Durum(true);
    }

    // ---- Bulut yedek ----

    public Task<BulutDurumu> BulutDurum() => Sunucu.Merkez.BulutYedek.Durum(B);

    public Task BulutaYedekle()
    {
        // The caller's name is read here, outside the callback handed to Baslat.
        var kim = O.AdSoyad;
        Sunucu.Merkez.BulutYedek.Baslat(B, async () =>
        {
            var y = await Sunucu.Merkez.BulutYedek.Yedekle(B, "elle");
            await Vt.Yaz((c, t) => c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Buluta elle yedeklendi',@D)",
                new { T = Vt.Simdi(), D = kim + " — " + y.BoyutMetin }, t));
            return "Buluta yedeklendi (" + y.BoyutMetin + ").";
        });
        // Returns at once, and the job's result is carried by the callback's returned message, not
        // by this Task.
        return Task.CompletedTask;
    }

    public Task BuluttanGeriYukle(long id)
    {
        var kim = O.AdSoyad;
        Sunucu.Merkez.BulutYedek.Baslat(B, async () =>
        {
            // The cloud component receives a callback that restores a named file through
            // GuvenliYol and KoruyarakGeriYukle, so cloud restores keep the protected settings
            // too.
            await Sunucu.Merkez.BulutYedek.GeriYukle(B, id, ad => KoruyarakGeriYukle(B, GuvenliYol(ad)));
            return "Bulut yedeği geri yüklendi. Tüm kasalarda programı yeniden başlatmanız önerilir.";
        });
        return Task.CompletedTask;
    }

    public async Task<VeritabaniBilgi> Bilgi()
    {
        var yedekler = await Yedekler();
        var son = yedekler.FirstOrDefault();
        // Product and account counts skip rows flagged Silindi, but sales are counted in full;
        // SonYedek is the creation time of the newest .db file, whether or not it is valid.
        return await Vt.Oku(async c => new VeritabaniBilgi
        {
            Yol = Vt.Yol,
            Boyut = new FileInfo(Vt.Yol).Length,
            UrunSayisi = (int)await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Urun WHERE Silindi=0"),
            SatisSayisi = (int)await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Satis"),
            CariSayisi = (int)await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Cari WHERE Silindi=0"),
            SonYedek = son?.Tarih,
            YedekKlasoru = B.YedekKlasoru
        });
    }

    public Task<byte[]> YedekIndir(string ad) => File.ReadAllBytesAsync(GuvenliYol(ad));

    // ---- Bakım ----

    public async Task Bakim()
    {
        await Yedekle(B, "bakim-oncesi");   // önce güvenlik yedeği
        await Vt.Yaz(async (c, t) =>
        {
            var bozuk = await c.ExecuteScalarAsync<string>("PRAGMA integrity_check", transaction: t);
            // A failed integrity check throws inside the write transaction, so the log trimming
            // and the maintenance log entry don't happen.
            if (bozuk != "ok") throw Hata("Veritabanı bütünlük kontrolü hata verdi: " + bozuk);
            // Log rows older than two years before now are deleted.
            await c.ExecuteAsync("DELETE FROM IslemLogu WHERE Tarih < @T", new { T = DateTime.Now.AddYears(-2) }, t);
            await Logla(c, t, "Veritabanı bakımı", null);
        });
        // VACUUM runs on its own connection after the transaction has ended, since SQLite does not
        // allow VACUUM inside a transaction.
        await using (var c = Vt.Ac())
            await c.ExecuteAsync("VACUUM; ANALYZE;");
    }
}
