/*
 * Edits a receipt layout (a list of FisBlogu blocks) on working copies of the settings, then hands
 * the edited values back to Ac, which saves them only when the dialog is accepted. Every change
 * follows the same path. A handler first takes an undo snapshot through Kayit, or through Degistir
 * for small edits that are merged, then changes Bloklar or a property, then calls Ciz. Ciz
 * rebuilds the preview with FisYazdirici.Gorsel, the same renderer used for printing, and
 * reattaches the per-block mouse handlers. The drawing is rebuilt from scratch each time, so
 * _gorsel and _ust are refilled on every Ciz. Panel rebuilds the right-hand property editor for
 * _secili while _sessiz is set, which stops the controls' initial values from registering as
 * edits. Scale, width and shift can each be set from a slider or a drag handle, and they meet in
 * OlcekAyarla, GenislikAyarla and KaymaAyarla, which snap and clamp the values.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Yazdirma;
using MaterialDesignThemes.Wpf;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Fiş tasarımı: bloklar eklenir, tutup sürükleyerek sıralanır, sağdan ayarlanır. Soldaki hazır şablonlar bir başlangıç noktası verir.
/// Önizleme, yazıcıya basılan fişle aynı kod yoluyla çizilir: ne görüyorsanız o çıkar.
/// </summary>
public sealed class FisTasarimPenceresi : SsPencere
{
    /// <summary>
    /// Working copy of the block list, detached from the settings by a JSON deep copy. Templates
    /// and undo replace the whole list, so never keep a reference to it across those calls.
    /// </summary>
    public List<FisBlogu> Bloklar { get; private set; } = [];
    /// <summary>
    /// Set when any firm-info field in the right panel is edited; those edits are written straight
    /// into _a.Firma, not into a copy.
    /// </summary>
    public bool FirmaDegisti { get; private set; }
    public FirmaAyarlari Firma => _a.Firma;
    /// <summary>
    /// Print scale for the whole receipt, kept between 0.5 and 2.5 in 0.05 steps by OlcekAyarla. It
    /// is separate from the on-screen zoom held in _olcek.
    /// </summary>
    public double Olcek { get; private set; }
    /// <summary>
    /// Fraction of the full printable width that is used, from 0.5 to 1 in 0.01 steps; the receipt
    /// narrows equally on both sides.
    /// </summary>
    public double GenislikOrani { get; private set; }
    /// <summary>Tasarımın çıktığı hazır şablonun adı.</summary>
    public string Sablon { get; private set; }
    /// <summary>
    /// Sideways shift of the whole receipt in millimetres, positive to the right, rounded to half
    /// millimetres and bounded by KaymaSiniri.
    /// </summary>
    public double Kayma { get; private set; }
    /// <summary>
    /// Whether the bottom footer line is printed; only the checkbox in the left panel changes it.
    /// </summary>
    public bool ImzaYaz { get; private set; }

    /// <summary>
    /// Scale-handle drag state. The press point is in window coordinates and the scale is taken at
    /// press time, so each move recomputes from the start instead of adding up small steps.
    /// </summary>
    private bool _olcekSuruklenyor;
    private Point _olcekBas;
    private double _olcekIlk;
    private readonly Slider _olcekSurgu;
    private readonly TextBlock _olcekYazi;

    /// <summary>
    /// Width-handle drag state. While it is true, the width slider's handler ignores the values
    /// that GenislikAyarla pushes into it.
    /// </summary>
    private bool _genislikSuruklenyor;
    private double _genislikIlk;
    private readonly Slider _genislikSurgu;
    private readonly TextBlock _genislikYazi;
    /// <summary>
    /// Container set to the paper width in Ciz; it holds the centred content area, the scale label
    /// and the corner handle.
    /// </summary>
    private readonly Grid _kagitIc;

    /// <summary>
    /// Content area holding the shift handle above the receipt; _kaymaDonusum moves it sideways to
    /// preview Kayma.
    /// </summary>
    private readonly Grid _icerikAlan;
    private readonly System.Windows.Media.TranslateTransform _kaymaDonusum;
    private readonly Slider _kaymaSurgu;
    private readonly TextBlock _kaymaYazi;
    private bool _kaymaSuruklenyor;

    /// <summary>
    /// Settings the window was opened with. Fis is only read, while Firma is edited in place by the
    /// firm-info fields.
    /// </summary>
    private readonly GenelAyarlar _a;
    private readonly byte[] _logo;
    private readonly FisYaziciAyarlari _yazici;

    /// <summary>
    /// Selected block, compared by reference, so it must be an element of the current Bloklar list.
    /// </summary>
    private FisBlogu _secili;
    /// <summary>
    /// Maps each drawn block to its preview element. It is cleared and refilled on every Ciz, and
    /// any block the renderer does not draw is absent from it.
    /// </summary>
    private readonly Dictionary<FisBlogu, FrameworkElement> _gorsel = new();
    private readonly Grid _kagit;
    /// <summary>
    /// Overlay canvas for the selection frame and the drop line; it is not hit-testable, so clicks
    /// reach the blocks underneath.
    /// </summary>
    private readonly Canvas _ust;
    /// <summary>
    /// View zoom only: it magnifies the card through a LayoutTransform and never affects the
    /// printed output, which uses Olcek.
    /// </summary>
    private readonly System.Windows.Media.ScaleTransform _olcek = new(1.6, 1.6); // Ctrl+tekerlek ile yakınlaştırılır
    private readonly StackPanel _ozellik;
    /// <summary>
    /// Undo stack of JSON snapshots of Bloklar, newest last, capped at 100 entries.
    /// </summary>
    private readonly List<string> _geri = [];
    /// <summary>
    /// True while Panel builds its controls, so that their change events do not count as edits.
    /// </summary>
    private bool _sessiz;
    /// <summary>
    /// Unsaved-change flag checked by Kapat before closing.
    /// </summary>
    private bool _degisti;

    /// <summary>
    /// Drag-reorder state. _surukle is the pressed block and _basNokta the press point in _kagit
    /// coordinates. _suruklemeBasladi turns true after 5 px of vertical movement, and _hedef is the
    /// insertion index among visible blocks, or -1.
    /// </summary>
    private FisBlogu _surukle;
    private Point _basNokta;
    private bool _suruklemeBasladi;
    private int _hedef = -1;
    /// <summary>
    /// Time of the last Degistir call, used to merge quick edits into one undo step.
    /// </summary>
    private DateTime _sonKayit;

    public FisTasarimPenceresi(GenelAyarlar a, byte[] logo, FisYaziciAyarlari yazici)
    {
        _a = a;
        _logo = logo;
        _yazici = yazici;
        // Working copies let the dialog be cancelled without touching a.Fis. A scale of zero or
        // below falls back to 1, and a missing template name falls back to "Klasik".
        Bloklar = Kopya(a.Fis.Bloklar());
        Olcek = a.Fis.Olcek > 0 ? a.Fis.Olcek : 1;
        GenislikOrani = FisYazdirici.GenislikOrani(a);
        Sablon = a.Fis.Sablon ?? "Klasik";
        Kayma = a.Fis.Kayma;
        ImzaYaz = a.Fis.ImzaYaz;

        // The scale and width sliders work in percent and the shift slider in millimetres; each
        // snaps to a step close to its setter's rounding.
        _olcekSurgu = new Slider { Minimum = 50, Maximum = 250, TickFrequency = 5, IsSnapToTickEnabled = true };
        _olcekYazi = new TextBlock { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, FontSize = 12 };
        _genislikSurgu = new Slider { Minimum = 50, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true };
        _genislikYazi = new TextBlock { FontSize = 12, Margin = new Thickness(0, 2, 0, 4) };
        _kagitIc = new Grid();
        _icerikAlan = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        _kaymaDonusum = new System.Windows.Media.TranslateTransform();
        _kaymaSurgu = new Slider { Minimum = -12, Maximum = 12, TickFrequency = .5, IsSnapToTickEnabled = true };
        _kaymaYazi = new TextBlock { FontSize = 12, Margin = new Thickness(0, 2, 0, 4) };
        _kagit = new Grid { Background = System.Windows.Media.Brushes.White };
        _ust = new Canvas { IsHitTestVisible = false };
        _ozellik = new StackPanel { Margin = new Thickness(16) };

        Title = "Fiş tasarımı";
        AltBaslik = "Blok ekleyin, tutup sürükleyerek sıralayın, sağdan ayarlayın — önizleme gerçek fişin aynısıdır";
        Ikon = PackIconKind.Receipt;
        ResizeMode = ResizeMode.CanResize;
        Width = Math.Min(1400, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(920, SystemParameters.WorkArea.Height - 40);

        // Three columns (left tools 260 px, the preview filling the rest, properties 330 px) over
        // a second, auto-height row that holds the bottom bar.
        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        kok.RowDefinitions.Add(new RowDefinition());
        kok.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        kok.Children.Add(new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("Kenar"), BorderThickness = new Thickness(0, 0, 1, 0),
            Background = (System.Windows.Media.Brush)FindResource("Yuzey"),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = SolPanel() }
        });

        // Kâğıdı büyüt / küçült (0,5 – 2,5 kat).
        var tutamac = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = (System.Windows.Media.Brush)FindResource("Birincil"),
            Cursor = System.Windows.Input.Cursors.SizeNWSE,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -30, -30),
            ToolTip = "Tutup çekin: fişteki her şeyi birlikte büyütür / küçültür",
            Child = new PackIcon { Kind = PackIconKind.ResizeBottomRight, Foreground = System.Windows.Media.Brushes.White, Width = 20, Height = 20, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
        };
        // ölçek yazısı köşedeki tutamacın yanında, kâğıdın altında durur
        var yazi = new Border
        {
            CornerRadius = new CornerRadius(8), Background = (System.Windows.Media.Brush)FindResource("Birincil"),
            Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, -28),
            IsHitTestVisible = false, Child = _olcekYazi
        };
        // Pressing captures the mouse so that moves still arrive after the pointer leaves the
        // small handle; Handled keeps the press from reaching the paper.
        tutamac.MouseLeftButtonDown += (_, e) =>
        {
            _olcekSuruklenyor = true;
            _olcekBas = e.GetPosition(this);
            _olcekIlk = Olcek;
            tutamac.CaptureMouse();
            e.Handled = true;
        };
        tutamac.MouseMove += (_, e) =>
        {
            if (!_olcekSuruklenyor) return;
            var p = e.GetPosition(this);
            // sağa / aşağı çekince büyür, sola / yukarı çekince küçülür
            var adim = ((p.X - _olcekBas.X) + (p.Y - _olcekBas.Y)) / 2;
            // Example: a drag of 70 px right and 0 px down gives adim 35 and a factor of 1 +
            // 35/350 = 1.1, so scale 1.0 becomes 1.1. Positions are in window coordinates and are
            // not divided by the view zoom.
            OlcekAyarla(_olcekIlk * (1 + adim / 350d));
        };
        tutamac.MouseLeftButtonUp += (_, _) => { _olcekSuruklenyor = false; tutamac.ReleaseMouseCapture(); };

        // Kâğıt, iki yanında genişlik tutamaçlarıyla; üstünde sağa / sola kaydırma tutamacı
        var kagit = new Grid();
        // The two side strips overlay the paper grid and use negative margins to sit just outside
        // its edges.
        kagit.Children.Add(_kagit);
        kagit.Children.Add(YanTutamac(true));
        kagit.Children.Add(YanTutamac(false));
        // Row 0 holds the shift handle and row 1 the receipt, so the translate transform moves
        // both together.
        _icerikAlan.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _icerikAlan.RowDefinitions.Add(new RowDefinition());
        _icerikAlan.Children.Add(KaymaTutamaci());
        Grid.SetRow(kagit, 1);
        _icerikAlan.Children.Add(kagit);
        // A RenderTransform moves the content without changing layout, so the paper width stays
        // fixed while the receipt slides across it.
        _icerikAlan.RenderTransform = _kaymaDonusum;
        _kagitIc.Children.Add(_icerikAlan);
        _kagitIc.Children.Add(yazi);
        _kagitIc.Children.Add(tutamac);

        var kart = new Border
        {
            Background = System.Windows.Media.Brushes.White, Padding = new Thickness(0, 8, 0, 16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(30, 30, 50, 50),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .25 },
            Child = _kagitIc
        };
        // A LayoutTransform, unlike a RenderTransform, makes the scroll viewer measure the
        // magnified size, so scrollbars appear when zoomed in.
        var buyutec = new Border { LayoutTransform = _olcek, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Top, Child = kart };
        var kaydirma = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 238, 244)),
            Content = buyutec
        };
        kaydirma.PreviewMouseWheel += (_, e) =>
        {
            // Only Control on its own counts here, so Ctrl+Shift+wheel scrolls normally.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            // Each notch multiplies or divides the zoom by 1.1, clamped to 0.6–3; from 1.6 one
            // notch up gives 1.76.
            _olcek.ScaleX = _olcek.ScaleY = Math.Clamp(_olcek.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1), .6, 3);
            e.Handled = true;
        };
        Grid.SetColumn(kaydirma, 1);
        kok.Children.Add(kaydirma);

        var sag = new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("Kenar"), BorderThickness = new Thickness(1, 0, 0, 0),
            Background = (System.Windows.Media.Brush)FindResource("Yuzey"),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _ozellik }
        };
        Grid.SetColumn(sag, 2);
        kok.Children.Add(sag);

        var ipucu = new TextBlock
        {
            Text = "Tıkla: seç  •  Tut ve sürükle: yerini değiştir  •  Ctrl+↑/↓: taşı  •  Del: sil  •  Ctrl+Z: geri al  •  Ctrl+tekerlek: yakınlaştır",
            Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12
        };
        var vazgec = new IkonButon { Metin = "Vazgeç", Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 0, 8, 0) };
        vazgec.Click += (_, _) => Kapat();
        var yazdir = new IkonButon { Metin = "Tasarlanmış fişi yazdır", Ikon = PackIconKind.Printer, Style = (Style)FindResource("BtnAcik"), Margin = new Thickness(0, 0, 8, 0), ToolTip = "Ekrandaki tasarımla örnek fiş yazdırır (tasarım kaydedilmez)" };
        yazdir.Click += async (_, _) => await Guvenli.Calistir(async () =>
        {
            // TasarimAyari carries the on-screen design, so the unsaved layout prints without
            // being written to the settings.
            await FisYazdirici.Yazdir(OrnekSatis(), TasarimAyari(), _logo, false);
            Bildirim.Basari("Örnek fiş yazıcıya gönderildi");
        }, yazdir);
        var kaydet = new IkonButon { Metin = "Tasarımı kaydet", Ikon = PackIconKind.ContentSave, Style = (Style)FindResource("BtnBasari") };
        // The flag is cleared before Tamam so that the accepted dialog is no longer treated as
        // having pending changes.
        kaydet.Click += (_, _) => { _degisti = false; Tamam(); };
        var dis = new DockPanel { Margin = new Thickness(16, 10, 16, 12) };
        var dugmeler = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        dugmeler.Children.Add(yazdir);
        dugmeler.Children.Add(vazgec);
        dugmeler.Children.Add(kaydet);
        DockPanel.SetDock(dugmeler, Dock.Right);
        dis.Children.Add(dugmeler);
        dis.Children.Add(ipucu);
        Grid.SetRow(dis, 1);
        Grid.SetColumnSpan(dis, 3);
        var altCubuk = new Border { BorderBrush = (System.Windows.Media.Brush)FindResource("Kenar"), BorderThickness = new Thickness(0, 1, 0, 0), Background = (System.Windows.Media.Brush)FindResource("Yuzey"), Child = dis };
        kok.Children.Add(altCubuk);
        Grid.SetRow(altCubuk, 1);
        Grid.SetColumnSpan(altCubuk, 3);
        Content = kok;

        // Only move and release are handled on the paper; the press is attached to each block in
        // Ciz, which also captures the mouse on _kagit.
        _kagit.MouseMove += Kagit_FareHareket;
        _kagit.MouseLeftButtonUp += Kagit_FareBirak;
        Loaded += (_, _) =>
        {
            // Drawing waits for Loaded so that the window resources and layout are available;
            // Panel then shows the empty-selection help.
            Ciz();
            Panel();
        };
    }

    // ---------------------------------------------------------------- Taşıma

    /// <summary>Blok listesinin JSON üzerinden derin kopyası.</summary>
    private static List<FisBlogu> Kopya(List<FisBlogu> l) =>
        JsonSerializer.Deserialize<List<FisBlogu>>(JsonSerializer.Serialize(l, RpcSabitleri.Json), RpcSabitleri.Json)!;

    /// <summary>Ekrandaki tasarımla önizleme / örnek yazdırma ayarları; kaydedilmiş ayarlara dokunulmaz.</summary>
    private GenelAyarlar TasarimAyari()
    {
        // _a.Fis is deep-copied through JSON so that overriding the design values does not leak
        // into the loaded settings.
        var fis = JsonSerializer.Deserialize<IxriRa.Kasa.Core.Modeller.FisAyarlari>(JsonSerializer.Serialize(_a.Fis, RpcSabitleri.Json), RpcSabitleri.Json)!;
        fis.Tasarim = Kopya(Bloklar);
        fis.Olcek = Olcek;
        fis.GenislikOrani = GenislikOrani;
        fis.Kayma = Kayma;
        fis.ImzaYaz = ImzaYaz;
        // Firma and Satis are passed as the same objects, so unsaved firm-field edits appear in
        // the preview and in sample prints.
        return new GenelAyarlar { Firma = _a.Firma, Satis = _a.Satis, Fis = fis };
    }

    /// <summary>Fiş tasarımı penceresini açar; kaydedilince ayarlar yazılır ve yenilenir.</summary>
    public static async Task Ac()
    {
        // Without the settings permission the window never opens.
        if (!Durum.Yetkili(Yetki.Ayarlar))
        {
            Mesaj.Uyari("Fiş tasarımını değiştirme yetkiniz yok.", "Dikkat");
            return;
        }
        // The settings are freshly fetched. This is the object whose Firma the window edits and
        // which is saved as a whole below.
        var a = await Api.Ayar.Getir();
        var yazici = Durum.Yerel.Yazici;
        // The printer settings are a new object, so switching the preview paper width only affects
        // this window.
        var pencere = new FisTasarimPenceresi(a, Durum.Logo, new FisYaziciAyarlari
        {
            Genislik = yazici.Genislik, YaziBoyutu = yazici.YaziBoyutu,
            LogoYazdir = yazici.LogoYazdir
        });
        // Nothing is written unless the dialog is accepted; a firm edit made on a.Firma is dropped
        // along with a.
        if (pencere.ShowDialog() != true) return;
        a.Fis.Tasarim = pencere.Bloklar;
        a.Fis.Olcek = pencere.Olcek;
        a.Fis.GenislikOrani = pencere.GenislikOrani;
        a.Fis.Sablon = pencere.Sablon;
        a.Fis.Kayma = pencere.Kayma;
        a.Fis.ImzaYaz = pencere.ImzaYaz;
        // The whole settings object is saved, which includes any Firma fields edited in the right
        // panel.
        await Api.Ayar.Kaydet(a);
        await Durum.AyarlariYenile();
        Bildirim.Basari("Fiş tasarımı kaydedildi");
    }

    private static IxriRa.Kasa.Core.Modeller.SatisDetay OrnekSatis()
    {
        // Extends the stock sample so that conditional blocks (customer, discount, change) appear;
        // it needs at least two sale lines. The figures agree: 109.5 − 2.5 = 107 total, 57 cash +
        // 50 card = 107, and 100 received − 57 cash = 43 change.
        var s = FisYazdirici.OrnekSatis();
        s.Satirlar[0].Barkod = "8690504012345";
        s.Satirlar[1].Barkod = "8699895944661";
        s.Satirlar[0].IskontoTutari = 2.5m;
        s.CariId = 1; s.CariAdi = "ÖRNEK MÜŞTERİ"; s.CariBakiye = 350m; s.IskontoTutari = 2.5m; s.AraToplam = 109.5m; s.Toplam = 107m; s.Nakit = 57m; s.Kart = 50m; s.AlinanPara = 100m; s.ParaUstu = 43m;
        return s;
    }

    // ---------------------------------------------------------------- Sol panel

    private UIElement SolPanel()
    {
        var p = new StackPanel { Margin = new Thickness(14) };
        p.Children.Add(new TextBlock { Text = "Blok ekle", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) });
        var tablo = new System.Windows.Controls.Primitives.UniformGrid { Columns = 1 };
        // One add button per block type, in enum order; each inserts below the current selection
        // through Ekle.
        foreach (var tur in System.Enum.GetValues<FisBlokTuru>())
        {
            var b = new IkonButon
            {
                Metin = FisTasarimAdlari.Ad(tur), Ikon = FisTasarimAdlari.Ikon(tur), IkonBoyutu = 16, FontSize = 12.5,
                Style = (Style)FindResource("BtnIkincil"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 5), ToolTip = "Seçili bloğun altına ekle"
            };
            b.Click += (_, _) => Ekle(tur);
            tablo.Children.Add(b);
        }
        p.Children.Add(tablo);

        p.Children.Add(new TextBlock { Text = "Hazır şablonlar", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 8) });
        // Each template pairs a display name with a factory. The name goes into Sablon, and the
        // reset button uses it to find the same factory again.
        var sablonlar = new (string, PackIconKind, Func<List<FisBlogu>>)[]
        {
            ("Klasik", PackIconKind.ReceiptText, () => IxriRa.Kasa.Core.Modeller.FisSablonlari.Klasik(_a.Fis)),
            ("Sade (kısa fiş)", PackIconKind.Invoice, IxriRa.Kasa.Core.Modeller.FisSablonlari.Sade),
            ("Kurumsal", PackIconKind.OfficeBuilding, IxriRa.Kasa.Core.Modeller.FisSablonlari.Kurumsal),
        };
        foreach (var (ad, ikon, fabrika) in sablonlar)
        {
            var b = new IkonButon { Metin = ad, Ikon = ikon, Style = (Style)FindResource("BtnAcik"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            b.Click += (_, _) =>
            {
                if (!Mesaj.Sor("Tasarım \"" + ad + "\" şablonuyla değiştirilsin mi?", "Hazır şablon", "Değiştir", "Vazgeç")) return;
                // A snapshot is taken first so Ctrl+Z can restore the old blocks; switching
                // templates leaves scale, width and shift unchanged.
                Kayit();
                Bloklar = fabrika(); Sablon = ad; _secili = null;
                Ciz(); Panel();
            };
            p.Children.Add(b);
        }
        // Blokları, ölçeği, genişliği ve kaymayı tasarımın çıktığı şablonun ilk hâline döndürür.
        var donus = new IkonButon { Metin = "Varsayılanlara geri dön", Ikon = PackIconKind.Restore, Style = (Style)FindResource("BtnUyari"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0), ToolTip = "Tasarım, çıktığı hazır şablonun ilk hâline döner" };
        donus.Click += (_, _) =>
        {
            // Lookup is by name. With no match, FirstOrDefault returns a default tuple whose
            // factory is null, and the first template is used.
            var ilk = sablonlar.FirstOrDefault(x => x.Item1 == Sablon);
            if (ilk.Item3 == null) ilk = sablonlar[0];
            if (!Mesaj.Sor("Fiş \"" + ilk.Item1 + "\" şablonunun ilk hâline dönsün mü?\nBloklar, fiş büyüklüğü (%100) ve genişliği (tam) sıfırlanır. Ctrl+Z ile blokları geri alabilirsiniz.", "Varsayılanlara geri dön", "Geri dön", "Vazgeç")) return;
            Kayit();
            // The properties are reset directly before the sliders are set, so the slider handlers
            // see equal values and do nothing. The shift slider is synced by KaymaAyarla inside
            // Ciz.
            Bloklar = ilk.Item3(); Sablon = ilk.Item1; _secili = null; Olcek = 1; GenislikOrani = 1; Kayma = 0;
            _olcekSurgu.Value = 100;
            _genislikSurgu.Value = 100;
            _degisti = true;
            Ciz(); Panel();
        };
        p.Children.Add(donus);

        // Fişin tamamı büyür / küçülür; yazılar, logo, barkod ve boşluklar birlikte değişir.
        p.Children.Add(new TextBlock { Text = "Fişin tamamını büyüt / küçült", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 4) });
        p.Children.Add(new TextBlock { Text = "Yazılar, logo, barkod ve boşluklar birlikte değişir. Fişin sağ alt köşesindeki mavi tutamacı çekerek de yapabilirsiniz.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 0, 0, 6) });
        // The value is set before the handler is attached, so the initial assignment does not
        // count as an edit. The handler also skips updates while the corner handle is being
        // dragged.
        _olcekSurgu.Value = Math.Round(Olcek * 100);
        _olcekSurgu.ValueChanged += (_, _) => { if (!_olcekSuruklenyor && Math.Abs(_olcekSurgu.Value / 100d - Olcek) > .001) OlcekAyarla(_olcekSurgu.Value / 100d); };
        p.Children.Add(_olcekSurgu);
        var olceksiz = new IkonButon { Metin = "Normal boyut (%100)", Ikon = PackIconKind.Restore, Style = (Style)FindResource("BtnHayalet"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        olceksiz.Click += (_, _) => OlcekAyarla(1);
        p.Children.Add(olceksiz);

        // Fiş ortada kalır, iki yandan daralır; yazılar yeni genişliğe sığar.
        p.Children.Add(new TextBlock { Text = "Fiş genişliği (sağdan / soldan daralt)", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 4), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = "Fişin iki yanındaki mavi kenarları içeri doğru çekerek de daraltabilirsiniz. Fiş kâğıdın ortasında kalır, yazılar yeni genişliğe sığar.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 0, 0, 6) });
        // Same pattern as the scale slider: initial value first, then a guarded handler that is
        // skipped during a side-handle drag.
        _genislikSurgu.Value = Math.Round(GenislikOrani * 100);
        _genislikSurgu.ValueChanged += (_, _) => { if (!_genislikSuruklenyor && Math.Abs(_genislikSurgu.Value / 100d - GenislikOrani) > .001) GenislikAyarla(_genislikSurgu.Value / 100d); };
        p.Children.Add(_genislikSurgu);
        p.Children.Add(_genislikYazi);
        var tam = new IkonButon { Metin = "Tam genişlik", Ikon = PackIconKind.ArrowExpandHorizontal, Style = (Style)FindResource("BtnHayalet"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        tam.Click += (_, _) => GenislikAyarla(1);
        p.Children.Add(tam);

        // Fişin tamamı sağa ya da sola kaydırılır; kâğıdın kenar boşluğundan fazla gidilmez.
        p.Children.Add(new TextBlock { Text = "Fişin yeri (sağa / sola kaydır)", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 4), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = "Fişin üstündeki \"sağa / sola\" tutamacını sürükleyin. Yazıcınız fişi bir yana kaymış basıyorsa buradan düzeltebilirsiniz. Daraltılmış fişte daha fazla kaydırılabilir.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 0, 0, 6) });
        // The shift slider follows the same guarded pattern and is skipped while the shift handle
        // is dragged.
        _kaymaSurgu.Value = Kayma;
        _kaymaSurgu.ValueChanged += (_, _) => { if (!_kaymaSuruklenyor && Math.Abs(_kaymaSurgu.Value - Kayma) > .001) KaymaAyarla(_kaymaSurgu.Value); };
        p.Children.Add(_kaymaSurgu);
        p.Children.Add(_kaymaYazi);
        var ortala = new IkonButon { Metin = "Ortala", Ikon = PackIconKind.FormatHorizontalAlignCenter, Style = (Style)FindResource("BtnHayalet"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        ortala.Click += (_, _) => KaymaAyarla(0);
        p.Children.Add(ortala);

        // Tam lisansta kaldırılabilir; demo sürümde her fişte basılır.
        var tamLisans = Durum.Lisans.Tur == LisansTuru.Lisansli;
        p.Children.Add(new TextBlock { Text = "Fişin en altındaki yazı", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 4) });
        var imza = new System.Windows.Controls.CheckBox
        {
            Content = "\"IxriRa Kasa\" yazısını bas", IsChecked = tamLisans ? ImzaYaz : true, IsEnabled = tamLisans
        };
        // Click fires only on user action, so the initializer does not mark changes. ImzaYaz is
        // not part of Bloklar, so no undo snapshot is taken.
        imza.Click += (_, _) => { ImzaYaz = imza.IsChecked == true; _degisti = true; Ciz(); };
        p.Children.Add(imza);
        p.Children.Add(new TextBlock { Text = tamLisans ? "İsterseniz kaldırabilirsiniz." : "Demo sürümde bu yazı her fişte basılır. Lisans aldığınızda buradan kaldırabilirsiniz.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 4, 0, 0) });

        p.Children.Add(new TextBlock { Text = "Kâğıt (önizleme)", FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 8) });
        // Widths below 80 select the 58 mm entry. A change rewrites the window's own printer copy
        // and redraws, and it is not counted as a design change.
        var kagit = new ComboBox { ItemsSource = new[] { "80 mm", "58 mm" }, SelectedIndex = _yazici.Genislik < 80 ? 1 : 0 };
        kagit.SelectionChanged += (_, _) => { _yazici.Genislik = kagit.SelectedIndex == 1 ? 58 : 80; Ciz(); };
        p.Children.Add(kagit);
        p.Children.Add(new TextBlock { Text = "Kâğıt genişliği ve temel yazı boyutu bu kasanın yazıcı ayarıdır.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 6, 0, 0) });
        return p;
    }

    private void OlcekAyarla(double o)
    {
        // Example: 1.23 gives Round(24.6) = 25, which is 1.25; 3 is clamped to 2.5. The early
        // return skips a redraw when snapping lands on the current value.
        o = Math.Clamp(Math.Round(o * 20) / 20d, .5, 2.5); // %5’lik adımlar
        if (Math.Abs(o - Olcek) < .001)
            return;
        Olcek = o;
        _degisti = true;
        // Olcek is assigned before the slider, so the slider's handler sees an equal value and
        // does not call back in.
        _olcekSurgu.Value = Math.Round(o * 100);
        Ciz();
    }

    private void GenislikAyarla(double g)
    {
        // Example: 0.734 gives Round(73.4) = 73, which is 0.73; 0.4 is clamped to 0.5.
        g = Math.Clamp(Math.Round(g * 100d) / 100d, .5, 1); // 50 % ile 100 % arası
        if (Math.Abs(g - GenislikOrani) < .001)
            return;
        GenislikOrani = g;
        _degisti = true;
        _genislikSurgu.Value = Math.Round(g * 100);
        Ciz();
    }

    /// <summary>Fiş, kâğıdın iki yanında kalan boşluk kadar (mm) kaydırılabilir.</summary>
    private double KaymaSiniri() => ((_yazici.Genislik >= 80 ? 80 : 58) - (_yazici.Genislik >= 80 ? 70 : 46) * GenislikOrani) / 2;

    /// <summary>
    /// With ciz false (the call from Ciz), only clamping, the transform and the slider are updated,
    /// because Ciz writes the corner label itself.
    /// </summary>
    private void KaymaAyarla(double mm, bool ciz = true)
    {
        var sinir = KaymaSiniri();
        // Example: 3.3 gives Round(6.6) = 7, which is 3.5 mm, then clamped to ±sinir. A value
        // already stored is re-clamped whenever the width or the paper changes.
        mm = Math.Clamp(Math.Round(mm * 2) / 2, -sinir, sinir); // yarım mm’lik adımlar
        var farkli = Math.Abs(mm - Kayma) > .001;
        Kayma = mm;
        if (farkli)
            _degisti = true;
        // Example: 5 mm is 5 / 25.4 × 96 ≈ 18.9 preview units.
        _kaymaDonusum.X = mm / 25.4d * 96; // mm → önizlemenin birimi (96 dpi)
        // Kayma is already updated, so the slider's own handler finds no difference and does not
        // loop back.
        if (Math.Abs(_kaymaSurgu.Value - mm) > .001)
            _kaymaSurgu.Value = mm;
        _kaymaYazi.Text = mm == 0 ? $"Ortada  (en fazla {sinir:0.#} mm kaydırılabilir)" : $"{(mm > 0 ? "Sağa" : "Sola")} {Math.Abs(mm):0.#} mm  (en fazla {sinir:0.#} mm)";
        if (ciz && farkli)
            EtiketYaz();
    }

    private FrameworkElement KaymaTutamaci()
    {
        var mavi = (System.Windows.Media.Brush)FindResource("Birincil");
        var yazi = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        yazi.Children.Add(new PackIcon { Kind = PackIconKind.ArrowLeftRight, Foreground = System.Windows.Media.Brushes.White, Width = 14, Height = 14, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        yazi.Children.Add(new TextBlock { Text = "sağa / sola", Foreground = System.Windows.Media.Brushes.White, FontSize = 10.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var tutamac = new Border
        {
            CornerRadius = new CornerRadius(10), Background = mavi, Padding = new Thickness(9, 2, 9, 2),
            Cursor = System.Windows.Input.Cursors.SizeWE, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 0, 0, 8),
            ToolTip = "Tutup sağa / sola çekin: fişin tamamı kâğıt üzerinde kayar",
            Child = yazi
        };
        // The press point and starting shift are captured by the closures below, so each handle
        // instance keeps its own drag origin.
        Point bas = default;
        double ilk = 0;
        tutamac.MouseLeftButtonDown += (_, e) =>
        {
            _kaymaSuruklenyor = true; bas = e.GetPosition(this); ilk = Kayma;
            tutamac.CaptureMouse(); e.Handled = true;
        };
        tutamac.MouseMove += (_, e) =>
        {
            if (!_kaymaSuruklenyor) return;
            // Dividing by the view zoom turns screen pixels into unzoomed preview units. Example:
            // 48 px at zoom 1.6 is 30 units, about 7.9 mm, which rounds to 8 and is then clamped
            // (to 5 mm on full-width 80 mm paper).
            var yatayFark = (e.GetPosition(this).X - bas.X) / _olcek.ScaleX;
            KaymaAyarla(ilk + yatayFark / 96d * 25.4);
        };
        tutamac.MouseLeftButtonUp += (_, _) => { _kaymaSuruklenyor = false; tutamac.ReleaseMouseCapture(); };
        return tutamac;
    }

    private void EtiketYaz()
    {
        // Printed width in millimetres: the full printable width in 96 dpi units times the width
        // ratio.
        var mm = Math.Round(FisYazdirici.TamGenislik(_yazici) * GenislikOrani / 96d * 25.4);
        // Example label: "%120 • 66 mm • sağa 2.5 mm"; the shift part is left out when the receipt
        // is centred.
        _olcekYazi.Text = $"%{Math.Round(Olcek * 100)}  •  {mm} mm{(Kayma != 0 ? $"  •  {(Kayma > 0 ? "sağa" : "sola")} {Math.Abs(Kayma):0.#} mm" : "")}";
    }

    /// <summary>Fişi sağdan ve soldan daraltan yan tutamaç; içerik ortada kalır.</summary>
    private FrameworkElement YanTutamac(bool sol)
    {
        var mavi = (System.Windows.Media.Brush)FindResource("Birincil");
        // The transparent background makes the whole 16 px strip hit-testable, not just the thin
        // line and grips.
        var g = new Grid
        {
            Width = 16, Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.SizeWE, HorizontalAlignment = sol ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
            Margin = sol ? new Thickness(-17, -10, 0, -10) : new Thickness(0, -10, -17, -10),
            ToolTip = "Tutup içeri çekin: fiş sağdan ve soldan daralır"
        };
        g.Children.Add(new System.Windows.Shapes.Rectangle { Width = 2, Fill = mavi, Opacity = .55, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        // Two grips per side, one near the top and one at the vertical centre.
        foreach (var y in new[] { System.Windows.VerticalAlignment.Top, System.Windows.VerticalAlignment.Center })
            g.Children.Add(new Border
            {
                Width = 12, Height = 44, CornerRadius = new CornerRadius(6), Background = mavi,
                VerticalAlignment = y, Margin = new Thickness(0, y == System.Windows.VerticalAlignment.Top ? 30 : 0, 0, 0),
                Child = new PackIcon { Kind = PackIconKind.ArrowCollapseHorizontal, Foreground = System.Windows.Media.Brushes.White, Width = 14, Height = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            });
        Point bas = default;
        g.MouseLeftButtonDown += (_, e) =>
        {
            _genislikSuruklenyor = true; bas = e.GetPosition(this); _genislikIlk = GenislikOrani;
            g.CaptureMouse(); e.Handled = true;
        };
        g.MouseMove += (_, e) =>
        {
            if (!_genislikSuruklenyor) return;
            // iki yan birlikte daraldığı için fare farkı iki katıyla sayılır
            var fark = (e.GetPosition(this).X - bas.X) / _olcek.ScaleX * (sol ? -2 : 2);
            // The ratio change is the moved distance over the full width. Example: if the full
            // width were 280 units, moving the right strip 14 units inward gives fark −28, a
            // change of −0.1, so 1.0 becomes 0.9.
            GenislikAyarla(_genislikIlk + fark / FisYazdirici.TamGenislik(_yazici));
        };
        g.MouseLeftButtonUp += (_, _) => { _genislikSuruklenyor = false; g.ReleaseMouseCapture(); };
        return g;
    }

    // ---------------------------------------------------------------- Çizim

    /// <summary>Önizleme, gerçek yazdırmayla aynı çizim yoluyla kurulur; her bloğa seçme / sürükleme bağlanır.</summary>
    private void Ciz()
    {
        // Full rebuild. The block map, the children and the per-block handlers are recreated on
        // every change, so earlier elements are never reused.
        _gorsel.Clear();
        _kagit.Children.Clear();
        var genislik = FisYazdirici.TamGenislik(_yazici);
        var mm = Math.Round(genislik * GenislikOrani / 96d * 25.4);
        // The shift is re-clamped because its limit depends on the width ratio and the paper,
        // which may just have changed.
        KaymaAyarla(Kayma, false);
        EtiketYaz();
        _genislikYazi.Text = $"Genişlik: %{Math.Round(GenislikOrani * 100)}  ({mm} mm / {_yazici.Genislik} mm kâğıt)";
        // The container takes the paper width, while the receipt is drawn at full width × ratio
        // and centred within it.
        _kagitIc.Width = FisYazdirici.KagitGenislik(_yazici);
        // The callback records each block's element into _gorsel as the renderer builds it; blocks
        // it does not draw get no entry.
        var gorsel = FisYazdirici.Gorsel(OrnekSatis(), genislik * GenislikOrani, _yazici.YaziBoyutu, TasarimAyari(), _logo, _yazici.LogoYazdir,
            Bloklar, true, (b, e) => _gorsel[b] = e, Olcek);
        _kagit.Children.Add(gorsel);
        // The overlay is added after the receipt so it draws on top, and it was removed by the
        // Clear above.
        _kagit.Children.Add(_ust);

        foreach (var (b, eleman) in _gorsel)
        {
            eleman.Cursor = System.Windows.Input.Cursors.Hand;
            eleman.ToolTip = FisTasarimAdlari.Ad(b.Tur);
            // A press selects the block and arms a possible drag; the capture on _kagit sends the
            // rest of the gesture to Kagit_FareHareket and Kagit_FareBirak.
            eleman.MouseLeftButtonDown += (_, ev) =>
            {
                _secili = b;
                _surukle = b;
                _suruklemeBasladi = false;
                _basNokta = ev.GetPosition(_kagit);
                _kagit.CaptureMouse();
                Panel();
                // Deferred to Loaded priority so that the new elements have been laid out before
                // their bounds are measured.
                Dispatcher.BeginInvoke(new Action(UstCiz), DispatcherPriority.Loaded);
                ev.Handled = true;
            };
        }
        // Also deferred after each rebuild so the selection frame follows the block's new
        // position.
        Dispatcher.BeginInvoke(new Action(UstCiz), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Bounds of a block element in _kagit coordinates; it needs layout to have run.
    /// </summary>
    private Rect Sinir(FrameworkElement e) =>
        e.TransformToAncestor(_kagit).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));

    private void UstCiz()
    {
        _ust.Children.Clear();
        _ust.Width = _kagit.ActualWidth;
        _ust.Height = _kagit.ActualHeight;
        // The frame is drawn only if the selected block has a loaded element in the current
        // drawing.
        if (_secili != null && _gorsel.TryGetValue(_secili, out var eleman) && eleman.IsLoaded)
        {
            var r = Sinir(eleman);
            var cerceve = new System.Windows.Shapes.Rectangle
            {
                Width = r.Width + 8, Height = Math.Max(6, r.Height + 4),
                Stroke = (System.Windows.Media.Brush)FindResource("Birincil"), StrokeThickness = 1.5,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 37, 99, 235)),
                RadiusX = 3, RadiusY = 3
            };
            Canvas.SetLeft(cerceve, r.X - 4);
            Canvas.SetTop(cerceve, r.Y - 2);
            _ust.Children.Add(cerceve);
        }
        // The red drop line appears only once a real drag has started and a target index exists.
        if (_suruklemeBasladi && _hedef >= 0)
        {
            var y = HedefY(_hedef);
            var cizgi = new Border { Width = _kagit.ActualWidth + 12, Height = 3, Background = System.Windows.Media.Brushes.Red, CornerRadius = new CornerRadius(2) };
            Canvas.SetLeft(cizgi, -6);
            Canvas.SetTop(cizgi, y - 1.5);
            _ust.Children.Add(cizgi);
        }
    }

    private double HedefY(int i)
    {
        // Only blocks that were drawn are counted, so indexes here skip blocks without an element.
        var gorunen = Bloklar.Where(_gorsel.ContainsKey).ToList();
        if (gorunen.Count == 0) return 0;
        // An index past the end puts the line just below the last visible block.
        if (i >= gorunen.Count) return Sinir(_gorsel[gorunen[^1]]).Bottom + 1;
        return Sinir(_gorsel[gorunen[i]]).Top - 1;
    }

    private void Kagit_FareHareket(object sender, MouseEventArgs e)
    {
        // Moves only matter while a block press is active and _kagit still holds the capture.
        if (_surukle == null || !_kagit.IsMouseCaptured) return;
        var p = e.GetPosition(_kagit);
        // A 5 px vertical threshold lets a plain click select a block without starting a reorder.
        if (!_suruklemeBasladi && Math.Abs(p.Y - _basNokta.Y) < 5) return;
        _suruklemeBasladi = true;
        Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeNS;
        var gorunen = Bloklar.Where(_gorsel.ContainsKey).ToList();
        // The default is the end, used when the pointer is below every block's midpoint.
        _hedef = gorunen.Count;
        for (var i = 0; i < gorunen.Count; i++)
        {
            var r = Sinir(_gorsel[gorunen[i]]);
            // The first block whose midpoint is below the pointer is the target. Example: a
            // pointer above the midpoint of the third visible block gives _hedef 2, and the line
            // goes at that block's top.
            if (p.Y < r.Top + r.Height / 2)
            {
                _hedef = i;
                break;
            }
        }
        UstCiz();
    }

    private void Kagit_FareBirak(object sender, MouseButtonEventArgs e)
    {
        // The capture and the drag cursor are released on every mouse-up, including plain clicks.
        _kagit.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        if (_surukle != null && _suruklemeBasladi && _hedef >= 0)
        {
            var gorunen = Bloklar.Where(_gorsel.ContainsKey).ToList();
            // A null target means the block is dropped after the last visible block.
            var hedefBlok = _hedef < gorunen.Count ? gorunen[_hedef] : null;
            // A target equal to the dragged block means "insert before itself", so nothing moves.
            if (hedefBlok != _surukle)
            {
                Kayit();
                Bloklar.Remove(_surukle);
                // The target's index is looked up in the full list after removal, so hidden blocks
                // keep their place relative to visible ones.
                var yer = hedefBlok == null ? Bloklar.Count : Bloklar.IndexOf(hedefBlok);
                Bloklar.Insert(yer, _surukle);
                Ciz();
            }
        }
        // The drag state is always reset, and the overlay is redrawn to remove the line.
        _surukle = null;
        _suruklemeBasladi = false;
        _hedef = -1;
        UstCiz();
    }

    // ---------------------------------------------------------------- Düzenleme

    private void Kayit()
    {
        // Must be called before a mutation; it stores the state to return to and marks the design
        // as changed.
        _geri.Add(JsonSerializer.Serialize(Bloklar, RpcSabitleri.Json));
        // The oldest snapshot is dropped beyond 100, so at most 100 undo steps are kept.
        if (_geri.Count > 100) _geri.RemoveAt(0);
        _degisti = true;
    }

    private void GeriAl()
    {
        if (_geri.Count == 0) return;
        // The restored list holds newly deserialized objects, so the selection is carried over by
        // position rather than by reference.
        var sira = _secili == null ? -1 : Bloklar.IndexOf(_secili);
        Bloklar = JsonSerializer.Deserialize<List<FisBlogu>>(_geri[^1], RpcSabitleri.Json)!;
        _geri.RemoveAt(_geri.Count - 1);
        // If the old position is out of range in the restored list, the selection is cleared.
        _secili = sira >= 0 && sira < Bloklar.Count ? Bloklar[sira] : null;
        Ciz();
        Panel();
    }

    private void Ekle(FisBlokTuru t)
    {
        Kayit();
        var yeni = new FisBlogu
        {
            Tur = t,
            Hiza = t is FisBlokTuru.TarihSaat or FisBlokTuru.FisNoKasa or FisBlokTuru.Kasiyer or FisBlokTuru.Urunler or FisBlokTuru.Toplam or FisBlokTuru.Odemeler ? 0 : 1,
            Boyut = t == FisBlokTuru.Toplam ? 1.45 : 1,
            Kalin = t is FisBlokTuru.FirmaAdi or FisBlokTuru.FisBasligi or FisBlokTuru.Toplam,
            Metin = t switch
            {
                FisBlokTuru.Metin => "YENİ YAZI",
                FisBlokTuru.Telefon => "Tel: ",
                FisBlokTuru.QrKod => "https://",
                _ => null
            }
        };
        // A new block goes right after the selection, or at the end when nothing is selected.
        var yer = _secili == null ? Bloklar.Count : Bloklar.IndexOf(_secili) + 1;
        Bloklar.Insert(yer, yeni);
        _secili = yeni;
        Ciz();
        Panel();
    }

    private void Sil()
    {
        if (_secili == null) return;
        Kayit();
        var sira = Bloklar.IndexOf(_secili);
        Bloklar.Remove(_secili);
        // The selection moves to the block now at the same index, or to the new last block.
        // Example: removing index 4 from five blocks selects index 3.
        _secili = Bloklar.Count == 0 ? null : Bloklar[Math.Min(sira, Bloklar.Count - 1)];
        Ciz();
        Panel();
    }

    private void Tasi(int yon)
    {
        if (_secili == null) return;
        var eski = Bloklar.IndexOf(_secili);
        var yeni = eski + yon;
        // Moves past either end are ignored before any snapshot is taken. Panel is not rebuilt,
        // because the selection is unchanged.
        if (yeni < 0 || yeni >= Bloklar.Count) return;
        Kayit();
        Bloklar.RemoveAt(eski);
        Bloklar.Insert(yeni, _secili);
        Ciz();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Tested with a bitwise AND, so Ctrl combined with other modifiers still counts here,
        // unlike the wheel zoom.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // yazı alanlarında tuşlar kendi işini görsün
        if (Keyboard.FocusedElement is not (TextBox or ComboBox))
        {
            if (ctrl && e.Key == Key.Z)
            {
                // Handled stops the key from reaching other controls once one of these shortcuts
                // has acted.
                e.Handled = true;
                GeriAl();
                return;
            }
            if (_secili != null && e.Key == Key.Delete)
            {
                e.Handled = true;
                Sil();
                return;
            }
            if (_secili != null && ctrl && e.Key is Key.Up or Key.Down)
            {
                e.Handled = true;
                Tasi(e.Key == Key.Up ? -1 : 1);
                return;
            }
        }
        // Keys typed in text fields and combo boxes always fall through to normal handling.
        base.OnPreviewKeyDown(e);
    }

    /// <summary>Ardışık küçük değişiklikler (1,2 sn içinde) tek geri alma adımında toplanır.</summary>
    private void Degistir(Action f)
    {
        // Events raised while Panel is building its controls are dropped here.
        if (_sessiz) return;
        // Example: keystrokes 0.3 s apart record one snapshot, taken before the first; after a
        // pause of more than 1.2 s the next edit records a new one.
        if ((DateTime.Now - _sonKayit).TotalSeconds > 1.2) Kayit();
        _sonKayit = DateTime.Now;
        _degisti = true;
        f();
        // Only the preview is rebuilt, not the right panel, so the text box being edited keeps
        // focus.
        Ciz();
    }

    // ---------------------------------------------------------------- Sağ panel

    private void Panel()
    {
        // Cleared again on both exits, so every later control event reaches Degistir.
        _sessiz = true;
        _ozellik.Children.Clear();
        // The closures below capture this block, so their edits go to it even after the selection
        // moves, until the next Panel call rebuilds them.
        var b = _secili;
        if (b == null)
        {
            _ozellik.Children.Add(new TextBlock { Text = "Fiş tasarımı", FontSize = 17, FontWeight = FontWeights.SemiBold });
            _ozellik.Children.Add(new TextBlock
            {
                Text = "Fişteki bir bloğa tıklayarak seçin; tutup sürükleyerek yerini değiştirin. Soldan yeni blok ekleyin ya da hazır şablonlardan başlayın.\n\nKoşullu bloklar (müşteri, indirim, para üstü, ÖKC no) yalnızca o satışta bilgi varsa basılır; tasarımda örnek bilgilerle görünür.",
                TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 8, 0, 0)
            });
            _sessiz = false;
            return;
        }

        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var sil = new IkonButon { Ikon = PackIconKind.TrashCanOutline, Style = (Style)FindResource("BtnTehlikeAcik"), Padding = new Thickness(8, 5, 8, 5), ToolTip = "Sil (Delete)" };
        sil.Click += (_, _) => Sil();
        DockPanel.SetDock(sil, Dock.Right);
        ust.Children.Add(sil);
        var baslik = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        baslik.Children.Add(new PackIcon { Kind = FisTasarimAdlari.Ikon(b.Tur), Width = 22, Height = 22, Foreground = (System.Windows.Media.Brush)FindResource("Birincil"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        baslik.Children.Add(new TextBlock { Text = FisTasarimAdlari.Ad(b.Tur), FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 210 });
        ust.Children.Add(baslik);
        _ozellik.Children.Add(ust);

        var islem = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        void IslemButonu(PackIconKind ikon, string ipucu, Action f)
        {
            var c = new IkonButon { Ikon = ikon, ToolTip = ipucu, Style = (Style)FindResource("BtnIkincil"), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 6, 6) };
            c.Click += (_, _) => f();
            islem.Children.Add(c);
        }
        IslemButonu(PackIconKind.ArrowUp, "Yukarı taşı (Ctrl+↑)", () => Tasi(-1));
        IslemButonu(PackIconKind.ArrowDown, "Aşağı taşı (Ctrl+↓)", () => Tasi(1));
        // Kopya deep-copies the block, so the duplicate is independent and can be told apart by
        // reference.
        IslemButonu(PackIconKind.ContentDuplicate, "Çoğalt", () =>
        {
            Kayit();
            var kopya = Kopya([b])[0];
            Bloklar.Insert(Bloklar.IndexOf(b) + 1, kopya);
            _secili = kopya;
            Ciz();
            Panel();
        });
        _ozellik.Children.Add(islem);

        // Firma bilgisi blokları doğrudan firma ayarlarını düzenler
        var firma = _a.Firma;
        TextBox Alan(string ipucu, string deger, Action<string> ata)
        {
            // A null value shows as an empty field.
            var t = new TextBox { Text = deger ?? "", Margin = new Thickness(0, 0, 0, 12) };
            HintAssist.SetHint(t, ipucu);
            // Each keystroke goes through Degistir and sets FirmaDegisti.
            t.TextChanged += (_, _) => Degistir(() =>
            {
                ata(t.Text);
                FirmaDegisti = true;
            });
            _ozellik.Children.Add(t);
            return t;
        }
        switch (b.Tur)
        {
            case FisBlokTuru.FirmaAdi:
                Alan("İşletme adı", firma.FirmaAdi, v => firma.FirmaAdi = v);
                break;
            case FisBlokTuru.Unvan:
                Alan("Ticari ünvan", firma.Unvan, v => firma.Unvan = v);
                break;
            case FisBlokTuru.Telefon:
                Alan("Telefon numarası", firma.Telefon, v => firma.Telefon = v);
                break;
            case FisBlokTuru.Adres:
                Alan("Adres", firma.Adres, v => firma.Adres = v);
                Alan("İlçe", firma.Ilce, v => firma.Ilce = v);
                Alan("İl", firma.Il, v => firma.Il = v);
                break;
            case FisBlokTuru.VergiBilgisi:
                Alan("Vergi dairesi", firma.VergiDairesi, v => firma.VergiDairesi = v);
                Alan("Vergi no / TCKN", firma.VergiNo, v => firma.VergiNo = v);
                break;
        }

        var metinIpucu = FisTasarimAdlari.MetinIpucu(b.Tur);
        // MetinIpucu returning null means the block type has no free text, so no field is shown.
        // Only plain text blocks accept new lines.
        if (metinIpucu != null)
        {
            var m = new TextBox
            {
                Text = b.Metin ?? "", Margin = new Thickness(0, 0, 0, 12),
                AcceptsReturn = b.Tur == FisBlokTuru.Metin, TextWrapping = TextWrapping.Wrap, MaxHeight = 120
            };
            HintAssist.SetHint(m, metinIpucu);
            // Empty text is stored as null rather than "".
            m.TextChanged += (_, _) => Degistir(() => b.Metin = string.IsNullOrEmpty(m.Text) ? null : m.Text);
            _ozellik.Children.Add(m);
        }

        // Spacer blocks have no alignment options.
        if (b.Tur != FisBlokTuru.Bosluk)
        {
            _ozellik.Children.Add(Baslik("Hiza"));
            var hizaPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var kutu = new Border { Style = (Style)FindResource("SegmentKutusu"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = hizaPanel };
            // A new group name on every rebuild keeps these radio buttons separate from those of
            // earlier panels.
            var grup = "h" + Guid.NewGuid().ToString("N");
            var hizalar = new (PackIconKind, string)[]
            {
                (PackIconKind.FormatAlignLeft, "Sola"),
                (PackIconKind.FormatAlignCenter, "Ortaya"),
                (PackIconKind.FormatAlignRight, "Sağa")
            };
            for (var n = 0; n < 3; n++)
            {
                // A copy of the loop variable, so each button's closure keeps its own alignment
                // value.
                var hiza = n;
                var r = new RadioButton
                {
                    Style = (Style)FindResource("Segment"), GroupName = grup, IsChecked = b.Hiza == n,
                    Padding = new Thickness(10, 5, 10, 5), ToolTip = hizalar[n].Item2,
                    Content = new PackIcon { Kind = hizalar[n].Item1, Width = 18, Height = 18 }
                };
                r.Checked += (_, _) => Degistir(() => b.Hiza = hiza);
                hizaPanel.Children.Add(r);
            }
            _ozellik.Children.Add(kutu);
            _ozellik.Children.Add(new TextBlock { Text = "Sol / sağ iki sütunlu satırlarda (tarih – saat, toplam) hiza yalnızca tek satırlık yazılarda etkilidir.", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, -6, 0, 10) });
        }

        _ozellik.Children.Add(Baslik(b.Tur == FisBlokTuru.Bosluk ? "Boşluk yüksekliği" : "Yazı büyüklüğü"));
        var boyutlar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (ad, deger) in new[] { ("Küçük", .85), ("Normal", 1d), ("Büyük", 1.3), ("Çok büyük", 1.7) })
        {
            // A preset is highlighted when the block's size is within 0.01 of it.
            var v = new IkonButon { Metin = ad, Style = (Style)FindResource(Math.Abs(b.Boyut - deger) < .01 ? "BtnAcik" : "BtnIkincil"), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 6) };
            v.Click += (_, _) =>
            {
                Degistir(() => b.Boyut = deger);
                // Panel is rebuilt to move the highlight and to refresh the percent box.
                Panel();
            };
            boyutlar.Children.Add(v);
        }
        _ozellik.Children.Add(boyutlar);
        var boyut = new TextBox { Text = Math.Round(b.Boyut * 100).ToString(), Margin = new Thickness(0, 0, 0, 12) };
        HintAssist.SetHint(boyut, "Büyüklük (%)");
        boyut.TextChanged += (_, _) =>
        {
            // Only whole percentages from 50 to 300 are applied; other input is ignored and the
            // block keeps its previous size.
            if (int.TryParse(boyut.Text, out var yuzde) && yuzde >= 50 && yuzde <= 300)
                Degistir(() => b.Boyut = yuzde / 100d);
        };
        _ozellik.Children.Add(boyut);

        // The checkbox helper commits through Degistir on each click; sag is the right margin, so
        // checkboxes can sit in a row.
        System.Windows.Controls.CheckBox Secim(string icerik, bool deger, Action<bool> ata, double sag)
        {
            var c = new System.Windows.Controls.CheckBox { Content = icerik, IsChecked = deger, Margin = new Thickness(0, 0, sag, 8) };
            c.Click += (_, _) => Degistir(() => ata(c.IsChecked == true));
            return c;
        }
        // Bold, italic and capitals are offered only for text blocks, not for logo, line, spacer,
        // barcode or QR blocks.
        if (b.Tur is not (FisBlokTuru.Logo or FisBlokTuru.Cizgi or FisBlokTuru.Bosluk or FisBlokTuru.FisBarkodu or FisBlokTuru.QrKod))
        {
            var stil = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            stil.Children.Add(Secim("Kalın", b.Kalin, v => b.Kalin = v, 16));
            stil.Children.Add(Secim("İtalik", b.Italik, v => b.Italik = v, 16));
            stil.Children.Add(Secim("BÜYÜK HARF", b.BuyukHarf, v => b.BuyukHarf = v, 16));
            _ozellik.Children.Add(stil);
        }

        if (b.Tur == FisBlokTuru.Cizgi)
        {
            var cizgi = new ComboBox { ItemsSource = new[] { "Düz", "Kesik", "Çift", "Kalın" }, SelectedIndex = b.CizgiStili, Margin = new Thickness(0, 0, 0, 12) };
            HintAssist.SetHint(cizgi, "Çizgi türü");
            // A SelectedIndex of −1 (no selection) is stored as style 0.
            cizgi.SelectionChanged += (_, _) => Degistir(() => b.CizgiStili = Math.Max(0, cizgi.SelectedIndex));
            _ozellik.Children.Add(cizgi);
        }

        if (b.Tur == FisBlokTuru.Urunler)
        {
            _ozellik.Children.Add(Baslik("Ürün satırları"));
            _ozellik.Children.Add(Secim("Kısa: ad ve tutar tek satırda", b.TekSatir, v => b.TekSatir = v, 0));
            _ozellik.Children.Add(Secim("KDV oranı yazılsın", b.UrunKdv, v => b.UrunKdv = v, 0));
            _ozellik.Children.Add(Secim("Ürün barkodu yazılsın", b.UrunBarkodu, v => b.UrunBarkodu = v, 0));
        }

        _ozellik.Children.Add(Baslik("Üst boşluk"));
        // Spacing above the block ranges from 0 to 30 in steps of 2.
        var bosluk = new Slider { Minimum = 0, Maximum = 30, Value = b.UstBosluk, TickFrequency = 2, IsSnapToTickEnabled = true, Margin = new Thickness(0, 0, 0, 12) };
        bosluk.ValueChanged += (_, _) => Degistir(() => b.UstBosluk = bosluk.Value);
        _ozellik.Children.Add(bosluk);
        _sessiz = false;
    }

    /// <summary>
    /// Section headings are uppercased with the culture from Metin.Tr.
    /// </summary>
    private TextBlock Baslik(string s) => new()
    {
        Text = s.ToUpper(IxriRa.Kasa.Core.Yardimcilar.Metin.Tr), FontSize = 11, FontWeight = FontWeights.Bold,
        Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 6, 0, 6)
    };

    protected override void Kapat()
    {
        // With no pending changes the window closes without asking.
        if (_degisti)
        {
            // Choice 0 saves and accepts and 1 closes without saving; any other answer, including
            // cancel, keeps the window open.
            var secim = Mesaj.Secenek("Değişiklikler kaydedilsin mi?", "Fiş tasarımında kaydedilmemiş değişiklikler var.", new[] { "Kaydet", "Kaydetmeden çık", "Vazgeç" });
            if (secim == 0)
            {
                _degisti = false;
                Tamam();
                return;
            }
            if (secim != 1) return;
        }
        base.Kapat();
    }
}
