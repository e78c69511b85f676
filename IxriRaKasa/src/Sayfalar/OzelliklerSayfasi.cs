/*
 * Builds a read-only, scrollable WPF page in code that presents the product's modules and their
 * features. The page has a gradient banner, a donut chart next to a "how it works" diagram, a
 * three-column grid of module cards, and a footer. Most of the content comes from the static
 * Moduller array: the banner counts, the chart slices, the centre total, the legend and every card
 * are derived from it, so editing that array updates all of them together. The constructor calls
 * Afis, Grafik and Sema once each, calls ModulKarti once per module, and stacks the results in
 * order. Every builder looks up styles, brushes, fonts or effects through FindResource, which
 * throws when a key is missing, so those keys must resolve from this element while the constructor
 * runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// The UI is built once in the constructor and no member rebuilds it later, so changes to the data
/// only appear on a new instance of the page.
/// </summary>
public sealed class OzelliklerSayfasi : IxriRa.Kasa.Kontroller.Sayfa
{
    public OzelliklerSayfasi()
    {
        AltBaslik = "IxriRa Kasa'nın tüm yetenekleri";

        // The children of this StackPanel appear top to bottom in the order they are added:
        // banner, chart/diagram row, module heading, card grid, footer.
        var icerik = new StackPanel { Margin = new Thickness(24, 18, 24, 28) };
        icerik.Children.Add(Afis());

        // ── Grafik + Sema yan yana ──
        var satir = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        // The two star columns split whatever width is left after the fixed 18 px gutter in a 4:6
        // ratio. For example, 1018 px available gives 400 px to the chart and 600 px to the
        // diagram.
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
        // Grafik's card is not given a column, so it takes the default column 0.
        satir.Children.Add(Grafik());
        var sema = Sema();
        // The diagram goes in column 2, which leaves the 18 px column 1 empty as the gap between
        // the two cards.
        Grid.SetColumn(sema, 2);
        satir.Children.Add(sema);
        icerik.Children.Add(satir);

        // ── Moduller ──
        icerik.Children.Add(new TextBlock
        {
            Text = "MODÜLLER",
            Style = (Style)FindResource("BolumBaslik"),
            Margin = new Thickness(4, 26, 0, 10),
        });
        // UniformGrid makes every cell the same size, so the card with the longest feature list
        // sets the height of all cards. Nine modules fill exactly three rows of three.
        var izgara = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        foreach (var m in Moduller)
            izgara.Children.Add(ModulKarti(m));
        icerik.Children.Add(izgara);

        // ── Altbilgi ──
        icerik.Children.Add(new TextBlock
        {
            Text = "“Altyapı hazır” olan özellikler, ilgili cihaz / entegratör anlaşması yapıldığında etkinleştirilir.  •  © CYTAREX",
            Foreground = (Brush)FindResource("MetinSoluk"),
            FontSize = 12,
            Margin = new Thickness(4, 14, 0, 0),
        });

        // A vertical StackPanel measures its children with unlimited height, so the ScrollViewer
        // is what lets content taller than the page be reached instead of being cut off.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = icerik };
    }

    /// <summary>
    /// Turns a hex colour string into a new SolidColorBrush on every call. The cast assumes the
    /// string parses as a colour, and every caller in this class passes a #RRGGBB literal.
    /// </summary>
    private static Brush Firca(string renk) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));

    // ════════════════════════════════════════════════════════════
    // VERİ
    // ════════════════════════════════════════════════════════════

    private enum Etiket { Yok, Yeni, Yakinda, Altyapi }
    /// <summary>
    /// Etiket defaults to Yok, and ModulKarti has no case for Yok, so a feature without an explicit
    /// tag gets no badge.
    /// </summary>
    private sealed record Ozellik(string Metin, Etiket Etiket = Etiket.Yok);

    /// <summary>
    /// Renk is parsed both by WPF's ColorConverter and by SkiaSharp's SKColor.Parse, so it must be
    /// in a format both accept, such as #RRGGBB. A null Sticker means no corner ribbon on the card.
    /// The exact value "YENİ" also pushes the module's pie slice outward.
    /// </summary>
    private sealed record Modul(string Ad, string Aciklama, MaterialDesignThemes.Wpf.PackIconKind Ikon, string Renk,
        string? Sticker, Ozellik[] Ozellikler);

    /// <summary>
    /// This is the single data source for the page. Array order sets slice order, legend order and
    /// card order. The current data has 9 modules with 8, 11, 5, 5, 3, 8, 6, 6 and 4 features, 56
    /// in total.
    /// </summary>
    private static readonly Modul[] Moduller =
    {
        new("Hızlı Satış", "Saniyeler içinde satış, her ödeme türü", MaterialDesignThemes.Wpf.PackIconKind.Cash, "#16A34A", "EN ÇOK KULLANILAN", new[]
        {
            new Ozellik("Barkod okutarak ve terazi barkoduyla anında satış"),
            new Ozellik("Resimli hızlı tuşlar ve renkli tuş grupları"),
            new Ozellik("2 satış sayfası: bir müşteri beklerken diğerine satış"),
            new Ozellik("Nakit, kredi kartı, parçalı, veresiye, havale"),
            new Ozellik("İade, iskonto ve indirim uygulama"),
            new Ozellik("3 farklı fiyat seviyesi (perakende / toptan / özel)"),
            new Ozellik("Para üstü hesaplama ve para çekmecesi"),
            new Ozellik("Stoksuz ürün satışı, fiş tekrar yazdırma"),
        }),
        new("Stok ve Ürünler", "Ürün kartları, sayım, mal kabul, etiket", MaterialDesignThemes.Wpf.PackIconKind.Package, "#0284C7", null, new[]
        {
            new Ozellik("Ürün kartı: barkod, grup, marka, birim, raf"),
            new Ozellik("Seri ürün girişi: barkodu okutun, Enter ile ad → alış → satış → stok; F2 kaydedip sıradaki ürüne geçer, kayıtlı barkod okutulunca hemen uyarır", Etiket.Yeni),
            new Ozellik("Stok kodu: elle ya da otomatik (STK00001, STK00002 …); aynı kod iki üründe kullanılamaz", Etiket.Yeni),
            new Ozellik("Ürün resmi: internetten tek tıkla (market sitelerindeki gerçek ürün fotoğrafları) ya da bilgisayardan", Etiket.Yeni),
            new Ozellik("Kritik stok uyarısı (zil bildirimi)"),
            new Ozellik("Mal kabul / alış faturası ile stok girişi"),
            new Ozellik("Stok sayımı ve fark raporu"),
            new Ozellik("Raf etiketi ve barkod yazdırma, sürükle-bırak etiket tasarımı"),
            new Ozellik("İndirim etiketi: eski fiyat üstü çizili, ürün ürün değiştirilebilir", Etiket.Yeni),
            new Ozellik("Fiyatı değişen ürünlerin etiketini tek tıkla listeleme"),
            new Ozellik("Excel'e aktarma"),
        }),
        new("Müşteri ve Tedarikçi", "Veresiye defteri artık bilgisayarda", MaterialDesignThemes.Wpf.PackIconKind.Account, "#DB2777", null, new[]
        {
            new Ozellik("Müşteri ve tedarikçi kartları"),
            new Ozellik("Veresiye, borç ve alacak takibi"),
            new Ozellik("Müşteriye özel fiyat seviyesi ve iskonto"),
            new Ozellik("Kredi limiti kontrolü"),
            new Ozellik("Tahsilat, ödeme ve hesap ekstresi"),
        }),
        new("Finans ve Raporlar", "İşletmenizi rakamlarla görün", MaterialDesignThemes.Wpf.PackIconKind.ChartLineVariant, "#9333EA", null, new[]
        {
            new Ozellik("Günün özeti ve canlı grafikler"),
            new Ozellik("Kasa özeti ve gün sonu"),
            new Ozellik("Gelir - gider takibi"),
            new Ozellik("En çok satanlar, kâr ve grup raporları"),
            new Ozellik("Tüm raporlar Excel'e"),
        }),
        new("e-Fatura / e-Arşiv", "Fişten tek tıkla e-belge", MaterialDesignThemes.Wpf.PackIconKind.FileDocumentBox, "#E11D48", "ALTYAPI HAZIR", new[]
        {
            new Ozellik("e-Fatura ve e-Arşiv belge oluşturma (UBL-TR)"),
            new Ozellik("Mükellef sorgulama"),
            new Ozellik("Özel entegratör bağlantısı", Etiket.Yakinda),
        }),
        new("Cihazlar", "Tak, ayarla, kullan", MaterialDesignThemes.Wpf.PackIconKind.Printer, "#EA580C", null, new[]
        {
            new Ozellik("Fiş yazıcısı (ESC/POS veya Windows yazıcısı)"),
            new Ozellik("Barkod okuyucu"),
            new Ozellik("Barkodlu terazi ve teraziye ürün aktarma"),
            new Ozellik("Kasada canlı tartım: CAS ER-JR, Aclas ve Toledo uyumlu teraziler", Etiket.Yeni),
            new Ozellik("Bağlı cihazları otomatik tanıma (terazi, yazarkasa, banka POS)", Etiket.Yeni),
            new Ozellik("Yazarkasa POS (ÖKC): Inpos M530, Hugin, Beko, Ingenico...", Etiket.Altyapi),
            new Ozellik("Banka POS cihazı", Etiket.Altyapi),
            new Ozellik("Müşteri ekranı"),
        }),
        new("Çoklu Kasa ve Şube", "Aynı ağda sınırsız kasa, şubeler tek ekranda", MaterialDesignThemes.Wpf.PackIconKind.Infinity, "#0D9488", "YENİ", new[]
        {
            new Ozellik("Ana kasa + yan kasalar ortak stokla çalışır"),
            new Ozellik("Ana kasayı ağda otomatik bulma"),
            new Ozellik("Kasa bazında fiş ve raporlar"),
            new Ozellik("Şubeli işletme: genel merkez + şubeler, katılım kodu ve doğrulama numarasıyla güvenli bağlantı", Etiket.Yeni),
            new Ozellik("Şube karşılaştırma raporu (ciro, kâr, fiş, sepet, önceki dönem), bilgisayarda ve patron telefonunda", Etiket.Yeni),
            new Ozellik("Şube verileri uçtan uca şifreli; internet kesilse de şube satışa devam eder", Etiket.Yeni),
        }),
        new("Güvenlik ve Yedek", "Verileriniz güvende", MaterialDesignThemes.Wpf.PackIconKind.ShieldLock, "#4338CA", null, new[]
        {
            new Ozellik("Kullanıcılar ve ayrıntılı yetkiler"),
            new Ozellik("İndirim, iade gibi işlemlerde yönetici onayı"),
            new Ozellik("Tüm önemli işlemlerin kaydı"),
            new Ozellik("Otomatik yedek ve Google Drive / OneDrive klasörüne kopya"),
            new Ozellik("Programdan her çıkışta son durumun yedeği; kapanışta yeşil tikli \"Veritabanı yedeklendi\" kartı (Yedekleme ekranından açılıp kapatılır)", Etiket.Yeni),
            new Ozellik("Tek tıkla geri yükleme"),
        }),
        new("CYTAREX Hizmetleri", "Her zaman güncel, her zaman yanınızda", MaterialDesignThemes.Wpf.PackIconKind.Sparkle, "#F59E0B", "YENİ", new[]
        {
            new Ozellik("Otomatik güncelleme (lisanslı kullanıcılar)", Etiket.Yeni),
            new Ozellik("Programdan destek talebi", Etiket.Yeni),
            new Ozellik("Onayınızla uzaktan destek", Etiket.Yeni),
            new Ozellik("Duyuru ve bilgilendirmeler", Etiket.Yeni),
        }),
    };

    // ════════════════════════════════════════════════════════════
    // AFİŞ  (tam genişlik, gradyan + büyük ikon)
    // ════════════════════════════════════════════════════════════

    private FrameworkElement Afis()
    {
        // This adds up the feature counts of all modules. With the current data that is 56, which
        // the banner shows as "56+".
        int toplam = Moduller.Sum(m => m.Ozellikler.Length);

        // The gradient runs diagonally from the top-left corner (0,0) to the bottom-right corner
        // (1,1), with the middle colour placed at 60% of the way.
        var gradyan = new System.Windows.Media.LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#1E3A8A"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#6D28D9"), 0.6),
                new GradientStop((Color)ColorConverter.ConvertFromString("#DB2777"), 1),
            }, new Point(0, 0), new Point(1, 1));

        // The first column sizes to the logo. The second, star-sized column gives the text all of
        // the remaining width.
        var afis = new Grid();
        afis.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        afis.ColumnDefinitions.Add(new ColumnDefinition());

        // dekoratif büyük ikon (sağda silik)
        var buyuk = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Storefront,
            Width = 150, Height = 150,
            Foreground = Brushes.White, Opacity = 0.13,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false, Margin = new Thickness(0, 0, 20, 0),
        };
        // The icon spans both columns so it can sit at the far right behind the text. It is added
        // first, so later children draw over it, and it ignores hit testing so it never takes
        // clicks meant for them.
        Grid.SetColumnSpan(buyuk, 2);
        afis.Children.Add(buyuk);

        // logo (sol, tam logoyu gösterir)
        var logo = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Varliklar/ixrira-logo-kare.png")),
            Height = 130,
            Margin = new Thickness(6, 0, 28, 0),
        };
        // High-quality scaling smooths the bitmap as it is shrunk to 130 px high.
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        // The logo has no column set, so it lands in the Auto column 0 and decides that column's
        // width.
        afis.Children.Add(logo);

        // metin
        var metinYigin = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The text stack goes in the star column 1, to the right of the logo.
        Grid.SetColumn(metinYigin, 1);
        metinYigin.Children.Add(new TextBlock
        {
            Text = "İşletmeniz tek programda.",
            FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            FontFamily = (FontFamily)FindResource("BaslikFont"),
        });
        metinYigin.Children.Add(new TextBlock
        {
            Text = "Hızlı satış, stok, cari, finans, cihazlar ve çoklu kasa — CYTAREX güvencesiyle, sade ve güçlü.",
            FontSize = 15, Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
            Margin = new Thickness(0, 6, 0, 16), TextWrapping = TextWrapping.Wrap,
        });

        // istatistik hapları
        var haplar = new WrapPanel();
        // There is one pill per tuple. The first two values come from the data (the feature total
        // with "+", then the module count). The last two are fixed text.
        foreach (var stat in new (string Deger, string Etiket, MaterialDesignThemes.Wpf.PackIconKind Ikon)[]
        {
            ($"{toplam}+", "özellik", MaterialDesignThemes.Wpf.PackIconKind.CheckboxMarkedCircle),
            ($"{Moduller.Length}", "modül", MaterialDesignThemes.Wpf.PackIconKind.ViewGridPlus),
            ("∞", "kasa (ağda)", MaterialDesignThemes.Wpf.PackIconKind.Infinity),
            ("%100", "yerli yazılım", MaterialDesignThemes.Wpf.PackIconKind.Heart),
        })
        {
            var hap = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            hap.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = stat.Ikon, Width = 20, Height = 20, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
            });
            hap.Children.Add(new TextBlock
            {
                Text = stat.Deger, FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            });
            // The leading space separates the label from the bold number, because the two
            // TextBlocks sit side by side with no margin between them.
            hap.Children.Add(new TextBlock
            {
                Text = " " + stat.Etiket, FontSize = 13.5,
                Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The 999 corner radius rounds the ends fully whatever the pill's height. The bottom
            // margin keeps a gap between rows when the WrapPanel wraps the pills.
            haplar.Children.Add(new Border
            {
                Child = hap,
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(14, 7, 16, 7),
                Margin = new Thickness(0, 0, 10, 8),
            });
        }
        metinYigin.Children.Add(haplar);

        afis.Children.Add(metinYigin);

        // The effect is cast from the "BuyukGolge" resource, so that key must hold an Effect or
        // the cast fails.
        return new Border
        {
            Background = gradyan,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(28, 24, 28, 22),
            Child = afis,
            Effect = (System.Windows.Media.Effects.Effect)FindResource("BuyukGolge"),
        };
    }

    // ════════════════════════════════════════════════════════════
    // GRAFİK  (modüllere göre özellik sayıları)
    // ════════════════════════════════════════════════════════════

    private FrameworkElement Grafik()
    {
        var kart = new Border
        {
            Style = (Style)FindResource("Kart"),
            Padding = new Thickness(20, 16, 20, 12),
        };

        var yazi = new StackPanel();
        yazi.Children.Add(new TextBlock
        {
            Text = "Modüllere göre özellikler",
            Style = (Style)FindResource("KartBaslik"),
        });

        var satir = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // This fixed 250 px column holds the 240 px chart plus a small gap. The second column
        // takes the rest of the width for the legend.
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        satir.ColumnDefinitions.Add(new ColumnDefinition());

        // halka grafik
        var grafik = new Grid { Width = 240, Height = 240 };
        // Each module becomes one pie series with a single value, its feature count, so slice size
        // is that module's share of the total. For example, the 11 stock features out of 56 take
        // about 19.6% of the ring. The inner radius turns the pie into a donut, which leaves room
        // for the centre counter.
        var halka = new LiveChartsCore.SkiaSharpView.WPF.PieChart
        {
            Series = Moduller.Select(m => (ISeries)new PieSeries<int>
            {
                // Name is still set even though the chart's own legend and tooltip are hidden
                // below. The visible legend is built separately further down.
                Name = m.Ad,
                Values = new[] { m.Ozellikler.Length },
                InnerRadius = 62,
                Fill = new SolidColorPaint(SKColor.Parse(m.Renk)),
                Stroke = new SolidColorPaint(SKColors.White) { StrokeThickness = 3 },
                Pushout = m.Sticker == "YENİ" ? 8 : 0,
            }).ToArray(),
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Hidden,
            TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden,
        };
        // The chart goes into the grid first, so the centre counter added later draws on top of it
        // in the same cell.
        grafik.Children.Add(halka);

        // ortadaki sayaç
        var merkez = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // This repeats the same sum Afis uses, but shows it without the "+".
        merkez.Children.Add(new TextBlock
        {
            Text = Moduller.Sum(m => m.Ozellikler.Length).ToString(),
            FontSize = 34, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = (FontFamily)FindResource("BaslikFont"),
        });
        merkez.Children.Add(new TextBlock
        {
            Text = "özellik", FontSize = 13,
            Foreground = (Brush)FindResource("MetinIkincil"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // Hit testing is off on the counter, so pointer input passes through to the chart
        // underneath it.
        grafik.Children.Add(merkez);
        satir.Children.Add(grafik);

        // lejand
        var lejand = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // The legend walks Moduller in the same order and uses the same Renk as the slices, so
        // each row lines up with its slice by colour.
        foreach (var m in Moduller)
        {
            var h = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var sayac = new Border
            {
                Background = Firca(m.Renk), CornerRadius = new CornerRadius(999),
                MinWidth = 28, Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = m.Ozellikler.Length.ToString(), Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                }
            };
            // The count badge is docked right and added before the other children, because a
            // DockPanel lets its last child fill whatever space is left.
            DockPanel.SetDock(sayac, Dock.Right);
            h.Children.Add(sayac);
            // With no Dock set, this colour swatch docks left by default, before the name.
            h.Children.Add(new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(4), Background = Firca(m.Renk),
                Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            // As the last child, the module name fills the space between the swatch and the count
            // badge.
            h.Children.Add(new TextBlock
            {
                Text = m.Ad, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
            });
            lejand.Children.Add(h);
        }
        Grid.SetColumn(lejand, 1);
        satir.Children.Add(lejand);

        yazi.Children.Add(satir);
        kart.Child = yazi;
        return kart;
    }

    // ════════════════════════════════════════════════════════════
    // SEMA  (yan kasalar → ana kasa → hizmetler)
    // ════════════════════════════════════════════════════════════

    private FrameworkElement Sema()
    {
        var kart = new Border
        {
            Style = (Style)FindResource("Kart"),
            Padding = new Thickness(20, 16, 20, 18),
        };

        var yigin = new StackPanel();
        yigin.Children.Add(new TextBlock
        {
            Text = "Nasıl çalışır?",
            Style = (Style)FindResource("KartBaslik"),
        });

        // düğüm + bağlantı satırı
        var satir = new Grid { Margin = new Thickness(0, 22, 0, 6) };

        // This local helper builds one diagram node: a 74 px rounded tile with an icon, a bold
        // title and a wrapping subtitle. The tile background comes from AnaMenuSayfasi.Gradyan for
        // the given colour.
        FrameworkElement Dugum(MaterialDesignThemes.Wpf.PackIconKind ikon, string renk, string baslik, string alt)
        {
            var d = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            d.Children.Add(new Border
            {
                Width = 74, Height = 74, CornerRadius = new CornerRadius(22),
                Background = AnaMenuSayfasi.Gradyan(renk),
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = (System.Windows.Media.Effects.Effect)FindResource("KartGolge"),
                Child = new MaterialDesignThemes.Wpf.PackIcon
                {
                    Kind = ikon, Width = 40, Height = 40, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
            });
            d.Children.Add(new TextBlock
            {
                Text = baslik, FontWeight = FontWeights.Bold, FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 2),
            });
            d.Children.Add(new TextBlock
            {
                Text = alt, FontSize = 12, TextAlignment = TextAlignment.Center,
                Foreground = (Brush)FindResource("MetinIkincil"),
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            });
            return d;
        }

        // This local helper builds a connector: a dashed line stretched across its column with a
        // labelled pill centred over it.
        FrameworkElement Bag(string etiket, string renk)
        {
            // The 26 px top margin, with the pill's height, puts the line near the middle of the
            // 74 px tiles (37 px), so it appears to join the nodes.
            var pano = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 26, 0, 0) };
            // Because X1 = 0 and X2 = 1 with Stretch.Fill, the line scales to the full column
            // width. Dash lengths are multiples of the stroke width, so a thickness of 3 gives 6
            // px dashes and 4.5 px gaps.
            pano.Children.Add(new Line
            {
                X1 = 0, X2 = 1, Stretch = Stretch.Fill, Stroke = Firca(renk), StrokeThickness = 3,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 2, 1.5 },
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The pill is added after the line and filled with the "Yuzey" surface brush, so it
            // covers the dashes behind the label.
            pano.Children.Add(new Border
            {
                Background = (Brush)FindResource("Yuzey"), BorderBrush = Firca(renk),
                BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 2, 8, 3), HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = etiket, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Firca(renk),
                }
            });
            return pano;
        }

        // This adds five columns. Even indices 0, 2 and 4 hold nodes at 1*, and odd indices 1 and
        // 3 hold connectors at 0.8*, out of 4.6* in total. Each node gets about 21.7% of the width
        // and each connector about 17.4%.
        for (int i = 0; i < 5; i++)
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0.8, GridUnitType.Star) });

        // This local helper captures satir, so it has to be declared after satir and used only
        // after the columns exist.
        void Ekle(FrameworkElement fe, int sutun)
        {
            Grid.SetColumn(fe, sutun);
            satir.Children.Add(fe);
        }

        // Nodes and connectors alternate left to right: branch registers, local network, main
        // register, internet, services.
        Ekle(Dugum(MaterialDesignThemes.Wpf.PackIconKind.MonitorMultiple, "#0D9488", "Yan kasalar", "Sınırsız kasa,\naynı stok"), 0);
        Ekle(Bag("Yerel ağ", "#0D9488"), 1);
        Ekle(Dugum(MaterialDesignThemes.Wpf.PackIconKind.CashRegister, "#16A34A", "Ana kasa", "Veritabanı ve\notomatik yedek"), 2);
        Ekle(Bag("İnternet", "#7C3AED"), 3);
        Ekle(Dugum(MaterialDesignThemes.Wpf.PackIconKind.CloudCheck, "#7C3AED", "CYTAREX", "Güncelleme, destek,\nduyuru"), 4);

        yigin.Children.Add(satir);

        // cihaz hapları
        yigin.Children.Add(new TextBlock
        {
            Text = "Bağlanabilen cihazlar",
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("MetinIkincil"),
            Margin = new Thickness(0, 16, 0, 8),
        });
        var cihaz = new WrapPanel();
        // Each tuple becomes one outlined pill. Only the icon is coloured by the tuple's colour;
        // the text uses the default foreground.
        foreach (var (ikon, ad, renk) in new (MaterialDesignThemes.Wpf.PackIconKind, string, string)[]
        {
            (MaterialDesignThemes.Wpf.PackIconKind.BarcodeScan, "Barkod okuyucu", "#0284C7"),
            (MaterialDesignThemes.Wpf.PackIconKind.Printer, "Fiş yazıcısı", "#EA580C"),
            (MaterialDesignThemes.Wpf.PackIconKind.Scale, "Terazi", "#16A34A"),
            (MaterialDesignThemes.Wpf.PackIconKind.CashRegister, "Yazarkasa POS", "#DB2777"),
            (MaterialDesignThemes.Wpf.PackIconKind.CreditCardOutline, "Banka POS", "#4338CA"),
            (MaterialDesignThemes.Wpf.PackIconKind.Monitor, "Müşteri ekranı", "#0D9488"),
        })
        {
            var b = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            b.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = ikon, Width = 18, Height = 18, Foreground = Firca(renk),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            });
            b.Children.Add(new TextBlock { Text = ad, FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            cihaz.Children.Add(new Border
            {
                Child = b, Background = (Brush)FindResource("YuzeyIkincil"),
                BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999), Padding = new Thickness(11, 6, 13, 6),
                Margin = new Thickness(0, 0, 8, 8),
            });
        }
        yigin.Children.Add(cihaz);

        kart.Child = yigin;
        return kart;
    }

    // ════════════════════════════════════════════════════════════
    // MODÜL KARTI
    // ════════════════════════════════════════════════════════════

    private static Border Sticker(string metin, string zemin, string yazi, double boyut = 10.5)
    {
        // Builds a small rounded badge in the given background and text colours. The 6 px left
        // margin separates it from the feature text that comes before it in the WrapPanel. Every
        // caller here uses the default size of 10.5.
        return new Border
        {
            Background = Firca(zemin),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = metin, FontSize = boyut, FontWeight = FontWeights.Bold,
                Foreground = Firca(yazi),
            },
        };
    }

    private FrameworkElement ModulKarti(Modul m)
    {
        // The padding is zero so the coloured header strip can reach the card edges. The right and
        // bottom margins make the gaps between cells in the UniformGrid.
        var kart = new Border
        {
            Style = (Style)FindResource("Kart"),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 14, 14),
        };

        var yigin = new StackPanel();

        // üst şerit + sticker
        var ust = new Grid
        {
            Background = AnaMenuSayfasi.Gradyan(m.Renk),
            MinHeight = 86,
        };
        // The icon box is docked left and added first, so the text stack added after it fills the
        // rest of the header row.
        var baslikSatiri = new DockPanel { Margin = new Thickness(18, 14, 16, 14) };
        // ikon
        var ikonKutusu = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)),
            Margin = new Thickness(0, 0, 14, 0),
            Child = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = m.Ikon, Width = 30, Height = 30, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            }
        };
        DockPanel.SetDock(ikonKutusu, Dock.Left);
        baslikSatiri.Children.Add(ikonKutusu);
        var metinler = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        metinler.Children.Add(new TextBlock
        {
            Text = m.Ad, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
        });
        metinler.Children.Add(new TextBlock
        {
            Text = m.Aciklama, FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        });
        baslikSatiri.Children.Add(metinler);
        ust.Children.Add(baslikSatiri);

        // The ribbon is added only when Sticker is set. It shares the header grid cell, aligned
        // top-right, so it sits over the corner of the header. Its 14 px top-right radius matches
        // the header's 14 px corner.
        if (m.Sticker is not null)
        {
            var etiket = new Border
            {
                Background = Firca("#FDE047"),
                CornerRadius = new CornerRadius(0, 14, 0, 12),
                Padding = new Thickness(10, 4, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "★ " + m.Sticker, FontSize = 10.5, FontWeight = FontWeights.Black,
                    Foreground = Firca("#713F12"),
                },
            };
            ust.Children.Add(etiket);
        }

        // The header grid is wrapped in a border whose top corners are rounded by 14 px. The
        // bottom corners stay square where the header meets the feature list.
        yigin.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(14, 14, 0, 0),
            ClipToBounds = true,
            Child = ust,
        });

        // özellik listesi
        var govde = new StackPanel { Margin = new Thickness(18, 14, 16, 16) };
        // There is one row per feature, in the same order as the record's array.
        foreach (var ozellik in m.Ozellikler)
        {
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The check circle is docked left and aligned to the top, so it stays beside the first
            // line when a feature's text runs long.
            var onay = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = Firca(m.Renk), Opacity = 0.95,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new MaterialDesignThemes.Wpf.PackIcon
                {
                    Kind = MaterialDesignThemes.Wpf.PackIconKind.Check,
                    Width = 14, Height = 14, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
            };
            DockPanel.SetDock(onay, Dock.Left);
            satir.Children.Add(onay);

            // A WrapPanel holds the text and any badge, so the badge follows the text and can move
            // to the next line if there is not enough room.
            var satirMetni = new WrapPanel();
            satirMetni.Children.Add(new TextBlock
            {
                Text = ozellik.Metin, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Each tag value maps to fixed badge text and colours. Yok has no case, so untagged
            // features get no badge.
            switch (ozellik.Etiket)
            {
                case Etiket.Yeni:
                    satirMetni.Children.Add(Sticker("YENİ", "#DCFCE7", "#15803D"));
                    break;
                case Etiket.Yakinda:
                    satirMetni.Children.Add(Sticker("YAKINDA", "#FFEDD5", "#C2410C"));
                    break;
                case Etiket.Altyapi:
                    satirMetni.Children.Add(Sticker("ALTYAPI HAZIR", "#E0E7FF", "#4338CA"));
                    break;
            }
            satir.Children.Add(satirMetni);
            govde.Children.Add(satir);
        }
        yigin.Children.Add(govde);

        kart.Child = yigin;
        return kart;
    }
}
