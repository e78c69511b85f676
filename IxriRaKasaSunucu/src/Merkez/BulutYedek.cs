/*
 * Backs up the local database to a head-office cloud service and restores it from there. Yedekle
 * snapshots the database and the customer-screen files into a zip, encrypts it in AES-GCM blocks
 * with a key fetched from head office, hashes it, and uploads it in base64 pieces between
 * bulut_baslat and bulut_bitir requests. GeriYukle downloads the pieces, checks length and
 * SHA-256, decrypts, extracts the database into the backup folder and passes its file name to a
 * caller-supplied restore callback. One semaphore lets only one upload or download run at a time.
 * Static fields carry the running operation, its percentage and the last background result for
 * Durum, while Ayar rows remember the last success, the last error and the automatic-backup
 * throttling times.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Data;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;
using IxriRa.Kasa.Sunucu.Lisans;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>Merkez üzerinden bulut yedekleme. Yedek yerelde AES-GCM ile şifrelenir ve parça parça gönderilir;
/// anahtar merkezden alınır.</summary>
public static class BulutYedek
{
    /// <summary>Merkeze tek istekte gönderilen parçanın boyutu.</summary>
    private const int YuklemeParcasi = 1500000;
    /// <summary>Şifreli yedek dosyasının imzası.</summary>
    private static readonly byte[] Imza = System.Text.Encoding.ASCII.GetBytes("SZB1");
    /// <summary>
    /// Plaintext bytes per AES-GCM block (1,048,576); Coz rejects any stored block length above
    /// this.
    /// </summary>
    private const int SifreBlogu = 1 << 20;
    private const string VeritabaniAdi = "ixrira-kasa.db";

    /// <summary>
    /// Single slot: Yedekle and GeriYukle take it with a zero wait, while Baslat and Otomatik only
    /// look at CurrentCount without taking it.
    /// </summary>
    private static readonly SemaphoreSlim Kilit = new(1, 1);
    /// <summary>
    /// Written from background work and read by Durum on other threads, hence volatile; _sonucNo
    /// grows by one per finished Baslat job so a poller can tell a fresh result from one it has
    /// already shown.
    /// </summary>
    private static volatile string? _islem;
    private static volatile int _yuzde;
    private static volatile string? _sonuc;
    private static volatile bool _sonucHata;
    private static long _sonucNo;

    /// <summary>İşi arka planda başlatır; sonucu Durum üzerinden okunur.</summary>
    public static void Baslat(SunucuBaglami b, Func<Task<string>> is_)
    {
        // Only peeks at the semaphore; it is actually taken, if at all, by whatever the delegate
        // runs.
        if (Kilit.CurrentCount == 0)
            throw new IslemHatasi("Şu an başka bir bulut işlemi sürüyor (" + (_islem ?? "otomatik yedek") + "). Bitince yeniden deneyin.");
        // Fire-and-forget: every exception is caught inside the task, so failures reach the user
        // only through _sonuc and _sonucHata.
        _ = Task.Run(async () =>
        {
            try
            {
                _sonuc = await is_();
                _sonucHata = false;
            }
            catch (Exception ex)
            {
                // IslemHatasi messages are already meant for the user and are kept as they are;
                // any other exception gets a generic prefix.
                _sonuc = ex is IslemHatasi ? ex.Message : "Bulut işlemi tamamlanamadı: " + ex.Message;
                _sonucHata = true;
                b.Logla("Bulut işlemi: " + ex.Message);
            }
            finally { Interlocked.Increment(ref _sonucNo); }
        });
    }

    /// <summary>
    /// Local state is filled first, so when head office answers bulut_yok the caller still gets the
    /// last backup, last error and running-job fields with Hizmet left false.
    /// </summary>
    public static async Task<BulutDurumu> Durum(SunucuBaglami b)
    {
        var d = new BulutDurumu
        {
            SonYedek = Tarih(await AyarOku(b, "bulut_son")),
            SonHata = await AyarOku(b, "bulut_hata"),
            Islem = _islem,
            Yuzde = _yuzde,
            Sonuc = _sonuc,
            SonucHata = _sonucHata,
            SonucNo = Interlocked.Read(ref _sonucNo)
        };
        JsonNode n;
        // A new dictionary on every call, because Istek writes the license key into it.
        try { n = await Istek(b, "bulut_durum", new() { }); }
        catch (MerkezHatasi ex) when (ex.Kod == "bulut_yok") { d.Mesaj = ex.Message; return d; }
        d.Hizmet = true;
        d.Mesaj = Yazi(n["engel"]);
        // The service counts as active only when head office sends no block reason in engel.
        d.Aktif = d.Mesaj == null;
        d.Bitis = Tarih(Yazi(n["bitis"]));
        // Quota arrives in MiB and is turned into bytes, e.g. 500 becomes 524,288,000.
        d.Kota = n["kota_mb"]!.GetValue<long>() * 1024 * 1024;
        d.Saklama = n["saklama"]!.GetValue<int>();
        d.Kullanilan = n["kullanilan"]!.GetValue<long>();
        // A missing or non-array yedekler gives an empty list, non-object entries are skipped, and
        // an unparseable date becomes DateTime.MinValue.
        d.Yedekler = ((n["yedekler"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(y => new BulutYedegi
        {
            Id = y["id"]!.GetValue<long>(),
            Tarih = Tarih(Yazi(y["tarih"])) ?? DateTime.MinValue,
            Boyut = y["boyut"]!.GetValue<long>(),
            Firma = Yazi(y["firma"]),
            Surum = Yazi(y["surum"]),
            Aciklama = Yazi(y["aciklama"])
        }).ToList();
        return d;
    }

    /// <summary>Günlük otomatik bulut yedeği: akşam 20:00'den sonra, o gün bulut yedeği yoksa gönderilir.
    /// bulut_yok hizmetin olmadığı öğrenilen anı, bulut_deneme son denemenin anını tutar.</summary>
    public static async Task Otomatik(SunucuBaglami b)
    {
        // Without a head-office link there is no cloud; a running cloud job is not interrupted.
        if (b.Merkez == null || DateTime.Now.Hour < 20 || Kilit.CurrentCount == 0) return;
        // At most one automatic cloud backup per calendar day, judged by the stored last-success
        // time.
        if (await SonBulutYedegi(b) is { } son && son.Date == DateTime.Today) return;
        // A missing or blocked service is asked again the next day; a failed try waits an hour.
        if (Tarih(await AyarOku(b, "bulut_yok")) is { } yok && yok.Date == DateTime.Today) return;
        // One-hour throttle: a try stamped 20:15 blocks another until 21:15.
        if (Tarih(await AyarOku(b, "bulut_deneme")) is { } deneme && DateTime.Now - deneme < TimeSpan.FromHours(1)) return;
        // Stamped before the attempt so that a failed attempt still starts the one-hour wait.
        await AyarYaz(b, "bulut_deneme", TarihYaz(DateTime.Now));
        try
        {
            await Yedekle(b, "otomatik");
            // Success clears the no-service marker, so a service that returns is used again.
            await AyarYaz(b, "bulut_yok", null);
        }
        catch (MerkezHatasi ex) when (ex.Kod is "bulut_yok" or "bulut_kapali")
        {
            await AyarYaz(b, "bulut_yok", TarihYaz(DateTime.Now));
        }
    }

    /// <summary>Veritabanını paketler, şifreler ve parça hâlinde buluta gönderir.</summary>
    public static async Task<BulutYedegi> Yedekle(SunucuBaglami b, string aciklama)
    {
        // WaitAsync(0) returns false at once instead of queueing behind the running job.
        if (!await Kilit.WaitAsync(0)) throw new IslemHatasi("Bulut yedeği şu an zaten gönderiliyor; biraz sonra yeniden deneyin.");
        string gecici;
        // The semaphore is released here because the finally block below does not yet cover a
        // failure to create the temp folder.
        try { gecici = GeciciKlasor(b); } catch { Kilit.Release(); throw; }
        _islem = "Buluta yedekleniyor";
        _yuzde = 0;
        try
        {
            var durum = await Istek(b, "bulut_durum", new() { });
            // A block reason is raised as bulut_kapali so the catch below does not store it as the
            // last error and Otomatik treats it as the service being off.
            if (Yazi(durum["engel"]) is { } engel) throw new MerkezHatasi(engel, "bulut_kapali");
            var anahtar = Convert.FromBase64String(durum["anahtar"]!.GetValue<string>());
            var zip = Path.Combine(gecici, "yedek.zip");
            await PaketHazirla(b, zip, gecici);
            var szb = Path.Combine(gecici, "yedek.szb");
            Sifrele(zip, szb, anahtar);
            // Only the encrypted file stays in the temp folder once encryption is done.
            File.Delete(zip);
            var boyut = new FileInfo(szb).Length;

            byte[] ozet;
            // The hash covers the encrypted file, the same bytes head office stores and GeriYukle
            // checks after download.
            await using (var f = File.OpenRead(szb)) ozet = await SHA256.HashDataAsync(f);
            var sha = Convert.ToHexString(ozet).ToLowerInvariant();
            // Ceiling division: 3,200,000 bytes gives (3,200,000 + 1,499,999) / 1,500,000 = 3
            // pieces; an empty file still gives 1.
            var parca = (int)Math.Max(1, (boyut + YuklemeParcasi - 1) / YuklemeParcasi);

            var ilk = await Istek(b, "bulut_baslat", new()
            {
                ["boyut"] = boyut.ToString(),
                ["sha256"] = sha,
                ["parca"] = parca.ToString(),
                ["aciklama"] = aciklama
            });
            // This upload id ties every later piece and the finish request to the session just
            // opened.
            var yukleme = ilk["yukleme"]!.GetValue<string>();

            var tampon = new byte[YuklemeParcasi];
            await using (var f = File.OpenRead(szb))
            {
                for (var sira = 0; sira < parca; sira++)
                {
                    // Fills the whole buffer except for the last piece; with throwOnEndOfStream
                    // false a short final read returns its size instead of throwing.
                    var oku = await f.ReadAtLeastAsync(tampon, YuklemeParcasi, false);
                    var veri = Convert.ToBase64String(tampon, 0, oku);
                    var s = sira.ToString();
                    // Pieces are sent without the license field and retried on network failures; s
                    // and veri are per-iteration locals, so each retry resends the same piece.
                    await Tekrarla(() => Istek(b, "bulut_parca", new()
                    {
                        ["yukleme"] = yukleme,
                        ["parca"] = s,
                        ["veri"] = veri
                    }, false));
                    // Progress after each piece, e.g. the second of three pieces gives 2 * 100 / 3
                    // = 66.
                    _yuzde = (sira + 1) * 100 / parca;
                }
            }

            // The finish request is sent once, without Tekrarla.
            var bitti = await Istek(b, "bulut_bitir", new() { ["yukleme"] = yukleme }, false);
            await AyarYaz(b, "bulut_son", TarihYaz(DateTime.Now));
            await AyarYaz(b, "bulut_hata", null);
            var kota = durum["kota_mb"]!.GetValue<long>() * 1024 * 1024;
            var kullanilan = bitti["kullanilan"]!.GetValue<long>();
            // Warns at 90% of quota, e.g. with 1,073,741,824 bytes of quota from 966,367,641 bytes
            // used; the Id carries today's date, so every backup on one day builds the same Id.
            if (kota > 0 && kullanilan >= kota * 9 / 10 && b.Merkez is { } merkez) await merkez.MesajEkle(new MerkezMesaji
            {
                Id = $"bulut-dolu-{DateTime.Today:yyyyMMdd}",
                Tarih = DateTime.Now,
                Baslik = "Bulut yedek alanınız dolmak üzere",
                Metin = $"Bulut yedek alanınızın %{kullanilan * 100 / kota}'i dolu " +
                        $"({BulutDurumu.Boyut(kullanilan)} / {BulutDurumu.Boyut(kota)}). " +
                        "Yeni yedeklere yer açmak için en eski yedekleriniz siliniyor. " +
                        "Alanı yükseltmek için CYTAREX: +90 555 000 00 00 (WhatsApp)"
            });

            await b.Vt.Yaz((c, t) => c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Buluta yedeklendi',@D)",
                new { T = Vt.Simdi(), D = BulutDurumu.Boyut(boyut) + " (" + aciklama + ")" }, transaction: t));
            return new BulutYedegi
            {
                Id = bitti["id"]!.GetValue<long>(),
                Tarih = DateTime.Now,
                Boyut = boyut,
                Surum = b.Surum,
                Aciklama = aciklama
            };
        }
        catch (Exception ex)
        {
            // A missing or closed service is not stored as the last error; every other failure is
            // stored with its time for Durum to show.
            if (ex is not MerkezHatasi { Kod: "bulut_yok" or "bulut_kapali" })
                await AyarYaz(b, "bulut_hata", $"{DateTime.Now:dd.MM.yyyy HH:mm} — " +
                    (ex is IslemHatasi ? ex.Message : "Bulut yedeği gönderilemedi: " + ex.Message));
            // Whatever failed, the caller always receives an IslemHatasi.
            if (ex is IslemHatasi) throw;
            throw new IslemHatasi("Bulut yedeği gönderilemedi: " + ex.Message);
        }
        finally
        {
            // Temp cleanup is best effort; a delete error is swallowed so that _islem is cleared
            // and the semaphore is still released.
            try { Directory.Delete(gecici, true); } catch { /* geçici dosya */ }
            _islem = null;
            Kilit.Release();
        }
    }

    /// <summary>Veritabanının anlık kopyasını, ek dosyaları ve bilgi.json'u zip paketine koyar.</summary>
    private static async Task PaketHazirla(SunucuBaglami b, string zipYolu, string gecici)
    {
        // The database snapshot goes into the temp folder first and is zipped from there.
        var db = Path.Combine(gecici, "anlik.db");
        await b.Vt.Yedekle(db);
        var a = await b.Ayarlar();

        using (var z = ZipFile.Open(zipYolu, ZipArchiveMode.Create))
        {
            // Stored under a fixed entry name, which GeriYukle looks up when restoring.
            z.CreateEntryFromFile(db, VeritabaniAdi, CompressionLevel.SmallestSize);
            var ek = EkKlasoru(b);
            if (ek != null)
                foreach (var dosya in EkDosyalari(ek)) z.CreateEntryFromFile(dosya, "Ekler/" + Path.GetRelativePath(ek, dosya).Replace('\\', '/'), CompressionLevel.Optimal);
            // await using closes the entry stream before the archive itself is disposed and
            // written out.
            await using var bilgi = z.CreateEntry("bilgi.json").Open();
            await JsonSerializer.SerializeAsync(bilgi, new
            {
                Firma = a.Firma.FirmaAdi,
                b.Surum,
                Tarih = DateTime.Now,
                Makine = LisansDenetleyici.MakineKodu()
            });
        }
        // The uncompressed snapshot is removed only after the zip has been closed.
        File.Delete(db);
    }

    /// <summary>yerel-ayarlar.json bulunan kurulum klasörü; yoksa null.</summary>
    private static string? EkKlasoru(SunucuBaglami b)
    {
        // The install folder is taken as the parent of the data folder, and it counts only if
        // yerel-ayarlar.json is in it.
        var klasor = Path.GetDirectoryName(Path.GetFullPath(b.VeriKlasoru));
        return klasor != null && File.Exists(Path.Combine(klasor, "yerel-ayarlar.json")) ? klasor : null;
    }

    /// <summary>Müşteri ekranı ayar dosyası ve resimleri.</summary>
    private static IEnumerable<string> EkDosyalari(string ek)
    {
        var ayarDosyasi = Path.Combine(ek, "musteri-ekrani.json");
        if (File.Exists(ayarDosyasi)) yield return ayarDosyasi;
        var resimler = Path.Combine(ek, "MusteriEkrani");
        if (Directory.Exists(resimler))
            foreach (var d in Directory.EnumerateFiles(resimler, "*", SearchOption.AllDirectories)) yield return d;
    }

    /// <summary>Buluttaki bir yedeği indirir, doğrular, çözer ve geri yükler.</summary>
    public static async Task GeriYukle(SunucuBaglami b, long id, Func<string, Task> geriYukle)
    {
        // Shares the semaphore with Yedekle, so a restore never runs beside an upload or another
        // restore.
        if (!await Kilit.WaitAsync(0)) throw new IslemHatasi("Bulut yedeği şu an gönderiliyor; bittikten sonra yeniden deneyin.");
        string gecici;
        try { gecici = GeciciKlasor(b); } catch { Kilit.Release(); throw; }
        _islem = "Bulut yedeği indiriliyor";
        _yuzde = 0;
        try
        {
            var durum = await Istek(b, "bulut_durum", new() { });
            var anahtar = Convert.FromBase64String(durum["anahtar"]!.GetValue<string>());

            var szb = Path.Combine(gecici, "indirilen.szb");
            string sha = "";
            long boyut = 0;
            await using (var f = File.Create(szb))
            {
                // toplam starts at 1 so the first request runs; each response then supplies the
                // real piece count.
                int sira = 0, toplam = 1;
                while (sira < toplam)
                 {
                var s = sira.ToString();
                // Each piece request is retried on network failures, using the piece index as a
                // string.
                var p = await Tekrarla(() => Istek(b, "bulut_indir", new() { ["id"] = id.ToString(), ["parca"] = s }));
                 toplam = p["toplam"]!.GetValue<int>();
                sha = p["sha256"]!.GetValue<string>();
                boyut = p["boyut"]!.GetValue<long>();
                await f.WriteAsync(Convert.FromBase64String(p["veri"]!.GetValue<string>()));
                 _yuzde = (sira + 1) * 100 / toplam; sira++;
                }
            }
            await using (var f = File.OpenRead(szb))
            {
                // Both length and hash must match; the comparison ignores case because the upload
                // sent a lowercase hex hash.
                if (f.Length != boyut || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(f)), sha, StringComparison.OrdinalIgnoreCase))
                    throw new IslemHatasi("Bulut yedeği eksik ya da bozuk indi. Yeniden deneyin.");
            }

            var zip = Path.Combine(gecici, "yedek.zip");
            Coz(szb, zip, anahtar);
            File.Delete(szb);

            Directory.CreateDirectory(b.YedekKlasoru);
            // A timestamped file name tagged as from the cloud; this name is what the restore
            // callback receives.
            var ad = $"yedek-{DateTime.Now:yyyyMMdd-HHmmss}-buluttan.db";
            using (var z = ZipFile.OpenRead(zip))
            {
                (z.GetEntry(VeritabaniAdi) ?? throw new IslemHatasi("Bulut yedeğinde veritabanı bulunamadı."))
                    .ExtractToFile(Path.Combine(b.YedekKlasoru, ad), true);
                var ek = EkKlasoru(b);
                if (ek != null)
                {
                    var koken = Path.GetFullPath(ek) + Path.DirectorySeparatorChar;
                    // Entries with an empty Name are directory entries and are skipped.
                    foreach (var e in z.Entries.Where(e => e.FullName.StartsWith("Ekler/") && e.Name != ""))
                    {
                        // The path is resolved in full and skipped unless it stays inside the
                        // install folder, so an entry containing .. cannot write elsewhere.
                        var hedef = Path.GetFullPath(Path.Combine(ek, e.FullName["Ekler/".Length..]));
                        if (!hedef.StartsWith(koken, StringComparison.OrdinalIgnoreCase)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
                        e.ExtractToFile(hedef, true);
                    }
                }
            }

            // The label changes so Durum shows the restore step while the callback runs.
            _islem = "Geri yükleniyor";
            await geriYukle(ad);
            await b.Vt.Yaz((c, t) => c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Buluttan geri yüklendi',@D)",
                new { T = Vt.Simdi(), D = "Bulut yedeği #" + id }, transaction: t));
        }
        finally
        {
            try { Directory.Delete(gecici, true); } catch { /* geçici dosya */ }
            _islem = null;
            Kilit.Release();
        }
    }


    /// <summary>Blok sırası ve son blok işareti ek veri olarak doğrulanır — kırpılan/eksilen parça da fark edilsin diye.</summary>
    private static byte[] Ek(long blok, bool son)
    {
        // 13 bytes of associated data: the 4-byte signature, the block index as 8 little-endian
        // bytes, then 1 for the final block or 0 otherwise.
        var e = new byte[13];
        Imza.CopyTo(e, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(e.AsSpan(4), blok);
        e[12] = (byte)(son ? 1 : 0);
        return e;
    }

    internal static void Sifrele(string kaynak, string hedef, byte[] anahtar)
    {
        // The 16-byte tag size must match the 16-byte etiket buffer here and in Coz.
        using var aes = new AesGcm(anahtar, 16);
        using var giris = File.OpenRead(kaynak);
        using var cikis = File.Create(hedef);
        // Layout after the 4-byte signature: one record per block of nonce (12), length (4,
        // little-endian), tag (16) and ciphertext (length bytes).
        cikis.Write(Imza);
        var duz = new byte[SifreBlogu];
        var gizli = new byte[SifreBlogu];
        var iv = new byte[12];
        var etiket = new byte[16];
        var uzunluk = new byte[4];
        long blok = 0;
        for (;;)
        {
            // Returns a full block except at the end of the input, where it returns fewer bytes or
            // 0.
            var n = giris.ReadAtLeast(duz, SifreBlogu, false);
            // The loop stops only on a 0-byte read, so the final record is always an empty block,
            // e.g. a 2,500,000-byte zip gives blocks 0 and 1 full, block 2 with 402,848 bytes, and
            // an empty block 3 marked final.
            var son = n == 0;
            // A fresh random nonce for every block under the same key.
            RandomNumberGenerator.Fill(iv);
            // The block index and final flag are authenticated, so reordered, dropped or cut-off
            // blocks fail the tag check in Coz.
            aes.Encrypt(iv, duz.AsSpan(0, n), gizli.AsSpan(0, n), etiket, Ek(blok, son));
            BinaryPrimitives.WriteInt32LittleEndian(uzunluk, n);
            cikis.Write(iv);
            cikis.Write(uzunluk);
            cikis.Write(etiket);
            cikis.Write(gizli, 0, n);
            if (son) break;
            blok++;
        }
    }

    internal static void Coz(string kaynak, string hedef, byte[] anahtar)
    {
        using var aes = new AesGcm(anahtar, 16);
        using var giris = File.OpenRead(kaynak);
        using var cikis = File.Create(hedef);
        var imza = new byte[4];
        var iv = new byte[12];
        var uzunlukBayt = new byte[4];
        var etiket = new byte[16];
        var gizli = new byte[SifreBlogu];
        var duz = new byte[SifreBlogu];
        try
        {
        giris.ReadExactly(imza);
        // A wrong signature means the file is not in this format and fails before any decryption.
        if (!imza.AsSpan().SequenceEqual(Imza)) throw new IslemHatasi("Bulut yedeği çözülemedi: dosya bozuk ya da bu hesaba ait değil.");
        long blok = 0;
        for (;;)
        {
            giris.ReadExactly(iv);
            giris.ReadExactly(uzunlukBayt);
            giris.ReadExactly(etiket);
            int n = BinaryPrimitives.ReadInt32LittleEndian(uzunlukBayt);
            // A length outside 0 to 1 MiB cannot come from Sifrele and is rejected before it is
            // used as a buffer size.
            if (n is < 0 or > SifreBlogu) throw new IslemHatasi("Bulut yedeği çözülemedi: dosya bozuk ya da bu hesaba ait değil.");
            giris.ReadExactly(gizli, 0, n);
            // Each block is authenticated before it is written; a wrong key or altered bytes throw
            // CryptographicException.
            aes.Decrypt(iv, gizli.AsSpan(0, n), etiket, duz.AsSpan(0, n), Ek(blok, n == 0));
            // Only the empty final block ends the loop; a file cut off before it fails in
            // ReadExactly with EndOfStreamException.
            if (n == 0) break;
            cikis.Write(duz, 0, n);
            blok++;
        }
        }
        catch (Exception ex) when (ex is EndOfStreamException or CryptographicException)
        {
            // Anahtar değiştiğinde / dosya kesildiğinde ve diğer kesim hatasında ne olursa kullanıcıya genel mesaj.
            throw new IslemHatasi("Bulut yedeği çözülemedi: dosya bozuk ya da bu hesaba ait değil.");
        }
    }

    private static string GeciciKlasor(SunucuBaglami b)
    {
        // A temp folder in the backup folder with 8 hex characters from a new GUID, so concurrent
        // runs get separate folders.
        var d = Path.Combine(b.YedekKlasoru, ".bulut-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Merkeze istek; gerekirse lisans anahtarı eklenir, ağ hatası MerkezeUlasilamadi olur.</summary>
    private static async Task<JsonNode> Istek(SunucuBaglami b, string islem, Dictionary<string, string> alanlar, bool lisansla = true)
    {
        var m = b.Merkez ?? throw new IslemHatasi("CYTAREX merkez bağlantısı kapalı; bulut yedek kullanılamaz.");
        if (lisansla)
        {
            // The license key comes from the Ayar row lisans; without one the error uses code
            // bulut_yok, which Durum and Otomatik treat as no service.
            var key = await AyarOku(b, "lisans");
            if (string.IsNullOrEmpty(key))
                throw new MerkezHatasi("Bulut yedek, lisanslı kurulumlarda CYTAREX'tan ek hizmet olarak sunulur.", "bulut_yok");
            // Writes into the caller's dictionary, which is why callers pass a new one each time.
            alanlar["lisans"] = key;
        }
        // Network failures and timeouts become MerkezeUlasilamadi, the only exception Tekrarla
        // retries.
        try { return await m.Istek(islem, alanlar, true); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { throw new MerkezeUlasilamadi(); }
    }

    /// <summary>Ağ kesintisinde isteği artan beklemeyle dört denemeye kadar tekrarlar.</summary>
    private static async Task<JsonNode> Tekrarla(Func<Task<JsonNode>> is_)
    {
        // Waits 3, 6 and 9 seconds after the first three network failures; the fourth failure and
        // any other exception go to the caller.
        for (var deneme = 1; ; deneme++)
        {
            try { return await is_(); }
            catch (MerkezeUlasilamadi) when (deneme < 4) { await Task.Delay(TimeSpan.FromSeconds(3 * deneme)); }
        }
    }

    /// <summary>
    /// Yields null for a missing node or for a value that is not a string.
    /// </summary>
    private static string? Yazi(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Parses with the invariant culture, matching what TarihYaz writes; unparseable or null text
    /// gives null.
    /// </summary>
    private static DateTime? Tarih(string? s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    internal static async Task<DateTime?> SonBulutYedegi(SunucuBaglami b) => Tarih(await AyarOku(b, "bulut_son"));
    private static string TarihYaz(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    private static Task<string?> AyarOku(SunucuBaglami b, string anahtar) =>
        b.Vt.Oku(c => c.ExecuteScalarAsync<string?>("SELECT Deger FROM Ayar WHERE Anahtar=@anahtar", new { anahtar }));
    /// <summary>
    /// A null value deletes the setting row instead of storing an empty one.
    /// </summary>
    private static Task AyarYaz(SunucuBaglami b, string anahtar, string? deger) =>
        b.Vt.Yaz((c, t) => deger != null
            ? c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES(@anahtar,@deger)", new { anahtar, deger }, transaction: t)
            : c.ExecuteAsync("DELETE FROM Ayar WHERE Anahtar=@anahtar", new { anahtar }, transaction: t));
}
