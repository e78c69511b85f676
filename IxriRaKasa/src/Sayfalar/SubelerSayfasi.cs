/*
 * Loads the store-chain state from the API and redraws the page for one of three roles: a store
 * outside any chain sees setup choices or its pending join request, a branch sees its own summary,
 * and the head office gets a tabbed workspace. Every load goes through Goster. Goster serialises
 * the state to JSON and compares it with the last snapshot, so background polls skip redrawing
 * when nothing changed. A six-second DispatcherTimer polls only while a join request is pending or
 * invitations exist, and only while the page is loaded. Most button actions run through
 * Guvenli.Calistir and finish with Yenile, which forces a redraw. The fields _d, _iz, _sekmeler
 * and _rapor carry state from one redraw to the next.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

using MaterialDesignThemes.Wpf;

using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// A page whose whole visible content lives in _icerik; each redraw replaces that content according
/// to the role in the latest state.
/// </summary>
public sealed class SubelerSayfasi : Sayfa
{
    /// <summary>
    /// Read again on every access, so a change in permissions shows up at the next rebuild of the
    /// buttons.
    /// </summary>
    private static bool Yonetici => Durum.Yetkili(Yetki.Ayarlar);

    /// <summary>
    /// Kurulum sihirbazında seçilen rolün önerilmesi için: 1 genel merkez, 2 şube.
    /// Zincir kurulunca ya da katılım isteği gönderilince sıfırlanır.
    /// </summary>
    public static int Oneri { get; set; }

    /// <summary>
    /// The single host set as Content in the constructor; Goster and GenelMerkez swap what it
    /// shows.
    /// </summary>
    private readonly ContentControl _icerik = new();
    /// <summary>
    /// Polling timer. Goster starts or stops it from the latest state, and the Loaded and Unloaded
    /// handlers pause and resume it with the page.
    /// </summary>
    private readonly DispatcherTimer _zaman = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Non-null only while the head-office tab shell exists; Goster clears it when the role is
    /// anything else.
    /// </summary>
    private TabControl? _sekmeler;
    private TabItem? _yonetimSekmesi;
    private SubeRaporuPaneli? _rapor;
    /// <summary>
    /// Last state shown. SubeEkle, YeniKurtarma and ZinciriKapat read it for codes, the chain id
    /// and the chain name, and cope with it being null.
    /// </summary>
    private ZincirDurumu? _d;
    /// <summary>
    /// JSON snapshot of the last state drawn, compared in Goster to detect changes.
    /// </summary>
    private string? _iz;
    /// <summary>
    /// Remembers whether the last state needed polling, so Loaded can restart the timer after the
    /// page comes back.
    /// </summary>
    private bool _zamanGerekli;
    /// <summary>
    /// Guards against overlapping polls when one request takes longer than the six-second interval.
    /// </summary>
    private bool _yenileniyor;

    public SubelerSayfasi()
    {
        AltBaslik = "Genel merkez, şubeler ve şube karşılaştırması";
        Content = _icerik;
        // Each tick awaits SessizYenile, which catches its own exceptions, so a failed poll does
        // not escape the timer event.
        _zaman.Tick += async (_, _) => await SessizYenile();
        Loaded += (_, _) =>
        {
            // The timer resumes only if the last state still needed polling; otherwise returning
            // to the page does not restart it.
            if (_zamanGerekli) { _zaman.Start(); }
        };
        // Stops polling while the page is off screen.
        Unloaded += (_, _) => _zaman.Stop();
    }

    /// <summary>
    /// Forced redraw. Any API exception is not caught here and reaches the caller, such as a button
    /// action wrapped by Guvenli.Calistir.
    /// </summary>
    public override async Task Yenile() => Goster(await Api.Zincir.Durum(), zorla: true);

    /// <summary>Katılım isteği ya da bekleyen kod varken sayfayı arka planda sessizce tazeler.</summary>
    private async Task SessizYenile()
    {
        // Skips the tick if the previous poll is still running or the page has been unloaded.
        if (_yenileniyor || !IsLoaded) { return; }
        _yenileniyor = true;
        // Not forced, so an unchanged state keeps the current view, including any selection the
        // user made.
        try { Goster(await Api.Zincir.Durum(), zorla: false); }
        catch (Exception) { /* ağ anlık kesilirse sessiz kalır; sonraki turda denenir */ }
        finally { _yenileniyor = false; }
    }

    private void Goster(ZincirDurumu d, bool zorla)
    {
        // The whole state is the fingerprint, so a change in any serialised field, including
        // timestamps such as SonEsitleme, counts as a change.
        var iz = JsonSerializer.Serialize(d);
        if (!zorla && iz == _iz) { return; }     // veri değişmediyse ekranı tazelemez (akış seçimi korunur)
        // Forced calls also update the snapshot, so the next poll compares against what is now on
        // screen.
        _iz = iz;
        _d = d;
        // Polling is wanted while this store's join request has Durum "istek", or while the
        // invitation list holds any entry at all, including expired codes.
        _zamanGerekli = d.Katilim?.Durum == "istek" || d.Davetler.Count > 0;
        // Starting the timer only when loaded prevents off-screen polling; if the page is not
        // loaded, the Loaded handler starts it later from _zamanGerekli.
        if (_zamanGerekli && IsLoaded) { _zaman.Start(); } else { _zaman.Stop(); }

        // The head-office path returns early so the existing tab shell and the comparison panel
        // are kept.
        if (d.Rol == ZincirRolu.GenelMerkez) { GenelMerkez(d); return; }

        // Clearing these makes GenelMerkez build a fresh shell, and choose its initial tab again,
        // if the role later becomes head office.
        _sekmeler = null; _rapor = null;    // Sekmeli kabuk yalnızca genel merkezde kurulur
        _icerik.Content = Kaydirma(d.Rol == ZincirRolu.Sube ? SubeGorunumu(d) : TekMagaza(d));
    }

    /// <summary>
    /// FindResource throws when the key is missing, so every style and brush name used on this page
    /// must exist in the resources.
    /// </summary>
    private Style St(string ad) => (Style)FindResource(ad);
    private Brush Fr(string ad) => (Brush)FindResource(ad);
    /// <summary>
    /// Wraps a view in a vertical scroller with page padding; every role view except the
    /// head-office tab shell is shown this way.
    /// </summary>
    private static ScrollViewer Kaydirma(UIElement e) =>
        new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(24, 20, 24, 24), Child = e },
        };

    /// <summary>
    /// By default (yonetim true) the button needs the Ayarlar permission; pass false for actions
    /// any user may take, such as syncing.
    /// </summary>
    private IkonButon Dugme(string metin, PackIconKind ikon, string stil, Func<Task> islem, bool yonetim = true)
    {
        var b = new IkonButon
        {
            Metin = metin,
            Ikon = ikon,
            Style = St(stil),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Yetkisi olmayan kullanıcıda tuş kapalı kalır; açıklayan ipucu gösterilir
        if (yonetim && !Yonetici)
        {
            // Only the permission is checked here; callers such as SecimKarti may disable the
            // button again for other reasons.
            b.IsEnabled = false;
            b.ToolTip = "Bu işlem için Ayarlar yetkisi gerekir.";
            // Without this, WPF shows no tooltip on a disabled control, and the user would not see
            // why the button is off.
            ToolTipService.SetShowOnDisabled(b, true);
        }
        // The action runs through Guvenli.Calistir together with the button itself.
        b.Click += async (_, _) => await Guvenli.Calistir(islem, b);
        return b;
    }

    /// <summary>
    /// With a brush the card gets a 2-pixel outline in that colour; without one the border is
    /// transparent and 0 wide. This is how suggested or pending cards stand out.
    /// </summary>
    private Border Kart(UIElement icerik, Brush? kenar = null) => new()
    {
        Style = St("Kart"),
        Padding = new Thickness(22, 18, 22, 20),
        Margin = new Thickness(0, 0, 0, 16),
        Child = icerik,
        BorderBrush = kenar ?? Brushes.Transparent,
        BorderThickness = new Thickness(kenar is null ? 0 : 2),
    };

    /// <summary>
    /// Heading text that wraps; the size defaults to 17 and callers pass larger or smaller values.
    /// </summary>
    private static TextBlock BaslikYazisi(string t, double boyut = 17) =>
        new() { Text = t, FontSize = boyut, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Secondary body text; ust sets the top margin and defaults to 6.
    /// </summary>
    private TextBlock Yazi(string t, double ust = 6) => new()
    {
        Text = t,
        Foreground = Fr("MetinIkincil"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, ust, 0, 0),
        FontSize = 13.5,
        LineHeight = 20,
    };

    /// <summary>Renkli ikonlu bilgi/uyarı şeridi.</summary>
    private Border Bant(string metin, PackIconKind ikon, string arka, string on) => new()
    {
        Background = Fr(arka),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 0, 0, 14),
        Child = new DockPanel
        {
            Children =
            {
                new PackIcon
                {
                    // No dock is set, so the icon docks left and the last child, the text, fills
                    // the rest of the band.
                    Kind = ikon,
                    Width = 20,
                    Height = 20,
                    Foreground = Fr(on),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = metin,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13.5,
                },
            },
        },
    };

    /// <summary>Şube ile genel merkezin karşılaştırdığı doğrulama numarasını büyük yazıyla gösterir.</summary>
    private Border DogrulamaKutusu(string no) => new()
    {
        Background = Fr("YuzeyIkincil"),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(20, 12, 20, 14),
        Margin = new Thickness(0, 14, 0, 4),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    // Caption above the large number; the number uses a monospaced font so both
                    // sides can compare it digit by digit.
                    Text = "DOĞRULAMA NUMARASI",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Fr("MetinIkincil"),
                },
                new TextBlock
                {
                    Text = no,
                    FontSize = 44,
                    FontWeight = FontWeights.Bold,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = Fr("Birincil"),
                },
            },
        },
    };

    /// <summary>
    /// Only 8-character codes are split into two groups of four, so "ABCD1234" becomes "ABCD-1234";
    /// codes of any other length are shown unchanged.
    /// </summary>
    private static string KodYaz(string kod) => kod.Length == 8 ? kod.Insert(4, "-") : kod;

    /// <summary>
    /// Null gives a dash, a time today shows only hours and minutes, and any other day adds day and
    /// month before the time.
    /// </summary>
    private static string Zaman(DateTime? t) => t is { } x
        ? (x.Date == DateTime.Today ? x.ToString("HH:mm") : x.ToString("dd.MM HH:mm"))
        : "—";

    /// <summary>Verilen zamandan bu yana geçen süreyi kısa insan diliyle anlatır (ör. "9 dk", "2 saat", "3 gün").</summary>
    private static string Once(DateTime t)
    {
        // Truncates rather than rounds. 20 seconds gives "1 dk" because of the Max clamp, 59
        // minutes gives "59 dk", 47.9 hours gives "47 saat" and 50 hours gives "2 gün".
        var fark = DateTime.Now - t;
        return fark.TotalMinutes < 60 ? $"{Math.Max(1, (int)fark.TotalMinutes)} dk"
            : fark.TotalHours < 48 ? $"{(int)fark.TotalHours} saat"
            : $"{(int)fark.TotalDays} gün";
    }

    // =============================================================
    // Zincire bağlı olmayan mağaza: kurulum seçenekleri
    // =============================================================

    /// <summary>Bu mağazanın bir zincire bağlı olmadığı (ya da bağlantı kesildiği) durum.</summary>
    private UIElement TekMagaza(ZincirDurumu d)
    {
        // MaxWidth keeps wide windows from stretching the cards across the whole screen.
        var panel = new StackPanel { MaxWidth = 1250 };

        // The last status message is shown as a warning band above everything else.
        if (d.SonDurum is not null)
        {
            panel.Children.Add(Bant(d.SonDurum, PackIconKind.InformationOutline, "UyariAcik", "Uyari"));
        }
        // When the central connection is off, SecimKarti also disables all three action buttons.
        if (!d.MerkezAcik)
        {
            panel.Children.Add(Bant("CYTAREX merkez bağlantısı kapalı. Şube zinciri için ana kasanın internete bağlı olması gerekir.", PackIconKind.CloudOffOutline, "TehlikeAcik", "Tehlike"));
        }

        // Katılım beklemesi varsa ekranda yalnızca onu gösterir
        if (d.Katilim is not null)
        {
            // A pending or failed join replaces the setup choices entirely, so the user cannot
            // start a second setup while one is open.
            panel.Children.Add(KatilimKarti(d.Katilim));
            return panel;
        }

        // ---- Açıklama kartı ----
        var anlat = new StackPanel();
        anlat.Children.Add(BaslikYazisi("Birden fazla mağazanız mı var?", 21));
        anlat.Children.Add(Yazi(
            "Her mağazanın ana kasası bugünkü gibi kendi başına çalışır; internet kesilse de satış durmaz. Mağazalardan biri (ya da büro bilgisayarınız) genel merkez olur. "
            + "Şubelerin günlük satış özetleri genel merkeze gelir: şubeleri tek ekranda ve patron telefonundan karşılaştırırsınız.", 6));
        anlat.Children.Add(Yazi(
            "Veriler CYTAREX Merkez üzerinden şifreli gider; CYTAREX dahil kimse içeriğini okuyamaz. "
            + "Tek tek fişler gönderilmez, yalnızca günlük özetler gider.", 8));
        // The explanation card comes first; the three choice cards follow in a single row.
        panel.Children.Add(Kart(anlat));

        // ---- Seçim kartları ----
        var secim = new UniformGrid { Columns = 3, Margin = new Thickness(-8, 0, -8, 0) };
        // Three equal columns. The negative side margin cancels the 8-pixel side margins
        // SecimKarti gives each card, so the row lines up with the cards above it. Oneri 1
        // highlights this card.
        secim.Children.Add(SecimKarti(PackIconKind.OfficeBuilding, "#2563EB",
            "Genel merkez ol",
            "Şubeleri bu bilgisayardan yönetirsiniz. Zinciri kurun, sonra her şube için bir katılım kodu üretin.",
            "Zinciri kur", ZincirKur, oneri: Oneri == 1, merkezAcik: d.MerkezAcik));
        // Oneri 2 highlights the join card.
        secim.Children.Add(SecimKarti(PackIconKind.StorefrontOutline, "#16A34A",
            "Şube olarak katıl",
            "Genel merkezin verdiği 8 karakterlik katılım koduyla bu mağazayı zincire bağlayın.",
            "Katılım kodunu gir", Katil, oneri: Oneri == 2, merkezAcik: d.MerkezAcik));
        // The recovery card is passed oneri false, so it is not highlighted even when a setup role
        // was chosen.
        secim.Children.Add(SecimKarti(PackIconKind.ShieldKey, "#7C3AED",
            "Genel merkezi geri al",
            "Genel merkez bilgisayarı değiştiyse (arıza, yeni bilgisayar): zincir numarası ve kurtarma koduyla.",
            "Kurtarma koduyla al", Kurtar, oneri: false, merkezAcik: d.MerkezAcik));
        panel.Children.Add(secim);

        // Dugme already disables the buttons for users without permission; this line repeats the
        // reason once under the row.
        if (!Yonetici)
        {
            panel.Children.Add(Yazi("Bu işlemler için Ayarlar yetkisi gerekir.", 4));
        }

        return panel;
    }

    private Border SecimKarti(PackIconKind ikon, string renk, string baslik, string aciklama, string dugme, Func<Task> islem, bool oneri, bool merkezAcik)
    {
        // The card's colour brush; its Color is reused below at 12% opacity for the icon tile.
        var firca = RenkFircasi.Firca(renk, "#64748B");
        var icerik = new StackPanel();

        var ust = new DockPanel();
        // The badge must be added before the icon tile: DockPanel fills the remaining space with
        // its last child, and docking the badge right leaves the tile on the left.
        if (oneri)
        {
            var etiket = new Border
            {
                Background = firca,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 3, 10, 4),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "Kurulumda seçtiniz", Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold },
            };
            DockPanel.SetDock(etiket, Dock.Right);
            ust.Children.Add(etiket);
        }
        // Last child of the DockPanel, left-aligned so the tile keeps its 52-pixel size instead of
        // stretching.
        ust.Children.Add(new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(firca.Color) { Opacity = 0.12 },
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new PackIcon { Kind = ikon, Width = 28, Height = 28, Foreground = firca, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        icerik.Children.Add(ust);

        var b = BaslikYazisi(baslik, 18);
        b.Margin = new Thickness(0, 14, 0, 0);
        icerik.Children.Add(b);
        icerik.Children.Add(Yazi(aciklama));

        // The suggested card uses the brand button style; the others use the secondary style.
        var islemDugme = Dugme(dugme, PackIconKind.ArrowRight, oneri ? "BtnMarka" : "BtnIkincil", islem);
        islemDugme.Margin = new Thickness(0, 16, 0, 0);
        islemDugme.HorizontalAlignment = HorizontalAlignment.Left;
        // Applied after Dugme, so even a user with permission cannot start setup while the central
        // connection is off.
        if (!merkezAcik) { islemDugme.IsEnabled = false; }
        icerik.Children.Add(islemDugme);

        // Only the suggested card gets an outline in its own colour; the margin is then replaced
        // so neighbouring cards sit 16 pixels apart.
        var kart = Kart(icerik, oneri ? firca : null);
        kart.Margin = new Thickness(8, 0, 8, 16);
        return kart;
    }

    private Border KatilimKarti(KatilimBeklemesi k)
    {
        var panel = new StackPanel();
        // Only "istek" counts as waiting. "reddedildi" gets its own title, and any other status is
        // shown as an incomplete join.
        bool istekte = k.Durum == "istek";

        panel.Children.Add(BaslikYazisi(istekte ? "Katılım isteği gönderildi" : (k.Durum == "reddedildi" ? "Katılım isteği reddedildi" : "Katılım tamamlanamadı"), 21));
        panel.Children.Add(Yazi($"Zincir: {k.ZincirAdi}     •     Bu mağaza: {k.SubeAdi} (şube kodu {k.SubeKodu})", 6));

        if (istekte)
        {
            // Shows this store's verification number; the head office sees its copy in IstekKarti.
            panel.Children.Add(DogrulamaKutusu(k.DogrulamaNo));
            panel.Children.Add(Yazi("Genel merkezin Şubeler ekranında da bir doğrulama numarası görünür. İki numara aynıysa genel merkez \"Onayla\"ya bassın. Numaralar farklıysa onaylatmayın (bağlantıya biri araya girmiş olabilir) ve CYTAREX'u arayın.", 6));
            panel.Children.Add(Yazi("Onay gelince bu ekran kendiliğinden güncellenir.", 10));
        }
        else
        {
            panel.Children.Add(new Border { Margin = new Thickness(0, 12, 0, 0), Child = Bant(k.Mesaj ?? "Katılım tamamlanamadı.", PackIconKind.AlertCircleOutline, "TehlikeAcik", "Tehlike") });
        }

        var dugmeler = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        if (istekte)
        {
            // Open to every user. The sync result is stored in _d and forced onto the screen, so
            // the user sees the answer even if nothing changed.
            dugmeler.Children.Add(Dugme("Şimdi denetle", PackIconKind.Refresh, "BtnIkincil", async () =>
            {
                _d = await Api.Zincir.Esitle();
                Goster(_d, zorla: true);
            }, yonetim: false));
            // Cancels the pending request and then reloads, which brings back the setup choices.
            dugmeler.Children.Add(Dugme("Vazgeç", PackIconKind.Close, "BtnHayalet", async () =>
            {
                await Api.Zincir.KatilimdanVazgec();
                await Yenile();
            }));
        }
        else
        {
            // Cancels the failed attempt before asking for a new code. Katil reloads even when the
            // prompt is left empty, so the failed card does not remain on screen.
            dugmeler.Children.Add(Dugme("Yeni kodla dene", PackIconKind.Reload, "BtnBasari", async () =>
            {
                await Api.Zincir.KatilimdanVazgec();
                await Katil();
            }));
            // Dismisses the failure by cancelling it on the server side and reloading.
            dugmeler.Children.Add(Dugme("Kapat", PackIconKind.Close, "BtnHayalet", async () =>
            {
                await Api.Zincir.KatilimdanVazgec();
                await Yenile();
            }));
        }
        panel.Children.Add(dugmeler);

        // A waiting request is outlined in the primary colour; a failed one has no outline.
        return Kart(panel, istekte ? Fr("Birincil") : null);
    }

    private async Task ZincirKur()
    {
        // Prefilled with the firm name; a blank or cancelled answer stops setup before anything is
        // sent.
        var ad = Girdi.Yazi("Şube zinciri kur", "İşletmenin (zincirin) adı", Durum.FirmaAdi,
            "Şubelerde ve raporlarda görünür (ör. Yıldız Marketler).");
        if (string.IsNullOrWhiteSpace(ad)) { return; }

        // The default answer is "no", meaning a management-only computer.
        bool satis = Mesaj.Sor(
            "Bu bilgisayar aynı zamanda satış yapan bir mağazanın ana kasası mı?\n\n" +
            "Evet: bu mağazanın cirosu da şube karşılaştırmasında yer alır.\n" +
            "Hayır: bu bilgisayar yalnızca yönetim (büro) bilgisayarıdır.",
            "Genel merkez", "Evet, satış da yapıyor", "Hayır, yalnızca yönetim", varsayilanEvet: false);

        string? magaza = null;
        if (satis)
        {
            // Asked only when the head office also sells; only a null result stops setup here.
            magaza = Girdi.Yazi("Genel merkezin mağazası", "Bu mağazanın adı", "Merkez Mağaza", null);
            if (magaza is null) { return; }
        }

        // magaza stays null for a management-only head office.
        var sonuc = await Api.Zincir.Kur(ad, satis, magaza);
        // The setup suggestion is cleared once a chain exists.
        Oneri = 0;
        // The recovery code window appears only when the result carries a non-empty code; the
        // chain name is trimmed for display.
        if (sonuc.KurtarmaKodu.Length > 0)
        {
            KodPenceresi.KurtarmaKodu(sonuc.ZincirId, ad.Trim(), sonuc.KurtarmaKodu);
        }
        if (sonuc.Uyari is not null)
        {
            Mesaj.Uyari(sonuc.Uyari, "Dikkat");
        }
        Bildirim.Basari("Şube zinciri kuruldu. Şimdi \"Şube ekle\" ile şubeleriniz için katılım kodu üretin.");
        // Reloads so the head-office tab shell replaces the setup choices.
        await Yenile();
    }

    private async Task Katil()
    {
        var ham = Girdi.Yazi("Şube olarak katıl", "Katılım kodu (8 karakter)", null,
            "Genel merkezin Şubeler ekranında \"Şube ekle\" ile üretilen kod. 24 saat geçerlidir.");
        // Reloads even when cancelled, because the retry path in KatilimKarti has already
        // cancelled the old request.
        if (string.IsNullOrWhiteSpace(ham)) { await Yenile(); return; }

        // Katılım hemen olmaz: genel merkez isteği onaylayınca sayfa kendiliğinden güncellenir
        await Api.Zincir.Katil(ham);
        // The suggestion is cleared after the request is sent. The following reload shows the join
        // card, and starts polling if its status is "istek".
        Oneri = 0;
        await Yenile();
    }

    private async Task Kurtar()
    {
        // Confirms first with "no" as the default, because this computer replaces the old head
        // office.
        if (!Mesaj.Sor(
            "Bu işlem genel merkez bilgisayarı değiştiğinde (arıza, yeni bilgisayar) kullanılır: bu kurulum genel merkez olur, eski genel merkez bilgisayarı zincirden çıkar.\n\n" +
            "Zincir numarası ve kurtarma kodu, zincir kurulurken verilen çıktıda yazar.",
            "Genel merkezi geri al", "Devam", "Vazgeç", varsayilanEvet: false))
        {
            return;
        }
        // Each of the two prompts stops the whole step when left blank; nothing is sent until both
        // values are present.
        var zincirId = Girdi.Yazi("Genel merkezi geri al", "Zincir numarası (16 karakter)");
        if (string.IsNullOrWhiteSpace(zincirId)) { return; }
        var kod = Girdi.Yazi("Genel merkezi geri al", "Kurtarma kodu (ABCD-EFGH-…)");
        if (string.IsNullOrWhiteSpace(kod)) { return; }

        // An error from the API escapes before the success message, so that message appears only
        // after a successful takeover.
        await Api.Zincir.Kurtar(zincirId, kod);
        Bildirim.Basari("Bu bilgisayar artık zincirin genel merkezi");
        await Yenile();
    }

    // =============================================================
    // Genel merkez: şubeler, katılım kodları, karşılaştırma raporu
    // =============================================================

    private void GenelMerkez(ZincirDurumu d)
    {
        // Sekme çalışma alanı: şube karşılaştırması filtre/seçim durumu korunsun diye her veri
        // tazelemesinde yeniden kurulmaz; yalnızca yönetim sekmesi içeriği güncellenir.
        if (_sekmeler is null)
        {
            // Built only once per shell. Keeping the same SubeRaporuPaneli instance means its
            // filters survive the redraws below.
            _rapor = new SubeRaporuPaneli();
            _yonetimSekmesi = new TabItem();
            _sekmeler = new TabControl
            {
                Style = St("MaterialDesignTabControl"),
                Margin = new Thickness(12, 6, 12, 0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new TabItem { Header = "Şube karşılaştırması", Content = _rapor },
                    _yonetimSekmesi,
                },
            };
            // Uses the standard colour zone mode for the tab header.
            ColorZoneAssist.SetMode(_sekmeler, ColorZoneMode.Standard);
            _icerik.Content = _sekmeler;

            // Şube yokken ya da onay bekleyen istek varken doğrudan yönetim sekmesi açılır
            if (d.Subeler.All(s => s.Merkez) || d.Davetler.Any(x => x.Durum == "istek"))
            {
                // Index 1 is the management tab. All returns true on an empty list, so an empty
                // branch list also opens management first.
                _sekmeler.SelectedIndex = 1;
            }
        }

        // Counts pending requests for the tab header; two pending give "Şubeler ve katılım  (2
        // onay bekliyor)".
        var bekleyen = d.Davetler.Count(x => x.Durum == "istek");
        // Safe to dereference because _yonetimSekmesi is always created together with _sekmeler
        // above.
        _yonetimSekmesi!.Header = bekleyen > 0 ? $"Şubeler ve katılım  ({bekleyen} onay bekliyor)" : "Şubeler ve katılım";
        // Only the management tab's content is rebuilt on each redraw; the comparison tab is left
        // as it is.
        _yonetimSekmesi.Content = Kaydirma(GenelMerkezYonetimi(d));
    }

    private UIElement GenelMerkezYonetimi(ZincirDurumu d)
    {
        var panel = new StackPanel { MaxWidth = 1300 };

        // Shows the state's error text as a warning band above the info card.
        if (d.Hata is not null)
        {
            panel.Children.Add(Bant(d.Hata, PackIconKind.AlertOutline, "UyariAcik", "Uyari"));
        }
        if (!d.MerkezAcik)
        {
            panel.Children.Add(Bant("CYTAREX merkez bağlantısı kapalı: şubelerden veri gelmiyor.", PackIconKind.CloudOffOutline, "TehlikeAcik", "Tehlike"));
        }

        // ---- Genel bilgi şeridi ----
        var ust = new DockPanel();
        var islemler = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(islemler, Dock.Right);
        // Adding a branch requires permission through Dugme's default.
        islemler.Children.Add(Dugme("Şube ekle", PackIconKind.PlusCircleOutline, "BtnBasari", SubeEkle));
        // Open to every user. The sync result is stored and forced onto the screen in the same way
        // as on the join card.
        islemler.Children.Add(Dugme("Şimdi eşitle", PackIconKind.Sync, "BtnIkincil", async () =>
        {
            _d = await Api.Zincir.Esitle();
            Goster(_d, zorla: true);
        }, yonetim: false));
        // The overflow menu is added only for users with permission, and its ContextMenu is built
        // afresh on each click.
        if (Yonetici)
        {
            var menu = new IkonButon
            {
                Ikon = PackIconKind.DotsVertical,
                Style = St("BtnIkincil"),
                Padding = new Thickness(8, 6, 8, 6),
                ToolTip = "Diğer işlemler",
                VerticalAlignment = VerticalAlignment.Center,
            };
            menu.Click += (_, _) =>
            {
                var cm = new ContextMenu { PlacementTarget = menu, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                MenuOgesi(cm, "Yeni kurtarma kodu oluştur", PackIconKind.ShieldKey, YeniKurtarma);
                MenuOgesi(cm, "Zinciri kapat", PackIconKind.Logout, ZinciriKapat);
                cm.IsOpen = true;
            };
            islemler.Children.Add(menu);
        }
        ust.Children.Add(islemler);

        var metin = new StackPanel();
        metin.Children.Add(new DockPanel
        {
            Children =
            {
                new PackIcon { Kind = PackIconKind.OfficeBuilding, Width = 26, Height = 26, Foreground = Fr("Birincil"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center },
                BaslikYazisi(d.ZincirAdi ?? "", 22),
            },
        });
        // Names this computer's own store only when the head office also sells.
        metin.Children.Add(Yazi(d.MerkezSatisYapar
            ? $"Bu bilgisayar genel merkez ve {d.SubeAdi} ({d.SubeKodu}) mağazası.     Zincir numarası: {d.ZincirId}"
            : "Bu bilgisayar genel merkez (yönetim).     Zincir numarası: " + d.ZincirId, 6));
        // Counts only non-head-office entries. A limit of 0 or less reads "sınırsız", and 3
        // branches under a limit of 5 read "3 / 5".
        metin.Children.Add(Yazi($"Bağlı şube: {d.Subeler.Count(s => !s.Merkez)} / {(d.SubeSiniri > 0 ? d.SubeSiniri.ToString() : "sınırsız")} (lisansınızın izin verdiği)     •     Son eşitleme: {Zaman(d.SonEsitleme)}", 2));
        ust.Children.Add(metin);
        panel.Children.Add(Kart(ust));

        // ---- Bekleyen onaylar, kullanılmayı bekleyen kodlar ----
        foreach (var x in d.Davetler.Where(x => x.Durum == "istek"))
        {
            // Each pending request gets its own approval card, placed above the list of unused
            // codes.
            panel.Children.Add(IstekKarti(x));
        }
        // Every status other than "istek", including expired codes, goes to the code list.
        var kodlar = d.Davetler.Where(x => x.Durum != "istek").ToList();
        if (kodlar.Count > 0)
        {
            panel.Children.Add(KodListesi(kodlar));
        }

        // ---- Şubeler ve günlük karşılaştırma ----
        panel.Children.Add(SubeListesi(d));
        panel.Children.Add(Yazi("Şubelerin günlük satış özetleri CYTAREX Merkez üzerinden şifreli gelir; Merkez içeriği okuyamaz. Şubeden uzun süredir veri gelmiyorsa şubedeki ana kasanın açık ve internete bağlı olduğunu kontrol edin.", 2));
        return panel;
    }

    /// <summary>Açılır menüye ikonlu bir seçenek ekler.</summary>
    private static void MenuOgesi(ContextMenu cm, string metin, PackIconKind ikon, Func<Task> islem)
    {
        // Menu items run their action through Guvenli.Calistir without a button argument.
        var o = new MenuItem { Header = metin, Icon = new PackIcon { Kind = ikon } };
        o.Click += async (_, _) => await Guvenli.Calistir(islem);
        cm.Items.Add(o);
    }

    /// <summary>Genel merkezde bekleyen şube isteği: doğrulama numarası ve onay/ret düğmeleri.</summary>
    private Border IstekKarti(SubeDaveti x)
    {
        var panel = new StackPanel();
        panel.Children.Add(BaslikYazisi(x.SubeAdi + " (" + x.SubeKodu + ") zincire katılmak istiyor", 19));
        // A missing verification number is shown as a dash.
        panel.Children.Add(DogrulamaKutusu(x.DogrulamaNo ?? "—"));
        panel.Children.Add(Yazi("Şubenin ekranındaki doğrulama numarasıyla karşılaştırın (telefonla sorabilirsiniz). Aynıysa onaylayın; farklıysa reddedin ve CYTAREX'u arayın.", 6));

        var dugmeler = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        dugmeler.Children.Add(Dugme("Numaralar aynı, onayla", PackIconKind.Check, "BtnBasari", async () =>
        {
            // true approves the request; the reject button below sends false only after a
            // confirmation.
            await Api.Zincir.KatilimiOnayla(x.Kod, true);
            Bildirim.Basari(x.SubeAdi + " zincire katıldı");
            await Yenile();
        }));
        dugmeler.Children.Add(Dugme("Reddet", PackIconKind.Close, "BtnTehlikeAcik", async () =>
        {
            if (!Mesaj.Sor(x.SubeAdi + " şubesinin katılım isteği reddedilsin mi?", "Katılım isteği", "Reddet", "Vazgeç"))
            {
                return;
            }
            await Api.Zincir.KatilimiOnayla(x.Kod, false);
            await Yenile();
        }));
        panel.Children.Add(dugmeler);

        // Outlined with the warning brush so a pending request stands out among the cards.
        return Kart(panel, Fr("Uyari"));
    }

    /// <summary>Henüz katılım isteği yapılmamış kodlar: süresi dolmamışlar gösterilebilir, hepsi silinebilir.</summary>
    private Border KodListesi(List<SubeDaveti> kodlar)
    {
        var panel = new StackPanel();
        panel.Children.Add(BaslikYazisi("Kullanılmayı bekleyen katılım kodları", 16));
        foreach (var x in kodlar)
        {
            var satir = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var sagDugmeler = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(sagDugmeler, Dock.Right);
            // A code counts as expired either by its status or because its end time has passed by
            // this machine's clock, even if the status still says otherwise.
            bool suresiDolmus = x.Durum == "suresi_doldu" || x.Bitis < DateTime.Now;
            if (!suresiDolmus)
            {
                // Expired codes lose the show button. Viewing is open to every user, but deleting
                // needs permission.
                sagDugmeler.Children.Add(Dugme("Göster", PackIconKind.Eye, "BtnHayalet", () => { KodPenceresi.KatilimKodu(x); return Task.CompletedTask; }, yonetim: false));
            }
            sagDugmeler.Children.Add(Dugme("Sil", PackIconKind.DeleteOutline, "BtnHayalet", async () =>
            {
                await Api.Zincir.DavetSil(x.Kod);
                await Yenile();
            }));
            satir.Children.Add(sagDugmeler);

            satir.Children.Add(new TextBlock
            {
                Text = $"{KodYaz(x.Kod)}     →     {x.SubeKodu}  {x.SubeAdi}     •     {(suresiDolmus ? "süresi doldu" : Once(DateTime.Now - (x.Bitis - DateTime.Now)) + " daha geçerli")}",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                Foreground = suresiDolmus ? Fr("MetinSoluk") : Fr("Metin"),
            });
            panel.Children.Add(satir);
        }
        panel.Children.Add(Yazi("Şube, kendi ana kasasında Ana Menü › Şubeler › \"Şube olarak katıl\" ile bu kodu yazar; ardından burada bir doğrulama numarası belirir.", 10));
        return Kart(panel);
    }

    /// <summary>Yeni şube için katılım kodu üretir; boştaki ilk şube kodunu (02, 03…) önerir.</summary>
    private async Task SubeEkle()
    {
        var ad = Girdi.Yazi("Şube ekle", "Şubenin adı", null, "Raporlarda görünür (ör. Çarşı Şube).");
        if (string.IsNullOrWhiteSpace(ad)) { return; }

        // Codes already in use, taken from the last state; if _d is null, the set is empty.
        var kullanilan = _d?.Subeler.Select(s => s.Kod).ToHashSet() ?? [];
        // Tries "02" to "99" and takes the first free one; with 02 and 03 taken it suggests "04".
        // If every code is taken, the result is null and the prompt has no default.
        var onerilen = Enumerable.Range(2, 98).Select(i => i.ToString("00")).FirstOrDefault(k => !kullanilan.Contains(k));

        var kod = Girdi.Yazi("Şube ekle", "Şube kodu", onerilen, "1-6 harf ya da rakam. Raporlarda şubeyi ayırt eder.");
        if (string.IsNullOrWhiteSpace(kod)) { return; }

        // yenidenBagla false issues a code for a new branch; the returned invitation opens in the
        // code window.
        KodPenceresi.KatilimKodu(await Api.Zincir.SubeDavetEt(kod, ad, yenidenBagla: false));
        await Yenile();
    }

    private async Task YeniKurtarma()
    {
        if (!Mesaj.Sor("Yeni kurtarma kodu oluşturulsun mu?\n\nEski kurtarma kodu geçersiz olur. Kodunuzu kaybettiyseniz ya da başkasının gördüğünü düşünüyorsanız yenileyin.",
            "Kurtarma kodu", "Yeni kod oluştur", "Vazgeç", varsayilanEvet: false))
        {
            return;
        }
        // The old code stops working once the new one exists. The window shows empty chain details
        // if _d is null.
        var kod = await Api.Zincir.YeniKurtarmaKodu();
        KodPenceresi.KurtarmaKodu(_d?.ZincirId ?? "", _d?.ZincirAdi ?? "", kod);
    }

    private async Task ZinciriKapat()
    {
        // Closing needs two confirmations in a row; declining either one stops it.
        if (!Mesaj.Sor($"\"{_d?.ZincirAdi}\" şube zinciri kapatılsın mı?\n\nBütün şubelerin genel merkezle bağlantısı kesilir; şubeler tek mağaza olarak çalışmaya devam eder. Yeniden bağlamak için zinciri baştan kurup her şubeye yeni katılım kodu vermeniz gerekir.",
            "Zinciri kapat", "Zinciri kapat", "Vazgeç"))
        {
            return;
        }
        if (!Mesaj.Sor("Emin misiniz? Bu işlem geri alınamaz.", "Zinciri kapat", "Evet, kapat", "Vazgeç"))
        {
            return;
        }
        // The same Ayril call serves a branch leaving the chain, in SubeGorunumu.
        await Api.Zincir.Ayril();
        await Yenile();
    }

    /// <summary>Bağlı şubeler ile bu bilgisayar, son rapordaki günün cirosu ve gelme zamanıyla.</summary>
    private Border SubeListesi(ZincirDurumu d)
    {
        var panel = new StackPanel();
        panel.Children.Add(BaslikYazisi("Şubeler", 17));

        // Tablo: kod, şube, bugün, fiş, son özet, bağlantı, durum
        var tablo = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // One entry per header: a negative value means star width, 0 means Auto (the action button
        // column), and any other value is fixed pixels.
        double[] sutun = [70, -1, 130, 70, 110, 120, 190, 0];
        foreach (var g in sutun)
        {
            tablo.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = g < 0 ? new GridLength(1, GridUnitType.Star)
                      : g == 0 ? GridLength.Auto
                      : new GridLength(g),
            });
        }
        var basliklar = new[] { "KOD", "ŞUBE", "BUGÜN CİRO", "FİŞ", "SON ÖZET", "SON BAĞLANTI", "DURUM", "" };
        tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < basliklar.Length; i++)
        {
            var b = new TextBlock
            {
                Text = basliklar[i],
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = Fr("MetinIkincil"),
                HorizontalAlignment = i >= 2 && i <= 3 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Hucre(tablo, 0, i, b);
        }

        // Row 0 holds the headers, so branch rows start at 1.
        var satir = 1;
        // Sorting descending on Merkez puts the head office first; branches follow in ordinal
        // order of their code string.
        foreach (var s in d.Subeler.OrderByDescending(s => s.Merkez).ThenBy(s => s.Kod))
        {
            tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A top border spanning all columns draws a line above each branch row.
            var ayirici = new Border { BorderBrush = Fr("Kenar"), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(ayirici, satir);
            Grid.SetColumnSpan(ayirici, sutun.Length);
            tablo.Children.Add(ayirici);

            Hucre(tablo, satir, 0, new TextBlock { Text = s.Kod, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), FontSize = 14 });

            var ad = new TextBlock { Text = s.Ad, FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
            if (s.Merkez || s.Ben)
            {
                // Ben is checked first, so a row that is both the head office and this computer is
                // labelled "bu bilgisayar".
                ad.Inlines.Add(new Run(s.Ben ? "   bu bilgisayar" : "   genel merkez") { FontWeight = FontWeights.Normal, FontSize = 12, Foreground = Fr("MetinIkincil") });
            }
            Hucre(tablo, satir, 1, ad);

            // Genel merkez yalnızca yönetim yapıyorsa ciro sütunu boş kalır
            bool varMi = !s.Merkez || d.MerkezSatisYapar;
            // varMi is false only for a head-office row whose head office does not sell; both
            // number cells then show a dash.
            Hucre(tablo, satir, 2, new TextBlock { Text = varMi ? Metin.ParaTl(s.BugunCiro) : "—", HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeights.SemiBold });
            Hucre(tablo, satir, 3, new TextBlock { Text = varMi ? s.BugunFis.ToString() : "—", HorizontalAlignment = HorizontalAlignment.Right });
            // This computer's own row has no remote summary or connection time, so both columns
            // show a dash.
            Hucre(tablo, satir, 4, new TextBlock { Text = s.Ben ? "—" : Zaman(s.SonOzet), Foreground = Fr("MetinIkincil") });
            Hucre(tablo, satir, 5, new TextBlock { Text = s.Ben ? "—" : Zaman(s.SonGorulme), Foreground = Fr("MetinIkincil") });

            (string etiket, string renk) = s.Ben ? ("Bu bilgisayar", "Basari")
                : s.SonGorulme is { } sg
                    ? (DateTime.Now - sg <= TimeSpan.FromMinutes(30) ? ("Bağlı", "Basari") : (Once(sg) + " önce bağlandı", "Uyari"))
                    : ("Henüz bağlanmadı", "Uyari");
            // The background key is built as the colour name plus "Acik", so both "BasariAcik" and
            // "UyariAcik" must exist as resources.
            Hucre(tablo, satir, 6, new Border
            {
                Background = Fr(renk + "Acik"),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 3, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = etiket, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Fr(renk) },
            });

            // The row menu appears only on branch rows, and only for users with permission.
            if (!s.Merkez && Yonetici)
            {
                var islem = new IkonButon { Ikon = PackIconKind.DotsHorizontal, Style = St("BtnIkonKucuk"), ToolTip = "Şube işlemleri" };
                // The row's branch, captured by both menu actions below.
                var sube = s;
                islem.Click += (_, _) =>
                {
                    var cm = new ContextMenu { PlacementTarget = islem, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                    MenuOgesi(cm, "Yeniden bağla (şubenin bilgisayarı değişti)", PackIconKind.Login, async () =>
                    {
                        // Reissues an invitation with the same code and name and yenidenBagla
                        // true, for a branch whose computer changed.
                        KodPenceresi.KatilimKodu(await Api.Zincir.SubeDavetEt(sube.Kod, sube.Ad, yenidenBagla: true));
                        await Yenile();
                    });
                    MenuOgesi(cm, "Zincirden çıkar", PackIconKind.LogoutVariant, async () =>
                    {
                        if (!Mesaj.Sor($"{sube.Ad} ({sube.Kod}) şubesi zincirden çıkarılsın mı?\n\nŞubenin geçmiş raporları genel merkezde kalır; şube tek mağaza olarak çalışmaya devam eder.",
                            "Şubeyi çıkar", "Çıkar", "Vazgeç")) { return; }
                        // Runs only after the confirmation; the reload then shows the updated
                        // list.
                        await Api.Zincir.SubeCikar(sube.Kod);
                        await Yenile();
                    });
                    cm.IsOpen = true;
                };
                Hucre(tablo, satir, 7, islem);
            }
            satir++;
        }
        panel.Children.Add(tablo);

        // All is also true on an empty list, so the hint appears whenever there is no branch
        // besides the head office.
        if (d.Subeler.All(s => s.Merkez))
        {
            panel.Children.Add(Yazi("Henüz şube yok. \"Şube ekle\" ile ilk şubeniz için katılım kodu üretin.", 12));
        }

        return Kart(panel);
    }

    private static void Hucre(Grid g, int satir, int sutun, FrameworkElement e)
    {
        // The first column gets a smaller left margin so the codes line up with the card edge.
        e.Margin = new Thickness(sutun == 0 ? 2 : 8, 10, 8, 10);
        e.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(e, satir);
        Grid.SetColumn(e, sutun);
        g.Children.Add(e);
    }

    /// <summary>Şubenin ekranı: hangi zincirde olduğu, son eşitleme ve zincirden ayrılma.</summary>
    private UIElement SubeGorunumu(ZincirDurumu d)
    {
        var panel = new StackPanel { MaxWidth = 1100 };
        // Shows the state's error text above the branch card, as on the head-office screen.
        if (d.Hata is not null)
        {
            panel.Children.Add(Bant(d.Hata, PackIconKind.AlertOutline, "UyariAcik", "Uyari"));
        }
        if (!d.MerkezAcik)
        {
            panel.Children.Add(Bant("CYTAREX merkez bağlantısı kapalı: genel merkeze özet gönderilemiyor. İnternet gelince bekleyen özetler gönderilir.", PackIconKind.CloudOffOutline, "TehlikeAcik", "Tehlike"));
        }

        var kart = new StackPanel();
        var ust = new DockPanel();
        var sag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(sag, Dock.Right);
        sag.Children.Add(Dugme("Şimdi eşitle", PackIconKind.Sync, "BtnIkincil", async () =>
        {
            // Goster stores the new state in _d itself and forces the redraw.
            var yeni = await Api.Zincir.Esitle();
            Goster(yeni, zorla: true);
        }, yonetim: false));
        sag.Children.Add(Dugme("Zincirden ayrıl", PackIconKind.Logout, "BtnHayalet", async () =>
        {
            // The chain name comes from the state captured when this view was built.
            if (!Mesaj.Sor($"Bu mağaza \"{d.ZincirAdi}\" zincirinden ayrılsın mı?\n\nGenel merkeze artık özet gönderilmez; mağaza tek mağaza olarak çalışmaya devam eder. Yeniden katılmak için genel merkezden yeni kod gerekir.",
                "Zincirden ayrıl", "Ayrıl", "Vazgeç"))
            {
                return;
            }
            // Leaves the chain and reloads, which brings back the setup choices.
            await Api.Zincir.Ayril();
            await Yenile();
        }));
        ust.Children.Add(sag);
        var metin = new StackPanel();
        metin.Children.Add(new DockPanel
        {
            Children =
            {
                new PackIcon { Kind = PackIconKind.StorefrontOutline, Width = 26, Height = 26, Foreground = Fr("Basari"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center },
                BaslikYazisi(d.SubeAdi + " (" + d.SubeKodu + ")", 22),
            },
        });
        metin.Children.Add(Yazi("\"" + d.ZincirAdi + "\" zincirinin şubesi     •     Son eşitleme: " + Zaman(d.SonEsitleme), 6));
        ust.Children.Add(metin);
        kart.Children.Add(ust);
        kart.Children.Add(Yazi("Bu mağazanın günlük satış özeti (ciro, fiş sayısı, ödeme dağılımı, kâr) genel merkeze şifreli gönderilir; tek tek fişler gönderilmez. İnternet kesilse de satış devam eder, bağlantı gelince özetler gönderilir.", 14));
        panel.Children.Add(Kart(kart));

        // Zincirdeki mağazaların salt okunur listesi
        var zincir = new StackPanel();
        zincir.Children.Add(BaslikYazisi("Zincirdeki mağazalar", 16));
        // Read-only list using the same ordering as the head-office table: head office first, then
        // by code.
        foreach (var s in d.Subeler.OrderByDescending(s => s.Merkez).ThenBy(s => s.Kod))
        {
            zincir.Children.Add(new TextBlock
            {
                Text = $"{s.Kod}     {s.Ad}" + (s.Merkez ? "   (genel merkez)" : "") + (s.Ben ? "   (bu mağaza)" : ""),
                FontSize = 14,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
        panel.Children.Add(Kart(zincir));
        return panel;
    }
}
