/*
 * Application entry point that sets Turkish culture, installs global error handlers and allows
 * only one running copy per data folder. It then either hosts the database server in-process (main
 * till) or connects to a main till over the network, with an offline fallback. After that it runs
 * the login flow. On exit it logs the session out, takes a closing backup and disposes the server,
 * each under a time limit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Pencereler;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Entegrasyon.Okc;
using IxriRa.Kasa.Sunucu;

namespace IxriRa.Kasa;

/// <summary>Uygulama giriş noktası.
/// İki şekilde çalışır: veritabanı sunucusunu barındıran ana kasa ya da ana kasaya ağ üzerinden bağlanan kasa.
/// Panellerde SkiaSharp grafikleri için genel bir yazı tipi verilir; aksi hâlde Türkçe
/// harfler (ş, ğ, ı, İ) işaret konumu bozuk ya da hiç çıkmayan metinlere dönüşebiliyordu.</summary>
public partial class App : Application
{
    /// <summary>
    /// Named mutex held for the whole process lifetime; a second copy using the same data folder
    /// sees it as already owned.
    /// </summary>
    private Mutex? _tekOrnek;
    /// <summary>
    /// Cached closing-backup task, created on the first CikisYedegi call and shared by every later
    /// call.
    /// </summary>
    private static Task<YedekBilgi?>? _cikisYedegi;

    /// <summary>
    /// Because this is async void, an exception thrown after an await is raised on the dispatcher
    /// and reaches the DispatcherUnhandledException handler installed below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Sets the culture both for threads created later and for the current UI thread. The WPF
        // Language override makes bindings format numbers and dates as tr-TR. That override may
        // only be registered once per process.
        CultureInfo tr = new("tr-TR");
        CultureInfo.DefaultThreadCurrentCulture = tr;
        CultureInfo.DefaultThreadCurrentUICulture = tr;
        Thread.CurrentThread.CurrentCulture = tr;
        Thread.CurrentThread.CurrentUICulture = tr;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("tr-TR")));

        // Marking the exception handled keeps the application running after the error is shown.
        DispatcherUnhandledException += (_, a) =>
        {
            a.Handled = true;
            Mesaj.Hata(a.Exception);
        };
        // SetObserved stops a faulted, unobserved task from escalating once it has been logged and
        // reported.
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Gunluk.Yaz(a.Exception);
            HataRaporu.Ekle(a.Exception, "Arka plan işlemi");
            a.SetObserved();
        };
        // This event cannot prevent termination, so it only logs and reports the exception.
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            Gunluk.Yaz(a.ExceptionObject?.ToString() ?? "Bilinmeyen hata");
            if (a.ExceptionObject is Exception x) HataRaporu.Ekle(x, "Program çöktü");
        };

        // The name comes from the lower-cased data folder, so differently cased spellings of one
        // path map to the same mutex. The SHA-1 hex string is 40 characters long, and only its
        // first 16 are kept.
        string mutexAdi = "JaldaTia-" + Convert.ToHexString(
            SHA1.HashData(Encoding.UTF8.GetBytes(YerelAyarlar.VeriKlasoru.ToLowerInvariant())))[..16];
        // ilk is false when another process already owns a mutex with this name.
        _tekOrnek = new Mutex(true, mutexAdi, out bool ilk);
        if (!ilk)
        {
            Mesaj.Uyari("IxriRa Kasa zaten açık. Görev çubuğundaki pencereyi kullanın.", "Program açık");
            Shutdown();
            return;
        }

        // Klasördeki IxriRa derlemelerini önceden yükle
        KendiDerlemeleriniYukle();

        // Picks a system typeface that contains 'ş' and falls back to the default typeface when
        // none matches.
        LiveCharts.Configure(c => c.HasGlobalSKTypeface(SKFontManager.Default.MatchCharacter('ş') ?? SKTypeface.Default));

        // ÖKC simülatörünün günlük dosyası
        OkcSimulator.GunlukDosyasi = Path.Combine(YerelAyarlar.VeriKlasoru, "Loglar", "okc-simulator.log");

        // Settings must be loaded before Baslat, which reads Durum.Yerel throughout.
        Durum.Yerel = YerelAyarlar.Yukle();
        if (!await Baslat())
        {
            Shutdown();
            return;
        }
        HataRaporu.Baslat();

        GirisDongusu();
    }

    /// <summary>Program klasöründeki IxriRa derlemelerini yükler; yüklenemeyenler günlüğe yazılır.</summary>
    private static void KendiDerlemeleriniYukle()
    {
        // Only IxriRa*.dll files in the base directory are loaded. Bad-image, load and not-found
        // errors are logged, and any other exception propagates.
        foreach (string dosya in Directory.EnumerateFiles(AppContext.BaseDirectory, "IxriRa*.dll"))
        {
            try { Assembly.Load(AssemblyName.GetAssemblyName(dosya)); }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or FileNotFoundException)
            {
                Gunluk.Yaz(ex);
            }
        }
    }

    /// <summary>Kurulu değilse kurulum penceresini açar; kuruluysa moda göre sunucuyu başlatır ya da
    /// ana kasaya bağlanır. Ana kasaya ulaşılamazsa çevrimdışı devam edilebilir.</summary>
    private static async Task<bool> Baslat()
    {
        // Loops until the user either starts successfully or gives up. A false result makes
        // OnStartup shut down.
        while (true)
        {
            if (!Durum.Yerel.Kuruldu)
            {
                KurulumPenceresi kur = new(yalnizcaBaglanti: false);
                return kur.ShowDialog() == true;
            }

            if (Durum.Yerel.Mod == KasaModu.AnaKasa)
            {
                try
                {
                    await SunucuyuBaslat();
                    return true;
                }
                catch (Exception ex)
                {
                    Gunluk.Yaz(ex);
                    // Choice 0 ("Tekrar dene") falls through to continue and retries. Any other
                    // choice ends startup.
                    if (Mesaj.Secenek("Veritabanı sunucusu başlatılamadı", ex.Message,
                        ["Tekrar dene", "Çıkış"]) != 0) return false;
                }
                continue;
            }

            // Each attempt disposes the previous client before creating a new one from the current
            // settings.
            Durum.Istemci?.Dispose();
            Durum.Istemci = new RpcIstemci(Durum.Yerel.SunucuUrl, Durum.Yerel.AgAnahtari)
            { KasaKodu = Durum.Yerel.KasaKodu, Surum = Durum.Surum };
            Cevrimdisi.Baglan(Durum.Istemci);
            if (await Durum.Istemci.Saglikli(TimeSpan.FromSeconds(4))) return true;

            // Son bilinen adrese ulaşılamadı; ağda ana kasayı yeniden ara (IP adresi değişmiş olabilir).
            if (await AgKesif.AnaKasayiYenidenBul(Durum.Istemci) &&
                await Durum.Istemci.Saglikli(TimeSpan.FromSeconds(4))) return true;

            bool cevrimdisiVar = Cevrimdisi.Hazir;
            string mesaj = $"Ana kasa adresi: {Durum.Yerel.SunucuAdresi}:{Durum.Yerel.Port}\n\n" +
                "Ana kasa bilgisayarının açık ve IxriRa Kasa programının çalışıyor olduğundan emin olun."
                + (cevrimdisiVar
                    ? $"\n\nAna kasa açılmadan da satışa devam edebilirsiniz: satışlar bu kasada saklanır, " +
                      $"ana kasa açılınca kendiliğinden aktarılır. (Ürün bilgileri: {Cevrimdisi.OnbellekZamani:dd.MM.yyyy HH:mm})"
                    : "");
            // The offline choice is inserted at index 0 only when Cevrimdisi.Hazir is true.
            // Decrementing cevap below then aligns both lists: for example, "Bağlantı ayarları" is
            // 2 with offline and 1 without, so both become 1.
            string[] secenekler = cevrimdisiVar
                ? ["Çevrimdışı devam et", "Tekrar dene", "Bağlantı ayarları", "Çıkış"]
                : ["Tekrar dene", "Bağlantı ayarları", "Çıkış"];
            int cevap = Mesaj.Secenek("Ana kasaya ulaşılamıyor", mesaj, secenekler);
            if (cevrimdisiVar)
            {
                if (cevap == 0)
                {
                    Cevrimdisi.CevrimdisiBasla(Durum.Istemci);
                    return true;
                }
                cevap--;
            }
            if (cevap == 1)
            {
                KurulumPenceresi kur = new(yalnizcaBaglanti: true);
                // Cancelling the connection dialog restarts the loop. Accepting it reattaches
                // offline handling to Durum.Istemci and succeeds without another health check.
                if (kur.ShowDialog() != true) continue;
                Cevrimdisi.Baglan(Durum.Istemci);
                return true;
            }
            // "Tekrar dene" (0) loops again. "Çıkış" or any other value, including negative ones,
            // returns false.
            if (cevap != 0) return false;
        }
    }

    /// <summary>Ana kasanın kendi bilgisayarında yerleşik veritabanı sunucusunu başlatır ve
    /// ana kasa istemcisini buna bağlar. Ana kasa da sunucuya diğer kasalar gibi HTTP üzerinden bağlanır.</summary>
    public static async Task SunucuyuBaslat()
    {
        // Repeated calls do nothing once a server is running.
        if (Durum.Sunucu != null) return;
        KasaSunucusu sunucu = new();
        await sunucu.Baslat(new SunucuSecenekleri
        {
            VeriKlasoru = Path.Combine(YerelAyarlar.VeriKlasoru, "Veritabani"),
            Port = Durum.Yerel.Port,
            AgPaylasimi = Durum.Yerel.AgPaylasimi,
            AgAnahtari = Durum.Yerel.AgAnahtari,
            Surum = Durum.Surum,
            MerkezAdresi = Durum.Yerel.Merkez
        });
        Durum.Sunucu = sunucu;
        Durum.Istemci?.Dispose();
        // The client talks to the local server over loopback on the same port and with the same
        // network key.
        Durum.Istemci = new RpcIstemci($"http://127.0.0.1:{Durum.Yerel.Port}", Durum.Yerel.AgAnahtari)
        { KasaKodu = Durum.Yerel.KasaKodu, Surum = Durum.Surum };
    }

    /// <summary>Giriş penceresini açar; giriş yapılırsa ana pencereyi gösterir. Ayarlarda açıksa ve
    /// kullanıcının satış yetkisi varsa satış ekranı da açılır.</summary>
    public static void GirisDongusu()
    {
        GirisPenceresi giris = new();
        if (giris.ShowDialog() != true || Durum.Oturum == null)
        {
            Current.Shutdown();
            return;
        }
        // The session token must be copied to the client before any window makes authenticated
        // calls.
        Durum.Istemci.Token = Durum.Oturum.Token;
        AnaPencere ana = new();
        Current.MainWindow = ana;
        ana.Show();
        if (Durum.Yerel.OtomatikSatisEkrani &&
            Durum.Yetkili(IxriRa.Kasa.Core.Modeller.Yetki.Satis))
            ana.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ana.SatisEkraniAc()));
    }

    /// <summary>Kapanış yedeğini bir kez başlatır; sonraki çağrılar aynı görevi döner.
    /// Sunucu çalışmıyorsa boş sonuç döner.</summary>
    public static Task<YedekBilgi?> CikisYedegi()
        => _cikisYedegi ??= (Durum.Sunucu is { } s ? Task.Run(s.KapanirkenYedekle) : Task.FromResult<YedekBilgi?>(null));

    protected override void OnExit(ExitEventArgs e)
    {
        // Logout gets at most two seconds, and any failure is ignored so that exit continues.
        try { if (Durum.Oturum != null) Api.Oturum.Cikis().Wait(2000); } catch { }
        if (Durum.Sunucu != null)
        {
            // The work runs on the thread pool so that its awaits do not need the blocked UI
            // thread. Backup errors are logged and the server is still disposed, with the whole
            // sequence limited to 15 seconds.
            try { Task.Run(async () => { try { await CikisYedegi(); } catch (Exception ex) { Gunluk.Yaz(ex); } await Durum.Sunucu.DisposeAsync(); }).Wait(15000); }
            catch (Exception ex) { Gunluk.Yaz(ex); }
        }
        // The mutex is released only after the server shutdown attempt has finished or timed out.
        _tekOrnek?.Dispose();
        base.OnExit(e);
    }
}
