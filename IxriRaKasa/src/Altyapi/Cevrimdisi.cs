/*
 * Keeps a side till selling when the main till is unreachable. While online, a periodic refresh
 * saves products, shortcut groups, settings, licence, server info, logo and definitions into one
 * JSON package, caches product images on disk, and stores a salted password digest for every user
 * who logs in. Once the client is set as offline, YerelYanit answers RPC calls from that package
 * and the user file. Offline sales are validated, numbered from a file-backed counter and queued
 * as JSON files under Bekleyen. Every file write goes through a temp file, and shared files are
 * changed under the Kilit lock.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Altyapi;

/// <summary>
/// Yan kasada ana kasa bağlantısı koparsa tek JSON paketiyle (ürün, resim, kısayol, ayar, tanım, logo ve giriş ocağı)
/// çalışmayı sürdürür, satışları yerelde toplar ve bağlantı geri gelince ana kasaya aktarır.
/// </summary>
public static partial class Cevrimdisi
{
    /// <summary>
    /// Copies the RPC serializer options so the cached package and queued sales use the same JSON
    /// shape as RPC traffic.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(IxriRa.Kasa.Core.Rpc.RpcSabitleri.Json);
    /// <summary>
    /// Serializes every write to the package, user, counter and queue files, and the swap of the
    /// poll timer.
    /// </summary>
    static readonly object Kilit = new();
    static readonly SemaphoreSlim EsitlemeKilidi = new(1, 1);
    /// <summary>
    /// Lets only one image sync run at a time; a second caller returns at once instead of waiting.
    /// </summary>
    static readonly SemaphoreSlim ResimKilidi = new(1, 1);
    /// <summary>
    /// Queues concurrent silent logins so only one talks to the main till at a time.
    /// </summary>
    static readonly SemaphoreSlim GirisKilidi = new(1, 1);
    static CevrimdisiPaket _paket;
    static IxriRa.Kasa.Core.Rpc.RpcIstemci _istemci;
    /// <summary>
    /// Last credentials entered in this process, held in memory so SessizGiris can log in again
    /// without asking the user.
    /// </summary>
    static (string Kullanici, string Sifre)? _giris;
    static Timer _yoklama, _yenileme;

    static string Klasor => Path.Combine(YerelAyarlar.VeriKlasoru, "Cevrimdisi");
    static string PaketDosyasi => Path.Combine(Klasor, "onbellek.json");
    static string KullaniciDosyasi => Path.Combine(Klasor, "kullanicilar.json");
    static string SayacDosyasi => Path.Combine(Klasor, "fis-sayaci.txt");
    public static string BekleyenKlasoru => Path.Combine(Klasor, "Bekleyen");
    static string GonderilenKlasoru => Path.Combine(Klasor, "Gonderilen");
    static string ResimKlasoru => Path.Combine(Klasor, "Resimler");
    static string ResimDosyasi(int urunId) => Path.Combine(ResimKlasoru, urunId + ".jpg");
    public static string HataliKlasoru => Path.Combine(Klasor, "Hatali");

    public static bool Etkin => Durum.Yerel.Mod == KasaModu.YanKasa;
    /// <summary>
    /// True only on a side till whose client currently reports offline; false before Baglan has
    /// run.
    /// </summary>
    public static bool Acik => Etkin && (_istemci?.Cevrimdisi ?? false);
    /// <summary>Yedek satılabilir mi: paket ve en az bir giriş ocağı var mı?</summary>
    public static bool Hazir => Etkin && File.Exists(PaketDosyasi) && KullanicilariOku().Count > 0;
    /// <summary>
    /// Counts the queued sale files on every read; nothing is cached.
    /// </summary>
    public static int BekleyenSayisi => Dosyalar(BekleyenKlasoru).Length;
    public static int HataliSayisi => Dosyalar(HataliKlasoru).Length;
    /// <summary>
    /// Loads the package lazily on first access; null if no package file exists or it cannot be
    /// parsed.
    /// </summary>
    public static DateTime? OnbellekZamani => (_paket ??= PaketOku())?.Zaman;

    /// <summary>Çevrimdışı kuyruğu, bağlantı durumu ya da yedek paketi değiştiğinde.</summary>
    public static event Action Degisti;

    /// <summary>
    /// Lists the *.json files in a folder, sorted by file name using ordinal comparison. Queue
    /// files start with a six-digit zero-padded counter, so this order is the order in which sales
    /// were made. Returns an empty array if the folder is missing or listing fails.
    /// </summary>
    static string[] Dosyalar(string klasor)
    {
        try
        {
            return Directory.Exists(klasor)
                ? [.. Directory.GetFiles(klasor, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)]
                : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Raises Degisti on the UI dispatcher so WPF handlers may touch controls; without a running
    /// Application nothing is raised.
    /// </summary>
    static void Bildir() => Application.Current?.Dispatcher.BeginInvoke(() => Degisti?.Invoke());

    /// <summary>
    /// Wires a client into offline mode once; the same client again, or a till that is not a side
    /// till, is ignored. The client gets YerelYanit as its fallback, SessizGiris for session
    /// renewal and the shared log writer.
    /// </summary>
    public static void Baglan(IxriRa.Kasa.Core.Rpc.RpcIstemci istemci)
    {
        if (!Etkin || _istemci == istemci) return;
        _istemci = istemci;
        // Loads the saved package before any offline call can arrive, so answers are ready at
        // once.
        _paket = PaketOku();
        istemci.Yedek = YerelYanit;
        istemci.OturumYenile = SessizGiris;
        istemci.Gunluk = Gunluk.Yaz;
        // Bağlantı her koptuğunda ve geri geldiğinde — sessizce değil.
        istemci.CevrimdisiDegisti += d =>
        {
            Gunluk.Yaz(d ? "Ana kasaya ulaşılamıyor: çevrimdışı çalışma başladı." : "Ana kasa bağlantısı geri geldi.");
            if (d)
                Yoklamayi(true);
            else
            {
                Yoklamayi(false);
                // When the link returns, polling stops and queued sales are pushed in the
                // background.
                _ = Task.Run(Esitle);
            }
            Bildir();
        };
        // Removes sent files older than 60 days at each new connection.
        Temizle();
        // Created only once per process: the first run is after 30 s, then every 10 minutes. Each
        // run pushes the queue and refreshes the package.
        _yenileme ??= new Timer(_ =>
        {
            _ = Task.Run(Esitle);
            _ = Task.Run(OnbellekYenile);
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
    }

    /// <summary>Bağlantı denetimi: başarılı olana kadar 10 sn'de bir dener; başarınca çevrimdışı modu kapatır.</summary>
    static void Yoklamayi(bool baslat)
    {
        // The lock makes replacing the timer atomic, so two offline/online flips cannot leave two
        // poll timers running.
        lock (Kilit)
        {
            _yoklama?.Dispose();
            _yoklama = null;
            if (!baslat) return;
            // Counts failed polls for this timer only; a new timer starts again at zero.
            var deneme = 0;
            _yoklama = new Timer(async _ =>
            {
                var i = _istemci;
                if (i == null)
                    return;
                // Asks the known address first with a 3 s limit.
                var ok = await i.Saglikli(TimeSpan.FromSeconds(3));
                if (!ok)
                {
                    // Her seferinde /24 ana kasa taraması denemek pahalı ve uzun süre bekleyip
                    // hiçbir zaman bulamamak kötü; önce bildiği adrese sor, 30 sn'de bir bulmayı dene.
                    var yenidenBul = Interlocked.Increment(ref deneme) % 3 == 0;
                    ok = yenidenBul && await AgKesif.AnaKasayiYenidenBul(i);
                }
                if (ok)
                    i.CevrimdisiAyarla(false);
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>Ana kasaya ulaşılamadan açıldığında doğrudan çevrimdışı başlar; yoklama arka planda sürer.</summary>
    public static void CevrimdisiBasla(IxriRa.Kasa.Core.Rpc.RpcIstemci istemci)
    {
        Baglan(istemci);
        // Forces offline after wiring, so the change handler starts polling for the main till.
        istemci.CevrimdisiAyarla(true);
    }

    static CevrimdisiPaket PaketOku()
    {
        // A missing file gives null. A corrupt file is logged and also gives null, so callers
        // treat it as having no package.
        try { return File.Exists(PaketDosyasi) ? JsonSerializer.Deserialize<CevrimdisiPaket>(File.ReadAllText(PaketDosyasi), Json) : null; }
        catch (Exception ex) { Gunluk.Yaz(ex); return null; }
    }

    static void Yaz<T>(string dosya, T veri)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dosya));
        var gecici = dosya + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(veri, Json));
        File.Move(gecici, dosya, true);
    }

    /// <summary>
    /// En yeni listeleri tek JSON dosyasına indirir, ürün resimlerini (önce hızlı tuşlardakiler) yerelde tutar ve
    /// giriş ocağını ana kasanın güncel kullanıcı listesine göre ayıklar. Hata olursa önceki paket korunur.
    /// </summary>
    public static async Task OnbellekYenile()
    {
        // Every fetch happens before anything is written, so any failure lands in the catch and
        // the old package and user list stay unchanged.
        try
        {
            var urunler = await Api.Urun.CevrimdisiListe();
            var gruplar = await Api.HizliTus.Gruplar();
            var ayarlar = await Api.Ayar.Getir();
            var lisans = await Api.Lisans.Durum();
            var sunucu = await Api.Oturum.Bilgi();
            var logo = await Api.Ayar.Logo();
            var tanimlar = new Dictionary<IxriRa.Kasa.Core.Modeller.TanimTur, List<IxriRa.Kasa.Core.Modeller.Tanim>>();
            // Fetches one definition list per TanimTur value, one after another.
            foreach (var tur in Enum.GetValues<IxriRa.Kasa.Core.Modeller.TanimTur>())
                tanimlar[tur] = await Api.Urun.Tanimlar(tur);
            var kullanicilar = await Api.Oturum.GirisKullanicilari();
            var paket = new CevrimdisiPaket
            {
                Zaman = DateTime.Now,
                Urunler = urunler,
                Gruplar = gruplar,
                Ayarlar = ayarlar,
                Lisans = lisans,
                Sunucu = sunucu,
                Kasa = Durum.Kasa,
                Logo = logo,
                Tanimlar = tanimlar,
            };
            // Images are synced before the package is saved, so the package file's time is written
            // only after an image pass has run.
            await ResimleriEsitle(paket);
            // The package write and the user pruning share the lock with sales and logins that
            // write the same folder.
            lock (Kilit)
            {
                Yaz(PaketDosyasi, paket);
                KullanicilariAyikla(kullanicilar);
            }
            _paket = paket;
            Bildir();
        }
        catch (Exception ex) { Gunluk.Yaz(ex); }
    }

    static async Task ResimleriEsitle(CevrimdisiPaket p)
    {
        // WaitAsync(0) does not block: if a sync is already running this call skips image work.
        if (!await ResimKilidi.WaitAsync(0))
            return;
        try
        {
            // Products on quick-key buttons are listed first (OrderByDescending puts true first),
            // so if the loop stops early the buttons most used at the till already have images.
            var hizli = p.Gruplar.SelectMany(g => g.Tuslar).Select(t => t.UrunId).ToHashSet();
            var adaylar = p.Urunler.Where(u => u.ResimVar)
                .OrderByDescending(u => hizli.Contains(u.Id)).ToList();
            Directory.CreateDirectory(ResimKlasoru);
            var idler = adaylar.Select(u => u.Id).ToHashSet();
            // Deletes every file that is not "<id>.jpg" for a current candidate, including
            // leftover .tmp files and images of products that no longer have one.
            foreach (var eski in Directory.GetFiles(ResimKlasoru))
                if (!(int.TryParse(Path.GetFileNameWithoutExtension(eski), out var id) && idler.Contains(id) && eski.EndsWith(".jpg")))
                    try { File.Delete(eski); } catch { }
            // Dosyanın değişiklik zamanı ürünün güncelleme zamanıdır; ürün güncellendiğinde resim yeniden indirilir.
            foreach (var u in adaylar)
            {
                var hedef = ResimDosyasi(u.Id);
                // The file's last-write time is set to the product's update time, so a different
                // time means the product changed and the image is downloaded again.
                if (!File.Exists(hedef) || File.GetLastWriteTime(hedef) != u.GuncellemeTarihi)
                {
                    // Stops the whole pass if the client is missing or offline, both before and
                    // after each download; the remaining images are fetched on a later run.
                    if (_istemci?.Cevrimdisi ?? true)
                        return;
                    var resim = await Api.Urun.Resim(u.Id);
                    if (_istemci?.Cevrimdisi ?? true)
                        return;
                    if (resim != null)
                    {
                        var gecici = hedef + ".tmp";
                        await File.WriteAllBytesAsync(gecici, resim);
                        // Sets the time on the temp file before the move, so a file sitting in
                        // place already carries the matching version time.
                        File.SetLastWriteTime(gecici, u.GuncellemeTarihi);
                        File.Move(gecici, hedef, true);
                    }
                }
            }
        }
        finally
        {
            ResimKilidi.Release();
        }
    }

    static byte[] ResimOku(int urunId)
    {
        // Null if no image is cached or reading fails; the caller sees the same result as a
        // product without an image.
        try { return File.Exists(ResimDosyasi(urunId)) ? File.ReadAllBytes(ResimDosyasi(urunId)) : null; }
        catch { return null; }
    }

    static List<CevrimdisiKullanici> KullanicilariOku()
    {
        // A missing, empty or unreadable user file gives an empty list, which makes Hazir false.
        try { return File.Exists(KullaniciDosyasi) ? JsonSerializer.Deserialize<List<CevrimdisiKullanici>>(File.ReadAllText(KullaniciDosyasi), Json) ?? [] : []; }
        catch { return []; }
    }

    /// <summary>
    /// Giriş ocağındaki kullanıcı ana kasanın güncel listesinde yoksa (silinmiş ya da pasifleştirilmişse) ocaktan da silinir —
    /// aksi hâlde çevrimdışıyken pasif bir elemanla satış yapılabilirdi. Liste boş gelirse ocağa dokunulmaz.
    /// </summary>
    static void KullanicilariAyikla(List<GirisKullanicisi> aktifler)
    {
        // An empty list from the main till leaves the local users as they are.
        if (aktifler.Count == 0) return;
        var liste = KullanicilariOku();
        // A local user stays only if the main till has the same Id together with the same user
        // name, compared without case; a renamed account with the same Id is removed.
        var silinen = liste.RemoveAll(k => !aktifler.Any(a => a.Id == k.Kullanici.Id
            && string.Equals(a.KullaniciAdi, k.Kullanici.KullaniciAdi, StringComparison.OrdinalIgnoreCase)));
        if (silinen == 0) return;
        Yaz(KullaniciDosyasi, liste);
        Gunluk.Yaz($"Çevrimdışı giriş listesinden {silinen} kullanıcı çıkarıldı (ana kasada silinmiş ya da pasif).");
    }

    /// <summary>
    /// PBKDF2-SHA256 with 100 000 iterations and a 32-byte output, stored as Base64. The same salt
    /// and password always give the same string, which CevrimdisiGiris relies on.
    /// </summary>
    static string Ozet(string sifre, byte[] tuz) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sifre), tuz, 100_000, HashAlgorithmName.SHA256, 32));

    /// <summary>Her başarılı girişte kullanıcı ve şifre özeti yerelde tutulur.</summary>
    public static void GirisBasarili(string kullaniciAdi, string sifre, IxriRa.Kasa.Core.Modeller.OturumSonuc sonuc)
    {
        if (!Etkin) return;
        // The credentials are kept even when offline, so SessizGiris can reconnect with the
        // password that was just accepted.
        _giris = (kullaniciAdi, sifre);
        // An offline login does not rewrite the user file or start a refresh, since nothing can be
        // fetched.
        if (_istemci?.Cevrimdisi ?? false)
            return;
        try
        {
            // A new random 16-byte salt on every login, so two users with the same password get
            // different digests.
            var tuz = RandomNumberGenerator.GetBytes(16);
            var kayit = new CevrimdisiKullanici { Kullanici = sonuc.Kullanici, Tuz = Convert.ToBase64String(tuz), Ozet = Ozet(sifre, tuz) };
            lock (Kilit)
            {
                var liste = KullanicilariOku();
                // Replaces any earlier entry with the same name (case ignored) and puts the newest
                // login first.
                liste.RemoveAll(k => string.Equals(k.Kullanici.KullaniciAdi, kullaniciAdi, StringComparison.OrdinalIgnoreCase));
                liste.Insert(0, kayit);
                Yaz(KullaniciDosyasi, liste);
            }
        }
        catch (Exception ex) { Gunluk.Yaz(ex); }
        _ = Task.Run(OnbellekYenile);
        _ = Task.Run(Esitle);
    }

    static OturumSonuc CevrimdisiGiris(string kullaniciAdi, string sifre)
    {
        // Only users who once logged in online at this till are found; others get the error below.
        var kayit = KullanicilariOku()
            .FirstOrDefault(x => string.Equals(x.Kullanici.KullaniciAdi, kullaniciAdi, StringComparison.OrdinalIgnoreCase))
            ?? throw new IxriRa.Kasa.Core.Rpc.IslemHatasi(
                "Ana kasaya ulaşılamıyor. Bu kullanıcı bu kasada daha önce giriş yapmadığı için çevrimdışı giremez.");
        var a = Convert.FromBase64String(kayit.Ozet);
        // The same derivation is run on the entered password with the stored salt; a null password
        // is treated as empty.
        var b = Convert.FromBase64String(Ozet(sifre ?? "", Convert.FromBase64String(kayit.Tuz)));
        // Compares in constant time, so the response time does not reveal how many bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(a, b))
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi("Kullanıcı adı veya şifre hatalı.");
        _giris = (kullaniciAdi, sifre ?? "");
        // Returns an empty token; Kasa and Sunucu come from the package, or are new empty objects
        // if there is none.
        return new OturumSonuc { Token = "", Kullanici = kayit.Kullanici, Kasa = _paket?.Kasa ?? new(), Sunucu = _paket?.Sunucu ?? new() };
    }

    /// <summary>Ana kasa yeniden açıldığında kilit ekranı göstermeden son giriş sessizce yenilenir.</summary>
    static async Task<bool> SessizGiris(string reddedilen)
    {
        // Without credentials from this process (for example after a restart that went straight to
        // offline login) there is nothing to send.
        if (_giris is not { } g || _istemci == null)
        {
            Gunluk.Yaz("Sessiz giriş yapılamadı: bu oturumda kullanıcı bilgisi yok.");
            return false;
        }
        // Birden çok çağrı aynı anda sessiz girişi dener; yarışı önlemek için bekleme kuyruğu tutulur.
        await GirisKilidi.WaitAsync();
        try
        {
            // The rejected token is passed in so that a waiter finding a different, non-empty
            // token knows another caller has already renewed the session.
            if (!string.IsNullOrEmpty(_istemci.Token) && _istemci.Token != reddedilen)
                return true; // O sırada başka çağrı zaten yeniledi, sadece ona devrediliyor.
            // At most three tries, 1.5 s apart. An IslemHatasi means the main till refused the
            // credentials and ends at once; any other failure, or an empty token, is retried.
            for (var deneme = 1; ; deneme++)
            {
                try
                {
                    // Clears the offline flag before the call, so the login request is sent to the
                    // main till instead of YerelYanit.
                    _istemci.CevrimdisiAyarla(false);
                    var sonuc = await _istemci.Servis<IxriRa.Kasa.Core.Servisler.IOturumServisi>()
                        .Giris(g.Kullanici, g.Sifre, Durum.Yerel.KasaKodu, Durum.Yerel.KasaAdi, Environment.MachineName);
                    if (!string.IsNullOrEmpty(sonuc.Token))
                    {
                        _istemci.Token = sonuc.Token;
                        Durum.Oturum = sonuc;
                        Gunluk.Yaz($"Ana kasaya sessizce yeniden girildi ({g.Kullanici}).");
                        return true;
                    }
                    Gunluk.Yaz($"Sessiz giriş {deneme}. deneme: ana kasaya ulaşılamadı.");
                }
                catch (IxriRa.Kasa.Core.Rpc.IslemHatasi iha)
                {
                    Gunluk.Yaz("Sessiz giriş reddedildi: " + iha.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    Gunluk.Yaz($"Sessiz giriş {deneme}. deneme başarısız: {ex.GetType().Name}: {ex.Message}");
                }
                if (deneme == 3)
                    return false;
                await Task.Delay(1500);
            }
        }
        finally
        {
            GirisKilidi.Release();
        }
    }

    /// <summary>
    /// Answers RPCs locally, keyed by service and method name. Login, logout and the user list work
    /// without a package; the rest need it and return null when no package exists or the pair is
    /// not handled. A missing argument reaches a cast such as (int)null, throws, and the catch
    /// returns a faulted task.
    /// </summary>
    static Task<object> YerelYanit(string servis, string metot, object[] a)
    {
        // Returns null when the array is null or too short, so a missing argument is not an index
        // error.
        object Arg(int i) => a != null && a.Length > i ? a[i] : null;
        var p = _paket ??= PaketOku();
        try
        {
            switch (servis, metot)
            {
                case ("Oturum", "Giris"): return Task.FromResult<object>(CevrimdisiGiris((string)Arg(0), (string)Arg(1)));
                case ("Oturum", "Cikis"): return Task.FromResult<object>(null);
                case ("Oturum", "GirisKullanicilari"): return Task.FromResult<object>(KullanicilariOku().Select(k => new GirisKullanicisi { Id = k.Kullanici.Id, AdSoyad = k.Kullanici.AdSoyad, KullaniciAdi = k.Kullanici.KullaniciAdi, Renk = k.Kullanici.Renk }).ToList());
            }
            if (p == null) return null;
            return (servis, metot) switch
            {
                ("Oturum", "Bilgi") => Task.FromResult<object>(p.Sunucu),
                ("Lisans", "Durum") => Task.FromResult<object>(p.Lisans),
                ("Ayar", "Getir") => Task.FromResult<object>(p.Ayarlar),
                ("Ayar", "Logo") => Task.FromResult<object>(p.Logo),
                ("HizliTus", "Gruplar") => Task.FromResult<object>(p.Gruplar),
                ("Urun", "Getir") => Task.FromResult<object>(p.Urunler.FirstOrDefault(u => u.Id == (int)Arg(0))),
                ("Urun", "BarkodCoz") => Task.FromResult<object>(BarkodCoz(p, (string)Arg(0) ?? "")),
                ("Urun", "Ara") => Task.FromResult<object>(Ara(p, (UrunFiltre)Arg(0) ?? new())),
                ("Urun", "Tanimlar") => Task.FromResult<object>(p.Tanimlar.GetValueOrDefault((IxriRa.Kasa.Core.Modeller.TanimTur)Arg(0)) ?? []),
                ("Urun", "Resim") => Task.FromResult<object>(ResimOku((int)Arg(0))),
                ("Satis", "Kaydet") => Task.FromResult<object>(Kaydet((SatisKayit)Arg(0))),
                ("Satis", "Getir") => (int)Arg(0) < 0 ? Task.FromResult<object>(BekleyenGetir((int)Arg(0))) : null,
                ("Satis", "SonFisler") => Task.FromResult<object>(Bekleyenler().Select(b => (SatisOzet)b.Detay).Reverse().Take(Math.Max(1, (int)Arg(0))).ToList()),
                _ => null
            };
        }
        catch (Exception ex) { return Task.FromException<object>(ex); }
    }

    /// <summary>Barkodu önbellekteki ürünlerde çözer: önce ana barkod, sonra ek barkod, en son terazi barkodu.</summary>
    static BarkodSonuc BarkodCoz(CevrimdisiPaket p, string barkod)
    {
        // Order: exact main barcode, then the first product with a matching extra barcode
        // (quantity taken from its multiplier, 1 if ≤ 0), then a scale barcode.
        barkod = barkod.Trim();
        if (barkod.Length == 0) return null;
        var u = p.Urunler.FirstOrDefault(u => u.Barkod == barkod);
        if (u != null) return new BarkodSonuc { Urun = u, OkunanBarkod = barkod };
        foreach (var x in p.Urunler)
        {
            var e = x.EkBarkodlar.FirstOrDefault(e => e.Barkod == barkod);
            if (e != null) return new BarkodSonuc { Urun = x, OkunanBarkod = barkod, Miktar = e.Carpan <= 0 ? 1 : e.Carpan };
        }
        var ayar = p.Ayarlar.Terazi;
        // A scale barcode must be exactly 13 digits and start with one of the comma-separated
        // prefixes.
        if (!ayar.Aktif || barkod.Length != 13 || !barkod.All(char.IsDigit)) return null;
        var onek = ayar.Onekler.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(o => barkod.StartsWith(o));
        if (onek == null) return null;
        // Product code length is forced into 4–6. Example with prefix "27", length 5 and
        // "2712345012349": code 12345, measure "01234" = 1234. The thirteenth digit is not read.
        var uzunluk = Math.Clamp(ayar.UrunKoduUzunlugu, 4, 6);
        var kod = int.Parse(barkod.Substring(onek.Length, uzunluk));
        var olcu = decimal.Parse(barkod.Substring(onek.Length + uzunluk, 12 - onek.Length - uzunluk));
        var kisa = barkod.Substring(0, onek.Length + uzunluk);
        // Looks first for a product whose barcode is the prefix plus code ("2712345"), then for a
        // weighed product with that scale code.
        var urun = p.Urunler.FirstOrDefault(x => x.Barkod == kisa) ?? p.Urunler.FirstOrDefault(x => x.Tartili && x.TeraziKodu == kod);
        if (urun == null) return null;
        // Weight mode: 1234 / 1000 (the divisor used when Bolen ≤ 0) = 1.234.
        if (ayar.DegerAgirlik) return new BarkodSonuc { Urun = urun, OkunanBarkod = barkod, Miktar = Hesap.Yuvarla3(olcu / (ayar.Bolen <= 0 ? 1000 : ayar.Bolen)), TeraziBarkodu = true };
        // Price mode: 1234 / 100 = 12.34 currency. With a unit price of 10 the quantity is 1.234;
        // with no price it is 1.
        var tutar = Hesap.Yuvarla(olcu / 100m);
        return new BarkodSonuc { Urun = urun, OkunanBarkod = barkod, Miktar = urun.SatisFiyati1 > 0 ? Hesap.Yuvarla3(tutar / urun.SatisFiyati1) : 1, Tutar = tutar, TeraziBarkodu = true };
    }

    static List<Urun> Ara(CevrimdisiPaket p, UrunFiltre f)
    {
        // Every normalized word must appear in the normalized "name barcode stock code" text; an
        // empty search matches every product.
        var kelimeler = Metin.Normal(f.Arama).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return p.Urunler
            .Where(u => f.PasifleriDeGoster || u.Aktif)
            .Where(u => f.GrupId == null || u.GrupId == f.GrupId)
            .Where(u => f.MarkaId == null || u.MarkaId == f.MarkaId)
            .Where(u => kelimeler.Length == 0 || kelimeler.All(k => Metin.Normal($"{u.Ad} {u.Barkod} {u.StokKodu}").Contains(k)))
            .OrderBy(u => u.Ad)
            .Take(f.Limit <= 0 ? 5000 : f.Limit)
            .ToList();
    }

    /// <summary>
    /// Takes the stored counter + 1 (1 if no file exists), then raises it above any number already
    /// used in a queued, sent or failed file name. Example: stored 4, with "000007_x.json" present,
    /// gives 8. Guarded by Kilit and written through a temp file.
    /// </summary>
    static int SayacArtir()
    {
        lock (Kilit)
        {
            Directory.CreateDirectory(Klasor);
            var sonraki = File.Exists(SayacDosyasi) && int.TryParse(File.ReadAllText(SayacDosyasi).Trim(), out var n) ? n + 1 : 1;
            foreach (var klasor in new[] { BekleyenKlasoru, GonderilenKlasoru, HataliKlasoru })
                foreach (var dosya in Dosyalar(klasor))
                    if (int.TryParse(Path.GetFileName(dosya).Split('_')[0], out var eski) && eski >= sonraki)
                        sonraki = eski + 1;
            var gecici = SayacDosyasi + ".tmp";
            File.WriteAllText(gecici, sonraki.ToString());
            File.Move(gecici, SayacDosyasi, true);
            return sonraki;
        }
    }

    /// <summary>Satışı yerel kuyruğa yazar; satır tutarı miktar×fiyat eksi iskonto, ödeme toplamı satış tutarıyla uyuşmalı.</summary>
    static SatisSonuc Kaydet(SatisKayit k)
    {
        // CevrimdisiTarih is stamped further down in this method, so a record that already carries
        // it is refused with a connection error instead of being queued again.
        if (k.CevrimdisiTarih != null)
            throw new IxriRa.Kasa.Core.Rpc.BaglantiHatasi("Ana kasaya ulaşılamıyor: çevrimdışı satış daha sonra aktarılacak.", null);
        if (k.Satirlar.Count == 0)
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi("Satışta ürün yok.");
        if (k.Veresiye != 0)
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi("Ana kasaya ulaşılamıyor: veresiye satış ana kasa açılınca yapılabilir.\nBu satışı nakit, kart, havale ya da yemek kartıyla alabilirsiniz.");
        if (k.Tur == SatisTur.Iade)
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi("Ana kasaya ulaşılamıyor: iade, ana kasa açılınca alınabilir.");
        // Önbellekteki lisans satışa kapalıysa çevrimdışı da satış alınmaz.
        if (_paket?.Lisans is { } lisans && !lisans.SatisAcik)
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi(lisans.Mesaj);
        decimal ara = 0, indirim = 0, kdv = 0, miktar = 0;
        var satirlar = new List<SatisSatir>();
        foreach (var s in k.Satirlar)
        {
            if (s.Miktar <= 0)
                throw new IxriRa.Kasa.Core.Rpc.IslemHatasi($"\"{s.UrunAdi}\" için miktar sıfırdan büyük olmalı.");
            var brut = Hesap.Yuvarla(s.Miktar * s.BirimFiyat);
            // Clamps each line's discount between 0 and its gross amount, and writes the clamped
            // value back into the record that is queued.
            s.IskontoTutari = Hesap.Yuvarla(Math.Clamp(s.IskontoTutari, 0, brut));
            var satir = brut - s.IskontoTutari;
            ara += brut;
            indirim += s.IskontoTutari;
            kdv += Hesap.KdvTutari(satir, s.KdvOrani);
            miktar += s.Miktar;
            satirlar.Add(new SatisSatir { UrunId = s.UrunId, Barkod = s.Barkod, UrunAdi = s.UrunAdi, Birim = s.Birim, Miktar = s.Miktar, BirimFiyat = s.BirimFiyat, IskontoTutari = s.IskontoTutari, Tutar = satir, KdvOrani = s.KdvOrani });
        }
        var toplam = ara - indirim;
        // Payments must match the total within 0.01. Example: 2 × 12.50 = 25.00 with 5.00 discount
        // gives 20.00, so a payment of 19.995 passes and 19.98 fails.
        if (Math.Abs(k.Nakit + k.Kart + k.Havale + k.YemekKarti - toplam) > 0.01m)
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi($"Ödeme toplamı ({Metin.Para(k.Nakit + k.Kart + k.Havale + k.YemekKarti)}) satış tutarı ({Metin.Para(toplam)}) ile uyuşmuyor.");
        var odemeler = new List<OdemeTipi>();
        if (k.Nakit > 0) odemeler.Add(OdemeTipi.Nakit);
        if (k.Kart > 0) odemeler.Add(OdemeTipi.Kart);
        if (k.Havale > 0) odemeler.Add(OdemeTipi.Havale);
        if (k.YemekKarti > 0) odemeler.Add(OdemeTipi.YemekKarti);
        // The counter is increased only after validation passes, so rejected sales do not use up
        // numbers.
        var sira = SayacArtir();
        var kasa = Durum.Kasa;
        // Example: till Id 3 and sequence 12 give "C03-000012".
        var fisNo = $"C{kasa.Id:00}-{sira:000000}";
        var tarih = DateTime.Now;
        k.CevrimdisiTarih = tarih;
        k.CevrimdisiFisNo = fisNo;
        k.CevrimdisiKullanici = Durum.Kullanici.KullaniciAdi;
        // Change is computed from cash only. Example: 50 received against 20 cash gives 30.
        var paraUstu = k.AlinanPara > k.Nakit ? Hesap.Yuvarla(k.AlinanPara - k.Nakit) : 0;
        var detay = new SatisDetay
        {
            Id = -sira, FisNo = fisNo, Tarih = tarih, Tur = k.Tur, Durum = SatisDurum.Tamam,
            KasaId = kasa.Id, KasaAdi = kasa.Ad, KullaniciId = Durum.Kullanici.Id, KullaniciAdi = Durum.Kullanici.AdSoyad,
            AraToplam = ara, IskontoTutari = indirim, Toplam = toplam, KdvToplam = kdv,
            Nakit = k.Nakit, Kart = k.Kart, Havale = k.Havale, YemekKarti = k.YemekKarti, AlinanPara = k.AlinanPara, ParaUstu = paraUstu,
            OdemeTipi = odemeler.Count switch { 0 => OdemeTipi.Nakit, 1 => odemeler[0], _ => OdemeTipi.Karma },
            SatirSayisi = satirlar.Count, UrunAdedi = miktar, Not = "Çevrimdışı satış — ana kasa açılınca aktarılacak",
            PosOnayKodu = k.PosOnayKodu, OkcFisNo = k.OkcFisNo,
            Satirlar = satirlar
        };
        lock (Kilit)
        {
            // The file name starts with the zero-padded sequence, which Dosyalar sorts by and
            // BekleyenGetir looks up.
            Yaz(Path.Combine(BekleyenKlasoru, $"{sira:000000}_{k.IstemciNo}.json"), new BekleyenSatis { Kayit = k, Detay = detay });
            if (_paket != null)
                foreach (var s in k.Satirlar)
                {
                    var u = _paket.Urunler.FirstOrDefault(u => u.Id == s.UrunId);
                    // Lowers stock only for stock-tracked products, and only in the in-memory
                    // package; the package file is not rewritten here.
                    if (u is { StokTakibi: true })
                        u.Stok -= s.Miktar;
                }
        }
        Gunluk.Yaz("Çevrimdışı satış kaydedildi: " + fisNo + " " + Metin.ParaTl(toplam));
        Bildir();
        return new SatisSonuc { Id = -sira, FisNo = fisNo, Tarih = tarih, Toplam = toplam, ParaUstu = paraUstu };
    }

    /// <summary>Ana kasa kapalıyken listeden açılan çevrimdışı satış aynı düzenlenebilir ekranda gösterilir.</summary>
    public static Task<SatisDetay> SatisGetir(int id) => id >= 0 ? Api.Satis.Getir(id) : Task.FromResult(BekleyenGetir(id));

    /// <summary>
    /// Unreadable files are skipped without any error.
    /// </summary>
    static List<BekleyenSatis> Bekleyenler() =>
        [.. Dosyalar(BekleyenKlasoru).Select(f => { try { return JsonSerializer.Deserialize<BekleyenSatis>(File.ReadAllText(f), Json); } catch { return null; } }).Where(b => b != null)];

    static SatisDetay BekleyenGetir(int id)
    {
        // Example: id −12 gives prefix "000012_". The queued, sent and failed folders are searched
        // in that order, and the first readable match wins.
        var onek = $"{-id:000000}_";
        foreach (var klasor in new[] { BekleyenKlasoru, GonderilenKlasoru, HataliKlasoru })
            foreach (var f in Dosyalar(klasor).Where(f => Path.GetFileName(f).StartsWith(onek)))
                try { return JsonSerializer.Deserialize<BekleyenSatis>(File.ReadAllText(f), Json)?.Detay; } catch { }
        return null;
    }

    static void Tasi(string dosya, string klasor)
    {
        Directory.CreateDirectory(klasor);
        // Keeps the file name and replaces any file with the same name in the target folder.
        File.Move(dosya, Path.Combine(klasor, Path.GetFileName(dosya)), true);
    }

    static void Temizle()
    {
        try
        {
            // Deletes sent sale files by their last-write time; any failure is ignored so
            // connecting still goes ahead.
            foreach (var f in Dosyalar(GonderilenKlasoru))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-60))
                    File.Delete(f);
        }
        catch { }
    }
}

/// <summary>
/// One stored login entry: the user as last returned by the main till, a Base64 16-byte salt, and
/// the Base64 PBKDF2 digest built from that salt.
/// </summary>
public class CevrimdisiKullanici
{
    public Kullanici Kullanici { get; set; } = new();
    public string Tuz { get; set; } = "";
    public string Ozet { get; set; } = "";
}
