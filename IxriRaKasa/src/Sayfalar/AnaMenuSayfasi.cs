/*
 * Builds the main menu page. Tile definitions are filtered by permission and turned into tiles
 * once. The tiles are laid out in rows of groups with a unit budget per row, and the user can drag
 * them to reorder or regroup. The user's layout is saved as "group|title" strings in local
 * settings. Kur rebuilds the whole layout from that saved order, and Gorunum records each tile's
 * sizing inputs in _yerlesim so that KutuBoyutla can reapply them whenever the canvas height
 * changes. While the page is visible, a one-minute timer and load events refresh the greeting,
 * live tile texts, today panel and status bar through Yenile, which is guarded so that runs never
 * overlap.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Altyapi;
using static IxriRa.Kasa.Altyapi.Api;
using IxriRa.Kasa.Kontroller;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Ana menü: kutucukların adı, sırası ve alanları tek yerde.</summary>
public sealed partial class AnaMenuSayfasi : Sayfa
{
    /// <summary>
    /// Gap used between grid columns and rows, in tile padding, for the drop-marker offset and as
    /// the horizontal snap distance when finding the nearest tile.
    /// </summary>
    private const double Bosluk = 12;

    /// <summary>Bir satıra bu kadar sığar.</summary>
    private const int EnFazlaBirim = 7;

    /// <summary>Alt gruplara düşmeyen sistem kutucukları.</summary>
    private const string SistemGrubu = "SİSTEM";

    /// <summary>Satış'taki kutucuğun koyu yüzü.</summary>
    private const string SatisKutuRengi = "#1C3E6B";

    /// <summary>
    /// Definitions the user may use, hidden ones included; this is the source of the settings
    /// search index.
    /// </summary>
    private readonly List<KutucukTanimi> _izinli;

    /// <summary>
    /// Allowed and not hidden; only these get a Kutucuk object in _nesne.
    /// </summary>
    private readonly List<KutucukTanimi> _kutular;

    /// <summary>
    /// Every non-hidden definition, whatever the permission; the saved order is computed over this
    /// list, so a reorder keeps entries for tiles this user cannot see.
    /// </summary>
    private readonly List<KutucukTanimi> _tumKutular;

    private readonly AnaMenuEylemleri _eylem;

    private readonly AyarAramaKutusu _arama;

    /// <summary>
    /// Root host whose size callback drives Uzat.
    /// </summary>
    private readonly Tuval _tuval;

    /// <summary>Kasa'nın verisi.</summary>
    private PanoVerisi? _pano;

    /// <summary>
    /// Last support status read; kept as it was when a later fetch fails.
    /// </summary>
    private DestekDurumu? _destek;

    /// <summary>
    /// Time of the last successful dashboard fetch; used to drop data that is from an earlier day.
    /// </summary>
    private DateTime? _veriZamani;

    /// <summary>
    /// True after the most recent dashboard fetch failed.
    /// </summary>
    private bool _baglantiYok;

    /// <summary>
    /// Set while Yenile is running, so a second call does not start a parallel run.
    /// </summary>
    private bool _yenileniyor;

    /// <summary>
    /// Set by a call that arrives during a run; the running loop then repeats once more.
    /// </summary>
    private bool _tekrar;

    /// <summary>
    /// Updater stage seen at the last PaneliGoster, so GuncellemeDegisti redraws only when the
    /// stage differs.
    /// </summary>
    private GuncellemeAsamasi? _sonAsama;

    /// <summary>
    /// Custom drag data format; its payload is the dragged tile's title.
    /// </summary>
    private const string SurukleBicimi = "IxriRa.Kutucuk";

    /// <summary>
    /// Tile under the last left-button press; a drag can only start from this tile.
    /// </summary>
    private Kutucuk? _basKutu;

    /// <summary>
    /// Press point relative to the page; a drag starts only after the pointer moves 10 px from it.
    /// </summary>
    private Point _basNokta;
    /// <summary>
    /// The single drop-marker adorner currently shown, or null.
    /// </summary>
    private Adorner? _gosterge;

    /// <summary>
    /// Tiles keyed by their live key; only permitted tiles are here, because Olustur runs only for
    /// _kutular.
    /// </summary>
    private readonly Dictionary<string, Kutucuk> _canli = [];

    /// <summary>
    /// One tile per title, created once in the constructor; Kur detaches and re-places these same
    /// objects.
    /// </summary>
    private readonly Dictionary<string, Kutucuk> _nesne = [];
    /// <summary>
    /// Per-tile sizing inputs recorded by Gorunum during Kur and reapplied by KutuBoyutla.
    /// </summary>
    private readonly List<(Kutucuk Kutu, bool Satis, bool Ana, double Daralma)> _yerlesim = [];
    private readonly TextBlock _selam = new() { FontSize = 27, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _altSelam = new() { FontSize = 15, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly EsnekPanel _sol = new() { Bosluk = 10 };
    private readonly Border _sistem = new();
    private readonly BugunPaneli _bugun = new();
    private readonly DurumCubugu _durum = new();
    private readonly System.Windows.Threading.DispatcherTimer _yenileme = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Stretch factor from 0 to 1; the initial -1 makes the first Uzat call always apply, and
    /// KutuBoyutla treats it as 0.
    /// </summary>
    private double _uzun = -1;

    /// <summary>
    /// The first Loaded event only clears this flag; later loads redraw and refresh.
    /// </summary>
    private bool _ilkYukleme = true;

    public AnaMenuSayfasi(IEnumerable<KutucukTanimi> tanimlar, AnaMenuEylemleri eylemler)
    {
        Baslik = "Ana Menü";
        _eylem = eylemler;
        // Materialized once because the definitions are enumerated three times below.
        var c = tanimlar.ToList();
        // Yetki.Yok marks a tile that needs no permission.
        _izinli = c.Where(t => t.Yetki == Yetki.Yok || Durum.Yetkili(t.Yetki)).ToList();
        _kutular = _izinli.Where(t => !t.Gizli).ToList();
        _tumKutular = c.Where(t => !t.Gizli).ToList();

        // Titles are the keys, so a repeated title keeps only the last tile created for it.
        foreach (var t in _kutular) _nesne[t.Baslik] = Olustur(t);

        _selam.FontFamily = (FontFamily)Application.Current.FindResource("BaslikFont");
        _altSelam.Foreground = BugunPaneli.K("MetinIkincil");

        // The search index is built on demand from the allowed definitions, hidden ones included.
        _arama = new AyarAramaKutusu(() => AyarArama.Dizin(_izinli)) { Width = 380, VerticalAlignment = VerticalAlignment.Center };
        var duzen = new IkonButon
        {
            Metin = "Düzeni değiştir", Ikon = PackIconKind.ViewDashboardEditOutline, IkonBoyutu = 20,
            Style = (Application.Current.FindResource("BtnHayalet") as Style)!, FontSize = 15,
            Padding = new Thickness(Bosluk, 9, Bosluk, 9), Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Kutucukları sürükleyerek yerlerini değiştirin",
        };
        // The layout button shows drag help or offers a reset to the default order.
        duzen.Click += (_, _) => DuzenBilgisi();
        var araKutusu = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) };
        araKutusu.Children.Add(_arama);
        araKutusu.Children.Add(duzen);
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, Bosluk) };
        DockPanel.SetDock(araKutusu, Dock.Right);
        ust.Children.Add(araKutusu);
        ust.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _selam, _altSelam } });

        // Tile rows on the left, a 16 px gap, then the 340 px today panel; under them are a 10 px
        // gap row and the system block spanning all three columns.
        var gvd = new Grid();
        gvd.ColumnDefinitions.Add(new ColumnDefinition());
        gvd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        gvd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        gvd.RowDefinitions.Add(new RowDefinition());
        gvd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        gvd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        gvd.Children.Add(_sol);
        Grid.SetColumn(_bugun, 2);
        gvd.Children.Add(_bugun);
        Grid.SetRow(_sistem, 2);
        Grid.SetColumnSpan(_sistem, 3);
        gvd.Children.Add(_sistem);

        var ic = new DockPanel { Margin = new Thickness(20, 14, 20, Bosluk) };
        DockPanel.SetDock(ust, Dock.Top);
        ic.Children.Add(ust);
        ic.Children.Add(gvd);

        // Status bar is docked at the bottom, and the content fills the rest.
        var kok = new DockPanel { Background = BugunPaneli.K("Zemin") };
        DockPanel.SetDock(_durum, Dock.Bottom);
        kok.Children.Add(_durum);
        kok.Children.Add(ic);

        // Only the canvas height is used, mapped to the tile stretch factor.
        _tuval = new Tuval { Child = kok, BoyutBelli = b => Uzat(b.Height) };
        Content = _tuval;
        // Tiles and panels are built before any data exists; the first Loaded does not refresh,
        // while the timer and later loads do.
        Kur();
        PaneliGoster();

        /* Yalnızca ön planda iken yenile; arka planda veritabanını dolaşmanın bir anlamı yok. */
        _yenileme.Tick += async (_, _) => { if (Yenilenebilir()) await SessizYenile(); };

        // Handlers are kept in locals so Unloaded removes the same delegate instances; BeginInvoke
        // runs them on the page's dispatcher whatever thread raises the event.
        Action guncellemeDegisti = () => Dispatcher.BeginInvoke(GuncellemeDegisti);
        // Offline toggling redraws the panel, and leaving offline mode also refetches the data.
        Action cevrimdisiDegisti = () => Dispatcher.BeginInvoke(async () => { PaneliGoster(); if (!Cevrimdisi.Acik) await SessizYenile(); });

        // Starts the timer and subscribes on every load; on later loads (returning to the page) it
        // also redraws and refreshes without awaiting.
        Loaded += (_, _) =>
        {
            _yenileme.Start();
            Guncelleyici.Degisti += guncellemeDegisti;
            Cevrimdisi.Degisti += cevrimdisiDegisti;
            if (_ilkYukleme) _ilkYukleme = false;
            else { PaneliGoster(); _ = SessizYenile(); }
        };
        // Stops the timer and unsubscribes, so a page that is not shown no longer reacts to
        // updater or offline changes.
        Unloaded += (_, _) => { _yenileme.Stop(); Guncelleyici.Degisti -= guncellemeDegisti; Cevrimdisi.Degisti -= cevrimdisiDegisti; };
    }

    /// <summary>
    /// Fill colour per known group; any other group gets the last value.
    /// </summary>
    public static string GrupRengi(string grup) => grup switch
    {
        "SATIŞ" => "#2B5A92",
        "STOK" => "#1D6B66",
        "CARİ" => "#464B92",
        "FİNANS" => "#44546B",
        _ => "#475569",
    };

    /// <summary>
    /// Ctrl+F with no other modifier focuses the search and reports the key as handled; every other
    /// key returns false.
    /// </summary>
    public override bool TusIsle(KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { _arama.Odakla(); return true; }
        return false;
    }

    /// <summary>
    /// Refresh only when the page is visible, no modal dialog is running on this thread and the
    /// window is not minimized; with no window the pattern fails and this returns false.
    /// </summary>
    private bool Yenilenebilir() => IsVisible && !ComponentDispatcher.IsThreadModal
        && Window.GetWindow(this) is { WindowState: not WindowState.Minimized };

    private void GuncellemeDegisti()
    {
        var asama = Guncelleyici.Asama;
        if (asama != _sonAsama) PaneliGoster();
    }

    /// <summary>
    /// Maps canvas height to 0..1 over 756..1006 px, rounded to two decimals; e.g. 881 gives
    /// (881-756)/250 = 0.5. Changes under 0.005 are ignored, so small resizes do not restyle every
    /// tile.
    /// </summary>
    private void Uzat(double tuvalBoyu)
    {
        double uzun = Math.Round(Math.Clamp((tuvalBoyu - 756) / 250, 0, 1), 2);
        if (Math.Abs(uzun - _uzun) < 0.005) return;
        _uzun = uzun;
        KutuBoyutla();
        _bugun.Uzat(uzun);
    }

    private void KutuBoyutla()
    {
        // Treats the initial -1 as 0.
        double u = Math.Max(0, _uzun);
        foreach (var (k, satis, ana, daralma) in _yerlesim)
        {
            // Icon sizes grow with u: main tile 44 to 58, sales-row tiles 30 to 42, other tiles 28
            // to 38; e.g. u = 0.5 gives a main icon of 51.
            k.IkonBoyutu = ana ? 44 + 14 * u : satis ? 30 + 12 * u : 28 + 10 * u;
            // Only the main title grows (34 to 40); every title size is multiplied by its row's
            // shrink factor, e.g. 18.5 × 0.7 = 12.95 in a 10-unit row.
            k.BaslikBoyutu = (ana ? 34 + 6 * u : satis ? 20.5 : 18.5) * daralma;
            k.BuyukBoyutu = 34 + 6 * u;
        }
    }

    /// <summary>
    /// Returns null when no tile has this live key, including tiles the user lacks permission for.
    /// </summary>
    private Kutucuk? Kutu(string anahtar) => _canli.GetValueOrDefault(anahtar);

    private Kutucuk? CanliKutu(string anahtar) => _canli.GetValueOrDefault(anahtar);
}
partial class AnaMenuSayfasi
{
    internal static readonly Brush SadeKenar = BugunPaneli.Firca("#D5DDE7");

    /// <summary>
    /// Row plan: SATIŞ alone, then STOK and CARİ, then FİNANS and YARDIM. The index of each entry
    /// becomes the row's Baslangic and indexes KatAgirligi.
    /// </summary>
    private static readonly string[][] Katlar =
    [
        ["SATIŞ"],
        ["STOK", "CARİ"],
        ["FİNANS", "YARDIM"],
    ];

    /// <summary>
    /// Height weight per row origin; the sales row gets a larger share than the others.
    /// </summary>
    private static readonly double[] KatAgirligi = [3.3, 2.4, 2.4];

    /// <summary>
    /// A 6 px amber bar drawn in the gap to the left or right of a tile, reaching 4 px above and
    /// below it.
    /// </summary>
    private sealed class BirakmaCizgisi(UIElement e, bool sag) : Adorner(e)
    {
        public bool Sag { get; } = sag;

        protected override void OnRender(DrawingContext dc)
        {
            IsHitTestVisible = false;
            double g = AdornedElement.RenderSize.Width;
            // Centres the bar in the Bosluk gap; e.g. for a tile 200 wide, the right side gives
            // 200 + 6 - 3 = 203 and the left side gives -9.
            double x = Sag ? g + Bosluk / 2 - 3 : -Bosluk / 2 - 3;
            dc.DrawRoundedRectangle(Renk, null, new Rect(x, -4, 6, AdornedElement.RenderSize.Height + 8), 3, 3);
        }

        private static readonly Brush Renk = BugunPaneli.Firca("#F59E0B");
    }

    /// <summary>
    /// Returns every non-hidden definition with its group, in the saved order when one exists.
    /// Entries without a '|', with unknown titles or repeating a title already placed are skipped,
    /// because each match is removed from kalan.
    /// </summary>
    private List<(KutucukTanimi Tanim, string Grup)> SiralaTumu()
    {
        var duzen = Durum.Yerel.AnaMenuDuzeni;
        if (duzen is not { Count: > 0 })
            return _tumKutular.Select(t => (t, t.Grup)).ToList();

        var sonuc = new List<(KutucukTanimi, string)>();
        var kalan = _tumKutular.ToList();
        foreach (var kayit in duzen)
        {
            // Splits at the first '|' only, so everything after it is the title.
            var p = kayit.Split('|', 2);
            if (p.Length < 2) continue;
            var t = kalan.FirstOrDefault(x => x.Baslik == p[1]);
            if (t is null) continue;
            sonuc.Add((t, p[0]));
            kalan.Remove(t);
        }
        /* Yeni eklenen bir kutucuk kendi grubunun sonuna girsin. */
        foreach (var t in kalan)
        {
            // A group that has no entries yet puts the tile at the very end.
            var son = sonuc.FindLastIndex(x => x.Item2 == t.Grup);
            sonuc.Insert(son < 0 ? sonuc.Count : son + 1, (t, t.Grup));
        }
        return sonuc;
    }

    /// <summary>
    /// Keeps only tiles that have objects, that is, the permitted ones.
    /// </summary>
    private List<(KutucukTanimi Tanim, string Grup)> Sirala()
        => SiralaTumu().Where(x => _nesne.ContainsKey(x.Tanim.Baslik)).ToList();

    /// <summary>
    /// Turns groups into rows of group names with the Katlar index they started from. Groups not in
    /// Katlar (except SİSTEM) join the last row, absent groups are dropped and empty rows are
    /// skipped; SİSTEM never enters a row.
    /// </summary>
    private static List<(List<string> Satir, int Baslangic)> KatlariKur(
        Dictionary<string, List<KutucukTanimi>> gruplar)
    {
        var bilinen = Katlar.SelectMany(k => k).Append(SistemGrubu).ToHashSet();
        int Birimler(IEnumerable<string> adlar) => adlar.Sum(a => gruplar[a].Sum(Birim));
        var sonuc = new List<(List<string> Satir, int Baslangic)>();
        for (int i = 0; i < Katlar.Length; i++)
        {
            // Unknown groups are appended only on the last plan row.
            var satir = Katlar[i].Concat(i == Katlar.Length - 1
                ? gruplar.Keys.Where(g => !bilinen.Contains(g)) : []).Where(gruplar.ContainsKey).ToList();
            if (satir.Count == 0) continue;
            // A row is merged into the previous one only if that previous row is not the sales row
            // (Baslangic > 0) and the combined width still fits in EnFazlaBirim units; e.g. STOK with
            // 3 units and FİNANS+YARDIM with 4 units give one row of 7.
            if (i > 0 && sonuc.Count > 0 && sonuc[^1].Baslangic > 0 && Birimler(sonuc[^1].Satir) + Birimler(satir) <= EnFazlaBirim)
                sonuc[^1].Satir.AddRange(satir);
            else sonuc.Add((satir, i));
        }
        return sonuc;
    }

    /// <summary>
    /// Groups tiles by group name; within a group the tiles keep their list order.
    /// </summary>
    private static Dictionary<string, List<KutucukTanimi>> Grupla(List<(KutucukTanimi Tanim, string Grup)> liste)
        => liste.GroupBy(x => x.Grup).ToDictionary(g => g.Key, g => g.Select(x => x.Tanim).ToList());

    /// <summary>
    /// Rebuilds the whole layout. Every tile is first removed from its old panel, because a WPF
    /// element can have only one parent panel.
    /// </summary>
    private void Kur()
    {
        foreach (var k in _nesne.Values) (k.Parent as Panel)?.Children.Remove(k);
        _sol.Children.Clear();
        // Cleared so Gorunum records each tile once for this layout.
        _yerlesim.Clear();
        var gruplar = Grupla(Sirala());

        foreach (var (satir, bas) in KatlariKur(gruplar))
        {
            // A row that started at index 0 is the sales row and gets sales styling.
            var k = KatOlustur(satir.Select(a => (Baslik: a, Kutular: gruplar[a])).ToList(), bas == 0);
            EsnekPanel.SetAgirlik(k, KatAgirligi[bas]);
            _sol.Children.Add(k);
        }

        // The system block exists only when some tile is in SİSTEM, and is collapsed otherwise.
        _sistem.Child = gruplar.TryGetValue(SistemGrubu, out var sis) ? SistemOlustur(sis) : null;
        _sistem.Visibility = _sistem.Child is null ? Visibility.Collapsed : Visibility.Visible;
        // Applies the current stretch factor to the newly recorded tiles.
        KutuBoyutla();
        _tuval.InvalidateMeasure();
    }
}
partial class AnaMenuSayfasi
{
    /// <summary>
    /// Builds one row: an outer grid with a column per unit, each group in a nested grid spanning
    /// its units, and tiles placed by unit offset inside it.
    /// </summary>
    private Grid KatOlustur(List<(string Baslik, List<KutucukTanimi> Kutular)> gruplar, bool satis)
    {
        int birimler = gruplar.Sum(g => g.Kutular.Sum(Birim));
        // Rows wider than EnFazlaBirim shrink title text by EnFazlaBirim/units; e.g. 10 units give 0.7,
        // and 7 or fewer give 1.
        double daralma = Math.Min(1, (double)EnFazlaBirim / Math.Max(1, birimler));
        var izgara = Izgara(birimler);

        int bas = 0;
        foreach (var (Baslik, Kutular) in gruplar)
        {
            // Wide tiles count as 2 units.
            int genislik = Kutular.Sum(Birim);
            var ic = Izgara(genislik);
            int s = 0;
            foreach (var t in Kutular)
            {
                var k = _nesne[t.Baslik];
                // Only the tile with live key "satis" inside SATIŞ becomes the main tile.
                Gorunum(k, Baslik, satis, Baslik == "SATIŞ" && t.CanliAnahtar == "satis", daralma);
                Yerles(k, s, Birim(t));
                ic.Children.Add(k);
                s += Birim(t);
            }

            var grup = GrupBlogu(Baslik, ic);
            Yerles(grup, bas, genislik);
            izgara.Children.Add(grup);
            bas += genislik;
        }
        return izgara;
    }

    /// <summary>
    /// Places system tiles seven to a row, one unit each, in auto-height rows separated by
    /// Bosluk-high gap rows.
    /// </summary>
    private FrameworkElement SistemOlustur(List<KutucukTanimi> kutular)
    {
        var ic = Izgara(EnFazlaBirim);
        // Rows needed is the ceiling of count/EnFazlaBirim; e.g. 9 system tiles need 2 rows, with a
        // gap row between them.
        for (int sira = (kutular.Count + EnFazlaBirim - 1) / EnFazlaBirim, r = 0; r < sira; r++)
        {
            if (r > 0) ic.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Bosluk) });
            ic.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (int i = 0; i < kutular.Count; i++)
        {
            var k = _nesne[kutular[i].Baslik];
            Gorunum(k, SistemGrubu, false, false, 1);
            Yerles(k, i % EnFazlaBirim, 1);
            // Row index is doubled to skip gap rows; e.g. i = 8 goes to column 1, grid row 2.
            Grid.SetRow(k, 2 * (i / EnFazlaBirim));
            ic.Children.Add(k);
        }
        return GrupBlogu(SistemGrubu, ic);
    }

    private static int Birim(KutucukTanimi t) => t.Genis ? 2 : 1;

    /// <summary>
    /// Puts a header over the tile grid; YARDIM and system headers use a neutral line. The
    /// transparent background makes empty areas of the block hit-testable for drag events.
    /// </summary>
    private DockPanel GrupBlogu(string grup, Grid kutular)
    {
        bool sistem = grup == "YARDIM" || grup == SistemGrubu;
        var baslik = GrupBasligi(grup, sistem ? BugunPaneli.K("KenarKoyu") : BugunPaneli.Firca(GrupRengi(grup)));
        DockPanel.SetDock(baslik, Dock.Top);
        var blok = new DockPanel { Background = Brushes.Transparent };
        blok.Children.Add(baslik);
        blok.Children.Add(kutular);
        GrupaBirakilabilir(blok, grup, kutular);
        return blok;
    }

    /// <summary>
    /// Header with title text, an optional element docked right and a 2 px bottom line in the given
    /// brush.
    /// </summary>
    internal static Border GrupBasligi(string ad, Brush cizgi, UIElement? sag = null)
    {
        var ust = new DockPanel();
        if (sag is not null) { DockPanel.SetDock(sag, Dock.Right); ust.Children.Add(sag); }
        ust.Children.Add(new TextBlock { Text = ad, FontSize = 16, FontWeight = FontWeights.Bold,
            FontFamily = (FontFamily)Application.Current.FindResource("BaslikFont"),
            Foreground = BugunPaneli.Firca("#334155"), VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            BorderBrush = cizgi, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(2, 0, 2, 5), Margin = new Thickness(0, 0, 0, 7),
            Child = ust,
        };
    }

    /// <summary>
    /// Makes 2n-1 columns, n star columns with fixed Bosluk gaps between them; e.g. 3 gives 5
    /// columns, and 0 gives none.
    /// </summary>
    private static Grid Izgara(int n)
    {
        var g = new Grid();
        for (int i = 0; i < n; i++)
        {
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Bosluk) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
        }
        return g;
    }

    /// <summary>
    /// Unit index maps to column 2 × bas, and the span 2 × width - 1 covers inner gaps; e.g. bas 2,
    /// width 2 gives column 4 spanning 3.
    /// </summary>
    private static void Yerles(UIElement e, int bas, int genislik)
    {
        // Row 0 by default; SistemOlustur sets the row afterwards.
        Grid.SetRow(e, 0);
        Grid.SetColumn(e, 2 * bas);
        Grid.SetColumnSpan(e, 2 * genislik - 1);
    }

    /// <summary>
    /// Picks the tile kind from its group: system gives compact, YARDIM gives plain, the main sales
    /// tile gives main, and anything else gives coloured. Padding, minimum height and fill follow
    /// from the kind and from whether the tile is in the sales row.
    /// </summary>
    private void Gorunum(Kutucuk k, string grup, bool satisKati, bool ana, double daralma)
    {
        k.Tur = grup == SistemGrubu ? KutucukTuru.Kompakt
            : grup == "YARDIM" ? KutucukTuru.Sade
            : ana ? KutucukTuru.Ana : KutucukTuru.Renkli;
        // Only main and coloured tiles get a fill; others clear it so the style's value applies.
        if (k.Tur is KutucukTuru.Ana or KutucukTuru.Renkli) k.Background = BugunPaneli.Firca(ana ? SatisKutuRengi : GrupRengi(grup));
        else k.ClearValue(Control.BackgroundProperty);
        if (k.Tur == KutucukTuru.Kompakt)
        {
            k.ClearValue(Control.PaddingProperty);
            k.ClearValue(FrameworkElement.MinHeightProperty);
        }
        else
        {
            k.Padding = satisKati ? new Thickness(16, Bosluk, 14, 11) : new Thickness(14, 11, Bosluk, 10);
            k.MinHeight = satisKati ? 140 : 104;
        }
        // Recorded so KutuBoyutla can resize the tile when the height changes.
        _yerlesim.Add((k, satisKati, ana, daralma));
    }

    /// <summary>
    /// Creates a tile once: its click runs the definition's action, it is registered under its live
    /// key if it has one, and it is wired for drag and drop.
    /// </summary>
    private Kutucuk Olustur(KutucukTanimi t)
    {
        var k = new Kutucuk { Baslik = t.Baslik, Ikon = t.Ikon, Kisayol = t.Kisayol };
        k.Click += (_, _) => t.Eylem();
        if (t.CanliAnahtar is not null) _canli[t.CanliAnahtar] = k;
        Suruklenebilir(k, t);
        return k;
    }

    /// <summary>
    /// Gradient from the colour to 78% of each channel toward the bottom-right; e.g. #2B5A92
    /// darkens to R 33, G 70, B 113. It is frozen so it can be shared.
    /// </summary>
    public static Brush Gradyan(string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        var koyu = Color.FromRgb((byte)(c.R * 0.78), (byte)(c.G * 0.78), (byte)(c.B * 0.78));
        var f = new LinearGradientBrush(c, koyu, new Point(0, 0), new Point(1, 1));
        f.Freeze();
        return f;
    }

    /// <summary>
    /// With no saved layout, it only shows help; otherwise it also offers a reset, and any answer
    /// other than 0 closes without change.
    /// </summary>
    private void DuzenBilgisi()
    {
        if (Durum.Yerel.AnaMenuDuzeni is not { Count: > 0 })
        {
            Mesaj.Bilgi("Kutucukları tutup sürükleyerek yerlerini değiştirebilirsiniz; bıraktığınız "
                + "grubun görünümünü alırlar. Bir satıra en fazla 7 birim sığar (geniş kutucuklar 2 "
                + "birim sayılır). Düzen bu bilgisayarda saklanır.", "Düzeni değiştir");
            return;
        }
        if (Mesaj.Secenek("Düzeni değiştir", "Kutucukları tutup sürükleyerek yerlerini değiştirebilirsiniz; bıraktığınız "
            + "grubun görünümünü alırlar. Bir satıra en fazla 7 birim sığar (geniş kutucuklar 2 "
            + "birim sayılır). Düzen bu bilgisayarda saklanır.\n\nKutucuklar programın ilk düzenine dönsün mü?",
            "Varsayılan düzene dön", "Kapat") != 0) return;
        // With no saved layout, SiralaTumu falls back to definition order.
        Durum.Yerel.AnaMenuDuzeni = null;
        DuzenKaydet();
        Kur();
    }

    /// <summary>
    /// A press records the tile and point. Moving past the threshold starts a blocking DoDragDrop
    /// with the tile dimmed, and the finally block restores opacity and removes the marker however
    /// the drag ends.
    /// </summary>
    private void Suruklenebilir(Kutucuk k, KutucukTanimi t)
    {
        k.AllowDrop = true;

        k.PreviewMouseLeftButtonDown += (_, e) => { _basKutu = k; _basNokta = e.GetPosition(this); };
        k.PreviewMouseLeftButtonUp += (_, _) => _basKutu = null;
        k.PreviewMouseMove += (_, e) =>
        {
            if (!ReferenceEquals(_basKutu, k) || e.LeftButton != MouseButtonState.Pressed) return;
            var n = e.GetPosition(this);
            // Under 10 px on both axes is still treated as a click; e.g. a move of (8, 9) does
            // nothing, while (12, 0) starts a drag.
            if (Math.Abs(n.X - _basNokta.X) < 10 && Math.Abs(n.Y - _basNokta.Y) < 10) return;
            // Cleared so move events during the drag cannot start another one.
            _basKutu = null;
            k.ReleaseMouseCapture();
            k.Opacity = 0.45;
            try { DragDrop.DoDragDrop(k, new DataObject(SurukleBicimi, t.Baslik), DragDropEffects.Move); }
            finally { k.Opacity = 1; GostergeKaldir(); }
        };

        k.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(SurukleBicimi)) return;
            // Pointer on the right half shows the marker on the right side.
            GostergeKoy(k, e.GetPosition(k).X > k.ActualWidth / 2);
            e.Effects = DragDropEffects.Move;
            // Handled keeps the group block's DragOver from replacing this marker.
            e.Handled = true;
        };
        k.DragLeave += (_, _) => GostergeKaldir();
        k.Drop += (_, e) =>
        {
            if (e.Data.GetData(SurukleBicimi) is not string x) return;
            // Handled makes the group block's Drop, which checks e.Handled, skip a second move.
            e.Handled = true;
            GostergeKaldir();
            // Inserts before or after this tile, after it when dropped on the right half.
            Tasi(x, t.Baslik, e.GetPosition(k).X > k.ActualWidth / 2, null);
        };
    }

    /// <summary>
    /// Handles drops on a group's empty areas: it snaps to the nearest tile within reach, or else
    /// appends the tile to the end of the group.
    /// </summary>
    private void GrupaBirakilabilir(Panel p, string grup, Panel kutular)
    {
        p.AllowDrop = true;
        p.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(SurukleBicimi)) return;
            var (yakin, sag) = EnYakinKutu(kutular, e);
            if (yakin is not null) GostergeKoy(yakin, sag);
            else GostergeKaldir();
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        };
        p.DragLeave += (_, _) => GostergeKaldir();
        p.Drop += (_, e) =>
        {
            // Skips drops already handled by a tile.
            if (e.Handled || e.Data.GetData(SurukleBicimi) is not string x) return;
            e.Handled = true;
            GostergeKaldir();
            var (yakin, sag) = EnYakinKutu(kutular, e);
            if (yakin is not null) Tasi(x, yakin.Baslik, sag, null);
            else Tasi(x, null, true, grup);
        };
    }

    /// <summary>
    /// Accepts tiles within 6 px vertically, with a horizontal distance of 0 inside and the gap
    /// width outside, up to Bosluk; the closest wins and a tie keeps the earlier tile. E.g. 5 px
    /// right of a tile gives distance 5 on the right side.
    /// </summary>
    private static (Kutucuk? Yakin, bool Sag) EnYakinKutu(Panel kutular, DragEventArgs e)
    {
        Kutucuk? yakin = null;
        double en = double.MaxValue;
        bool sag = false;
        foreach (var c in kutular.Children.OfType<Kutucuk>())
        {
            var n = e.GetPosition(c);
            if (n.Y < -6 || n.Y > c.ActualHeight + 6) continue;
            double d = n.X < 0 ? -n.X : (n.X > c.ActualWidth ? n.X - c.ActualWidth : 0);
            if (d > Bosluk || d >= en) continue;
            yakin = c;
            en = d;
            sag = n.X > c.ActualWidth / 2;
        }
        return (yakin, sag);
    }

    /// <summary>
    /// Moves a tile next to a target tile, taking that tile's group, or to the end of a named
    /// group. It refuses moves that overfill a row, and otherwise saves and rebuilds.
    /// </summary>
    private void Tasi(string baslik, string? hedef, bool sagina, string? grup)
    {
        // Dropping a tile onto itself changes nothing.
        if (baslik == hedef) return;
        // Layout before the move, kept for the row-width comparison.
        var once = Grupla(SiralaTumu());
        var liste = SiralaTumu();
        int nereden = liste.FindIndex(x => x.Tanim.Baslik == baslik);
        if (nereden < 0) return;
        var tas = liste[nereden];
        liste.RemoveAt(nereden);
        if (hedef is not null)
        {
            int nereye = liste.FindIndex(x => x.Tanim.Baslik == hedef);
            // An unknown target leaves the layout unchanged.
            if (nereye < 0) return;
            // The target index is found after the removal, so it still points at the target.
            liste.Insert(sagina ? nereye + 1 : nereye, (tas.Tanim, liste[nereye].Grup));
        }
        else
        {
            int son = liste.FindLastIndex(x => x.Grup == grup);
            // A group with no tiles puts the moved tile at the end.
            liste.Insert(son < 0 ? liste.Count : son + 1, (tas.Tanim, grup!));
        }
        var gruplar = Grupla(liste);

        var katlar = KatlariKur(gruplar);
        int Birimler(IEnumerable<string> adlar) => adlar.Sum(a => gruplar[a].Sum(Birim));
        int OncekiBirimler(IEnumerable<string> adlar) => adlar.Sum(a => once.TryGetValue(a, out var l) ? l.Sum(Birim) : 0);
        // A move is refused only when it makes a row wider than EnFazlaBirim and wider than it was
        // before; a row that was already overfull can still be rearranged or shrunk without being
        // blocked.
        if (katlar.FirstOrDefault(k => Birimler(k.Satir) > EnFazlaBirim && Birimler(k.Satir) > OncekiBirimler(k.Satir)) is { Satir: { } tasan })
        {
            Bildirim.Uyari(string.Join(" ve ", tasan) + " satırında yer yok: bir satıra en fazla 7 "
                + "birim sığar (geniş kutucuklar 2 birim). Önce o satırdan bir kutucuğu başka yere taşıyın.");
            return;
        }
        // The saved list covers all non-hidden tiles, including ones this user cannot use.
        Durum.Yerel.AnaMenuDuzeni = liste.Select(x => $"{x.Grup}|{x.Tanim.Baslik}").ToList();
        DuzenKaydet();
        Kur();
    }

    /// <summary>
    /// A failed save is only logged; the layout on screen stays as rebuilt.
    /// </summary>
    private static void DuzenKaydet()
    {
        try { Durum.Yerel.Kaydet(); }
        catch (Exception ex) { Gunluk.Yaz(ex); }
    }

    /// <summary>
    /// Does nothing if the same tile and side are already marked; otherwise it replaces the marker,
    /// and shows none when the tile has no adorner layer.
    /// </summary>
    private void GostergeKoy(Kutucuk k, bool sag)
    {
        if (_gosterge is BirakmaCizgisi c && ReferenceEquals(c.AdornedElement, k) && c.Sag == sag) return;
        GostergeKaldir();
        var alan = AdornerLayer.GetAdornerLayer(k);
        if (alan is null) return;
        _gosterge = new BirakmaCizgisi(k, sag);
        alan.Add(_gosterge);
    }

    private void GostergeKaldir()
    {
        if (_gosterge is null) return;
        AdornerLayer.GetAdornerLayer(_gosterge.AdornedElement)?.Remove(_gosterge);
        _gosterge = null;
    }

    /// <summary>
    /// Logs failures, so timer and event callers never see an exception.
    /// </summary>
    private async Task SessizYenile() { try { await Yenile(); } catch (Exception ex) { Gunluk.Yaz(ex); } }

    /// <summary>
    /// A call during a run sets the rerun flag and returns at once without waiting; the loop then
    /// runs again, so e.g. two calls during one run cause one extra run.
    /// </summary>
    public override async Task Yenile()
    {
        if (_yenileniyor) { _tekrar = true; return; }
        _yenileniyor = true;
        try { do { _tekrar = false; await YenileIc(); } while (_tekrar); }
        finally { _yenileniyor = false; }
    }

    /// <summary>
    /// Greeting by hour: before 6 night, before 12 morning, before 18 day, otherwise evening; e.g.
    /// 14:30 gives "İyi günler".
    /// </summary>
    private async Task YenileIc()
    {
        var now = DateTime.Now;
        _selam.Text = (now.Hour < 6 ? "İyi geceler" : now.Hour < 12 ? "Günaydın"
            : now.Hour < 18 ? "İyi günler" : "İyi akşamlar") + ", " + Durum.Kullanici.AdSoyad;
        _altSelam.Text = $"{Durum.FirmaAdi}  ·  {Durum.Kasa.Ad}  ·  "
            + $"{DateTime.Now:d MMMM yyyy, dddd}";

        // License tile: demo with days left, licensed, or cancelled / demo over / expired in the
        // danger colour.
        var lk = Kutu("lisans");
        if (lk is not null)
        {
            var l = Durum.Lisans;
            (lk.Bilgi, lk.BilgiRengi) = l.Tur == LisansTuru.Demo
                ? ($"Demo · {l.KalanGun} gün", BugunPaneli.Firca("#B45309"))
                : l.Tur is LisansTuru.Lisansli
                ? ("Lisanslı", BugunPaneli.K("BasariKoyu"))
                : (l.Iptal ? "İptal edildi" : l.Demo ? "Demo bitti" : "Süre doldu", BugunPaneli.K("Tehlike"));
        }

        // A failed support read keeps the previous status.
        try { _destek = await Destek.Durum(); }
        catch { /* Sessiz kal: Eski durum okunabilir kalsın. */ }

        var dk = Kutu("destek");
        if (dk is not null)
            dk.Bilgi = _destek is { OkunmamisYanit: > 0 } okunmamis ? $"{okunmamis.OkunmamisYanit} yeni yanıt" : "Talep aç, yanıt al";

        try
        {
            // On success, the fetch time is recorded and the no-connection flag is cleared.
            _pano = await Rapor.Pano(true);
            _veriZamani = DateTime.Now;
            _baglantiYok = false;
        }
        catch
        {
            _baglantiYok = true;
            // On failure, data fetched today is kept, while data from an earlier day is dropped
            // and the live tiles are cleared; e.g. fetched at 23:50, failing at 00:05 clears it.
            if (_pano is not null && _veriZamani?.Date != DateTime.Today)
            {
                _pano = null;
                KutulariTemizle();
            }
        }
        // Fills the tiles from fresh or kept data.
        if (_pano is not null) KutulariDoldur(_pano);
        PaneliGoster();
    }

    /// <summary>
    /// Writes dashboard figures into whichever live tiles exist; finance tiles are left untouched
    /// when the user lacks Raporlar permission.
    /// </summary>
    private void KutulariDoldur(PanoVerisi p)
    {
        // Money figures are shown only with Raporlar permission; without it the register tile
        // shows cash on hand alone.
        bool finans = Durum.Yetkili(Yetki.Raporlar);

        var satis = CanliKutu("satis");
        if (satis is not null)
            satis.Bilgi = p.BugunFis > 0 ? $"Bugün {p.BugunFis} fiş" : "Bugün henüz satış yok";

        var kasa = CanliKutu("kasa");
        if (kasa is not null)
        {
            kasa.UstBilgi = finans ? "Bugün" : null;
            kasa.BuyukBilgi = finans ? Metin.ParaTl(p.BugunCiro) : Metin.ParaTl(p.KasadakiNakit);
            kasa.Bilgi = finans ? "Kasadaki nakit " + Metin.Para(p.KasadakiNakit) : "Kasadaki nakit";
        }

        var fis = CanliKutu("fisler");
        if (fis is not null) fis.Bilgi = $"{p.BugunFis} fiş";

        var ozet = CanliKutu("ozet");
        if (ozet is not null && finans)
            ozet.Bilgi = p.DunCiro > 0 ? "Dün " + Metin.ParaTl(p.DunCiro) : null;

        var urun = CanliKutu("urunler");
        if (urun is not null) { urun.Bilgi = $"{p.UrunSayisi} ürün"; urun.Uyari = p.KritikStokSayisi > 0 ? $"{p.KritikStokSayisi} kritik" : null; }

        var mus = CanliKutu("musteriler");
        if (mus is not null && finans) { mus.Bilgi = "Alacak"; mus.Deger = Metin.ParaTl(p.MusteriAlacak); }

        var ted = CanliKutu("tedarikciler");
        if (ted is not null && finans) { ted.Bilgi = "Borç"; ted.Deger = Metin.ParaTl(p.TedarikciBorc); }

        var rap = CanliKutu("raporlar");
        if (rap is not null && finans) rap.Bilgi = "Bu ay " + Metin.ParaTl(p.AyCiro);
    }

    /// <summary>
    /// Clears every live tile except the license and support tiles, whose text comes from other
    /// sources.
    /// </summary>
    private void KutulariTemizle()
    {
        foreach (var (ad, k) in _canli)
        {
            if (ad is "lisans" or "destek") continue;
            k.Bilgi = k.BuyukBilgi = k.UstBilgi = k.Uyari = k.Deger = null;
        }
    }

    /// <summary>
    /// Records the updater stage and passes the data, attention items and status parts on. Offline
    /// mode counts as no connection, and the register id is passed only while offline.
    /// </summary>
    private void PaneliGoster()
    {
        _sonAsama = Guncelleyici.Asama;
        bool finans = Durum.Yetkili(Yetki.Raporlar);
        _bugun.Goster(_pano, finans, Dikkatler(finans), _veriZamani,
            _baglantiYok || Cevrimdisi.Acik, Cevrimdisi.Acik ? Durum.Kasa.Id : null);
        _durum.Goster(DurumParcalari());
        _tuval.InvalidateMeasure();
    }

    /// <summary>
    /// Builds attention items in this order: license, pending offline sales, critical stock,
    /// overdue credit, update, support reply, backup.
    /// </summary>
    private List<DikkatOgesi> Dikkatler(bool finans)
    {
        var liste = new List<DikkatOgesi>();
        var lisans = Durum.Lisans;
        // Closed sales gives danger; a demo gives a warning; a licensed copy with an end date and
        // 30 or fewer days left gives a warning.
        if (!lisans.SatisAcik)
            liste.Add(new DikkatOgesi(PackIconKind.CalendarRemoveOutline, DikkatTonu.Tehlike,
                lisans.Demo ? "Demo süresi doldu" : lisans.Iptal ? "Lisans iptal edildi" : "Lisans süresi doldu",
                "Satış kapalı", "Lisans", _eylem.Lisans));
        else if (lisans.Tur == LisansTuru.Demo)
            liste.Add(new DikkatOgesi(PackIconKind.Clock, DikkatTonu.Uyari, "Demo sürüm",
                $"{lisans.KalanGun} gün kaldı", "Lisans al", _eylem.Lisans));
        else if (lisans.Tur == LisansTuru.Lisansli && lisans.Bitis is not null && lisans.KalanGun <= 30)
            liste.Add(new DikkatOgesi(PackIconKind.Clock, DikkatTonu.Uyari, "Lisans bitiyor",
                $"{lisans.KalanGun} gün kaldı", "Lisans", _eylem.Lisans));

        // Pending sales count only while the offline feature is enabled.
        if (Cevrimdisi.Etkin)
        {
            int bekleyen = Cevrimdisi.BekleyenSayisi;
            if (bekleyen > 0)
                liste.Add(new DikkatOgesi(PackIconKind.CloudUploadOutline, DikkatTonu.Uyari,
                    "Aktarılmayı bekleyen satış", $"{bekleyen} satış",
                    "Ana kasa açılınca aktarılır", null));
        }

        if (_pano is { KritikStokSayisi: > 0 } stok)
        {
            // Without stock permission the item is shown with no action.
            bool yetkili = Durum.Yetkili(Yetki.Stoklar);
            liste.Add(new DikkatOgesi(PackIconKind.PackageVariantClosedRemove, DikkatTonu.Uyari,
                "Kritik stok", $"{stok.KritikStokSayisi} ürün", yetkili ? "Ürünlere git" : null,
                yetkili ? _eylem.KritikStok : null));
        }
        if (finans && _pano is { GecikenVeresiye: > 0 } veresiye)
        {
            bool yetkili = Durum.Yetkili(Yetki.Musteriler);
            liste.Add(new DikkatOgesi(PackIconKind.AccountAlertOutline, DikkatTonu.Tehlike,
                "30 günü geçen veresiye", $"{veresiye.GecikenVeresiye} müşteri",
                yetkili ? "Müşterilere git" : null, yetkili ? _eylem.Veresiye : null));
        }

        var guncelleme = Guncelleyici.Yeni;
        // Shown only with settings permission and in one of four updater stages.
        if (guncelleme is not null && Durum.Yetkili(Yetki.Ayarlar)
            && Guncelleyici.Asama is GuncellemeAsamasi.Hazir or GuncellemeAsamasi.Indiriliyor
            or GuncellemeAsamasi.Hata or GuncellemeAsamasi.Var)
        {
            var (baslik, sekme) = Guncelleyici.Asama switch
            {
                GuncellemeAsamasi.Hazir => ("Güncelleme kurulmaya hazır", "Kur"),
                GuncellemeAsamasi.Indiriliyor => ("Güncelleme indiriliyor", "İlerlemeyi gör"),
                GuncellemeAsamasi.Hata => ("Güncelleme indirilemedi", "Tekrar dene"),
                _ => ("Güncelleme hazır", "Güncelle"),
            };
            liste.Add(new DikkatOgesi(PackIconKind.UpdateCacheOutline, DikkatTonu.Bilgi, baslik,
                "Sürüm " + guncelleme.Surum, sekme, _eylem.Guncelleme));
        }

        if (_destek is { OkunmamisYanit: > 0 } destek)
            liste.Add(new DikkatOgesi(PackIconKind.HelpCircleOutline, DikkatTonu.Bilgi, "Destek yanıtı geldi",
                destek.OkunmamisYanit == 1 ? "1 talep" : $"{destek.OkunmamisYanit} talep", "Oku",
                _eylem.Destek));

        // On the main register with backup permission, warns when there is no backup or the last
        // one is over 2 days old; the days shown are calendar days, e.g. "Son yedek 3 gün önce".
        if (_pano is not null && Durum.Yerel.Mod == KasaModu.AnaKasa
            && Durum.Yetkili(Yetki.Yedekleme)
            && (_pano.SonYedek is not { } yedek || DateTime.Now - yedek > TimeSpan.FromDays(2)))
            liste.Add(new DikkatOgesi(PackIconKind.DatabaseAlertOutline, DikkatTonu.Tehlike,
                _pano.SonYedek is null ? "Yedek alınmamış" : "Yedek eski",
                _pano.SonYedek is not { } son ? "Hiç yedek yok" : $"Son yedek {(DateTime.Today - son.Date).Days} gün önce",
                "Yedekle", _eylem.Yedek));
        return liste;
    }

    /// <summary>
    /// Status bar parts: version, license, backup (main register with data), central support link
    /// when enabled, register and user.
    /// </summary>
    private List<DurumParcasi> DurumParcalari()
    {
        var p = new List<DurumParcasi>
        {
            new(null, "IxriRa Kasa " + Durum.Surum),
        };

        var l = Durum.Lisans;
        // Licensed with an end date within 30 days warns; any type not listed falls to the
        // demo-expired text.
        p.Add(l.Tur switch
        {
            LisansTuru.Lisansli when l.Bitis is not null && l.KalanGun <= 30 => new DurumParcasi(PackIconKind.CalendarCheckOutline, $"Lisans bitişine {l.KalanGun} gün", "Uyari"),
            LisansTuru.Lisansli => new DurumParcasi(PackIconKind.CalendarCheckOutline, "Lisanslı", "Basari"),
            LisansTuru.Demo => new DurumParcasi(PackIconKind.Clock, $"Demo · {l.KalanGun} gün kaldı", "Uyari"),
            LisansTuru.SuresiDoldu => new DurumParcasi(PackIconKind.CalendarRemoveOutline, l.Iptal ? "Lisans iptal edildi" : "Lisans süresi doldu", "Tehlike"),
            _ => new DurumParcasi(PackIconKind.CalendarRemoveOutline, "Demo süresi doldu", "Tehlike"),
        });
        if (_pano is not null && Durum.Yerel.Mod == KasaModu.AnaKasa)
            p.Add(_pano.SonYedek is { } yedek
                ? new DurumParcasi(PackIconKind.DatabaseCheckOutline, "Son yedek " + Zaman(yedek))
                : new DurumParcasi(PackIconKind.DatabaseAlertOutline, "Yedek yok", "Uyari"));

        var d = _destek;
        if (d is { Etkin: true })
            p.Add(d.Bagli
                ? new DurumParcasi(PackIconKind.HeadSyncOutline, "CYTAREX Merkez bağlı", "Basari")
                : new DurumParcasi(PackIconKind.HeadRemoveOutline, "CYTAREX Merkez'e ulaşılamıyor"));

        p.Add(new DurumParcasi(PackIconKind.DesktopTowerOutline, KasaMetni()));
        p.Add(new DurumParcasi(PackIconKind.AccountOutline,
            Durum.Kullanici.AdSoyad + " (" + (Durum.Yetkili(Yetki.Yonetici) ? "Yönetici" : "Kullanıcı") + ")"));
        return p;
    }

    /// <summary>
    /// Today and yesterday get words; other dates show day and month.
    /// </summary>
    private static string Zaman(DateTime t) =>
        t.Date == DateTime.Today ? $"bugün {t:HH:mm}"
        : t.Date == DateTime.Today.AddDays(-1) ? $"dün {t:HH:mm}"
        : $"{t:d MMMM HH:mm}";

    /// <summary>
    /// A secondary register shows offline or connected. A main register without network sharing
    /// shows single register; otherwise it counts other registers in the connected state, e.g. two
    /// gives "(2 kasa bağlı)", and none or no data gives "(ağ açık)".
    /// </summary>
    private string KasaMetni()
    {
        string ad = Durum.Kasa.Ad;
        if (Durum.Yerel.Mod == KasaModu.YanKasa)
            return ad + (Cevrimdisi.Acik ? " (çevrimdışı)" : " (ana kasaya bağlı)");

        if (!Durum.Yerel.AgPaylasimi) return ad + " (tek kasa)";

        int baglanti = _pano?.Kasalar.Count(k => k.Id != Durum.Kasa.Id
            && k.Baglanti == KasaBaglantisi.Bagli) ?? 0;
        return baglanti > 0 ? $"{ad} ({baglanti} kasa bağlı)" : $"{ad} (ağ açık)";
    }
}
