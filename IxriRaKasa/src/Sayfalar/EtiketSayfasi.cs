/*
 * Builds a label-printing page: products are added to an editable list by barcode, by product
 * group or as "price changed" products, and one template is picked to preview and print them.
 * Templates come from two lists, the built-in ones and the user's own, which are saved to the
 * server as a whole after every change and reloaded into the combo box. The list, the chosen
 * template and the A4 start cell `_baslangic` all feed `Onizle`, which redraws the preview, the A4
 * sheet map and the summary. `Yazdir` lays the labels out either as A4 sheets or as one page per
 * label, applies the local print offsets, and then reports the printed products to the server.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;
using IxriRa.Kasa.Yazdirma;
using static IxriRa.Kasa.Altyapi.Durum;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Etiket yazdırma: barkod okutarak liste oluştur, şablonu seç, yazdır.
/// Sol tarafta düzenlenebilir liste, sağda önizleme ve baskı kayma ayarı.
/// </summary>
public sealed class EtiketSayfasi : TabloSayfasi
{
    /// <summary>
    /// Editable rows bound to `Tablo`; any add or remove raises CollectionChanged, which refreshes
    /// the summary and the preview.
    /// </summary>
    private readonly ObservableCollection<EtiketOgesi> _liste = [];
    /// <summary>
    /// Built-in templates; `_hazir[0]` is the fallback whenever no template item is selected or a
    /// saved id no longer matches.
    /// </summary>
    private readonly List<EtiketSablonu> _hazir = HazirEtiketler.Tumu();
    /// <summary>
    /// User templates, loaded once in `Yenile`, listed above the built-ins and saved as a whole
    /// through `SablonlariKaydet` after each change.
    /// </summary>
    private List<EtiketSablonu> _ozel = [];
    /// <summary>
    /// Set on the first `Yenile` call so the templates and groups are fetched only once per page
    /// instance.
    /// </summary>
    private bool _yuklendi;

    private readonly ComboBox _sablon = new();
    /// <summary>
    /// The selected index plus one gives the price level (1 to 3) that each row prints; see
    /// `Seviye`.
    /// </summary>
    private readonly ComboBox _seviye = new()
    {
        ItemsSource = new[] { "1. satış fiyatı", "2. satış fiyatı", "3. satış fiyatı" },
        SelectedIndex = 0,
    };
    /// <summary>
    /// Picking a group adds all its products; the handler then clears the selection so the same
    /// group can be picked again.
    /// </summary>
    private readonly ComboBox _grup = new()
    {
        DisplayMemberPath = "Ad",
        Width = 230,
        Margin = new Thickness(12, 14, 0, 0),
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    private readonly TextBox _barkod = new();

    /// <summary>
    /// Holds a Viewbox with the drawn sample label, rebuilt on every `Onizle` call.
    /// </summary>
    private readonly Border _onizleme = new()
    {
        Padding = new Thickness(22),
        CornerRadius = new CornerRadius(12),
        MinHeight = 200,
    };
    private readonly TextBlock _olcuBilgi = new()
    {
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Filled by `SayfaDuzeni` with the clickable A4 sheet map, and left empty for label-printer
    /// templates.
    /// </summary>
    private readonly StackPanel _sayfaAlani = new();
    private readonly TextBlock _toplamBilgi = new()
    {
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 0),
    };

    /// <summary>A4 sayfadaki ilk basılacak göz; baskılar arasında korunur.</summary>
    private int _baslangic;

    /// <summary>
    /// A Separator or an empty selection is not a ComboBoxItem carrying a template, so the first
    /// built-in template is used instead.
    /// </summary>
    private EtiketSablonu Secilen =>
        ((_sablon.SelectedItem as ComboBoxItem)?.Tag as EtiketSablonu) ?? _hazir[0];

    private int Seviye => _seviye.SelectedIndex + 1;

    /// <summary>
    /// `SablonlariDoldur` runs last because it calls `Onizle`, which needs the table, the list
    /// events and the right panel already built.
    /// </summary>
    public EtiketSayfasi()
    {
        AltBaslik = "Raf etiketleri, barkod etiketleri ve etiket tasarımı";

        Filtre(_sablon, 360);
        HintAssist.SetHint(_sablon, "Etiket şablonu");
        Filtre(_seviye, 170);
        HintAssist.SetHint(_seviye, "Basılacak fiyat");

        var tasarla = new IkonButon
        {
            Metin = "Tasarla",
            Ikon = PackIconKind.TagEdit,
            Style = (Style)FindResource("BtnMarka"),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Seçili şablonu düzenle (hazır şablonda kopyası açılır)",
        };
        tasarla.Click += async (_, _) => await Guvenli.Calistir(Tasarla);
        Filtreler.Children.Add(tasarla);

        // Ayrı ayrı düğmeyle pencere çok daralıyordu; işlemler tek menüde.
        var menu = new IkonButon
        {
            Ikon = PackIconKind.DotsVerticalCircle,
            Style = (Style)FindResource("BtnIkincil"),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(8, 6, 8, 6),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Şablon işlemleri",
        };
        menu.Click += (_, _) => SablonMenusu(menu);
        Filtreler.Children.Add(menu);

        var degisenleri = Dugme("Fiyatı değişenler", PackIconKind.TagArrowUp, Degisenler, "BtnAcik");
        degisenleri.ToolTip = "Fiyatı değişen ve etiketi henüz basılmamış ürünleri listeye ekler";
        // Clearing the list raises CollectionChanged, so the summary and preview reset to the
        // sample product.
        Dugme("Temizle", PackIconKind.Broom, () => { _liste.Clear(); return Task.CompletedTask; }, "BtnIkincil");
        Dugme("Yazdır", PackIconKind.Printer, Yazdir, "BtnBasari");

        HintAssist.SetHint(_barkod, "Barkod okutun ya da ürün adı yazıp Enter (5*barkod = 5 adet)");
        TextFieldAssist.SetHasLeadingIcon(_barkod, true);
        TextFieldAssist.SetLeadingIcon(_barkod, PackIconKind.Barcode);
        _barkod.Margin = new Thickness(0, 14, 0, 0);
        _barkod.FontSize = 16;
        // Only Return adds a product; a scanner that ends its code with Enter adds it straight
        // away.
        _barkod.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Return)
                await Guvenli.Calistir(Ekle);
        };

        HintAssist.SetHint(_grup, "Gruptaki tüm ürünleri ekle");
        // `GruptanEkle` sets the selection back to null; that raises this event again, but null
        // fails the pattern check and nothing runs.
        _grup.SelectionChanged += async (_, _) =>
        {
            if (_grup.SelectedItem is Tanim g)
                await Guvenli.Calistir(() => GruptanEkle(g));
        };

        var ustPanel = new DockPanel();
        DockPanel.SetDock(_grup, Dock.Right);
        ustPanel.Children.Add(_grup);
        ustPanel.Children.Add(_barkod);
        UstAlan.Content = ustPanel;

        // The table is editable overall, but only the old-price and quantity columns accept edits;
        // the others are set read-only one by one.
        Tablo.IsReadOnly = false;
        Tablo.ItemsSource = _liste;
        Tablo.Kolon("Barkod", "Barkod", 140, hiza: Altyapi.Tablo.Hiza.Sol).IsReadOnly = true;
        Tablo.Kolon("Ürün", "Ad", 0, hiza: Altyapi.Tablo.Hiza.Sol, duzenlenebilir: true).IsReadOnly = true;
        Tablo.Para("Fiyat", "Fiyat", 100).IsReadOnly = true;
        var eski = Tablo.Kolon("Eski fiyat", "EskiFiyatYazi", 100, hiza: Altyapi.Tablo.Hiza.Sag);
        // The old price is pushed to the row only when the cell loses focus, so partly typed
        // amounts are not parsed.
        eski.Binding = new System.Windows.Data.Binding("EskiFiyatYazi")
        { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus };
        Tablo.Kolon("Adet", "Adet", 70, hiza: Altyapi.Tablo.Hiza.Sag, duzenlenebilir: true);
        Altyapi.DoluKutu.DuzenlemedeTumunuSec(Tablo);

        // Düzenleyici açık değilken Delete satırı siler; eski fiyat
        // sütununda Backspace / Delete eski fiyatı boşaltır.
        Tablo.PreviewKeyDown += (_, e) =>
        {
            // Ignored while a cell editor (a TextBox) has the key, so Backspace and Delete still
            // edit text there; it also needs a selected row.
            if (e.Key is not (System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete)
                || e.OriginalSource is TextBox
                || Tablo.SelectedItem is not EtiketOgesi o) return;
            // In the old-price column both keys clear the value; in any other column only Delete
            // removes the whole row, and Backspace does nothing.
            if (Tablo.CurrentCell.Column == eski)
            {
                o.EskiFiyatAta(null);
                Onizle();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Delete)
            {
                _liste.Remove(o);
                e.Handled = true;
            }
        };

        Tablo.SelectionChanged += (_, _) => Onizle();

        // Değer kaynağa düzenleme bittikten sonra geçer; özet ve önizleme
        // bir sonraki turda güncellenir.
        Tablo.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            OzetYaz();
            Onizle();
        });

        // The start cell goes back to 0 because a different template has a different A4 grid. The
        // last template id is stored locally only when it changed, and a failed local save is
        // ignored.
        _sablon.SelectionChanged += (_, _) =>
        {
            if (_sablon.SelectedItem is ComboBoxItem { Tag: EtiketSablonu hangi })
            {
                _baslangic = 0;
                if (Yerel.SonEtiketSablonu != hangi.Id)
                {
                    Yerel.SonEtiketSablonu = hangi.Id;
                    try { Yerel.Kaydet(); } catch { }
                }
                Onizle();
            }
        };
        // Every existing row takes the new price level, not just the rows added later.
        _seviye.SelectionChanged += (_, _) =>
        {
            foreach (var o in _liste) o.Seviye = Seviye;
            Onizle();
        };
        _liste.CollectionChanged += (_, _) => { OzetYaz(); Onizle(); };

        SagPanelGoster(SagPanelOlustur(), 470);
        SablonlariDoldur(Yerel.SonEtiketSablonu);
    }

    /// <summary>
    /// Focus returns to the barcode box on every visit, while the data is loaded only on the first
    /// one.
    /// </summary>
    public override async Task Yenile()
    {
        _barkod.Focus();
        if (_yuklendi) return;
        _yuklendi = true;

        // If loading fails, the user list is empty and only built-in templates are offered; the
        // combo is refilled so a remembered user template can be reselected.
        try { _ozel = await Api.Ayar.EtiketSablonlari(); } catch { _ozel = []; }
        SablonlariDoldur(Yerel.SonEtiketSablonu);

        // If loading groups fails, the group box stays empty without an error.
        try { _grup.ItemsSource = await Api.Urun.Tanimlar(TanimTur.Grup); } catch { }
    }

    /// <summary>Önizleme ve baskı kalibrasyonu.</summary>
    private FrameworkElement SagPanelOlustur()
    {
        // Creates one offset box: the text is parsed as a number, clamped to -20..20 mm (typing 25
        // stores 20) and stored through the callback, and the local settings are saved whenever
        // the box loses focus.
        TextBox Kutu(string ipucu, double deger, Action<double> ata)
        {
            var t = new TextBox
            {
                Text = deger.ToString("0.#", Metin.Tr),
                Margin = new Thickness(0, 0, 10, 0),
            };
            HintAssist.SetHint(t, ipucu);
            t.LostFocus += (_, _) =>
            {
                ata(Math.Clamp((double)Metin.Sayi(t.Text), -20, 20));
                try { Yerel.Kaydet(); } catch { }
            };
            return t;
        }

        var panel = new StackPanel();
        var ustSatir = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var olcu = new Border
        {
            Background = (Brush)FindResource("BirincilCokAcik"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            Child = _olcuBilgi,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _olcuBilgi.Foreground = (Brush)FindResource("BirincilKoyu");
        DockPanel.SetDock(olcu, Dock.Right);
        ustSatir.Children.Add(olcu);
        ustSatir.Children.Add(new TextBlock { Text = "Önizleme", Style = (Style)FindResource("KartBaslik"), Margin = new Thickness(0) });
        panel.Children.Add(ustSatir);

        _onizleme.Background = new SolidColorBrush(Color.FromRgb(238, 241, 245));
        panel.Children.Add(_onizleme);
        panel.Children.Add(_sayfaAlani);
        panel.Children.Add(_toplamBilgi);

        // These offsets are read in `Yazdir` and added in millimetres to every label position, on
        // A4 and on the label printer.
        var kalibrasyon = new Expander
        {
            Header = "Yazıcı ayarı: baskı kayıyorsa düzeltin",
            Margin = new Thickness(-8, 12, -8, 0),
            Padding = new Thickness(8, 4, 8, 8),
        };
        var kalibrasyonAlani = new StackPanel();
        var satir = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        satir.Children.Add(Kutu("Sağa kaydır (mm)", Yerel.EtiketKaydirmaX, v =>
        {
            Yerel.EtiketKaydirmaX = v;
        }));
        satir.Children.Add(Kutu("Aşağı kaydır (mm)", Yerel.EtiketKaydirmaY, v =>
        {
            Yerel.EtiketKaydirmaY = v;
        }));
        kalibrasyonAlani.Children.Add(satir);
        kalibrasyonAlani.Children.Add(new TextBlock
        {
            Text = "Eksi değer sola / yukarı kaydırır. Bu ayar yalnızca bu bilgisayarın yazıcısı için geçerlidir. Etiket yazıcısı Ayarlar > Yazıcılar bölümünden seçilir.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = (Brush)FindResource("MetinIkincil"),
            Margin = new Thickness(0, 10, 0, 0),
        });
        kalibrasyon.Content = kalibrasyonAlani;
        panel.Children.Add(kalibrasyon);

        return new Border
        {
            Style = (Style)FindResource("DuzKart"),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel },
        };
    }

    /// <summary>
    /// The preview row is the selected row, or else the first row, or else the sample product when
    /// the list is empty. The label's own aspect ratio sizes the Viewbox: for a 1.5 ratio the box
    /// is min(380, 345) = 345 wide and 230 high; for a 4.0 ratio it is 380 wide and 95 high.
    /// </summary>
    private void Onizle()
    {
        var s = Secilen;
        // The selected item is looked up in `_liste` by reference, so a selection that is not a
        // list row (such as the new-row placeholder) falls back to the first row.
        var veri = (_liste.FirstOrDefault(x => ReferenceEquals(x, Tablo.SelectedItem)) ?? _liste.FirstOrDefault())?.Veri;
        // The fallback copies only product, price and old price from the sample data.
        veri ??= new EtiketVerisi
        {
            Urun = EtiketVerisi.Ornek.Urun,
            Fiyat = EtiketVerisi.Ornek.Fiyat,
            EskiFiyat = EtiketVerisi.Ornek.EskiFiyat,
        };

        FrameworkElement etiket = EtiketCizici.Ciz(s, veri);
        // Önizlemede etikete gölge eklenir; baskıda eklenmez.
        etiket.Effect = new DropShadowEffect
        {
            BlurRadius = 14,
            ShadowDepth = 2,
            Opacity = 0.22,
        };

        // Önizleme etiketin kendi oranıyla, küçük kutuya sığdırılır.
        double oran = etiket.Width / etiket.Height;
        double kutu = Math.Min(380, 230 * oran);
        _onizleme.Child = new Viewbox
        {
            Width = kutu,
            Height = kutu / oran,
            Child = new Border { Padding = new Thickness(6), Child = etiket },
        };

        // The size badge shows width by height in mm, plus the A4 grid (columns by rows) or the
        // label-printer mode.
        _olcuBilgi.Text = $"{Metin.Miktar((decimal)s.Genislik)} × {Metin.Miktar((decimal)s.Yukseklik)} mm  ·  "
                        + (s.Kagit == EtiketKagidi.A4
                            ? $"A4 {s.Sutun}×{s.Satir}"
                            : "etiket yazıcısı");
        SayfaDuzeni(s);
        OzetYaz();
    }

    /// <summary>
    /// A4 modunda kullanıcı hangi gözde kaldığını seçebilir:
    /// yarım kullanılmış bir yaprakta boş göz yanmasın.
    /// </summary>
    private void SayfaDuzeni(EtiketSablonu s)
    {
        // Rebuilt from scratch on each preview; label-printer templates get no sheet map.
        _sayfaAlani.Children.Clear();
        if (s.Kagit != EtiketKagidi.A4) return;

        int adet = _liste.Sum(x => x.Adet);
        int goz = s.SayfaBasina;
        // A start cell carried over from a template with more cells per sheet is reset to the
        // first cell.
        if (_baslangic >= goz) _baslangic = 0;

        // The canvas is A4 (210 by 297 mm) scaled by the same 0.85 factor used for every cell size
        // and position below.
        var canvas = new Canvas { Width = 178.5, Height = 252.45, Background = Brushes.White };
        for (int i = 0; i < goz; i++)
        {
            // The cell index gives its column and row: with 3 columns, cell 7 is in column 1, row
            // 2.
            int sira = i % s.Sutun, satir = i / s.Sutun;
            // Cells before the start are shown grey and crossed as already used. The next `adet`
            // cells are highlighted as the cells this print fills; for example, with start 4 and 3
            // labels, cells 4, 5 and 6 are highlighted. Labels that run onto further sheets are
            // not drawn.
            bool dolu = i < _baslangic;
            bool yazilacak = !dolu && (i - _baslangic) < adet;

            var hucre = new Border
            {
                Width = s.Genislik * 0.85 - 1,
                Height = s.Yukseklik * 0.85 - 1,
                CornerRadius = new CornerRadius(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = dolu ? new SolidColorBrush(Color.FromRgb(229, 231, 235))
                           : yazilacak ? (Brush)FindResource("BirincilAcik")
                           : Brushes.White,
                BorderBrush = i == _baslangic ? (Brush)FindResource("Birincil") : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(i == _baslangic ? 2 : 0.8),
                ToolTip = $"{i + 1}. etiket — baskıya buradan başla",
                Child = dolu ? new TextBlock
                {
                    Text = "×", Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, FontSize = 10,
                } : null,
            };
            // The index is copied because a for-loop variable is one shared variable, and every
            // click handler would otherwise see its final value.
            int neredenBasla = i;
            hucre.MouseLeftButtonUp += (_, _) => { _baslangic = neredenBasla; Onizle(); };
            // The left and top positions use the same margin plus column or row times (size plus
            // gap) formula as `Yazdir`, here scaled by 0.85 instead of being converted with `Mm`.
            Canvas.SetLeft(hucre, (s.SolBosluk + sira * (s.Genislik + s.YatayAralik)) * 0.85);
            Canvas.SetTop(hucre, (s.UstBosluk + satir * (s.Yukseklik + s.DikeyAralik)) * 0.85);
            canvas.Children.Add(hucre);
        }

        var alan = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        alan.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        alan.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        alan.Children.Add(new Border
        {
            BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(1),
            Child = canvas,
            Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.15 },
        });
        var yan = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        yan.Children.Add(new TextBlock { Text = "Sayfa düzeni", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        yan.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"),
            Text = $"Sayfada {goz} etiket.\n\nYarım kullanılmış bir sayfaya basacaksanız, ilk boş etiketin üzerine tıklayın.\n\nBaşlangıç: {_baslangic + 1}. etiket",
        });
        // The reset button is shown only when printing does not already start at the first cell.
        if (_baslangic > 0)
        {
            var bastan = new IkonButon
            {
                Metin = "Baştan başla", Ikon = PackIconKind.Restore,
                Style = (Style)FindResource("BtnHayalet"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-8, 6, 0, 0),
            };
            bastan.Click += (_, _) => { _baslangic = 0; Onizle(); };
            yan.Children.Add(bastan);
        }
        Grid.SetColumn(yan, 1);
        alan.Children.Add(yan);
        _sayfaAlani.Children.Add(alan);
    }

    /// <summary>
    /// On A4 the sheet count includes the skipped cells: with start 5, 20 labels and 24 per sheet,
    /// ceil(25 / 24) = 2 sheets.
    /// </summary>
    private void OzetYaz()
    {
        int adet = _liste.Sum(x => x.Adet);
        Ozet.Text = $"{_liste.Count} ürün, toplam {adet} etiket";
        var s = Secilen;
        if (adet == 0)
            _toplamBilgi.Text = "Listeye ürün ekleyin. Önizlemede örnek ürün gösteriliyor.";
        else if (s.Kagit == EtiketKagidi.A4)
        {
            int sayfa = (int)Math.Ceiling((_baslangic + adet) / (double)s.SayfaBasina);
            _toplamBilgi.Text = $"Toplam {adet} etiket  ·  {sayfa} A4 sayfa";
        }
        else
            _toplamBilgi.Text = $"Toplam {adet} etiket  ·  Yazıcı: {Yerel.EtiketYazici ?? "varsayılan yazıcı"}";
    }

    // ----- Şablonlar -----------------------------------------------------

    private void SablonlariDoldur(string? secilecekId)
    {
        // User templates come first, then a separator (only if there are any), then the built-ins.
        // Each item keeps its template in Tag, which `Secilen` and the selection handlers read
        // back.
        _sablon.Items.Clear();
        ComboBoxItem Satir(EtiketSablonu s)
        {
            var g = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            g.Children.Add(new PackIcon
            {
                Kind = s.Hazir ? PackIconKind.Check : PackIconKind.TagEdit,
                Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                Foreground = s.Hazir ? (Brush)FindResource("MetinIkincil") : (Brush)FindResource("Birincil"),
            });
            g.Children.Add(new TextBlock { Text = s.Ad, VerticalAlignment = VerticalAlignment.Center });
            return new ComboBoxItem { Tag = s, Content = g };
        }

        foreach (var s in _ozel)
            _sablon.Items.Add(Satir(s));
        if (_ozel.Count > 0) _sablon.Items.Add(new Separator());
        foreach (var s in _hazir)
            _sablon.Items.Add(Satir(s));

        // If the requested id is missing (for example after a delete), the first built-in is
        // chosen, which is always in the list. Setting SelectedItem fires the template handler,
        // which resets the start cell and stores the id locally.
        var secilen = _sablon.Items.OfType<ComboBoxItem>().FirstOrDefault(x => ((EtiketSablonu)x.Tag).Id == secilecekId)
                   ?? _sablon.Items.OfType<ComboBoxItem>().First(x => ((EtiketSablonu)x.Tag).Id == _hazir[0].Id);
        _sablon.SelectedItem = secilen;
        Onizle();
    }

    private async Task SablonlariKaydet() => await Api.Ayar.EtiketSablonlariKaydet(_ozel);

    /// <summary>
    /// A built-in template is never edited in place: the designer gets a copy with a new id, marked
    /// as not built-in, whose source is the original's id and whose name gets " (benim)". A user
    /// template is opened as it is.
    /// </summary>
    private async Task Tasarla()
    {
        var temel = Secilen;
        bool yeni = temel.Hazir;

        // Hazır şablon değiştirilmez; benim şablonlarıma kopyasını açıyoruz.
        var calisilan = yeni ? HazirEtiketler.Kopya(temel) : temel;
        if (yeni)
        {
            calisilan.Id = Guid.NewGuid().ToString("N");
            calisilan.Hazir = false;
            calisilan.Kaynak = temel.Id;
            calisilan.Ad = temel.Ad + " (benim)";
        }

        var secili = Tablo.SelectedItem as EtiketOgesi ?? _liste.FirstOrDefault();
        var p = new EtiketTasarimPenceresi(calisilan, secili?.Veri);
        bool tamam = p.ShowDialog() == true;
        // The old price entered in the designer is applied to the row even when the dialog is
        // cancelled, so this call comes before the result check.
        EskiFiyatiAl(p, secili);
        if (!tamam) return;

        var sonuc = p.Sablon;
        // If the result already exists it replaces that entry in place; otherwise the new template
        // goes to the top of the user list. The list is then saved and the combo refilled with the
        // result selected.
        int sira = _ozel.FindIndex(x => x.Id == sonuc.Id);
        if (sira >= 0) _ozel[sira] = sonuc; else _ozel.Insert(0, sonuc);
        await SablonlariKaydet();
        SablonlariDoldur(sonuc.Id);
        Bildirim.Basari(yeni ? $"\"{sonuc.Ad}\" şablonu oluşturuldu" : "Şablon kaydedildi");
    }

    /// <summary>Tasarım penceresinden gelen eski fiyatı satıra işler.</summary>
    private void EskiFiyatiAl(EtiketTasarimPenceresi p, EtiketOgesi? o)
    {
        // Eski fiyat değişmediyse ya da satır yoksa dokunma.
        if (!p.EskiFiyatDegisti || o is null) return;
        o.EskiFiyatAta(p.EskiFiyat);
        Onizle();
    }

    /// <summary>Şablon işlemleri menüsü.</summary>
    private void SablonMenusu(FrameworkElement hedef)
    {
        // The template selected when the menu opens is captured, and every action below works on
        // that one.
        var s = Secilen;
        var m = new ContextMenu { PlacementTarget = hedef, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Ekle(string baslik, PackIconKind ikon, Func<Task> islem, bool etkin = true)
        {
            var mi = new MenuItem { Header = baslik, Icon = new PackIcon { Kind = ikon }, IsEnabled = etkin };
            mi.Click += async (_, _) => await Guvenli.Calistir(islem);
            m.Items.Add(mi);
        }

        Ekle("Boş şablondan tasarla", PackIconKind.FileCodeOutline, YeniSablon);
        Ekle("Kopyasını oluştur", PackIconKind.ContentDuplicate, async () =>
        {
            var kopya = HazirEtiketler.Kopya(s);
            kopya.Id = Guid.NewGuid().ToString("N");
            kopya.Hazir = false;
            // A copy of a built-in points to that built-in; a copy of a user template inherits its
            // source, so "restore defaults" still finds the original built-in.
            kopya.Kaynak = s.Hazir ? s.Id : s.Kaynak;
            kopya.Ad = s.Ad + " (kopya)";
            _ozel.Insert(0, kopya);
            await SablonlariKaydet();
            SablonlariDoldur(kopya.Id);
        });
        // Renaming is disabled for built-ins; an empty or whitespace-only name leaves the template
        // unchanged.
        Ekle("Yeniden adlandır", PackIconKind.RenameBox, async () =>
        {
            var ad = Girdi.Yazi("Şablonu yeniden adlandır", "Şablon adı", s.Ad, null);
            if (string.IsNullOrWhiteSpace(ad)) return;
            s.Ad = ad.Trim();
            await SablonlariKaydet();
            SablonlariDoldur(s.Id);
        }, !s.Hazir);

        // Kaynak kayıtlı değilse adı en uzun eşleşen hazır şablon alınır.
        var asil = (s.Kaynak is null ? null : _hazir.FirstOrDefault(h => h.Id == s.Kaynak))
                ?? _hazir.OrderByDescending(h => h.Ad.Length).FirstOrDefault(h => s.Ad.StartsWith(h.Ad, StringComparison.Ordinal));
        Ekle("Varsayılanlara geri dön", PackIconKind.Restore, async () =>
        {
            // The null-forgiving use of the source is covered by the enable condition below, which
            // requires a source to exist.
            if (!Mesaj.Sor($"\"{s.Ad}\" şablonu, \"{asil!.Ad}\" hazır şablonunun ilk hâline dönsün mü?\nYaptığınız değişiklikler silinir.",
                "Varsayılanlara geri dön", "Geri dön", "Vazgeç", false)) return;
            // The template keeps its id and name but takes every other setting from a fresh copy
            // of the built-in, with the source recorded again.
            var taze = HazirEtiketler.Kopya(asil);
            taze.Id = s.Id;
            taze.Ad = s.Ad;
            taze.Hazir = false;
            taze.Kaynak = asil.Id;
            int i = _ozel.FindIndex(x => x.Id == s.Id);
            if (i >= 0) _ozel[i] = taze;
            await SablonlariKaydet();
            SablonlariDoldur(taze.Id);
            Bildirim.Basari("Şablon varsayılan hâline döndü");
        }, !s.Hazir && asil is not null);
        Ekle("Sil", PackIconKind.DeleteOutline, async () =>
        {
            if (!Mesaj.Sor($"\"{s.Ad}\" şablonu silinsin mi?", "Şablonu sil", "Sil", "Vazgeç", true)) return;
            // After deleting, the combo is refilled with no id, so the first built-in becomes the
            // selection.
            _ozel.RemoveAll(x => x.Id == s.Id);
            await SablonlariKaydet();
            SablonlariDoldur(null);
        }, !s.Hazir);

        m.Items.Add(new Separator());
        Ekle("Dışa aktar (dosyaya kaydet)", PackIconKind.Export, async () =>
        {
            // The suggested file name is the template name with characters that are not allowed in
            // file names replaced; see `Dosya`.
            var d = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "IxriRa etiket şablonu (*.ssetiket)|*.ssetiket",
                FileName = Dosya(s.Ad),
            };
            if (d.ShowDialog() == true)
            {
                // A copy is written with the built-in flag cleared, so an exported built-in
                // imports as a user template. It uses the shared RPC JSON options plus
                // indentation.
                var kopya = HazirEtiketler.Kopya(s);
                kopya.Hazir = false;
                File.WriteAllText(d.FileName, JsonSerializer.Serialize(kopya, new JsonSerializerOptions(Core.Rpc.RpcSabitleri.Json) { WriteIndented = true }));
                Bildirim.Basari("Şablon dosyaya kaydedildi");
            }
            await Task.CompletedTask;
        });
        Ekle("İçe aktar (dosyadan)", PackIconKind.Import, IceAktar);

        m.IsOpen = true;
    }

    /// <summary>
    /// Each character not allowed in a file name becomes '-', and the extension is appended: "A/B"
    /// gives "A-B.ssetiket".
    /// </summary>
    private static string Dosya(string ad) =>
        string.Concat(ad.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)) + ".ssetiket";

    private async Task YeniSablon()
    {
        // A blank template starts at 50 by 30 mm; the designer works on it with the current or
        // first row as sample data.
        var yeni = new EtiketSablonu { Ad = "Yeni şablon", Genislik = 50, Yukseklik = 30 };
        var secili = Tablo.SelectedItem as EtiketOgesi ?? _liste.FirstOrDefault();
        var p = new EtiketTasarimPenceresi(yeni, secili?.Veri);
        bool tamam = p.ShowDialog() == true;
        EskiFiyatiAl(p, secili);
        if (!tamam) return;
        _ozel.Insert(0, p.Sablon);
        await SablonlariKaydet();
        SablonlariDoldur(p.Sablon.Id);
    }

    private async Task IceAktar()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "IxriRa etiket şablonu (*.ssetiket;*.json)|*.ssetiket;*.json",
        };
        if (d.ShowDialog() != true) return;
        EtiketSablonu? s;
        // Unreadable or malformed files are treated like an empty result, and a width or height
        // that is zero or less is also rejected.
        try { s = JsonSerializer.Deserialize<EtiketSablonu>(File.ReadAllText(d.FileName), Core.Rpc.RpcSabitleri.Json); }
        catch { s = null; }
        if (s is null || s.Genislik <= 0 || s.Yukseklik <= 0)
        {
            Mesaj.Uyari("Dosya geçerli bir etiket şablonu değil.");
            return;
        }
        // A fresh id keeps an imported file from clashing with an existing template, even when the
        // same file is imported twice.
        s.Id = Guid.NewGuid().ToString("N");
        s.Hazir = false;
        _ozel.Insert(0, s);
        await SablonlariKaydet();
        SablonlariDoldur(s.Id);
        Bildirim.Basari($"\"{s.Ad}\" şablonu eklendi");
    }

    // ----- Liste ---------------------------------------------------------

    /// <summary>Barkod alanına okutulan kod, "5*8690..." gibi adetli de olabilir.</summary>
    private async Task Ekle()
    {
        // The box is cleared before the lookup, so the next scan can start while this one is being
        // resolved.
        string metin = _barkod.Text.Trim();
        _barkod.Clear();
        if (metin.Length == 0) return;

        int adet = 1;
        // Only the first '*' splits the text: "5*8690..." gives quantity 5 and code "8690...". If
        // the part before it is not an integer, the whole text is kept as the code with quantity
        // 1.
        var parca = metin.Split('*', 2);
        if (parca.Length == 2 && int.TryParse(parca[0], out var a))
        {
            adet = a;
            metin = parca[1].Trim();
        }

        // When the code resolves to no product, a search window opens; text made only of digits is
        // treated as an unknown barcode and not passed in as a search term.
        var sonuc = await Api.Urun.BarkodCoz(metin);
        var urun = sonuc?.Urun;
        if (urun is null)
        {
            var p = new UrunAraPenceresi(metin.All(char.IsDigit) ? null : metin);
            if (p.ShowDialog() != true || p.Secilen is null) return;
            urun = p.Secilen;
        }

        // The same product is never listed twice: scanning it again adds to the quantity of the
        // existing row. That change does not raise CollectionChanged, so the summary is refreshed
        // explicitly below.
        var mevcut = _liste.FirstOrDefault(x => x.Urun.Id == urun.Id);
        if (mevcut is not null) mevcut.Adet += adet;
        else _liste.Add(new EtiketOgesi { Urun = urun, Adet = adet, Seviye = Seviye });

        // The touched row is selected and scrolled into view, which also moves the preview to it.
        Tablo.SelectedItem = mevcut ?? _liste[^1];
        Tablo.ScrollIntoView(Tablo.SelectedItem);
        OzetYaz();
        Ses.Bip();
    }

    /// <summary>
    /// Adds only products not yet in the list, each with the current price level; the beep sounds
    /// only if at least one row was added.
    /// </summary>
    private void UrunleriEkle(IEnumerable<Urun> urunler)
    {
        int onceki = _liste.Count;
        foreach (var u in urunler.Where(u => _liste.All(x => x.Urun.Id != u.Id)))
            _liste.Add(new EtiketOgesi { Urun = u, Seviye = Seviye });
        if (_liste.Count > onceki) Ses.Bip();
    }

    private async Task Degisenler()
    {
        // Asks the server for products flagged as waiting for a label; the message reports how
        // many the search returned.
        var liste = await Api.Urun.Ara(new UrunFiltre { SadeceEtiketBekleyen = true });
        UrunleriEkle(liste);
        Bildirim.Bilgi(liste.Count == 0 ? "Fiyatı değişen ürün yok." : $"{liste.Count} ürün listeye eklendi");
    }

    /// <summary>
    /// The selection is cleared first so the same group can be chosen again. More than 300 products
    /// need confirmation. The message counts only newly added rows, because products already listed
    /// are skipped.
    /// </summary>
    private async Task GruptanEkle(Tanim g)
    {
        var liste = await Api.Urun.Ara(new UrunFiltre { GrupId = g.Id });
        _grup.SelectedItem = null;
        if (liste.Count > 300 && !Mesaj.Sor($"{g.Ad} grubunda {liste.Count} ürün var. Hepsi eklensin mi?", "Onay", "Evet", "Vazgeç", false))
            return;
        int onceki = _liste.Count;
        UrunleriEkle(liste);
        Bildirim.Bilgi($"{g.Ad}: {_liste.Count - onceki} ürün eklendi");
    }

    // ----- Yazdırma ------------------------------------------------------

    /// <summary>mm → WPF birimi (1/96 inç). Tüm yerleşim hesapları bundan geçer.</summary>
    private static double Mm(double mm) => EtiketCizici.Mm(mm);

    private static FixedPage SayfaYap(double w, double h) => new() { Width = w, Height = h };

    private async Task Yazdir()
    {
        // Commits a pending cell edit so an edited quantity or old price is in the rows before
        // they are read.
        Tablo.CommitEdit(DataGridEditingUnit.Row, true);
        if (_liste.Count == 0)
        {
            Mesaj.Uyari("Listeye ürün ekleyin.");
            return;
        }

        var s = Secilen;
        // Each row is repeated as many times as its quantity: rows with quantities 2 and 3 give 5
        // labels in list order.
        var etiketler = _liste.SelectMany(x => Enumerable.Repeat(x.Veri, x.Adet)).ToList();
        double kx = Yerel.EtiketKaydirmaX;
        double ky = Yerel.EtiketKaydirmaY;
        var belge = new FixedDocument();

        if (s.Kagit == EtiketKagidi.A4)
        {
            // The page size is A4 (210 by 297 mm) converted to WPF units.
            var a4 = new System.Windows.Size(Mm(210), Mm(297));
            belge.DocumentPaginator.PageSize = a4;
            int basina = s.SayfaBasina;

            FixedPage? sayfa = null;
            for (int i = 0; i < etiketler.Count; i++)
            {
                // The cell index continues from the start cell and wraps at the cells per sheet:
                // with start 20 and 24 per sheet, label 4 lands in cell 0 and opens a new page.
                // The first label always opens a page.
                int goz = (_baslangic + i) % basina;
                if (sayfa is null || goz == 0)
                {
                    sayfa = SayfaYap(a4.Width, a4.Height);
                    var pc = new PageContent();
                    ((System.Windows.Markup.IAddChild)pc).AddChild(sayfa);
                    belge.Pages.Add(pc);
                }
                var etiket = EtiketCizici.Ciz(s, etiketler[i]);
                // The calibration offsets are added in millimetres before the whole position is
                // converted.
                FixedPage.SetLeft(etiket, Mm(s.SolBosluk + (goz % s.Sutun) * (s.Genislik + s.YatayAralik) + kx));
                FixedPage.SetTop(etiket, Mm(s.UstBosluk + (goz / s.Sutun) * (s.Yukseklik + s.DikeyAralik) + ky));
                sayfa.Children.Add(etiket);
            }

            var yazici = new PrintDialog();
            // Cancelling the print dialog returns before the start cell moves and before any
            // product is reported as printed.
            if (yazici.ShowDialog() != true) return;
            yazici.PrintDocument(belge.DocumentPaginator, "Raf etiketleri");

            // Sıradaki baskı ilk boş gözden başlasın.
            _baslangic = (_baslangic + etiketler.Count) % basina;
        }
        else
        {
            // In label-printer mode every label is its own page, sized exactly to the template and
            // shifted only by the calibration offsets.
            foreach (var veri in etiketler)
            {
                var sayfa = SayfaYap(Mm(s.Genislik), Mm(s.Yukseklik));
                var etiket = EtiketCizici.Ciz(s, veri);
                FixedPage.SetLeft(etiket, Mm(kx));
                FixedPage.SetTop(etiket, Mm(ky));
                sayfa.Children.Add(etiket);
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(sayfa);
                belge.Pages.Add(pc);
            }
            belge.DocumentPaginator.PageSize = new System.Windows.Size(Mm(s.Genislik), Mm(s.Yukseklik));

            // Etiket yazıcısı kayıtlıysa o kullanılır, değilse yazıcı sorulur.
            PrintDialog yazici;
            if (string.IsNullOrWhiteSpace(Yerel.EtiketYazici))
            {
                yazici = new PrintDialog();
                if (yazici.ShowDialog() != true) return;
            }
            else
            {
                // With a saved label printer, the dialog is never shown and the queue is looked up
                // by that name.
                yazici = new PrintDialog { PrintQueue = Yazicilar.Kuyruk(Yerel.EtiketYazici) };
            }
            yazici.PrintDocument(belge.DocumentPaginator, "Barkod etiketleri");
        }

        // Only products still waiting for a label are reported as printed. The API is not called
        // when there are none. The local flag is cleared for those rows after the call succeeds.
        var basilacak = _liste.Where(x => x.Urun.EtiketBekliyor && x.Adet > 0).Select(x => x.Urun.Id).ToList();
        if (basilacak.Count > 0)
        {
            await Api.Urun.EtiketBasildi(basilacak);
            // Only rows whose product id was in the reported list are updated, so another "price
            // changed" search will not add them again.
            foreach (var o in _liste.Where(x => basilacak.Contains(x.Urun.Id))) o.Urun.EtiketBekliyor = false;
        }
        // The preview is redrawn so the A4 sheet map shows the new start cell.
        Onizle();
        Bildirim.Basari($"{etiketler.Count} etiket yazıcıya gönderildi"
                        + (s.Kagit == EtiketKagidi.A4 && _baslangic > 0
                            ? $" — sonraki baskı {_baslangic + 1}. etiketten başlar" : ""));
    }
}
