/*
 * Hosts an interactive editor for a label template, working on a copy from HazirEtiketler.Kopya so
 * that Sablon holds the edited result. The paper preview is a Canvas of item visuals (_tuval)
 * under a transparent overlay Canvas (_ust), and the overlay carries every mouse hit target,
 * selection handle and guide line. Mouse, keyboard and property-panel edits all change EtiketAlani
 * objects in Sablon.Alanlar, then redraw only what changed: Konumla moves a visual, Yenile
 * regenerates one, and Ciz or HepsiniCiz rebuild everything. Before each edit a JSON snapshot of
 * the whole template goes onto the undo list, and snapshots with the same key taken within 1.5
 * seconds merge into one step. The _sessiz flag stays up while the layer list or property panel is
 * being rebuilt, so the change events that rebuild raises are ignored.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;

using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Yazdirma;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Etiket şablonu tasarlayıcısı: öğe ekleme/silme, sürükle-bırak konumlandırma, boyutlandırma,
/// hizalama, renk/font/çerçeve, katman sırası, geri al/yinele ve A4/rulo geçişi.
/// </summary>
public sealed class EtiketTasarimPenceresi : SsPencere
{
    // ---------- durum ----------

    private EtiketVerisi? _veri;
    /// <summary>
    /// True only when the caller passed real product data; it picks the wording of the old-price
    /// hint and note in EskiFiyatKutusu.
    /// </summary>
    private readonly bool _gercekUrun;
    /// <summary>
    /// Replaced as a whole object by Yukle on undo and redo, so no code may keep an older reference
    /// to it across those calls.
    /// </summary>
    public EtiketSablonu Sablon { get; private set; }
    /// <summary>
    /// The selected item, or null when the template settings panel is shown; it is compared by
    /// reference against items in Sablon.Alanlar.
    /// </summary>
    private EtiketAlani? _secili;
    /// <summary>
    /// Set by every recorded or loaded change and cleared only by Kaydet; Kapat uses it to decide
    /// whether to ask before closing.
    /// </summary>
    private bool _degisti;
    /// <summary>
    /// While true, every editor and list change handler returns early, so rebuilding controls with
    /// their current values creates no undo step.
    /// </summary>
    private bool _sessiz;
    /// <summary>
    /// Starts at 4 to match the ScaleTransform below; ZoomAyarla keeps the two in step from then
    /// on.
    /// </summary>
    private double _zoom = 4;
    /// <summary>
    /// Applied as the LayoutTransform of the grid that holds the paper, so all overlay coordinates
    /// stay in unscaled canvas units.
    /// </summary>
    private readonly ScaleTransform _olcek = new(4, 4);

    // Önizleme yapısı
    private readonly Border _kagit;
    /// <summary>
    /// Holds one visual per template item, in the same order as Sablon.Alanlar, so later items are
    /// painted on top.
    /// </summary>
    private readonly Canvas _tuval;
    /// <summary>
    /// Transparent but focusable overlay; it takes all mouse input and keyboard focus, so arrow
    /// keys and Delete reach OnPreviewKeyDown.
    /// </summary>
    private readonly Canvas _ust;

    // Her öğenin önizlemedeki görseli
    private readonly Dictionary<EtiketAlani, FrameworkElement> _gorsel = [];
    /// <summary>
    /// Its mouse wheel with Ctrl held zooms; without Ctrl the wheel scrolls as usual.
    /// </summary>
    private readonly ScrollViewer _kaydirici;
    /// <summary>
    /// Rebuilt from scratch by PanelCiz whenever the selection or the panel layout changes.
    /// </summary>
    private readonly StackPanel _ozellikler;
    private readonly ListBox _katmanlar;
    private readonly TextBlock _zoomYazi;
    private readonly CheckBox _izgara;
    private readonly CheckBox _miknatis;

    // Geri-yinele
    private readonly IkonButon _geriDugme, _ileriDugme;
    /// <summary>
    /// Undo stack of serialized template snapshots, newest last and capped at 200 entries by
    /// GeriyeEkle.
    /// </summary>
    private readonly List<string> _geri = [];
    /// <summary>
    /// Redo stack; any newly recorded change clears it.
    /// </summary>
    private readonly List<string> _ileri = [];
    /// <summary>
    /// Key and time of the last recorded change, used by Kayit to merge rapid edits of the same
    /// kind into one undo step.
    /// </summary>
    private string? _sonAnahtar;
    private DateTime _sonZaman;

    // Sürükleme
    private string? _mod;             // null=yok, "tasi" veya tutamaç adı
    /// <summary>
    /// Overlay position where the drag started; every move is measured from here rather than from
    /// the previous move, so snapping does not build up drift.
    /// </summary>
    private Point _basNokta;
    /// <summary>
    /// Position and size of the selected item in mm at drag start, the fixed base for both moving
    /// and resizing.
    /// </summary>
    private (double x, double y, double g, double h) _basRect;
    /// <summary>
    /// Snapshot taken at mouse down; it is pushed to undo on release only if the template actually
    /// changed.
    /// </summary>
    private string? _basJson;

    // Hizalama kılavuz çizgileri
    private double? _kilavuzX, _kilavuzY;

    /// <summary>
    /// Lets the caller know that the old price was edited in this window, since that edit changes
    /// the data rather than the template.
    /// </summary>
    public bool EskiFiyatDegisti { get; private set; }
    /// <summary>
    /// Reads the current _veri, which EskiFiyatKutusu may have replaced with a new object holding
    /// the edited old price.
    /// </summary>
    public decimal? EskiFiyat => _veri!.EskiFiyat;

    /// <summary>
    /// Builds all panels, wires preview input, draws the template once, and fits the zoom after
    /// layout gives the scroll viewer a real size.
    /// </summary>
    public EtiketTasarimPenceresi(EtiketSablonu sablon, EtiketVerisi? veri)
    {
        // The editor changes this copy and never the passed template, so Vazgeç leaves the
        // caller's object as it was.
        Sablon = HazirEtiketler.Kopya(sablon);
        Sablon.Hazir = false;
        // With no product given, sample data from EtiketVerisi.Ornek fills the preview, so _veri
        // is non-null from here on and the null-forgiving uses rely on that.
        _veri = veri ?? EtiketVerisi.Ornek;
        _gercekUrun = veri is not null;

        // Önizleme yapısı
        _kagit = new Border
        {
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.25 },
            Margin = new Thickness(10),
        };
        // ClipToBounds hides any part of an item that sits outside the paper area.
        _tuval = new Canvas { ClipToBounds = true };
        _ust = new Canvas
        {
            Background = Brushes.Transparent,
            Focusable = true,
            FocusVisualStyle = null,
        };
        _gorsel = [];
        _kaydirici = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _ozellikler = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        _katmanlar = new ListBox { BorderThickness = new Thickness(0) };
        _zoomYazi = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 52,
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.SemiBold,
        };
        _izgara = new CheckBox
        {
            Content = "Izgara",
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        _miknatis = new CheckBox
        {
            Content = "Mıknatıs",
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Öğeler 0,5 mm adımlarla ve kılavuz çizgilerine yapışır (Alt basılıyken kapalı)",
        };
        // Geri-yinele
        _geri = [];
        _ileri = [];

        Title = "Etiket tasarımı";
        Ikon = PackIconKind.LabelMultipleOutline;
        ResizeMode = ResizeMode.CanResizeWithGrip;

        // Window size is capped both by fixed limits and by the screen work area minus 40 px, so
        // on small screens it still fits.
        var calisma = SystemParameters.WorkArea;
        Width = Math.Min(1500, calisma.Width - 40);
        Height = Math.Min(920, calisma.Height - 40);

        EscIleKapat = true;

        // The undo and redo buttons are built before the layout because OrtaPanel places them and
        // HepsiniCiz sets their enabled state.
        _geriDugme = KucukDugme("Geri al", PackIconKind.Undo, GeriAl, "Geri al (Ctrl+Z)");
        _ileriDugme = KucukDugme("Yinele", PackIconKind.Redo, Yinele, "Yinele (Ctrl+Y)");

        // Three columns, 250 px for adding items and layers, the remaining width for the preview
        // and 350 px for properties, over a bottom row sized to the action bar.
        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });
        kok.RowDefinitions.Add(new RowDefinition());
        kok.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        kok.Children.Add(SolPanel());
        var orta = OrtaPanel();
        Grid.SetColumn(orta, 1);
        kok.Children.Add(orta);
        var ayrac = new Border { BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(1, 0, 0, 0),
            Background = (Brush)FindResource("Yuzey") };
        var sagKaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _ozellikler };
        ayrac.Child = sagKaydirici;
        Grid.SetColumn(ayrac, 2);
        kok.Children.Add(ayrac);

        var alt = AltCubuk();
        Grid.SetRow(alt, 1);
        Grid.SetColumnSpan(alt, 3);
        kok.Children.Add(alt);

        Content = kok;

        // Önizleme etkileşimi
        _kagit.Child = null;
        // The overlay alone handles press, move and release; item visuals do not take hits, so
        // these three handlers drive all selection and dragging.
        _ust.MouseLeftButtonDown += Ust_FareBas;
        _ust.MouseMove += Ust_FareHareket;
        _ust.MouseLeftButtonUp += Ust_FareBirak;
        // When capture is lost by other means the drag mode is dropped, so later mouse moves stop
        // changing the item.
        _ust.LostMouseCapture += (_, _) => _mod = null;
        _kaydirici.PreviewMouseWheel += (_, e) =>
        {
            // Only a plain Ctrl, with no other modifier, zooms; each wheel notch scales by 1.15 in
            // or out.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            Yakinlas(e.Delta > 0 ? 1.15 : 1 / 1.15);
            e.Handled = true;
        };
        _katmanlar.SelectionChanged += (_, _) =>
        {
            // KatmanlariYenile sets SelectedItem under _sessiz; without this check that
            // programmatic selection would call Sec again.
            if (_sessiz) return;
            if (_katmanlar.SelectedItem is ListBoxItem li && li.Tag is EtiketAlani a) Sec(a);
        };

        // Runs before the window is shown so the preview and panels exist; the fit to screen must
        // wait for Loaded because ActualWidth is zero until layout.
        HepsiniCiz();

        Loaded += (_, _) =>
        {
            // Sigdir reads the scroll viewer's real size, which is known only here; focusing the
            // overlay next makes the keyboard shortcuts work at once.
            Sigdir();
            _ust.Focus();
        };
    }

    // ---------- Sol: öğe ekleme + katmanlar ----------

    private FrameworkElement SolPanel()
    {
        var ust = new StackPanel { Margin = new Thickness(14, 14, 14, 8) };
        ust.Children.Add(Baslik("Öğe ekle"));
        var izgara = new UniformGrid { Columns = 2 };
        // One add button per EtiketAlanTuru value, so any new enum member gets a button without
        // changes here; KisaAd gives its caption.
        foreach (EtiketAlanTuru t in Enum.GetValues<EtiketAlanTuru>())
        {
            var d = new IkonButon
            {
                Style = (Style)FindResource("BtnIkincil"),
                Metin = KisaAd(t),
                Ikon = EtiketCizici.Ikon(t),
                IkonBoyutu = 16,
                FontSize = 12,
                Padding = new Thickness(8, 4, 6, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Height = 34,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = EtiketCizici.Ad(t) + " ekle",
            };
            // The loop variable is captured per iteration, so each button adds its own type.
            d.Click += (_, _) => Ekle(t);
            izgara.Children.Add(d);
        }
        ust.Children.Add(izgara);
        // The layer list is docked below the add buttons and fills the remaining height of the
        // column.
        ust.Children.Add(Baslik("Katmanlar", new Thickness(0, 14, 0, 6)));
        ust.Children.Add(new TextBlock
        {
            Text = "Üstteki öğe önde basılır.",
            FontSize = 11,
            Foreground = (Brush)FindResource("MetinIkincil"),
            Margin = new Thickness(0, 0, 0, 6),
        });
        var govde = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        govde.Children.Add(ust);
        _katmanlar.Margin = new Thickness(8, 0, 8, 8);
        govde.Children.Add(_katmanlar);

        return new Border
        {
            BorderBrush = (Brush)FindResource("Kenar"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Background = (Brush)FindResource("Yuzey"),
            Child = govde,
        };
    }

    // ---------- Orta: önizleme ----------

    private FrameworkElement OrtaPanel()
    {
        // Üst çubuk
        var cubuk = new DockPanel { Margin = new Thickness(14, 10, 14, 10), LastChildFill = false };
        var yakin = new StackPanel { Orientation = Orientation.Horizontal };
        // Button steps of 1.25 differ from the 1.15 wheel step; both go through Yakinlas and are
        // clamped in ZoomAyarla.
        yakin.Children.Add(KucukDugme(null, PackIconKind.Minus, () => Yakinlas(1 / 1.25), "Uzaklaş (Ctrl + fare tekerleği)"));
        yakin.Children.Add(_zoomYazi);
        yakin.Children.Add(KucukDugme(null, PackIconKind.Plus, () => Yakinlas(1.25), "Yakınlaş"));
        yakin.Children.Add(KucukDugme("Sığdır", PackIconKind.FitToScreen, Sigdir, "Etiketi ekrana sığdır"));
        yakin.Children.Add(_izgara);
        yakin.Children.Add(_miknatis);
        // Toggling the grid redraws only the overlay, since grid lines live there and not on the
        // paper.
        _izgara.Checked += (_, _) => UstCiz();
        _izgara.Unchecked += (_, _) => UstCiz();
        DockPanel.SetDock(yakin, Dock.Left);
        cubuk.Children.Add(yakin);

        var geriIleri = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(geriIleri, Dock.Right);
        geriIleri.Children.Add(_geriDugme);
        geriIleri.Children.Add(_ileriDugme);
        cubuk.Children.Add(geriIleri);

        // Damalı zemin: önizlemenin "kağıt" olduğu hissi
        var damaliZemin = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        // A 16 px tile with two light 8 px squares on opposite corners forms a checkerboard behind
        // the paper.
        var acik = new SolidColorBrush(Color.FromRgb(227, 231, 238));
        var gg = new GeometryGroup();
        gg.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
        gg.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
        damaliZemin.Drawing = new GeometryDrawing(acik, null, gg);

        // Only the grid around the paper gets the checkerboard; the scaled paper grid sits centred
        // inside it.
        var masa = new Grid { Background = damaliZemin };
        var merkez = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LayoutTransform = _olcek,
        };
        merkez.Children.Add(_kagit);
        masa.Children.Add(merkez);
        // A click on the bare background, not on the paper or its children, clears the selection.
        masa.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == masa) Sec(null); };

        _kaydirici.Content = masa;
        _kaydirici.Background = new SolidColorBrush(Color.FromRgb(241, 244, 248));

        // Shortcut hint text; the bindings themselves are in OnPreviewKeyDown and Ust_FareBas.
        var ipucu = new TextBlock
        {
            Text = "Sürükle: taşı  •  Köşeler: boyutlandır  •  Oklar: 0,5 mm (Shift: 0,1 mm)  •  Ctrl+D: çoğalt  •  Del: sil  •  Ctrl+Z / Ctrl+Y",
            FontSize = 11.5,
            Foreground = (Brush)FindResource("MetinIkincil"),
            Margin = new Thickness(14, 6, 14, 8),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var ic = new DockPanel();
        DockPanel.SetDock(cubuk, Dock.Top);
        DockPanel.SetDock(ipucu, Dock.Bottom);
        ic.Children.Add(cubuk);
        ic.Children.Add(ipucu);
        ic.Children.Add(_kaydirici);
        return ic;
    }

    // ---------- Alt: simge çubuğu ----------

    private FrameworkElement AltCubuk()
    {
        // Docking the buttons on the right lets the product caption take the rest of the width and
        // trim with an ellipsis.
        var kok = new DockPanel { Margin = new Thickness(16, 10, 16, 12), LastChildFill = true };
        var sag = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(sag, Dock.Right);
        var vazgec = new IkonButon { Metin = "Vazgeç", Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 0, 8, 0) };
        vazgec.Click += (_, _) => Kapat();
        var kaydet = new IkonButon { Metin = "Şablonu kaydet", Ikon = PackIconKind.ContentSave, Style = (Style)FindResource("BtnBasari") };
        kaydet.Click += (_, _) => Kaydet();
        sag.Children.Add(vazgec);
        sag.Children.Add(kaydet);
        kok.Children.Add(sag);
        kok.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("MetinIkincil"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = "Önizleme ürünü: " + _veri!.Urun.Ad + "  —  " + Metin.ParaTl(_veri.Fiyat),
        });
        return new Border
        {
            BorderBrush = (Brush)FindResource("Kenar"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = (Brush)FindResource("Yuzey"),
            Child = kok,
        };
    }

    /// <summary>
    /// Shared builder for the small toolbar buttons; metin may be null for icon-only buttons such
    /// as zoom in and zoom out.
    /// </summary>
    private IkonButon KucukDugme(string? metin, PackIconKind ikon, Action islem, string ipucu)
    {
        var d = new IkonButon
        {
            Metin = metin,
            Ikon = ikon,
            ToolTip = ipucu,
            Style = (Style)FindResource("BtnHayalet"),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(2, 0, 2, 0),
        };
        d.Click += (_, _) => islem();
        return d;
    }

    private TextBlock Baslik(string metin, Thickness? kenar = null) => new()
    {
        Text = metin,
        FontWeight = FontWeights.SemiBold,
        FontSize = 14,
        Margin = kenar ?? new Thickness(0, 0, 0, 8),
    };

    /// <summary>
    /// Short captions for the add buttons; types not listed fall back to the full name from
    /// EtiketCizici.Ad.
    /// </summary>
    private static string KisaAd(EtiketAlanTuru t) => t switch
    {
        EtiketAlanTuru.Fiyat => "Fiyat",
        EtiketAlanTuru.EskiFiyat => "Eski fiyat",
        EtiketAlanTuru.BirimFiyat => "Birim fiyatı",
        EtiketAlanTuru.BarkodNo => "Barkod no",
        EtiketAlanTuru.Grup => "Grup",
        EtiketAlanTuru.Kdv => "KDV",
        EtiketAlanTuru.Logo => "Logo",
        EtiketAlanTuru.SabitMetin => "Yazı",
        EtiketAlanTuru.Kutu => "Kutu / bant",
        _ => EtiketCizici.Ad(t),
    };

    // ---------- Önizleme çizimi ----------

    private void HepsiniCiz()
    {
        // Full refresh order: item visuals first, then the overlay that sits on them, then the
        // layer list and property panel, which read the current selection.
        Ciz();
        UstCiz();
        KatmanlariYenile();
        PanelCiz();
        // Subtitle shows name and size, plus the column by row layout for A4 sheets or a note for
        // roll printers.
        AltBaslik = $"{Sablon.Ad}  ·  {Metin.Miktar((decimal)Sablon.Genislik)} × {Metin.Miktar((decimal)Sablon.Yukseklik)} mm" +
            (Sablon.Kagit == EtiketKagidi.A4 ? $"  ·  A4 {Sablon.Sutun}×{Sablon.Satir}" : "  ·  etiket yazıcısı");
        // Button states are set from the stacks here because undo and redo replace the template
        // and then call this method.
        _geriDugme.IsEnabled = _geri.Count > 0;
        _ileriDugme.IsEnabled = _ileri.Count > 0;
    }

    /// <summary>Tüm görselleri yeniden üretir (yalnız ölçü/font/kenarlık gibi toplu değişikliklerde).</summary>
    private void Ciz()
    {
        // The panel from EtiketCizici.Zemin carries the paper background and sets the canvas size,
        // so canvas and overlay take its Width and Height.
        var z = EtiketCizici.Zemin(Sablon);
        (_tuval.Parent as Panel)?.Children.Remove(_tuval);
        (_ust.Parent as Panel)?.Children.Remove(_ust);
        // Both canvases are detached from the old background first, because a WPF element can have
        // only one parent and adding them to the new panel would otherwise fail.
        _tuval.Children.Clear();
        _gorsel.Clear();
        // Overlay and canvas get the same size, so overlay coordinates match item positions one to
        // one.
        _tuval.Width = _ust.Width = z.Width;
        _tuval.Height = _ust.Height = z.Height;

        // Visuals are added in list order, so the last item in Sablon.Alanlar is painted on top,
        // which matches the layer list showing it first.
        foreach (var a in Sablon.Alanlar)
        {
            var g = Gorsel(a);
            _gorsel[a] = g;
            _tuval.Children.Add(g);
        }
        // Inserted at index 1 so the items sit above the first child of the background panel; this
        // needs that panel to hold at least one child.
        z.Children.Insert(1, _tuval);
        // The overlay is added last, so it stays above every item and gets every click.
        z.Children.Add(_ust);
        _kagit.Child = z;
    }

    /// <summary>Verilen öğenin görselini üretir ve konumlar.</summary>
    private FrameworkElement Gorsel(EtiketAlani a)
    {
        // When EtiketCizici.Oge returns null the item still gets an empty Border of its size, at
        // least 1 unit in each direction, so it keeps a place in the map and the canvas.
        var g = EtiketCizici.Oge(a, _veri!, true) ?? new Border
        {
            Width = Math.Max(1, EtiketCizici.Mm(a.Gen)),
            Height = Math.Max(1, EtiketCizici.Mm(a.Yuk)),
        };
        // Visuals never take mouse hits; the overlay rectangles do, and those carry the item in
        // their Tag.
        g.IsHitTestVisible = false;
        Canvas.SetLeft(g, EtiketCizici.Mm(a.X));
        Canvas.SetTop(g, EtiketCizici.Mm(a.Y));
        return g;
    }

    private void Yenile(EtiketAlani a)
    {
        // Does nothing for an item with no visual yet, for example one not drawn since the last
        // Ciz.
        if (!_gorsel.TryGetValue(a, out var eski)) return;
        // The new visual goes back at the same index, so the item keeps its place in the paint
        // order.
        var sira = _tuval.Children.IndexOf(eski);
        var yeni = Gorsel(a);
        _gorsel[a] = yeni;
        if (sira >= 0)
        {
            _tuval.Children.RemoveAt(sira);
            _tuval.Children.Insert(sira, yeni);
        }
    }

    private void Konumla(EtiketAlani a)
    {
        // Position-only update; it keeps the existing visual, which is cheaper than Yenile when
        // the size is unchanged.
        if (!_gorsel.TryGetValue(a, out var g)) return;
        Canvas.SetLeft(g, EtiketCizici.Mm(a.X));
        Canvas.SetTop(g, EtiketCizici.Mm(a.Y));
    }

    /// <summary>Seçim kutusu + tutamaçlar + kılavuz çizgileri (üstte kalan katman).</summary>
    private void UstCiz()
    {
        // The whole overlay is rebuilt on each call, so nothing from an earlier selection, zoom or
        // guide stays behind.
        _ust.Children.Clear();
        double gen = EtiketCizici.Mm(Sablon.Genislik), yuk = EtiketCizici.Mm(Sablon.Yukseklik);
        // The paper is scaled by _zoom, so a thickness of 1 / _zoom shows as one screen pixel; at
        // zoom 4 it is 0.25 units.
        double ince = 1 / _zoom;

        // Only integer mm positions are checked, so with a 1 mm step the lines at 5, 10, 15 mm
        // fall into the darker group; below zoom 3 the step is 5 mm and every line is darker.
        if (_izgara.IsChecked == true)
        {
            // 1 mm ızgara — görünür seviyeye göre; 5 mm çizgileri daha koyu
            var ana = new GeometryGroup();
            var ara = new GeometryGroup();
            // Lines start one step in and stop before the far edge, so the paper border itself
            // gets no grid line.
            double adim = _zoom < 3 ? 5 : 1;
            for (double x = adim; x < Sablon.Genislik; x += adim)
                (Math.Abs(x % 5) < 0.001 ? ara : ana).Children.Add(new LineGeometry(new Point(EtiketCizici.Mm(x), 0), new Point(EtiketCizici.Mm(x), yuk)));
            for (double y = adim; y < Sablon.Yukseklik; y += adim)
                (Math.Abs(y % 5) < 0.001 ? ara : ana).Children.Add(new LineGeometry(new Point(0, EtiketCizici.Mm(y)), new Point(gen, EtiketCizici.Mm(y))));
            // Both grid paths ignore hits, so the grid never blocks a click on an item outline.
            _ust.Children.Add(new System.Windows.Shapes.Path { Data = ana, Stroke = new SolidColorBrush(Color.FromArgb(28, 37, 99, 235)), StrokeThickness = ince, IsHitTestVisible = false });
            _ust.Children.Add(new System.Windows.Shapes.Path { Data = ara, Stroke = new SolidColorBrush(Color.FromArgb(55, 37, 99, 235)), StrokeThickness = ince, IsHitTestVisible = false });
        }

        // Tüm öğelerin sınırları: tıklama hedefi ve ince kesikli gri çizgi
        foreach (var a in Sablon.Alanlar)
        {
            // Each item gets a transparent outline that is the real click target; its size is at
            // least 4 screen pixels, so thin items such as lines can still be grabbed.
            var kutu = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(EtiketCizici.Mm(a.Gen), 4 * ince),
                Height = Math.Max(EtiketCizici.Mm(a.Yuk), 4 * ince),
                Fill = Brushes.Transparent,
                Tag = a,
                Cursor = Cursors.SizeAll,
                Stroke = new SolidColorBrush(Color.FromArgb(70, 100, 116, 139)),
                StrokeThickness = ince,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                ToolTip = EtiketCizici.Ad(a.Tur),
            };
            // Outlines are added in list order, so where items overlap the front item's outline is
            // on top and wins the click.
            Canvas.SetLeft(kutu, EtiketCizici.Mm(a.X));
            Canvas.SetTop(kutu, EtiketCizici.Mm(a.Y));
            _ust.Children.Add(kutu);
        }

        // The selection frame ignores hits, so clicks pass through to the item outline below and
        // start a move.
        if (_secili is { } s)
        {
            double x = EtiketCizici.Mm(s.X), y = EtiketCizici.Mm(s.Y);
            double sw = EtiketCizici.Mm(s.Gen), sh = EtiketCizici.Mm(s.Yuk);
            var kutu = new System.Windows.Shapes.Rectangle
            {
                Width = sw, Height = sh,
                Stroke = (Brush)FindResource("Birincil"), StrokeThickness = 2 * ince,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(kutu, x);
            Canvas.SetTop(kutu, y);
            _ust.Children.Add(kutu);

            // Tutamaçlar: büyüklükleri zoom'dan bağımsız 9 piksel görünür
            double t = 9 * ince;
            // Handles are added after all outlines, so they win hits over any item; their string
            // Tag is how Ust_FareBas tells a handle from an item.
            void Tutamac(string yon, double cx, double cy, Cursor imlec)
            {
                var r = new System.Windows.Shapes.Rectangle
                {
                    Width = t, Height = t,
                    Fill = Brushes.White,
                    Stroke = (Brush)FindResource("Birincil"),
                    StrokeThickness = 1.5 * ince,
                    Tag = yon,
                    Cursor = imlec,
                    RadiusX = 2 * ince,
                    RadiusY = 2 * ince,
                };
                // Each handle is centred on its corner or edge midpoint by moving it back by half
                // its size.
                Canvas.SetLeft(r, cx - t / 2);
                Canvas.SetTop(r, cy - t / 2);
                _ust.Children.Add(r);
            }
            // Handle names combine sol, sag, ust and alt, and Ust_FareHareket matches these parts
            // by substring to decide which edges move.
            Tutamac("sol-ust", x, y, Cursors.SizeNWSE);
            Tutamac("ust", x + sw / 2, y, Cursors.SizeNS);
            Tutamac("sag-ust", x + sw, y, Cursors.SizeNESW);
            Tutamac("sag", x + sw, y + sh / 2, Cursors.SizeWE);
            Tutamac("sag-alt", x + sw, y + sh, Cursors.SizeNWSE);
            Tutamac("alt", x + sw / 2, y + sh, Cursors.SizeNS);
            Tutamac("sol-alt", x, y + sh, Cursors.SizeNESW);
            Tutamac("sol", x, y + sh / 2, Cursors.SizeWE);
        }

        // Hizalama kılavuz çizgileri (mıknatıs)
        Brush pembe = new SolidColorBrush(Color.FromRgb(0xEC, 0x48, 0x99));
        // Guides are set by Kilavuz during a drag and hold mm values; they are converted to canvas
        // units here.
        if (_kilavuzX is { } kx)
            _ust.Children.Add(new System.Windows.Shapes.Line
            { X1 = EtiketCizici.Mm(kx), X2 = EtiketCizici.Mm(kx), Y1 = 0, Y2 = yuk, Stroke = pembe, StrokeThickness = ince, IsHitTestVisible = false });
        if (_kilavuzY is { } ky)
            _ust.Children.Add(new System.Windows.Shapes.Line
            { X1 = 0, X2 = gen, Y1 = EtiketCizici.Mm(ky), Y2 = EtiketCizici.Mm(ky), Stroke = pembe, StrokeThickness = ince, IsHitTestVisible = false });
    }

    private void KatmanlariYenile()
    {
        // Suppresses the SelectionChanged handler while items are rebuilt and the current
        // selection is restored.
        _sessiz = true;
        // Items are listed from the end of Sablon.Alanlar back to the start, so the first row is
        // the front item.
        _katmanlar.Items.Clear();
        // Listede üstteki öğe önde basılır.
        for (int i = Sablon.Alanlar.Count - 1; i >= 0; i--)
        {
            EtiketAlani a = Sablon.Alanlar[i];
            // Fixed text items show their text, with line breaks turned into spaces; other items,
            // or fixed text that is blank, show the type name.
            string yazi = a.Tur == EtiketAlanTuru.SabitMetin && !string.IsNullOrWhiteSpace(a.Metin)
                ? "Yazı: " + a.Metin.Replace('\n', ' ')
                : EtiketCizici.Ad(a.Tur);
            var item = new ListBoxItem
            {
                Tag = a,
                Padding = new Thickness(8, 5, 8, 5),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new PackIcon { Kind = EtiketCizici.Ikon(a.Tur), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = (Brush)FindResource("MetinIkincil") },
                        new TextBlock { Text = yazi, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180 },
                    },
                },
            };
            _katmanlar.Items.Add(item);
            // Matched by reference, so after undo or redo the row is selected only if _secili
            // points to an object of the new template.
            if (a == _secili) _katmanlar.SelectedItem = item;
        }
        _sessiz = false;
    }

    // ---------- Seçim / Zoom ----------

    private void Sec(EtiketAlani? a)
    {
        // Re-selecting the same item skips the redraw; this also keeps the second click of a
        // double click from rebuilding the panel.
        if (a == _secili) return;
        _secili = a;
        UstCiz();
        KatmanlariYenile();
        PanelCiz();
    }

    /// <summary>
    /// Factors multiply the current zoom, so three 1.25 steps from 4 give about 7.8; limits apply
    /// in ZoomAyarla.
    /// </summary>
    private void Yakinlas(double carpan) => ZoomAyarla(_zoom * carpan);

    private void ZoomAyarla(double z)
    {
        // Zoom is held between 0.5 and 16; at 16, for example, one pixel of overlay line becomes
        // 1/16 unit.
        _zoom = Math.Clamp(z, 0.5, 16);
        _olcek.ScaleX = _olcek.ScaleY = _zoom;
        // Margin and shadow are divided by the zoom because they are scaled with the paper; this
        // keeps them near 40 px, 18 px and 3 px on screen.
        _kagit.Margin = new Thickness(40 / _zoom);
        if (_kagit.Effect is DropShadowEffect g)
        {
            g.BlurRadius = 18 / _zoom;
            g.ShadowDepth = 3 / _zoom;
        }
        // Shown as a whole percentage with the sign first, so zoom 4 reads %400.
        _zoomYazi.Text = $"%{Math.Round(_zoom * 100)}";
        UstCiz();
    }

    private void Sigdir()
    {
        // Leaves 120 px of the viewport free around the paper after fitting.
        const double pay = 120;
        double gw = _kaydirici.ActualWidth > 0 ? _kaydirici.ActualWidth : 760;
        double gh = _kaydirici.ActualHeight > 0 ? _kaydirici.ActualHeight : 600;
        // The smaller of the width and height ratios wins, so the whole label is visible; a
        // viewport of 880 by 720 leaves 760 by 600 to fill.
        ZoomAyarla(Math.Min((gw - pay) / EtiketCizici.Mm(Sablon.Genislik), (gh - pay) / EtiketCizici.Mm(Sablon.Yukseklik)));
    }

    // ---------- Fare: seç / taşı / boyutlandır ----------

    private void Ust_FareBas(object sender, MouseButtonEventArgs e)
    {
        // The overlay takes focus on every press so arrow keys and Delete apply to the preview
        // even after a panel field had focus.
        _ust.Focus();
        // OriginalSource is the exact rectangle hit: a handle, an item outline, or the overlay
        // itself.
        var kaynak = e.OriginalSource as FrameworkElement;

        // Önce tutamaç — seçimi korur
        if (kaynak?.Tag is string yon && _secili is not null)
        {
            // A handle starts a resize in the direction named by its Tag and keeps the current
            // selection.
            _mod = yon;
        }
        else if (kaynak?.Tag is EtiketAlani a)
        {
            // Selecting first means _secili is set before the drag base is read below.
            Sec(a);
            _mod = "tasi";
            // Yazılı öğede çift tık: düzenleme kutusu
            if (e.ClickCount == 2 && EtiketCizici.YaziVar(a.Tur)) OdakYazi();
        }
        else
        {
            Sec(null);
            return;
        }

        // A click on empty overlay returned above, so from here _secili is non-null and the drag
        // base can be taken from it.
        _basNokta = e.GetPosition(_ust);
        // The start rectangle is the base for every following move, so the item follows the
        // pointer without rounding errors adding up.
        _basRect = (_secili!.X, _secili.Y, _secili.Gen, _secili.Yuk);
        _basJson = Json(); // geri al için başlangıç durumu; gerçekten değiştiyse kaydedilir
        // Capture keeps move and release events coming to the overlay even when the pointer leaves
        // it or the window.
        _ust.CaptureMouse();
        // Marking the event handled stops it bubbling to the background grid handler.
        e.Handled = true;
    }

    private void Ust_FareHareket(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless a drag started here and the overlay still holds capture.
        if (_mod is null || _secili is null || !_ust.IsMouseCaptured) return;
        Point p = e.GetPosition(_ust);
        // GetPosition works in the overlay's own unscaled space, so dividing by one mm in canvas
        // units turns the offset into mm whatever the zoom.
        double dx = (p.X - _basNokta.X) / EtiketCizici.Mm(1);
        double dy = (p.Y - _basNokta.Y) / EtiketCizici.Mm(1);
        // Alt basılıyken mıknatıs kapalı
        bool miknat = _miknatis.IsChecked == true && (Keyboard.Modifiers & ModifierKeys.Alt) == 0;

        var a = _secili;
        // Guides are cleared on every move and set again only when Kilavuz snaps this time.
        _kilavuzX = _kilavuzY = null;

        // Moving keeps the size; any other mode is a handle name and resizes.
        if (_mod == "tasi")
        {
            double x = _basRect.x + dx, y = _basRect.y + dy;
            // With snapping the position goes to the nearest 0.5 mm first, then Kilavuz may move
            // it onto a nearby edge or centre line, which wins over the grid step.
            if (miknat)
            {
                x = Yuvarla(x);
                y = Yuvarla(y);
                // Kenarlara ve ortaya yapış
                Kilavuz(ref x, a.Gen, true);
                // Snap searches are separate per axis, so an item can snap horizontally,
                // vertically, both or neither.
                Kilavuz(ref y, a.Yuk, false);
            }
            // Values are stored with two decimals, which keeps the serialized snapshots short and
            // stable for the change check on release.
            a.X = Math.Round(x, 2);
            a.Y = Math.Round(y, 2);
            // A move only changes the position, so the visual is shifted and not regenerated.
            Konumla(a);
        }
        else
        {
            // x2,y2 = sağ/alt kenar
            double x1 = _basRect.x, y1 = _basRect.y, x2 = _basRect.x + _basRect.g, y2 = _basRect.y + _basRect.h;
            // A corner handle name holds two parts, so both of its edges move; only the edges
            // named by the handle change.
            if (_mod.Contains("sol")) x1 = miknat ? Yuvarla(x1 + dx) : x1 + dx;
            if (_mod.Contains("sag")) x2 = miknat ? Yuvarla(x2 + dx) : x2 + dx;
            if (_mod.Contains("ust")) y1 = miknat ? Yuvarla(y1 + dy) : y1 + dy;
            if (_mod.Contains("alt")) y2 = miknat ? Yuvarla(y2 + dy) : y2 + dy;
            // Width stays at least 1 mm by pushing the dragged edge back: start x 10, width 20 and
            // a left-handle drag of +25 gives x1 35, which is reset to 29 for a width of 1.
            if (x2 - x1 < 1)
            {
                if (_mod.Contains("sol")) x1 = x2 - 1; else x2 = x1 + 1;
            }
            // Same 1 mm rule for height; a top-handle drag moves y1, every other case moves y2.
            if (y2 - y1 < 1)
            {
                if (_mod.Contains("ust")) y1 = y2 - 1; else y2 = y1 + 1;
            }
            a.X = Math.Round(x1, 2);
            a.Y = Math.Round(y1, 2);
            a.Gen = Math.Round(x2 - x1, 2);
            a.Yuk = Math.Round(y2 - y1, 2);
            // Resizing changes the item's layout, so the visual is regenerated rather than just
            // moved.
            Yenile(a);
        }
        // The overlay follows on every move, so the selection frame, handles and guides track the
        // item.
        UstCiz();
    }

    private void Ust_FareBirak(object sender, MouseButtonEventArgs e)
    {
        // A release with no drag running, such as after a click on empty overlay, does nothing.
        if (_mod is null) return;
        _mod = null;
        // Mode is cleared before capture is released, so the LostMouseCapture handler finds
        // nothing left to do.
        _ust.ReleaseMouseCapture();
        _kilavuzX = _kilavuzY = null;
        // Gerçekten bir şey değiştiyse: geri al kaydına at, paneli yenile
        if (_basJson is not null && _basJson != Json())
        {
            // The pre-drag snapshot becomes the undo step, so a plain click with no movement
            // leaves the history as it was.
            GeriyeEkle(_basJson);
            PanelCiz();
        }
        // Cleared so the next drag takes its own snapshot.
        _basJson = null;
        UstCiz();
    }

    /// <summary>
    /// Rounds to the nearest 0.5 mm with halves away from zero: 2.25 becomes 2.5, 2.2 becomes 2.0
    /// and -2.25 becomes -2.5.
    /// </summary>
    private static double Yuvarla(double mm) => Math.Round(mm * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>
    /// Öğenin sol/orta/sağ (veya üst/orta/alt) kenarını diğer öğelerin ve kağıdın
    /// aynı çizgisine getirir. Konuma en yakın çizgi seçilir.
    /// </summary>
    private void Kilavuz(ref double konum, double boy, bool yatay)
    {
        // Hedefler: kağıdın kenarı/ortası ve diğer öğelerin kenarı/ortası
        var hedefler = new List<double> { 0, (yatay ? Sablon.Genislik : Sablon.Yukseklik) / 2, yatay ? Sablon.Genislik : Sablon.Yukseklik };
        // Only items other than the selected one are targets, so an item never snaps to itself.
        foreach (var o in Sablon.Alanlar.Where(o => o != _secili))
        {
            // Each other item adds its start, middle and end on this axis, giving three targets
            // per item next to the three of the paper.
            double p = yatay ? o.X : o.Y, b = yatay ? o.Gen : o.Yuk;
            hedefler.Add(p);
            hedefler.Add(p + b / 2);
            hedefler.Add(p + b);
        }
        // En az 0,4 mm yakalama mesafesi
        double nokta = Math.Max(0.4, 6 / EtiketCizici.Mm(1) / _zoom);
        // hedef is the new position; cizgi is the line that was matched, kept apart because the
        // item may have matched it with its middle or far edge.
        double? hedef = null;
        double en = double.MaxValue, cizgi = 0;
        // Every target is tried against the item's start, middle and end; on a 100 mm paper an
        // item 20 mm wide at 39.8 has its middle at 49.8, 0.2 mm from the paper centre, so it
        // moves to 40 with a guide at 50.
        foreach (double h in hedefler)
            foreach (double o in new[] { 0, boy / 2, boy })
            {
                double fark = Math.Abs(konum + o - h);
                // Only matches closer than the snap distance count; the strict comparison means
                // the first of two equally close matches is kept.
                if (fark < nokta && fark < en)
                {
                    en = fark;
                    // Subtracting the offset puts the matching part of the item exactly on the
                    // target line.
                    hedef = h - o;
                    // Kılavuz, yakalanan çizginin konumunda çizilir
                    cizgi = h;
                }
            }
        // With no target in range the position keeps its grid rounding and no guide is drawn.
        if (hedef is null) return;
        konum = hedef.Value;
        // The guide field for this axis is set here and drawn by the next UstCiz.
        if (yatay) _kilavuzX = cizgi; else _kilavuzY = cizgi;
    }

    // ---------- Klavye kısayolları ----------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Tested as a flag, so Ctrl combined with other modifiers still counts as Ctrl here.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Ctrl+S her zaman çalışır (düzenleme kutusundayken bile)
        if (ctrl && e.Key == Key.S)
        {
            // Save is handled before the text-box check, so it works while typing in a panel
            // field.
            e.Handled = true;
            Kaydet();
            return;
        }

        // When a text box or combo box has focus, undo, redo, Delete and arrows go to that
        // control, so typing and caret moves are not taken over.
        bool yaziKutusu = Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem;
        // Every shortcut below needs the focus outside those edit controls.
        if (!yaziKutusu)
        {
            // Ctrl+Z and Ctrl+Y work with no selection, since undo and redo act on the whole
            // template.
            if (ctrl && e.Key == Key.Z) { e.Handled = true; GeriAl(); return; }
            if (ctrl && e.Key == Key.Y) { e.Handled = true; Yinele(); return; }

            // Duplicate, delete and nudge need a selected item.
            if (_secili is not null)
            {
                if (ctrl && e.Key == Key.D) { e.Handled = true; Cogalt(); return; }
                if (e.Key == Key.Delete) { e.Handled = true; Sil(); return; }

                // Shift gives fine 0.1 mm steps; otherwise each key press moves 0.5 mm.
                double adim = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.1 : 0.5;
                // Left and right set dx and up and down set dy; any other key leaves both zero and
                // falls through to the base handler.
                double dx = e.Key == Key.Left ? -adim : e.Key == Key.Right ? adim : 0;
                double dy = e.Key == Key.Up ? -adim : e.Key == Key.Down ? adim : 0;
                if (dx != 0 || dy != 0)
                {
                    e.Handled = true;
                    // The shared key ok merges a run of quick arrow presses into one undo step:
                    // five quick presses undo back to the position before the first one.
                    Kayit("ok");
                    _secili.X = Math.Round(_secili.X + dx, 2);
                    _secili.Y = Math.Round(_secili.Y + dy, 2);
                    Konumla(_secili);
                    UstCiz();
                    PanelCiz();
                    return;
                }
            }
        }
        // Keys not handled above, such as Esc, go on to the base window handling.
        base.OnPreviewKeyDown(e);
    }

    private void OdakYazi()
    {
        // Panel yeniden çizildikten sonra yazı kutusuna odaklan
        Dispatcher.BeginInvoke(() =>
        {
            // Looks for the field tagged metin by Yazi among the panel's direct children; running
            // at Input priority lets the current mouse handler finish before focus moves there.
            var kutu = _ozellikler.Children.OfType<FrameworkElement>().FirstOrDefault(x => x.Tag as string == "metin") as TextBox;
            if (kutu is not null) { kutu.Focus(); kutu.SelectAll(); }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // ---------- Geri al / Yinele / Çoğalt / Sil ----------

    private string Json() => JsonSerializer.Serialize(Sablon, RpcSabitleri.Json);

    /// <summary>
    /// With a key, a change within 1.5 s of the last change with the same key creates no new
    /// snapshot, and the earlier one stays the undo point for the whole run.
    /// </summary>
    private void Kayit(string? anahtar = null)
    {
        // Local time is used only to measure the gap between edits.
        var simdi = DateTime.Now;
        // A null key never merges, so commands such as delete, duplicate and reorder each get
        // their own undo step.
        if (anahtar is not null && anahtar == _sonAnahtar && (simdi - _sonZaman).TotalSeconds < 1.5)
        {
            _sonZaman = simdi;
            _degisti = true;
            return;
        }
        // GeriyeEkle clears _sonAnahtar, so the key must be stored after it, as the next line
        // does, or merging would never happen.
        GeriyeEkle(Json());
        // The window slides: each merged edit above refreshes the time, so steady typing keeps
        // merging into the same step.
        _sonAnahtar = anahtar;
        _sonZaman = simdi;
    }

    /// <summary>
    /// Pushes one snapshot taken before a change; callers make the change after this call.
    /// </summary>
    private void GeriyeEkle(string json)
    {
        _geri.Add(json);
        // Past 200 snapshots the oldest is dropped, so the undo depth never exceeds 200.
        if (_geri.Count > 200) _geri.RemoveAt(0);
        // A new change starts a new branch, so the redo history is dropped.
        _ileri.Clear();
        // Resetting the key keeps a drag's undo step from merging with the next keyed edit.
        _sonAnahtar = null;
        _degisti = true;
        _geriDugme.IsEnabled = true;
        _ileriDugme.IsEnabled = false;
    }

    /// <summary>
    /// Undo saves the current state for redo, loads the newest snapshot and removes it; Yinele is
    /// the mirror image.
    /// </summary>
    private void GeriAl()
    {
        if (_geri.Count == 0) return;
        // The redo snapshot is taken before Yukle replaces Sablon, so it holds the state being
        // left.
        _ileri.Add(Json());
        Yukle(_geri[^1]);
        _geri.RemoveAt(_geri.Count - 1);
        // A full redraw is required because Yukle replaced the template object, and every visual
        // in _gorsel belongs to the old items.
        HepsiniCiz();
    }

    private void Yinele()
    {
        if (_ileri.Count == 0) return;
        _geri.Add(Json());
        Yukle(_ileri[^1]);
        _ileri.RemoveAt(_ileri.Count - 1);
        HepsiniCiz();
    }

    /// <summary>
    /// Deserializing makes new item objects, so the selection is carried over by list index rather
    /// than by reference.
    /// </summary>
    private void Yukle(string json)
    {
        // The index is taken from the old template before the swap; -1 means nothing was selected.
        int i = _secili is null ? -1 : Sablon.Alanlar.IndexOf(_secili);
        Sablon = JsonSerializer.Deserialize<EtiketSablonu>(json, RpcSabitleri.Json)!;
        // If the loaded template has fewer items, the selection is cleared instead of pointing at
        // a missing entry.
        _secili = i >= 0 && i < Sablon.Alanlar.Count ? Sablon.Alanlar[i] : null;
        _sonAnahtar = null;
        _degisti = true;
    }

    /// <summary>
    /// Yeni öğeyi türüne uygun boyut ve biçimle etiketin ortasına ekler
    /// (kutu/bant en arkaya, sol üst köşeye).
    /// </summary>
    private void Ekle(EtiketAlanTuru t)
    {
        // The snapshot before the new item is added becomes the undo step, with no merge key.
        Kayit(null);
        // The default sizes below come from the paper size: on a 40 by 30 mm label a price item
        // gets 24 by 10.5 mm.
        double w = Sablon.Genislik, h = Sablon.Yukseklik;
        var a = new EtiketAlani { Tur = t, YaziBoyutu = 9 };
        (a.Gen, a.Yuk) = t switch
        {
            EtiketAlanTuru.UrunAdi => (w - 4, Math.Min(10, h * 0.25)),
            EtiketAlanTuru.Fiyat => (w * 0.6, h * 0.35),
            EtiketAlanTuru.EskiFiyat => (w * 0.35, h * 0.2),
            EtiketAlanTuru.BirimFiyat => (w * 0.40, Math.Min(8, h * 0.2)),
            EtiketAlanTuru.Barkod => (Math.Min(w - 4, 40), Math.Min(12, h * 0.35)),
            EtiketAlanTuru.Logo => (Math.Min(20, w * 0.30), Math.Min(12, h * 0.30)),
            EtiketAlanTuru.Kutu => (w, Math.Min(9, h * 0.25)),
            EtiketAlanTuru.Cizgi => (w - 4, 2.0),
            _ => (w * 0.50, Math.Min(5.0, h * 0.15)),
        };
        // Per-type styling; Hiza 2 on prices is the third option, right, of the alignment segments
        // in HizaSatiri.
        switch (t)
        {
            case EtiketAlanTuru.UrunAdi: a.Kalin = true; a.YaziBoyutu = 10; a.SatirSayisi = 2; break;
            case EtiketAlanTuru.Fiyat: a.Kalin = true; a.YaziBoyutu = 28; a.Hiza = 2; a.YaziTipi = "Bahnschrift"; break;
            case EtiketAlanTuru.EskiFiyat: a.YaziBoyutu = 14; a.YaziTipi = "Bahnschrift"; a.Renk = "#555555"; break;
            case EtiketAlanTuru.BirimFiyat: a.YaziBoyutu = 7; a.SatirSayisi = 2; a.Metin = "Birim fiyatı: "; break;
            case EtiketAlanTuru.Barkod: a.YaziBoyutu = 7; break;
            case EtiketAlanTuru.Kdv: a.Metin = "KDV dahil "; a.YaziBoyutu = 7; break;
            case EtiketAlanTuru.SabitMetin: a.Metin = "YENİ YAZI"; a.Kalin = true; break;
            case EtiketAlanTuru.Kutu: a.ZeminRengi = "#D32F2F"; a.Renk = "#00000000"; a.Kalinlik = 0; break;
            case EtiketAlanTuru.Cizgi: a.Renk = "#111111"; a.Kalinlik = 0.4; break;
        }
        // At least 2 mm wide and 1 mm high after rounding to 0.1 mm, so tiny labels still give a
        // usable item.
        a.Gen = Math.Round(Math.Max(2, a.Gen), 1);
        a.Yuk = Math.Round(Math.Max(1, a.Yuk), 1);
        // Centred and snapped to 0.5 mm, so on a 40 by 30 label a 24 by 10.5 price lands at x 8
        // and y 9.75 rounded to 10; boxes go to the top-left corner.
        a.X = t == EtiketAlanTuru.Kutu ? 0 : Yuvarla((w - a.Gen) / 2);
        a.Y = t == EtiketAlanTuru.Kutu ? 0 : Yuvarla((h - a.Yuk) / 2);
        // Boxes go to index 0, the back, so they act as a background band behind existing text;
        // every other type goes to the front.
        if (t == EtiketAlanTuru.Kutu) Sablon.Alanlar.Insert(0, a); else Sablon.Alanlar.Add(a);
        _secili = a;
        HepsiniCiz();
        _ust.Focus(); // Del/çoğalt kısayolu çalışsın diye önizleme odakta kalsın
    }

    /// <summary>
    /// Records an unkeyed undo step, removes the item and clears the selection, so the panel
    /// switches to the template settings.
    /// </summary>
    private void Sil()
    {
        if (_secili is null) return;
        Kayit();
        // Removal is by reference, so this is the selected object itself and not an equal-looking
        // copy.
        Sablon.Alanlar.Remove(_secili);
        _secili = null;
        HepsiniCiz();
    }

    /// <summary>
    /// Copies the selected item, offsets it 2 mm right and down, and selects the copy.
    /// </summary>
    private void Cogalt()
    {
        if (_secili is null) return;
        Kayit();
        // A JSON round trip with the same options gives an independent object, so editing the copy
        // does not touch the original.
        var e = JsonSerializer.Deserialize<EtiketAlani>(JsonSerializer.Serialize(_secili, RpcSabitleri.Json), RpcSabitleri.Json)!;
        // The offset is capped so the copy starts at least 1 mm inside the label's right and
        // bottom edges.
        e.X = Math.Min(Sablon.Genislik - 1, e.X + 2);
        e.Y = Math.Min(Sablon.Yukseklik - 1, e.Y + 2);
        // Placed right after the original, so the copy is exactly one layer in front of it.
        Sablon.Alanlar.Insert(Sablon.Alanlar.IndexOf(_secili) + 1, e);
        _secili = e;
        HepsiniCiz();
    }

    /// <summary>
    /// yon -2 sends to the back at index 0, 2 brings to the front at the last index, and -1 or 1
    /// moves one step; with three items, index 1 and yon 1 go to index 2.
    /// </summary>
    private void Sira(int yon)
    {
        if (_secili is null) return;
        int i = Sablon.Alanlar.IndexOf(_secili);
        var hedef = yon == -2 ? 0 : yon == 2 ? Sablon.Alanlar.Count - 1 : i + yon;
        // Moves that fall outside the list or change nothing return before any undo step is
        // recorded.
        if (hedef < 0 || hedef >= Sablon.Alanlar.Count || hedef == i) return;
        Kayit();
        Sablon.Alanlar.RemoveAt(i);
        // The same object is reinserted, so _secili stays valid; HepsiniCiz then rebuilds the
        // paint order and the layer list.
        Sablon.Alanlar.Insert(hedef, _secili);
        HepsiniCiz();
    }

    /// <summary>
    /// Aligns the selected item to the label, not to other items; tamgen also stretches it to the
    /// full label width.
    /// </summary>
    private void EtiketeHizala(string nasil)
    {
        if (_secili is null) return;
        Kayit();
        var a = _secili;
        switch (nasil)
        {
            case "sol": a.X = 0; break;
            // Centring rounds to 0.01 mm: a 24 mm item on a 40 mm label gets x 8.
            case "yatay": a.X = Math.Round((Sablon.Genislik - a.Gen) / 2, 2); break;
            case "sag": a.X = Math.Round(Sablon.Genislik - a.Gen, 2); break;
            case "ust": a.Y = 0; break;
            case "dikey": a.Y = Math.Round((Sablon.Yukseklik - a.Yuk) / 2, 2); break;
            case "alt": a.Y = Math.Round(Sablon.Yukseklik - a.Yuk, 2); break;
            case "tamgen": a.X = 0; a.Gen = Sablon.Genislik; break;
        }
        // Yenile rather than Konumla, because tamgen changes the width and the visual must be
        // rebuilt.
        Yenile(a);
        UstCiz();
        PanelCiz();
    }

    // ---------- Özellik paneli ----------

    private void Degistir(string anahtar, Action islem, bool tamCiz = false)
    {
        // Central path for property-panel edits: ignored while the panel is being built, else
        // snapshot, apply, then redraw.
        if (_sessiz) return;
        // The key merges quick repeated edits of one field, such as typing in one number box, into
        // a single undo step.
        Kayit(anahtar);
        islem();
        // Template-wide edits and edits with no selection rebuild every visual; otherwise only the
        // selected item is regenerated.
        if (tamCiz || _secili is null) Ciz();
        else Yenile(_secili);
        // The property panel is not rebuilt here, so a field being typed in keeps its focus and
        // caret.
        UstCiz();
    }

    /// <summary>
    /// Shows the template settings when nothing is selected, otherwise the panel for the selected
    /// item.
    /// </summary>
    private void PanelCiz()
    {
        // Guards against change events raised by controls while they are created and filled.
        _sessiz = true;
        _ozellikler.Children.Clear();
        if (_secili is null) SablonPaneli(); else AlanPaneli(_secili);
        _sessiz = false;
    }

    /// <summary>
    /// Overload used by the panel builders; the other Ekle adds a template item.
    /// </summary>
    private void Ekle(UIElement e) => _ozellikler.Children.Add(e);

    /// <summary>
    /// The first heading in the panel gets no top margin; later ones get 10.
    /// </summary>
    private void Bolum(string baslik) => Ekle(new TextBlock
    {
        Text = baslik.ToUpper(Metin.Tr),
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Foreground = (Brush)FindResource("MetinIkincil"),
        Margin = new Thickness(0, _ozellikler.Children.Count == 0 ? 0 : 10, 0, 8),
    });

    /// <summary>
    /// At most two decimals, dropping trailing zeros: 2.499 becomes 2.5 and 3.0 shows as 3, with
    /// the decimal separator taken from Metin.Tr.
    /// </summary>
    private static string Bicim(double d) => Math.Round(d, 2).ToString("0.##", Metin.Tr);

    /// <summary>
    /// A number field whose setter runs only for parsable input inside min and max; other text
    /// stays in the box but changes nothing.
    /// </summary>
    private TextBox Sayi(string ipucu, double deger, Action<double> ata, double min, double max,
        string anahtar, double adim = 0.5, bool tamCiz = false)
    {
        // The value is formatted before the handler is attached, so filling the box causes no
        // edit.
        var t = new TextBox { Text = Bicim(deger), Margin = new Thickness(0, 0, 10, 12) };
        HintAssist.SetHint(t, ipucu);
        t.TextChanged += (_, _) =>
        {
            if (_sessiz) return;
            // Out-of-range values are ignored: typing 0 into a width field with a minimum of 1
            // leaves the old width until a valid number is entered.
            if (Metin.SayiCoz(t.Text, out var d) && (double)d >= min && (double)d <= max)
                Degistir(anahtar, () => ata((double)d), tamCiz);
        };
        // The wheel changes the value only while this box has keyboard focus, so scrolling the
        // panel does not alter fields by accident.
        t.PreviewMouseWheel += (_, e) =>
        {
            if (!t.IsKeyboardFocusWithin) return;
            // One adim per notch, clamped to the range: at 299.5 with a step of 1 and a maximum of
            // 300, scrolling up gives 300.
            double d = Math.Clamp((double)Metin.Sayi(t.Text) + (e.Delta > 0 ? adim : -adim), min, max);
            // Setting Text fires TextChanged, which applies the new value through Degistir.
            t.Text = Bicim(d);
            t.CaretIndex = t.Text.Length;
            e.Handled = true;
        };
        // Selecting all on focus lets a typed value replace the old one.
        t.GotKeyboardFocus += (_, _) => t.SelectAll();
        return t;
    }

    /// <summary>
    /// Lays out two fields side by side; callers pass an empty FrameworkElement to fill an unused
    /// cell.
    /// </summary>
    private UniformGrid Ikili(params UIElement[] ogeler)
    {
        var g = new UniformGrid { Columns = 2 };
        foreach (var e in ogeler) g.Children.Add(e);
        return g;
    }

    /// <summary>
    /// Swatches offered by RenkSec, in the same upper-case hex form that chip selection compares
    /// against.
    /// </summary>
    private static readonly string[] Palet =
    [
        "#000000", "#333333", "#666666", "#9E9E9E", "#FFFFFF", "#D32F2F", "#E91E63", "#F57C00",
        "#FBC02D", "#FFF59D", "#2E7D32", "#66BB6A", "#1565C0", "#42A5F5", "#6A1B9A", "#795548",
    ];

    /// <summary>
    /// Fonts offered in the editable font box; other names can be typed.
    /// </summary>
    private static readonly string[] YaziTipleri =
        ["Segoe UI", "Bahnschrift", "Arial", "Arial Black", "Arial Narrow", "Calibri", "Tahoma", "Verdana", "Impact", "Georgia", "Times New Roman", "Consolas"];

    /// <summary>
    /// Edits the old price of the preview data, not the template, so it creates no undo step and
    /// does not set _degisti.
    /// </summary>
    private void EskiFiyatKutusu()
    {
        // Shows the current old price, or an empty box when there is none.
        var t = new TextBox { Text = EskiFiyat is { } ? Metin.Para(EskiFiyat.Value) : "", Margin = new Thickness(0, 0, 0, 6), FontSize = 15, FontWeight = FontWeights.SemiBold };
        HintAssist.SetHint(t, _gercekUrun ? "Eski fiyat (₺) — bu ürün için" : "Eski fiyat (₺) — örnek önizleme için");
        t.TextChanged += (_, _) =>
        {
            if (_sessiz) return;
            // Unparsable, zero or negative input means no old price.
            decimal? yeni = Metin.SayiCoz(t.Text, out var d) && d > 0 ? d : null;
            // Matching the stored value stops rebuilding the data for changes that do not alter
            // it, such as reformatting the same number.
            if (yeni == _veri!.EskiFiyat) return;
            // A new data object keeps the product and price and carries only the new old price;
            // later reads of EskiFiyat see this object.
            _veri = new EtiketVerisi { Urun = _veri.Urun, Fiyat = _veri.Fiyat, EskiFiyat = yeni };
            EskiFiyatDegisti = true;
            // Only old-price items depend on this value, so only they are regenerated.
            foreach (var a in Sablon.Alanlar.Where(x => x.Tur == EtiketAlanTuru.EskiFiyat)) Yenile(a);
        };
        Ekle(t);
        Ekle(Not(_gercekUrun
            ? $"\"{_veri!.Urun.Ad}\" ürününün eski fiyatı; etiket listesindeki \"Eski fiyat\" sütununa da yazılır. Silerseniz eski fiyat basılmaz. Diğer ürünlerin eski fiyatı listeden girilir."
            : "Listede ürün yok; bu değer yalnızca önizlemeyi değiştirir. Ürünlerin eski fiyatı etiket listesindeki \"Eski fiyat\" sütunundan girilir; boş bırakılan üründe basılmaz."));
    }

    /// <summary>
    /// A text field bound to one item property; multi-line mode accepts Enter and grows up to 90
    /// px.
    /// </summary>
    private TextBox Yazi(string ipucu, string? deger, Action<string> ata, string anahtar, bool cokSatir = false, bool tamCiz = false)
    {
        // The metin tag is what OdakYazi looks for when a text item is double-clicked.
        var t = new TextBox { Text = deger ?? "", Margin = new Thickness(0, 0, 0, 12), Tag = "metin" };
        if (cokSatir)
        {
            t.AcceptsReturn = true;
            t.TextWrapping = TextWrapping.Wrap;
            t.MaxHeight = 90;
        }
        HintAssist.SetHint(t, ipucu);
        t.TextChanged += (_, _) =>
        {
            if (_sessiz) return;
            // Each keystroke is applied at once and merged under the field's key.
            Degistir(anahtar, () => ata(t.Text), tamCiz);
            // The layer list shows fixed text, so it is refreshed to follow the typed text.
            KatmanlariYenile();
        };
        return t;
    }

    /// <summary>
    /// A check box edit; its undo key includes the label, so quick toggles of one box merge but
    /// toggles of different boxes stay separate steps.
    /// </summary>
    private CheckBox Anahtar(string metin, bool deger, Action<bool> ata, string? ipucu = null)
    {
        var c = new CheckBox { Content = metin, IsChecked = deger, Margin = new Thickness(0, 0, 0, 8), ToolTip = ipucu };
        // Checked and Unchecked share one key, so quick on-off-on toggling becomes one undo step.
        c.Checked += (_, _) => Degistir("chk-" + metin, () => ata(true));
        c.Unchecked += (_, _) => Degistir("chk-" + metin, () => ata(false));
        return c;
    }

    /// <summary>
    /// A drop-down of name and value pairs; the selected index maps back to the value in the same
    /// list.
    /// </summary>
    private ComboBox Secim<TDeger>(string ipucu, IEnumerable<(string Ad, TDeger Deger)> secenekler, TDeger secili, Action<TDeger> ata, bool tamCiz = false, bool paneliYenile = false)
    {
        // Materialised once so the index used in the handler matches the order shown.
        var liste = secenekler.ToList();
        // A current value not in the list gives index -1, so nothing is shown as selected.
        var c = new ComboBox
        {
            ItemsSource = liste.Select(x => x.Ad).ToList(),
            SelectedIndex = liste.FindIndex(x => Equals(x.Deger, secili)),
            Margin = new Thickness(0, 0, 0, 12),
        };
        HintAssist.SetHint(c, ipucu);
        c.SelectionChanged += (_, _) =>
        {
            // Index -1, which happens when the list has no selection, is not applied.
            if (_sessiz || c.SelectedIndex < 0) return;
            Degistir("sec-" + ipucu, () => ata(liste[c.SelectedIndex].Deger), tamCiz);
            // Deferred rebuild, because rebuilding the panel now would remove this ComboBox while
            // its own event is running; the new panel can then show fields that depend on the
            // choice.
            if (paneliYenile)
                Dispatcher.BeginInvoke(PanelCiz);
        };
        return c;
    }

    /// <summary>Simgeli segmentli seçim (ör. hizalama); seçilen seçeneğin sırası atanır.</summary>
    private FrameworkElement Segmentler(string baslik, (PackIconKind I, string Ad)[] secenekler, int secili, Action<int> ata)
    {
        // Each option is a radio button in a style from the app resources; checking one stores its
        // index.
        var govde = new StackPanel { Margin = new Thickness(0, 0, 14, 12) };
        govde.Children.Add(new TextBlock { Text = baslik, FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 0, 0, 4) });
        var kapsul = new Border { Style = (Style)FindResource("SegmentKutusu"), HorizontalAlignment = HorizontalAlignment.Left };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call, so the horizontal and vertical segments, and any other
        // segment rows, do not uncheck each other.
        string grup = "seg" + Guid.NewGuid().ToString("N");
        for (int i = 0; i < secenekler.Length; i++)
        {
            var d = new RadioButton
            {
                Style = (Style)FindResource("Segment"),
                GroupName = grup,
                IsChecked = i == secili,
                Padding = new Thickness(9, 5, 9, 5),
                ToolTip = secenekler[i].Ad,
            };
            d.Content = new PackIcon { Kind = secenekler[i].I, Width = 17, Height = 17 };
            // The index is copied per iteration so each button sends its own value.
            int deger = i;
            // Building with IsChecked set fires Checked before this handler is attached, so only
            // user choices reach Degistir.
            d.Checked += (_, _) => Degistir("seg-" + baslik, () => ata(deger));
            panel.Children.Add(d);
        }
        kapsul.Child = panel;
        govde.Children.Add(kapsul);
        return govde;
    }

    /// <summary>
    /// Colour picker made of palette chips, an optional transparent chip and a hex box; the chosen
    /// value goes to ata in upper-case hex, or null for transparent.
    /// </summary>
    private FrameworkElement RenkSec(string baslik, string? deger, Action<string?> ata, bool bosOlabilir, bool tamCiz = false)
    {
        var govde = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        govde.Children.Add(new TextBlock { Text = baslik, FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 0, 0, 5) });
        var renkler = new WrapPanel();
        // Upper-cased once so chips match whatever case the stored colour uses.
        string mevcut = (deger ?? "").ToUpperInvariant();

        // Builds one chip; null stands for no colour and counts as selected when the value is null
        // or fully transparent #00000000.
        Border Chip(string? renk)
        {
            bool secili = renk is null ? deger is null || mevcut == "#00000000" : mevcut == renk;
            var c = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 5, 5),
                Cursor = Cursors.Hand,
                Background = renk is null ? Brushes.White : EtiketCizici.Firca(renk),
                ToolTip = renk ?? "Renk yok (saydam)",
                BorderBrush = secili ? (Brush)FindResource("Birincil") : (Brush)FindResource("KenarKoyu"),
                BorderThickness = new Thickness(secili ? 2.5 : 1),
            };
            if (renk is null)
            {
                // Renk yok / saydam: kırmızı çapraz çizgi
                c.Child = new System.Windows.Shapes.Line { X1 = 3, Y1 = 17, X2 = 17, Y2 = 3, Stroke = Brushes.Red, StrokeThickness = 1.5 };
            }
            // The random part in the key means no two chip clicks ever merge, so each colour
            // choice is its own undo step; the panel is rebuilt to move the highlight.
            c.MouseLeftButtonUp += (_, _) => { Degistir("renk-" + baslik + Guid.NewGuid(), () => ata(renk), tamCiz); PanelCiz(); };
            return c;
        }

        // The transparent chip is offered only where the property may be empty.
        if (bosOlabilir) renkler.Children.Add(Chip(null));
        foreach (var k in Palet) renkler.Children.Add(Chip(k));
        // Transparent or empty values show as a blank box, because #00000000 is not a colour to
        // type over.
        var hex = new TextBox { Text = deger is null || deger == "#00000000" ? "" : deger, Width = 96, FontSize = 12, Margin = new Thickness(0, 0, 0, 4), VerticalAlignment = VerticalAlignment.Center };
        HintAssist.SetHint(hex, "#RRGGBB");
        hex.TextChanged += (_, _) =>
        {
            var m = hex.Text.Trim();
            // Only 7 or 9 character text that EtiketCizici.Firca accepts is applied, so partial
            // input such as #FF0 changes nothing.
            if (_sessiz || m.Length is not (7 or 9) || EtiketCizici.Firca(m) is null) return;
            // Stored in upper case so the chips recognise it: #ff0000 is stored as #FF0000 and
            // marks the red chip.
            Degistir("hex-" + baslik, () => ata(m.ToUpperInvariant()), tamCiz);
        };
        renkler.Children.Add(hex);
        govde.Children.Add(renkler);
        return govde;
    }

    // ----- Şablon paneli -----

    private void SablonPaneli()
    {
        // Shorter local alias; the handlers below capture this object, so after undo or redo
        // replaces Sablon the panel must be rebuilt, which HepsiniCiz does.
        var s = Sablon;
        Ekle(new TextBlock { Text = "Şablon ayarları", FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        Ekle(new TextBlock { Text = "Bir öğeyi düzenlemek için etiket üzerinde tıklayın.", FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap });

        var ad = new TextBox { Text = s.Ad, Margin = new Thickness(0, 0, 0, 12) };
        HintAssist.SetHint(ad, "Şablon adı");
        // The name edit bypasses Degistir because no drawing depends on it; it still records undo
        // under the key ad.
        ad.TextChanged += (_, _) =>
        {
            if (_sessiz) return;
            Kayit("ad");
            s.Ad = ad.Text;
            // Only the name is shown here; the full subtitle with size returns on the next
            // HepsiniCiz.
            AltBaslik = s.Ad;
        };
        Ekle(ad);

        Bolum("Kağıt ve ölçü");
        // Picking a preset size is a single unkeyed step that may also rescale all items.
        var olcu = new ComboBox { ItemsSource = HazirEtiketler.Olculer, Margin = new Thickness(0, 0, 0, 8) };
        HintAssist.SetHint(olcu, "Hazır ölçü seç");
        // Checked by default, so items follow the new size unless the user turns it off.
        var uydur = new CheckBox { Content = "Öğeleri yeni ölçüye uydur", IsChecked = true, Margin = new Thickness(0, 0, 0, 12) };
        // The old size is read before OlcuUygula so Olcekle can compute the scale factors.
        olcu.SelectionChanged += (_, _) =>
        {
            if (_sessiz || olcu.SelectedItem is not EtiketOlcusu o) return;
            Kayit();
            double eskiG = s.Genislik, eskiH = s.Yukseklik;
            HazirEtiketler.OlcuUygula(s, o);
            if (uydur.IsChecked == true) Olcekle(eskiG, eskiH);
            HepsiniCiz();
            // Fitting is deferred until layout has measured the new paper size.
            Dispatcher.BeginInvoke(Sigdir);
        };
        Ekle(olcu);
        Ekle(uydur);

        // Full redraw and a deferred panel rebuild, so the A4 layout section appears or disappears
        // with the paper type.
        Ekle(Secim("Kağıt", [("Etiket yazıcısı (rulo)", EtiketKagidi.Rulo), ("A4 yaprak etiket", EtiketKagidi.A4)], s.Kagit,
            k =>
            {
                s.Kagit = k;
                // Switching to A4 also centres the grid of labels on the sheet through
                // HazirEtiketler.Ortala.
                if (k == EtiketKagidi.A4) HazirEtiketler.Ortala(s);
            }, true, true));

        // Size changes redraw everything, as the paper and its background change; both are held
        // between 10 and 300 mm.
        Ekle(Ikili(
            Sayi("Genişlik (mm)", s.Genislik, v => s.Genislik = v, 10, 300, "gen", 1, true),
            Sayi("Yükseklik (mm)", s.Yukseklik, v => s.Yukseklik = v, 10, 300, "yuk", 1, true)));

        // Sheet layout fields appear only for A4; counts truncate, so 2.5 columns stores 2.
        if (s.Kagit == EtiketKagidi.A4)
        {
            Bolum("A4 sayfa yerleşimi");
            Ekle(Ikili(Sayi("Sütun", s.Sutun, v => s.Sutun = (int)v, 1, 10, "sutun", 1), Sayi("Satır", s.Satir, v => s.Satir = (int)v, 1, 30, "satir", 1)));
            Ekle(Ikili(Sayi("Sol boşluk (mm)", s.SolBosluk, v => s.SolBosluk = v, 0, 100, "sol"), Sayi("Üst boşluk (mm)", s.UstBosluk, v => s.UstBosluk = v, 0, 100, "ust")));
            Ekle(Ikili(Sayi("Yatay aralık (mm)", s.YatayAralik, v => s.YatayAralik = v, 0, 50, "ya"), Sayi("Dikey aralık (mm)", s.DikeyAralik, v => s.DikeyAralik = v, 0, 50, "da")));
            var ort = new IkonButon { Metin = "Sayfaya ortala", Ikon = PackIconKind.Crosshairs, Style = (Style)FindResource("BtnAcik"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            // Centring changes several margin fields at once, so the panel is rebuilt to show
            // their new values.
            ort.Click += (_, _) => { Kayit(); HazirEtiketler.Ortala(s); PanelCiz(); };
            Ekle(ort);
            // Used width: 5 mm margin, three 60 mm columns and two 2.5 mm gaps give 190 mm, which
            // fits in 210.
            double tg = s.SolBosluk + s.Sutun * s.Genislik + (s.Sutun - 1) * s.YatayAralik;
            double th = s.UstBosluk + s.Satir * s.Yukseklik + (s.Satir - 1) * s.DikeyAralik;
            // A4 is 210 by 297 mm; the extra 0.05 mm absorbs rounding in typed decimals.
            bool uygun = tg <= 210.05 && th <= 297.05;
            Ekle(new TextBlock
            {
                Text = uygun ? $"✓ Sayfada {s.SayfaBasina} etiket, A4'e sığıyor." : $"✗ A4'e sığmıyor ({Bicim(tg)} × {Bicim(th)} mm). Ölçüleri ya da boşlukları küçültün.",
                Foreground = uygun ? (Brush)FindResource("BasariKoyu") : (Brush)FindResource("Tehlike"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }

        Bolum("Görünüm");
        // Background has no transparent chip and null falls back to white, so the paper always
        // gets a colour.
        Ekle(RenkSec("Zemin rengi", s.Zemin, r => s.Zemin = r ?? "#FFFFFF", false, true));
        // The cut frame may be empty, in which case the setter stores null.
        Ekle(RenkSec("Kesim çerçevesi", s.Cerceve, r => s.Cerceve = r, true, true));
        // Frame thickness and corner radius are paper-wide, so they redraw everything.
        Ekle(Ikili(
            Sayi("Çerçeve kalınlığı (mm)", s.CerceveKalinlik, v => s.CerceveKalinlik = v, 0, 5, "ck", 0.1, true),
            Sayi("Köşe yuvarlaklığı (mm)", s.KoseYaricap, v => s.KoseYaricap = v, 0, 20, "kose", 0.5, true)));
        Ekle(new TextBlock { Text = "İpucu: Termal etiket yazıcıları renkleri siyah basar. Koyu bant + beyaz yazı termalde de çok iyi görünür.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 6, 0, 0) });
    }

    /// <summary>
    /// Scales every item when the label size changes: positions and sizes use the factor for their
    /// own axis, and font size uses the smaller factor.
    /// </summary>
    private void Olcekle(double eskiG, double eskiH)
    {
        // Both old dimensions must be non-zero; the UI keeps them at 10 mm or more.
        double fg = Sablon.Genislik / eskiG, fh = Sablon.Yukseklik / eskiH;
        double kb = Math.Min(fg, fh);
        foreach (var a in Sablon.Alanlar)
        {
            a.X = Math.Round(a.X * fg, 2);
            a.Gen = Math.Round(a.Gen * fg, 2);
            a.Y = Math.Round(a.Y * fh, 2);
            a.Yuk = Math.Round(a.Yuk * fh, 2);
            // Font sizes round to half points with a 4 pt minimum: 40 by 30 to 60 by 40 gives
            // factors 1.5 and 1.33, and 9 pt becomes 12 pt.
            a.YaziBoyutu = Math.Max(4, Math.Round(a.YaziBoyutu * kb * 2) / 2);
        }
    }

    // ----- Öğe paneli -----

    private void AlanPaneli(EtiketAlani a)
    {
        // Header with the item type and a delete button; the rest of the panel depends on the
        // type.
        var baslik = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var sil = new IkonButon { Ikon = PackIconKind.DeleteOutline, Style = (Style)FindResource("BtnTehlikeAcik"), Padding = new Thickness(8, 5, 8, 5), ToolTip = "Sil (Delete)" };
        sil.Click += (_, _) => Sil();
        DockPanel.SetDock(sil, Dock.Right);
        baslik.Children.Add(sil);
        var ad = new StackPanel { Orientation = Orientation.Horizontal };
        ad.Children.Add(new PackIcon { Kind = EtiketCizici.Ikon(a.Tur), Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = (Brush)FindResource("Birincil") });
        ad.Children.Add(new TextBlock { Text = EtiketCizici.Ad(a.Tur), FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 230 });
        baslik.Children.Add(ad);
        Ekle(baslik);

        // One-click actions: duplicate, four layer moves and seven alignments to the label.
        var islemler = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Local helper that adds one icon button wired to an action.
        void Dugme(PackIconKind ikon, string ipucu, Action f)
        {
            var d = new IkonButon { Ikon = ikon, ToolTip = ipucu, Style = (Style)FindResource("BtnIkincil"), Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(0, 0, 4, 4), IkonBoyutu = 17 };
            d.Click += (_, _) => f();
            islemler.Children.Add(d);
        }
        Dugme(PackIconKind.ContentCopy, "Çoğalt (Ctrl+D)", Cogalt);
        // Sira 2 and -2 jump to the front and back ends, and 1 and -1 move one step.
        Dugme(PackIconKind.FlipToFront, "En öne getir", () => Sira(2));
        Dugme(PackIconKind.ArrangeSendBackward, "Bir öne", () => Sira(1));
        Dugme(PackIconKind.ArrangeBringForward, "Bir arkaya", () => Sira(-1));
        Dugme(PackIconKind.FlipToBack, "En arkaya gönder", () => Sira(-2));
        Dugme(PackIconKind.AlignHorizontalLeft, "Etiketin soluna yasla", () => EtiketeHizala("sol"));
        Dugme(PackIconKind.AlignHorizontalCenter, "Etikette yatay ortala", () => EtiketeHizala("yatay"));
        Dugme(PackIconKind.AlignHorizontalRight, "Etiketin sağına yasla", () => EtiketeHizala("sag"));
        Dugme(PackIconKind.AlignVerticalTop, "Etiketin üstüne yasla", () => EtiketeHizala("ust"));
        Dugme(PackIconKind.AlignVerticalCenter, "Etikette dikey ortala", () => EtiketeHizala("dikey"));
        Dugme(PackIconKind.AlignVerticalBottom, "Etiketin altına yasla", () => EtiketeHizala("alt"));
        Dugme(PackIconKind.ArrowExpandHorizontal, "Tam genişlik", () => EtiketeHizala("tamgen"));
        Ekle(islemler);

        Bolum("Konum ve boyut (mm)");
        // Position may go to -50 mm, letting an item hang off the paper; the setters also move the
        // visual at once.
        Ekle(Ikili(Sayi("X (soldan)", a.X, v => { a.X = v; Konumla(a); }, -50, 300, "x"), Sayi("Y (üstten)", a.Y, v => { a.Y = v; Konumla(a); }, -50, 300, "y")));
        // Size is at least 1 mm, matching the limit kept during handle resizing.
        Ekle(Ikili(Sayi("Genişlik", a.Gen, v => a.Gen = v, 1, 300, "g"), Sayi("Yükseklik", a.Yuk, v => a.Yuk = v, 1, 300, "h")));

        // Fields after position and size depend on the type: boxes and lines get colour and
        // thickness, logos get alignment, and every other type gets text, font and colour
        // settings.
        switch (a.Tur)
        {
            case EtiketAlanTuru.Kutu:
                Bolum("Görünüm");
                Ekle(RenkSec("Dolgu rengi", a.ZeminRengi, r => a.ZeminRengi = r, true));
                // An empty border colour is stored as fully transparent rather than null.
                Ekle(RenkSec("Kenar rengi", a.Renk, r => a.Renk = r ?? "#00000000", true));
                Ekle(Ikili(Sayi("Kenar kalınlığı (mm)", a.Kalinlik, v => a.Kalinlik = v, 0, 10, "kal", 0.1), Sayi("Köşe yuvarlaklığı (mm)", a.KoseYaricap, v => a.KoseYaricap = v, 0, 50, "kose")));
                break;
            case EtiketAlanTuru.Cizgi:
                Bolum("Görünüm");
                Ekle(RenkSec("Çizgi rengi", a.Renk, r => a.Renk = r ?? "#000000", false));
                // The empty element fills the second grid cell so the thickness field keeps half
                // width.
                Ekle(Ikili(Sayi("Kalınlık (mm)", a.Kalinlik, v => a.Kalinlik = v, 0.1, 10, "kal", 0.1), new FrameworkElement()));
                Ekle(Not("Genişlik yükseklikten büyükse yatay, küçükse dikey çizgi olur."));
                break;
            case EtiketAlanTuru.Logo:
                Bolum("Hiza");
                Ekle(HizaSatiri(a));
                Ekle(Not("Logo, Ayarlar > Firma bölümünden seçilir. Fişte kullanılan logo burada da basılır."));
                break;
            default:
                {
                    // Fixed text gets a multi-line text box, barcodes get none, and other types
                    // get a single-line prefix.
                    Bolum(a.Tur == EtiketAlanTuru.SabitMetin ? "Yazı" : "İçerik");
                    // Fiyat türlerinde ön yazı fiyatın önüne yazılır.
                    bool onekKullanilir = EtiketCizici.FiyatTuru(a.Tur);
                    // Old-price items also get the price box that edits the preview data.
                    if (a.Tur == EtiketAlanTuru.EskiFiyat) EskiFiyatKutusu();
                    if (a.Tur == EtiketAlanTuru.SabitMetin)
                    {
                        Ekle(Yazi("Yazı", a.Metin, v => a.Metin = v, "metin", cokSatir: true));
                    }
                    else if (a.Tur != EtiketAlanTuru.Barkod)
                    {
                        // An empty prefix is stored as null, not as an empty string.
                        Ekle(Yazi(onekKullanilir ? "Ön yazı — fiyatın önüne yazılır (ör. \"Kampanya \")" : "Ön ek (ör. \"Raf: \")", a.Metin, v => a.Metin = string.IsNullOrEmpty(v) ? null : v, "metin"));
                    }
                    // The warning depends on the prefix text when the panel was built; typing does
                    // not rebuild the panel, so it updates on the next selection or rebuild.
                    if (onekKullanilir && !string.IsNullOrWhiteSpace(a.Metin) && EtiketCizici.FiyatOnYazisi(a.Metin) is null)
                        Ekle(Not(a.Tur == EtiketAlanTuru.EskiFiyat
                            ? "Ön yazıya yalnızca sayı yazılmış; basılmaz. Eski fiyatı yukarıdaki \"Eski fiyat (₺)\" kutusuna yazın, ön yazıyı silin."
                            : "Ön yazıya yalnızca sayı yazılmış; basılmaz. Satış fiyatı ürün kartından gelir; ön yazıyı silin."));
                    // Each choice shows a sample date and stores the matching format string.
                    if (a.Tur == EtiketAlanTuru.Tarih)
                        Ekle(Secim("Tarih biçimi", [("26.10.2026", "dd.MM.yyyy"), ("26.10.26", "dd.MM.yy"), ("26 Ekim 2026", "dd MMMM yyyy"), ("10/2026", "MM/yyyy"), ("26.10.2026 14:30", "dd.MM.yyyy HH:mm")], a.TarihBicimi, b => a.TarihBicimi = b));
                    // Price options such as small raised kuruş, the currency sign and the per-kg
                    // suffix apply only to price types.
                    if (EtiketCizici.FiyatTuru(a.Tur))
                    {
                        Ekle(Anahtar("Kuruş küçük ve üstte (84⁵⁰)", a.KurusKucuk, v => a.KurusKucuk = v));
                        Ekle(Anahtar("₺ simgesi", a.ParaSimgesi, v => a.ParaSimgesi = v));
                        Ekle(Anahtar("Tartılı üründe \"/KG\" yaz", a.BirimEki, v => a.BirimEki = v));
                        if (a.Tur == EtiketAlanTuru.EskiFiyat) Ekle(Anahtar("Üstü çizili", a.UstuCizili, v => a.UstuCizili = v));
                    }
                    if (a.Tur == EtiketAlanTuru.Barkod)
                    {
                        Ekle(Anahtar("Barkod numarasını altına yaz", a.BarkodNoGoster, v => a.BarkodNoGoster = v));
                        Ekle(Not("EAN-13 / EAN-8 barkodlar standart, diğerleri Code128 olarak çizilir. Okuyucunun rahat okuması için en az 25 mm genişlik önerilir."));
                    }
                    if (a.Tur == EtiketAlanTuru.BirimFiyat)
                        Ekle(Not("Ambalaj miktarı ürün adından okunur (1 LT, 500 GR, 6X200 ML...). Tartılı ürünlerde KG fiyatıdır. Bulunamazsa basılmaz."));

                    Bolum("Yazı tipi");
                    // Editable, so fonts outside the list can be typed in.
                    var font = new ComboBox { ItemsSource = YaziTipleri, IsEditable = true, Text = a.YaziTipi, Margin = new Thickness(0, 0, 0, 12) };
                    HintAssist.SetHint(font, "Yazı tipi");
                    // Picking from the list applies the font at once; typed names are applied when
                    // focus leaves the box.
                    font.SelectionChanged += (_, _) => { if (!_sessiz && font.SelectedItem is string f) Degistir("font", () => a.YaziTipi = f); };
                    // Only a changed, non-blank typed name is stored, trimmed.
                    font.LostFocus += (_, _) => { if (!_sessiz && !string.IsNullOrWhiteSpace(font.Text) && font.Text != a.YaziTipi) Degistir("font", () => a.YaziTipi = font.Text.Trim()); };
                    Ekle(font);

                    // For barcodes this size is the size of the number printed under the bars.
                    var satir = new List<UIElement>
                    {
                        Sayi(a.Tur == EtiketAlanTuru.Barkod ? "Numara boyutu (pt)" : "Boyut (pt)", a.YaziBoyutu, v => a.YaziBoyutu = v, 3, 200, "pt", 1),
                    };
                    // Single-line types get an empty cell instead of a line-count field, so the
                    // grid keeps its layout.
                    if (a.Tur is not (EtiketAlanTuru.Fiyat or EtiketAlanTuru.EskiFiyat or EtiketAlanTuru.Barkod))
                        satir.Add(Sayi("En çok satır", a.SatirSayisi, v => a.SatirSayisi = (int)v, 1, 10, "satir", 1));
                    else
                        satir.Add(new FrameworkElement());
                    Ekle(Ikili(satir.ToArray()));

                    var stil = new WrapPanel();
                    stil.Children.Add(Anahtar("Kalın", a.Kalin, v => a.Kalin = v));
                    stil.Children.Add(new FrameworkElement { Width = 14 });
                    stil.Children.Add(Anahtar("İtalik", a.Italik, v => a.Italik = v));
                    stil.Children.Add(new FrameworkElement { Width = 14 });
                    // Upper-case option only for plain text types, not for barcodes or prices.
                    if (a.Tur is not EtiketAlanTuru.Barkod && !EtiketCizici.FiyatTuru(a.Tur))
                        stil.Children.Add(Anahtar("BÜYÜK HARF", a.BuyukHarf, v => a.BuyukHarf = v));
                    Ekle(stil);

                    // Shrink-to-fit and alignment do not apply to barcodes.
                    if (a.Tur is not EtiketAlanTuru.Barkod)
                        Ekle(Anahtar("Sığmazsa yazıyı küçült", a.Sigdir, v => a.Sigdir = v, "Uzun ürün adları kutudan taşmaz, yazı otomatik küçülür."));

                    if (a.Tur is not EtiketAlanTuru.Barkod)
                    {
                        Bolum("Hiza");
                        Ekle(HizaSatiri(a));
                    }

                    Bolum("Renk");
                    // Text colour cannot be empty; null would fall back to black.
                    Ekle(RenkSec("Yazı rengi", a.Renk, r => a.Renk = r ?? "#000000", false));
                    if (a.Tur is not EtiketAlanTuru.Barkod)
                    {
                        Ekle(RenkSec("Zemin (bant) rengi", a.ZeminRengi, r => a.ZeminRengi = r, true));
                        Ekle(Ikili(Sayi("Köşe yuvarlaklığı (mm)", a.KoseYaricap, v => a.KoseYaricap = v, 0, 50, "kose"), new FrameworkElement()));
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Two segment rows; indexes 0, 1 and 2 mean left, centre and right, or top, middle and bottom.
    /// </summary>
    private FrameworkElement HizaSatiri(EtiketAlani a)
    {
        var s = new WrapPanel();
        s.Children.Add(Segmentler("Yatay", [(PackIconKind.FormatAlignLeft, "Sola"), (PackIconKind.FormatAlignCenter, "Ortaya"), (PackIconKind.FormatAlignRight, "Sağa")], a.Hiza,
            v => a.Hiza = v));
        s.Children.Add(Segmentler("Dikey", [(PackIconKind.FormatAlignTop, "Üste"), (PackIconKind.FormatAlignMiddle, "Ortaya"), (PackIconKind.FormatAlignBottom, "Alta")], a.DikeyHiza,
            v => a.DikeyHiza = v));
        return s;
    }

    /// <summary>
    /// Wrapped grey note text used for hints in the panel.
    /// </summary>
    private TextBlock Not(string metin) => new()
    {
        Text = metin,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = (Brush)FindResource("MetinIkincil"),
        Margin = new Thickness(0, 2, 0, 10),
    };

    // ---------- Kaydet / Kapat ----------

    private void Kaydet()
    {
        // A blank name blocks saving; deselecting brings back the template panel where the name is
        // typed.
        if (string.IsNullOrWhiteSpace(Sablon.Ad))
        {
            Mesaj.Uyari("Şablona bir ad verin.", "Dikkat");
            Sec(null);
            return;
        }
        // The name is trimmed only on save, so the stored name has no outer spaces.
        Sablon.Ad = Sablon.Ad.Trim();
        // Cleared before Tamam, so no unsaved-changes prompt from Kapat comes up for a save that
        // just happened.
        _degisti = false;
        Tamam();
    }

    /// <summary>
    /// Close path for Vazgeç and, given EscIleKapat, likely Esc; it asks only when changes are
    /// pending.
    /// </summary>
    protected override void Kapat()
    {
        if (_degisti)
        {
            // Answer 0 saves, 1 discards, and Vazgeç or any other result keeps the window open.
            var s = Mesaj.Secenek("Değişiklikler kaydedilsin mi?", "Şablonda kaydedilmemiş değişiklikler var.", new[] { "Kaydet", "Kaydetmeden çık", "Vazgeç" });
            // Kaydet itself ends the dialog or, with a blank name, warns and keeps the window
            // open.
            if (s == 0) { Kaydet(); return; }
            if (s != 1) return;
        }
        base.Kapat();
    }
}
