using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;

namespace IxriRa.Kasa.Kontroller;

// ── TABLO ÇERÇEVESİ ─────────────────────────────────────────────────
//
// Tablo sayfalarının ortak temeli: üstte arama-filtre + butonlar, ortada
// DataGrid, yanda isteğe bağlı önizleme paneli, altta özet satırı.
//
// ORTAK PARÇALAR:
//   • Arama: 350 ms gecikmeli zamanlayıcı; Enter anında.
//   • Tarih aralığı: DatePicker'lar + (Bugün/Dün/...) segment düğmeleri;
//     SelectedDateChanged → Yenile.
//   • Çift tıklama: yalnız SATIRA denk gelince.
//   • Excel'e aktar. Özet satırı (Ozet).
public abstract class TabloSayfasi : Sayfa
{
    // Şablon parçaları — türevler filtreleri, butonları ve üst şeridi bunlara koyar.
    protected readonly WrapPanel Filtreler = new() { VerticalAlignment = VerticalAlignment.Center };
    protected readonly StackPanel Dugmeler = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    protected readonly DataGrid Tablo = new() { BorderThickness = new Thickness(0) };
    protected readonly TextBlock Ozet = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    protected readonly ContentControl UstAlan = new();
    protected readonly ContentControl SagPanel = new();
    /// <summary>
    /// A zero-width column keeps pages that never call SagPanelGoster from reserving any space for
    /// the side panel.
    /// </summary>
    private readonly ColumnDefinition _sagKolon = new() { Width = new GridLength(0) };   // kapalıyken 0 → önizleme gerektirmeyen sayfalar bedelsiz
    /// <summary>
    /// Set this while filling or resetting combo boxes in code so a batch of selection changes does
    /// not fire one refresh each.
    /// </summary>
    protected bool Sessiz;     // true iken seçim kutusu değişimi yenileme tetiklemez
    private const VerticalAlignment Center = VerticalAlignment.Center;

    protected TabloSayfasi()   // Content'i aşağıda bu sınıf kurar
    {
        // The brush is looked up once at construction, so the resource must already be in
        // application resources before any derived page is created.
        Ozet.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MetinIkincil");
        var kok = new Grid { Margin = new Thickness(24) };
        kok.RowDefinitions.Add(new() { Height = GridLength.Auto });   // 0 araç şeridi
        kok.RowDefinitions.Add(new() { Height = GridLength.Auto });   // 1 sayfaya özel üst şerit
        kok.RowDefinitions.Add(new());                                // 2 ızgara (kalan alan)
        kok.RowDefinitions.Add(new() { Height = GridLength.Auto });   // 3 özet

        // Dugmeler sağa yaslanır; filtreler kalan boşluğa (LastChildFill) yerleşir.
        var dis = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(Dugmeler, Dock.Right);
        dis.Children.Add(Dugmeler);
        dis.Children.Add(Filtreler);
        kok.Children.Add(dis);
        Grid.SetRow(UstAlan, 1); kok.Children.Add(UstAlan);
        var govde = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        govde.ColumnDefinitions.Add(new());
        govde.ColumnDefinitions.Add(_sagKolon);
        var tabloKart = new Border { Style = (Style)Application.Current.FindResource("DuzKart"), Padding = new Thickness(0), Child = Tablo };
        govde.Children.Add(tabloKart);
        Grid.SetColumn(SagPanel, 1);
        SagPanel.Margin = new Thickness(16, 0, 0, 0);
        govde.Children.Add(SagPanel);
        Grid.SetRow(govde, 2); kok.Children.Add(govde);
        Grid.SetRow(Ozet, 3);
        Ozet.Margin = new Thickness(2, 12, 0, 0);
        kok.Children.Add(Ozet);
        // base.Content is set directly so the four-row layout belongs to this class; derived pages
        // fill the exposed parts instead of replacing Content.
        base.Content = kok;

        // ContainerFromElement walks up from the clicked element; clicks on headers, empty grid
        // area or scrollbars find no DataGridRow and are ignored.
        Tablo.MouseDoubleClick += (_, e) =>
        {
            // Başlığa çift tıklanınca (sütun genişliği ayarı) işlem yapılmasın; yalnız satır.
            if (e.OriginalSource is DependencyObject kaynak
                && ItemsControl.ContainerFromElement(Tablo, kaynak) is DataGridRow)
                CiftTik();
        };
    }

    /// Listede iki kez tıklanınca ne olsun (kart aç, satır işle...).
    protected virtual void CiftTik() { }

    /// Sağdaki önizleme panelini verilen genişlikte gösterir.
    protected void SagPanelGoster(UIElement icerik, double genislik)
    {
        // Calling this again replaces both the width and the content; there is no matching hide
        // method here.
        _sagKolon.Width = new GridLength(genislik);
        SagPanel.Content = icerik;
    }

    /// Araç şeridindeki bir buton. Eylem Guvenli.Calistir ile çalışır.
    protected IkonButon Dugme(string metin, MaterialDesignThemes.Wpf.PackIconKind ikon, Func<Task> islem, string? stil = null)
    {
        var b = new IkonButon { Metin = metin, Ikon = ikon, Margin = new Thickness(8, 0, 0, 0) };
        if (stil != null) b.Style = (Style)Application.Current.FindResource(stil);
        // Every toolbar action is routed through Guvenli.Calistir so button handlers share one
        // error path.
        b.Click += async (_, _) => await Guvenli.Calistir(islem);
        Dugmeler.Children.Add(b);
        return b;
    }

    /// Tabloyu Excel'e aktaran buton.
    protected void ExcelDugmesi(string ad) => Dugme("Excel", PackIconKind.FileExcel,
        () => { Tablo.ExceleAktar(ad); return Task.CompletedTask; }, "BtnIkincil");

    // Filtre şeridine verilen genişlikte bir öğe ekler.
    protected T Filtre<T>(T el, double genislik) where T : FrameworkElement
    {
        el.Width = genislik; el.Margin = new Thickness(0, 0, 10, 0); el.VerticalAlignment = Center;
        Filtreler.Children.Add(el); return el;
    }

    /// Arama kutusu — 350 ms gecikmeli, Enter anında.
    protected TextBox AramaKutusu(string ipucu, double genislik = 260)
    {
        var kutu = Filtre(new TextBox(), genislik);
        HintAssist.SetHint(kutu, ipucu);
        TextFieldAssist.SetHasLeadingIcon(kutu, true);
        TextFieldAssist.SetLeadingIcon(kutu, PackIconKind.Magnify);
        // Each search box owns its own timer; it lives as long as the handlers that capture it.
        var zaman = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        zaman.Tick += async (_, _) => { zaman.Stop(); await Guvenli.Calistir(Yenile); };
        // Restarting on every keystroke means Yenile runs 350 ms after the last change, so typing
        // "abc" quickly yields one refresh, not three.
        kutu.TextChanged += (_, _) => { zaman.Stop(); zaman.Start(); };
        kutu.KeyDown += async (_, e) =>
        {
            // Stopping the timer first prevents a second refresh 350 ms after Enter.
            if (e.Key == Key.Enter) { zaman.Stop(); await Guvenli.Calistir(Yenile); }
        };
        return kutu;
    }

    /// Filtre şeridindeki seçim kutusu; seçim değişince yeniler.
    protected ComboBox SecimKutusu(string ipucu, double genislik, System.Collections.IEnumerable kaynak, string? gosterim = null)
    {
        var kutu = Filtre(new ComboBox { ItemsSource = kaynak, DisplayMemberPath = gosterim }, genislik);
        HintAssist.SetHint(kutu, ipucu);
        kutu.SelectionChanged += async (_, _) =>
        { if (IsLoaded && !Sessiz) await Guvenli.Calistir(Yenile); };
        return kutu;
    }

    /// Tarih aralığı + hızlı seçim düğmeleri (Bugün/Dün/Bu ay...).
    protected DatePicker? Baslangic, Bitis;
    protected void TarihAraligi(DateTime baslangic, DateTime bitis)
    {
        Baslangic = Filtre(new DatePicker { SelectedDate = baslangic }, 140);
        HintAssist.SetHint(Baslangic, "Başlangıç");
        Bitis = Filtre(new DatePicker { SelectedDate = bitis }, 140);
        HintAssist.SetHint(Bitis, "Bitiş");
        // Setting both dates from a preset fires this twice, so one preset click triggers two
        // refreshes.
        Baslangic.SelectedDateChanged += async (_, _) => { if (IsLoaded) await Guvenli.Calistir(Yenile); };
        Bitis.SelectedDateChanged += async (_, _) => { if (IsLoaded) await Guvenli.Calistir(Yenile); };

        var kap = new Border { Style = (Style)Application.Current.FindResource("SegmentKutusu"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        // Today is captured when the bar is built, so presets keep using that day if the page
        // stays open past midnight.
        var bugun = DateTime.Today;
        void Tarih(string ad, Func<(DateTime, DateTime)> f)
        {
            // Appending the instance hash keeps preset groups separate when several pages are
            // alive, since WPF radio groups with the same name interact across the window.
            var b = new RadioButton { Content = ad, Style = (Style)Application.Current.FindResource("Segment"), GroupName = "tarih" + GetHashCode(), Padding = new Thickness(10, 6, 10, 6) };
            b.Checked += (_, _) => { var (bas, bit) = f(); Baslangic!.SelectedDate = bas; Bitis!.SelectedDate = bit; };
            sp.Children.Add(b);
        }
        Tarih("Bugün", () => (bugun, bugun));
        Tarih("Dün", () => (bugun.AddDays(-1), bugun.AddDays(-1)));
        // Maps Sunday=0..Saturday=6 to days since Monday: Wednesday (3) gives (3+6)%7 = 2, Sunday
        // gives 6.
        Tarih("Bu hafta", () => (bugun.AddDays(-((int)bugun.DayOfWeek + 6) % 7), bugun));  // Pazartesi'den bugüne
        Tarih("Bu ay", () => (new DateTime(bugun.Year, bugun.Month, 1), bugun));
        // Today counts as one day, so subtracting 29 covers 30 days inclusive.
        Tarih("Son 30 gün", () => (bugun.AddDays(-29), bugun));
        kap.Child = sp;
        Filtreler.Children.Add(kap);
    }

    /// Aralığın başı (gün başı) ve sonu (günün son saniyesi); seçim yoksa bugün.
    protected DateTime Bas => (Baslangic?.SelectedDate ?? DateTime.Today).Date;
    /// <summary>
    /// A selected 5 March yields 5 March 23:59:59; fractions of the last second fall outside the
    /// range.
    /// </summary>
    protected DateTime Son => (Bitis?.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);

    /// Seçili satır (T türünde değilse null).
    protected T? Secili<T>() where T : class => Tablo.SelectedItem as T;
}
