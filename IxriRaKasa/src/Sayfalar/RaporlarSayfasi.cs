/*
 * Builds a report page with filter controls at the top, a collapsible grid of summary cards, a
 * daily revenue column chart with a product-group pie chart in a side panel, and a table whose
 * columns change with the selected view. On its first run, Yenile fills the register, user and
 * group lists once, each with an Id 0 "all" entry, and sets _hazir. Each later run reads the same
 * filter, loads the summary, daily and group data, and ends by calling Listele. Listele clears and
 * rebuilds the table columns for the current view. OzetYazdir prints whatever summary was last
 * stored in _ozet.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using IxriRa.Kasa.Altyapi;
using static IxriRa.Kasa.Altyapi.Api;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Raporlar — hareket, ürün, günlük, ürün grubu ve kasiyer bazında raporlar ile özet rapor.</summary>
public sealed class RaporlarSayfasi : TabloSayfasi
{
    /// <summary>
    /// These three combo boxes start empty and get their items in the first Yenile call; Filtre
    /// turns their leading Id 0 entry into a null filter.
    /// </summary>
    readonly ComboBox _kasa;
    readonly ComboBox _kullanici;
    readonly ComboBox _grup;
    readonly ComboBox _hareket;
    readonly TextBox _urun;
    /// <summary>
    /// The -6 side margin offsets the 6-unit left and right margins each card gets, so the outer
    /// cards line up with the content around the grid.
    /// </summary>
    readonly System.Windows.Controls.Primitives.UniformGrid _kartlar = new() { Columns = 4, Margin = new Thickness(-6, 8, -6, 0) };
    /// <summary>
    /// The header is _ozetBaslik, which OzetKartlari rewrites with the main totals, so the figures
    /// stay visible even when the expander is collapsed.
    /// </summary>
    readonly System.Windows.Controls.Expander _ozetBolumu = new()
    {
        Margin = new Thickness(0, 10, 0, 4),
        Padding = new Thickness(0),
        Background = System.Windows.Media.Brushes.Transparent
    };
    readonly System.Windows.Controls.TextBlock _ozetBaslik = new() { Text = "Özet", FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap };
    readonly System.Windows.Controls.StackPanel _gorunumler = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    readonly CartesianChart _grafik = new() { Height = 260 };
    readonly PieChart _pasta = new() { Height = 260, LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom };
    /// <summary>
    /// Index of the checked view button, 0 to 4; Listele switches on it, and any value from 4 up
    /// lands in the cashier view.
    /// </summary>
    int _gorunum;
    /// <summary>
    /// Summary from the most recent Yenile; it stays null until that first load finishes, and
    /// OzetYazdir does nothing while it is null.
    /// </summary>
    RaporOzet? _ozet;
    /// <summary>
    /// Becomes true once the combo lists are filled; until then, view button clicks only record the
    /// index and do not call Listele.
    /// </summary>
    bool _hazir;

    public RaporlarSayfasi()
    {
        AltBaslik = "Satış, alış, kâr, ödeme ve kasa raporları";
        // Both ends default to today, so the first load reports only the current day.
        TarihAraligi(DateTime.Today, DateTime.Today);
        _kasa = SecimKutusu("Kasa", 130, Array.Empty<object>(), "Ad");
        _kullanici = SecimKutusu("Kullanıcı", 150, Array.Empty<object>(), "AdSoyad");
        _grup = SecimKutusu("Ürün grubu", 150, Array.Empty<object>(), "Ad");
        // Filtre casts SelectedIndex straight to RaporHareketTuru, so the order of these texts
        // must match that enum's values, with "Tümü" at 0.
        _hareket = SecimKutusu("Hareket", 140, new[] { "Tümü", "Sadece satışlar", "Sadece alışlar", "İade alınanlar", "İade edilenler" });
        _hareket.SelectedIndex = 0;
        _urun = AramaKutusu("Ürün adı / barkod", 180);
        // OzetYazdir is synchronous, so the lambda returns a completed task to fit the button's
        // async callback.
        Dugme("Özet rapor yazdır", MaterialDesignThemes.Wpf.PackIconKind.Printer, () => { OzetYazdir(); return Task.CompletedTask; }, "BtnIkincil");
        ExcelDugmesi("Rapor");
        var ust = new System.Windows.Controls.StackPanel();
        _ozetBolumu.Content = _kartlar;
        _ozetBolumu.Header = _ozetBaslik;
        // The section opens only when the hosting window is at least 900 units tall; if no window
        // is found, 1000 is used, so it opens.
        _ozetBolumu.Loaded += (_, _) => _ozetBolumu.IsExpanded =
            (System.Windows.Window.GetWindow(this)?.ActualHeight ?? 1000) >= 900;
        ust.Children.Add(_ozetBolumu);
        ust.Children.Add(new System.Windows.Controls.Border
        {
            Style = (System.Windows.Style)FindResource("SegmentKutusu"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = _gorunumler,
            Margin = new(0, 4, 0, 0)
        });
        string[] gorunumler = ["Hareketler", "Ürün bazında", "Günlük", "Ürün grupları", "Kasiyerler"];
        for (var i = 0; i < gorunumler.Length; i++)
        {
            // A C# for loop shares one variable across iterations, so without this copy every
            // handler would see the final value 5.
            int no = i;
            var rb = new System.Windows.Controls.RadioButton
            {
                Content = gorunumler[i],
                Style = (System.Windows.Style)FindResource("Segment"),
                GroupName = "rg",
                IsChecked = i == 0
            };
            // Checked fires only on the button being selected; errors from the reload go through
            // Guvenli.Calistir rather than escaping the async void handler.
            rb.Checked += async (_, _) => { _gorunum = no; if (_hazir) await Guvenli.Calistir(Listele); };
            _gorunumler.Children.Add(rb);
        }
        UstAlan.Content = ust;
        var sag = new System.Windows.Controls.StackPanel();
        sag.Children.Add(new System.Windows.Controls.TextBlock { Text = "Günlük net ciro", Style = (Style)FindResource("KartBaslik") });
        sag.Children.Add(_grafik);
        sag.Children.Add(new System.Windows.Controls.TextBlock { Text = "Ürün grubu dağılımı", Style = (Style)FindResource("KartBaslik"), Margin = new(0, 12, 0, 0) });
        sag.Children.Add(_pasta);
        var sagKart = new System.Windows.Controls.Border { Style = (Style)FindResource("DuzKart") };
        sagKart.Child = new System.Windows.Controls.ScrollViewer { Content = sag, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // The chart and pie panel is shown on the right at a width of 420.
        SagPanelGoster(sagKart, 420);
    }

    /// <summary>
    /// Filtre is built fresh from the controls on each call. An Id 0 "all" entry or an empty
    /// selection becomes null, meaning no filter, and a SelectedIndex of -1 is clamped to 0, the
    /// "Tümü" movement type.
    /// </summary>
    RaporFiltre Filtre() => new()
    {
        Baslangic = Bas,
        Bitis = Son,
        KasaId = (_kasa.SelectedItem as KasaBilgi) is { Id: > 0 } k ? k.Id : null,
        KullaniciId = (_kullanici.SelectedItem as GirisKullanicisi) is { Id: > 0 } u ? u.Id : null,
        GrupId = (_grup.SelectedItem as Tanim) is { Id: > 0 } g ? g.Id : null,
        HareketTuru = (RaporHareketTuru)Math.Max(0, _hareket.SelectedIndex),
        UrunArama = _urun.Text
    };

    /// <summary>
    /// Yenile runs the one-time list load and then refreshes the summary, chart, pie and table with
    /// one filter value, so every part reflects the same selection.
    /// </summary>
    public override async Task Yenile()
    {
        if (!_hazir)
        {
            // Sessiz is raised during the one-time list load and lowered only after all three
            // lists are assigned.
            Sessiz = true;
            var kasalar = await Altyapi.Api.Kasa.Kasalar();
            // An entry with Id 0 is inserted at the top of each list so that index 0 means "all",
            // matching the Id > 0 tests in Filtre.
            kasalar.Insert(0, new() { Id = 0, Ad = "Tüm kasalar" });
            var kullanicilar = await Altyapi.Api.Kullanici.Basit();
            kullanicilar.Insert(0, new() { Id = 0, AdSoyad = "Tüm kullanıcılar" });
            var gruplar = await Altyapi.Api.Urun.Tanimlar(TanimTur.Grup);
            gruplar.Insert(0, new() { Id = 0, Ad = "Tüm gruplar" });
            _kasa.ItemsSource = kasalar;
            _kullanici.ItemsSource = kullanicilar;
            _grup.ItemsSource = gruplar;
            // This chained assignment selects the "all" entry in all three boxes.
            _kasa.SelectedIndex = _kullanici.SelectedIndex = _grup.SelectedIndex = 0;
            _hazir = true; Sessiz = false;
        }
        var f = Filtre();
        // The summary is kept in _ozet so that printing can reuse it without another request.
        _ozet = await Rapor.Ozet(f);
        OzetKartlari(_ozet);
        // This daily data drives only the chart; Listele fetches it again separately when the
        // daily view is active.
        var gun = await Rapor.Gunluk(f);
        _grafik.Series = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Name = "Ciro",
                Values = gun.Select(x => (double)x.Ciro).ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse("#2563EB")),
                Rx = 3, Ry = 3, MaxBarWidth = 26
            }
        };
        _grafik.XAxes = new LiveChartsCore.SkiaSharpView.Axis[]
        {
            new() { Labels = gun.Select(x => x.Gun.ToString("dd.MM")).ToArray(), TextSize = 10, LabelsRotation = gun.Count > 10 ? -45 : 0 }
        };
        _grafik.YAxes = new LiveChartsCore.SkiaSharpView.Axis[]
        {
            new() { Labeler = v => v.ToString("N0"), TextSize = 10, MinLimit = 0 }
        };
        var grup = await Rapor.GrupBazinda(f);
        // Eight colours are listed, and Take(8) below caps the slices at eight, so i % renk.Length
        // never actually wraps.
        string[] renk = ["#2563EB", "#16A34A", "#EA580C", "#7C3AED", "#0891B2", "#DB2777", "#CA8A04", "#475569"];
        // Groups with a zero or negative value are dropped before taking the first eight, because
        // a pie slice cannot show them.
        _pasta.Series = grup.Where(x => x.Deger > 0).Take(8).Select((x, i) => (ISeries)new PieSeries<double>
        {
            Name = x.Etiket,
            Values = [(double)x.Deger],
            InnerRadius = 45,
            Fill = new SolidColorPaint(SKColor.Parse(renk[i % renk.Length]))
        }).ToArray();
        // The table is filled last, using its own fresh Filtre, after the summary and charts.
        await Listele();
    }

    /// <summary>
    /// OzetKartlari clears and rebuilds the card grid on each call: seven Kart calls plus the
    /// receipt-count card make eight cards, or two rows in the four-column grid.
    /// </summary>
    void OzetKartlari(RaporOzet o)
    {
        _ozetBaslik.Text = $"Özet  —  Satış {Metin.ParaTl(o.Satislar.Toplam)}   •   Net ciro {Metin.ParaTl(o.NetCiro)}   •   Net kâr {Metin.ParaTl(o.NetKar)}   •   {o.SatisFisSayisi} fiş";
        _kartlar.Children.Clear();
        Kart("SATIŞLAR", "#16A34A", ("Satış toplamı", o.Satislar.Toplam), ("Nakit", o.Satislar.Nakit), ("Kredi kartı", o.Satislar.Kart),
            ("Veresiye", o.Satislar.Veresiye), ("Havale", o.Satislar.Havale), ("Yemek kartı", o.Satislar.YemekKarti));
        Kart("İADE ALINAN", "#DC2626", ("İade toplamı", o.IadeAlinan.Toplam), ("Nakit", o.IadeAlinan.Nakit), ("Kredi kartı", o.IadeAlinan.Kart),
            ("Borçtan düşüldü", o.IadeAlinan.Veresiye), ("Havale", o.IadeAlinan.Havale));
        Kart("ÜRÜN GİRİŞİ", "#EA580C", ("Giriş toplamı", o.UrunGirisi.Toplam), ("Nakit", o.UrunGirisi.Nakit), ("Kredi kartı", o.UrunGirisi.Kart),
            ("Tedarikçiye borç", o.UrunGirisi.Veresiye), ("Havale", o.UrunGirisi.Havale));
        Kart("İADE EDİLEN", "#B45309", ("İade toplamı", o.IadeEdilen.Toplam), ("Nakit", o.IadeEdilen.Nakit), ("Kredi kartı", o.IadeEdilen.Kart),
            ("Borçtan düşüldü", o.IadeEdilen.Veresiye), ("Havale", o.IadeEdilen.Havale));
        Kart("MÜŞTERİ ÖDEMESİ", "#0D9488", ("Toplam", o.MusteriOdemesi.Toplam), ("Nakit", o.MusteriOdemesi.Nakit), ("Kredi kartı", o.MusteriOdemesi.Kart), ("Havale", o.MusteriOdemesi.Havale));
        Kart("TEDARİKÇİYE ÖDEME", "#7C3AED", ("Toplam", o.TedarikciOdemesi.Toplam), ("Nakit", o.TedarikciOdemesi.Nakit), ("Kredi kartı", o.TedarikciOdemesi.Kart), ("Havale", o.TedarikciOdemesi.Havale));
        Kart("DİĞER TOPLAMLAR", "#2563EB", ("Net ciro", o.NetCiro), ("Brüt kâr", o.ToplamKar), ("Toplam KDV", o.ToplamKdv), ("Diğer gelirler", o.DigerGelirler), ("Diğer giderler", o.DigerGiderler), ("Net kâr", o.NetKar));
        var sayac = new System.Windows.Controls.Border { Style = (Style)FindResource("DuzKart"), Margin = new(6, 0, 6, 12) };
        var sayi = new System.Windows.Controls.StackPanel();
        sayi.Children.Add(new System.Windows.Controls.TextBlock { Text = "FİŞ TOPLAMLARI", FontWeight = System.Windows.FontWeights.Bold, FontSize = 12, Foreground = RenkFircasi.Firca("#475569", "#64748B"), Margin = new(0, 0, 0, 6) });
        // Each pair is a label and text that is already formatted; counts use plain ToString,
        // while amounts go through Metin.ParaTl or Metin.Miktar.
        foreach (var (a, d) in new[] { ("Satış fişi", o.SatisFisSayisi.ToString()), ("İade fişi", o.IadeFisSayisi.ToString()), ("Ürün adedi", Metin.Miktar(o.UrunAdedi)), ("Ortalama sepet", Metin.ParaTl(o.OrtalamaSepet)), ("Toplam indirim", Metin.ParaTl(o.ToplamIskonto)) })
            sayi.Children.Add(Satir(a, d, false));
        sayac.Child = sayi;
        _kartlar.Children.Add(sayac);
    }

    /// <summary>
    /// The value is docked right and added first, so the label added afterwards fills the remaining
    /// space on the left; kalin switches the value to bold at size 15.
    /// </summary>
    static System.Windows.Controls.DockPanel Satir(string a, string d, bool kalin)
    {
        var p = new System.Windows.Controls.DockPanel { Margin = new(0, 2, 0, 0) };
        var deger = new System.Windows.Controls.TextBlock { Text = d, FontWeight = kalin ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold, FontSize = kalin ? 15 : 13 };
        System.Windows.Controls.DockPanel.SetDock(deger, System.Windows.Controls.Dock.Right);
        p.Children.Add(deger);
        p.Children.Add(new System.Windows.Controls.TextBlock { Text = a, FontSize = 12.5, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("MetinIkincil"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        return p;
    }

    /// <summary>
    /// The first row of each card is passed with kalin true, so the total at index 0 stands out;
    /// the top border takes the card's colour.
    /// </summary>
    void Kart(string baslik, string renk, params (string a, decimal d)[] satirlar)
    {
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = baslik, FontWeight = System.Windows.FontWeights.Bold, FontSize = 12, Foreground = RenkFircasi.Firca(renk, "#64748B"), Margin = new(0, 0, 0, 6) });
        for (var i = 0; i < satirlar.Length; i++)
            panel.Children.Add(Satir(satirlar[i].a, Metin.Para(satirlar[i].d), kalin: i == 0));
        _kartlar.Children.Add(new System.Windows.Controls.Border
        {
            Style = (Style)FindResource("DuzKart"),
            Margin = new(6, 0, 6, 12),
            Child = panel,
            BorderBrush = RenkFircasi.Firca(renk, "#64748B"),
            BorderThickness = new Thickness(0, 3, 0, 0)
        });
    }

    /// <summary>
    /// Each view binds a different row type, so the columns are cleared and rebuilt before each new
    /// ItemsSource is set.
    /// </summary>
    async Task Listele()
    {
        var f = Filtre();
        Tablo.Columns.Clear();
        switch (_gorunum)
        {
            case 0:
                Tablo.Kolon("Tarih", nameof(RaporSatir.Tarih), 125, "dd.MM.yyyy HH:mm");
                Tablo.Kolon("Belge", nameof(RaporSatir.BelgeNo), 95);
                Tablo.Kolon("İşlem", nameof(RaporSatir.IslemTuru), 95, null, Altyapi.Tablo.Hiza.Sol, true);
                Tablo.Kolon("Barkod", nameof(RaporSatir.Barkod), 120);
                Tablo.Kolon("Ürün", nameof(RaporSatir.UrunAdi), 220);
                Tablo.Para("Fiyat", nameof(RaporSatir.BirimFiyat), 85, false);
                Tablo.Kolon("Miktar", nameof(RaporSatir.Miktar), 70, "#,0.###", Altyapi.Tablo.Hiza.Sag);
                Tablo.Para("Tutar", nameof(RaporSatir.Tutar), 95, true);
                Tablo.Para("Kâr", nameof(RaporSatir.Kar), 80, false);
                Tablo.Para("KDV", nameof(RaporSatir.Kdv), 75, false);
                Tablo.Kolon("Ödeme", nameof(RaporSatir.OdemeAdi), 90);
                Tablo.Kolon("Cari", nameof(RaporSatir.CariAdi), 120);
                Tablo.Kolon("Yapan", nameof(RaporSatir.KullaniciAdi), 110);
                var hareketler = await Rapor.Hareketler(f);
                Tablo.ItemsSource = hareketler;
                // When the count reaches 20,000, the status text says only the first 20,000 rows
                // are shown.
                Ozet.Text = $"{hareketler.Count} hareket satırı" + (hareketler.Count >= 20000 ? " (ilk 20.000)" : "");
                break;
            case 1:
                Tablo.Kolon("Barkod", nameof(UrunSatisOzet.Barkod), 140);
                Tablo.Kolon("Ürün", nameof(UrunSatisOzet.UrunAdi), 0, null, Altyapi.Tablo.Hiza.Sol, true);
                Tablo.Kolon("Satılan miktar", nameof(UrunSatisOzet.Miktar), 120, "#,0.###", Altyapi.Tablo.Hiza.Sag);
                Tablo.Para("Ciro", nameof(UrunSatisOzet.Tutar), 120, true);
                Tablo.Para("Kâr", nameof(UrunSatisOzet.Kar), 110, false);
                var urunler = await Rapor.UrunBazinda(f, 0);
                Tablo.ItemsSource = urunler;
                Ozet.Text = $"{urunler.Count} farklı ürün satıldı";
                break;
            case 2:
                Tablo.Kolon("Gün", nameof(GunDeger.Gun), 160, "dd.MM.yyyy dddd");
                Tablo.Kolon("Fiş", nameof(GunDeger.FisSayisi), 80, null, Altyapi.Tablo.Hiza.Sag);
                Tablo.Para("Net ciro", nameof(GunDeger.Ciro), 140, true);
                Tablo.Para("Brüt kâr", nameof(GunDeger.Kar), 140, false);
                var gun = await Rapor.Gunluk(f);
                Tablo.ItemsSource = gun;
                // The ternary avoids calling Average on an empty list, which would throw, and
                // shows 0 instead.
                Ozet.Text = $"{gun.Count} gün  •  Ortalama günlük ciro: {Metin.ParaTl(gun.Count == 0 ? 0 : gun.Average(x => x.Ciro))}";
                break;
            case 3:
                Tablo.Kolon("Ürün grubu", nameof(EtiketDeger.Etiket), 0, null, Altyapi.Tablo.Hiza.Sol, true);
                Tablo.Para("Net ciro", nameof(EtiketDeger.Deger), 150, true);
                Tablo.Para("Brüt kâr", nameof(EtiketDeger.Ek), 150, false);
                Tablo.ItemsSource = await Rapor.GrupBazinda(f);
                Ozet.Text = "";
                break;
            default:
                Tablo.Kolon("Kasiyer", nameof(EtiketDeger.Etiket), 0, null, Altyapi.Tablo.Hiza.Sol, true);
                Tablo.Para("Net ciro", nameof(EtiketDeger.Deger), 150, true);
                // In the cashier view, Ek holds the receipt count and is shown with format "0"; in
                // the group view above, the same field is formatted as gross profit.
                Tablo.Kolon("Fiş sayısı", nameof(EtiketDeger.Ek), 120, "0", Altyapi.Tablo.Hiza.Sag);
                Tablo.ItemsSource = await Rapor.KullaniciBazinda(f);
                Ozet.Text = "";
                break;
        }
    }

    /// <summary>
    /// OzetYazdir prints the figures stored in _ozet by the last Yenile, while the date range in
    /// the header is read from the current Bas and Son.
    /// </summary>
    void OzetYazdir()
    {
        if (_ozet is null) return;
        // An infinite ColumnWidth keeps the FlowDocument in one column instead of splitting the
        // page into several columns.
        var doc = new FlowDocument { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 12, PagePadding = new Thickness(50), ColumnWidth = double.PositiveInfinity };
        doc.Blocks.Add(new Paragraph(new Bold(new Run(Durum.FirmaAdi))) { FontSize = 18, Margin = new Thickness(0) });
        doc.Blocks.Add(new Paragraph(new Run($"Özet rapor: {Bas:dd.MM.yyyy} – {Son:dd.MM.yyyy}   •   Yazdıran: {Durum.Kullanici.AdSoyad}   •   {DateTime.Now:dd.MM.yyyy HH:mm}")) { Foreground = System.Windows.Media.Brushes.Gray });
        // This local function appends a two-column table to doc: a shaded title row, then one row
        // per label and amount pair, formatted with Metin.Para.
        void TabloEkle(string baslik, params (string a, decimal d)[] s)
        {
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 6) };
            t.Columns.Add(new TableColumn { Width = new System.Windows.GridLength(260) });
            t.Columns.Add(new TableColumn { Width = new System.Windows.GridLength(160) });
            var g = new TableRowGroup();
            // The title cell spans both columns, so it sits across the label and amount widths of
            // 260 and 160.
            g.Rows.Add(new TableRow { Cells = { new TableCell(new Paragraph(new Bold(new Run(baslik)))) { Padding = new Thickness(4), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xF2, 0xF7)), ColumnSpan = 2 } } });
            foreach (var (a, d) in s)
                g.Rows.Add(new TableRow { Cells = { new TableCell(new Paragraph(new Run(a))) { Padding = new Thickness(4, 2, 4, 2) }, new TableCell(new Paragraph(new Run(Metin.Para(d))) { TextAlignment = System.Windows.TextAlignment.Right }) { Padding = new Thickness(4, 2, 4, 2) } } });
            t.RowGroups.Add(g);
            doc.Blocks.Add(t);
        }
        var o = _ozet;
        TabloEkle("SATIŞLAR", ("Satış toplamı", o.Satislar.Toplam), ("Nakit", o.Satislar.Nakit), ("Kredi kartı", o.Satislar.Kart), ("Veresiye", o.Satislar.Veresiye), ("Havale", o.Satislar.Havale), ("Yemek kartı", o.Satislar.YemekKarti));
        TabloEkle("İADE ALINAN", ("Toplam", o.IadeAlinan.Toplam), ("Nakit", o.IadeAlinan.Nakit), ("Kredi kartı", o.IadeAlinan.Kart), ("Borçtan düşülen", o.IadeAlinan.Veresiye));
        TabloEkle("ÜRÜN GİRİŞİ", ("Toplam", o.UrunGirisi.Toplam), ("Nakit", o.UrunGirisi.Nakit), ("Kart", o.UrunGirisi.Kart), ("Tedarikçiye borç", o.UrunGirisi.Veresiye), ("Havale", o.UrunGirisi.Havale));
        // This section prints only the totals of customer and supplier payments, without a
        // breakdown by payment method.
        TabloEkle("CARİ ÖDEMELER", ("Müşteri tahsilatı", o.MusteriOdemesi.Toplam), ("Tedarikçiye ödeme", o.TedarikciOdemesi.Toplam));
        TabloEkle("SONUÇ", ("Net ciro", o.NetCiro), ("Brüt kâr", o.ToplamKar), ("Toplam KDV", o.ToplamKdv), ("Toplam indirim", o.ToplamIskonto), ("Diğer gelirler", o.DigerGelirler), ("Diğer giderler", o.DigerGiderler), ("Net kâr", o.NetKar));
        doc.Blocks.Add(new Paragraph(new Run($"Satış fişi: {o.SatisFisSayisi}   İade fişi: {o.IadeFisSayisi}   Ürün adedi: {Metin.Miktar(o.UrunAdedi)}   Ortalama sepet: {Metin.Para(o.OrtalamaSepet)}")));
        var pd = new System.Windows.Controls.PrintDialog();
        // The document is built before the dialog opens; if the dialog is cancelled, the method
        // returns without printing.
        if (pd.ShowDialog() != true) return;
        // The page size is set to the chosen printer's printable area before printing, so
        // pagination fits that paper.
        doc.PageWidth = pd.PrintableAreaWidth; doc.PageHeight = pd.PrintableAreaHeight;
        pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Özet rapor");
    }
}
