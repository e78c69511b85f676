/*
 * Builds a WPF report page that compares each branch's figures for a date range with the previous
 * period. The constructor sets up the date range, the sync and Excel buttons, the table columns,
 * bold styling for the total row and a side chart panel. Yenile fetches the report through
 * Zincir.Rapor and passes it to Goster. Goster then fills the table with one row per branch plus a
 * total row, rebuilds the summary cards, writes the summary line and redraws the chart. Each call
 * replaces everything shown, so refreshes can repeat.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using SkiaSharp;
using MaterialDesignThemes.Wpf;

using IxriRa.Kasa.Altyapi;
using static IxriRa.Kasa.Altyapi.Api;
using Metin = IxriRa.Kasa.Core.Yardimcilar.Metin;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Şube Raporu — şubelerin dönem rakamlarını önceki dönemle karşılaştırır. Her satır bir şubenin kendi rakamı, sonda toplam satırı.</summary>
public sealed class SubeRaporuPaneli : TabloSayfasi
{
    /// <summary>
    /// Display row bound to the table. Toplam marks the appended total row, which the row and cell
    /// triggers turn bold.
    /// </summary>
    public sealed class Satir
    {
        public string Kod { get; set; } = "";
        public string Ad { get; set; } = "";
        public decimal Ciro { get; set; }
        public decimal Pay { get; set; }
        public decimal Kar { get; set; }
        public decimal KarYuzde { get; set; }
        public int FisSayisi { get; set; }
        public decimal Sepet { get; set; }
        public decimal Iade { get; set; }
        public decimal OncekiCiro { get; set; }
        /// <summary>
        /// Preformatted text from the Degisim method, such as "+25.0%", "yeni" or "—".
        /// </summary>
        public string Degisim { get; set; } = "";
        public string SonVeri { get; set; } = "";
        public bool Toplam { get; set; }
    }

    /// <summary>
    /// Lives in the side panel. Goster replaces its series and axes on every refresh.
    /// </summary>
    private readonly CartesianChart _grafik = new() { MinHeight = 200, LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom };
    /// <summary>
    /// Four columns, one per OzetKarti call. The negative side margins cancel the 6px side margins
    /// each card gets.
    /// </summary>
    private readonly UniformGrid _kartlar = new() { Columns = 4, Margin = new Thickness(-6, 12, -6, 0) };
    /// <summary>
    /// Series colours are picked by branch index modulo 8, so a ninth branch reuses the first
    /// colour.
    /// </summary>
    private static readonly string[] Renkler = ["#2563EB", "#16A34A", "#EA580C", "#7C3AED", "#0891B2", "#DB2777", "#CA8A04", "#475569"];

    public SubeRaporuPaneli()
    {
        // The default one-day range makes Goster draw one column per branch instead of a daily
        // chart.
        TarihAraligi(DateTime.Today, DateTime.Today);
        // Sync is awaited before the refresh, so the reloaded report includes the newly synced
        // data.
        Dugme("Şimdi eşitle", PackIconKind.Reload, async () => { await Zincir.Esitle(); await Yenile(); }, "BtnIkincil");
        ExcelDugmesi("Sube-karsilastirmasi");
        UstAlan.Content = _kartlar;

        Tablo.AutoGenerateColumns = false;
        Tablo.IsReadOnly = true;
        Tablo.CanUserAddRows = false;
        Tablo.Kolon("Kod", "Kod", 45);
        Tablo.Kolon("Şube", "Ad", 0, null, Altyapi.Tablo.Hiza.Sol, true);
        Tablo.Para("Ciro", "Ciro", 105, kalin: true);
        Tablo.Kolon("Pay %", "Pay", 55, "0.0", Altyapi.Tablo.Hiza.Sag);
        Tablo.Para("Kâr", "Kar", 95);
        Tablo.Kolon("Kâr %", "KarYuzde", 55, "0.0", Altyapi.Tablo.Hiza.Sag);
        Tablo.Kolon("Fiş", "FisSayisi", 50, "N0", Altyapi.Tablo.Hiza.Sag);
        Tablo.Para("Sepet ort.", "Sepet", 85);
        Tablo.Para("İade", "Iade", 80);
        Tablo.Kolon("Değişim", "Degisim", 70, null, Altyapi.Tablo.Hiza.Sag);
        Tablo.Kolon("Son veri", "SonVeri", 85);
        // Toplam satırı kalın (sınıfla değil, veriyle)
        var stil = new Style(typeof(DataGridRow), Tablo.RowStyle ?? (Style)FindResource(typeof(DataGridRow)));
        // The new row style is based on the current RowStyle, or the theme's default row style, so
        // existing settings are kept. This trigger reads Satir.Toplam from each row's item.
        var tetik = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(Satir.Toplam)), Value = true };
        tetik.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        tetik.Setters.Add(new Setter(Control.BackgroundProperty, (Brush)FindResource("YuzeyIkincil")));
        stil.Triggers.Add(tetik);
        Tablo.RowStyle = stil;
        // hücre yazıları da kalın — aksi hâlde kalın satırın içindeki rakamlar normal kalınlıkta kalıyor
        foreach (var k in Tablo.Columns.OfType<DataGridTextColumn>())
        {
            // Each text column's own ElementStyle is kept as the base, so alignment and formatting
            // survive. Only columns that are DataGridTextColumn get the bold trigger.
            var h = new Style(typeof(TextBlock), k.ElementStyle);
            var t = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(Satir.Toplam)), Value = true };
            t.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            h.Triggers.Add(t);
            k.ElementStyle = h;
        }

        var alt = new DockPanel();
        var baslik = new TextBlock { Text = "Günlük ciro (şube şube)", Style = (Style)FindResource("KartBaslik") };
        DockPanel.SetDock(baslik, Dock.Top);
        alt.Children.Add(baslik);
        alt.Children.Add(_grafik);
        SagPanelGoster(new Border { Style = (Style)FindResource("DuzKart"), Child = alt }, 360);
    }

    /// <summary>
    /// With no positive previous value no percentage is possible: the result is "yeni" if there is
    /// now ciro, else "—". Example: 1250 vs 1000 gives 25, shown as "+25.0%". A zero change formats
    /// as "0%".
    /// </summary>
    private static string Degisim(decimal simdi, decimal once)
    {
        if (once <= 0) return simdi > 0 ? "yeni" : "—";
        var y = (simdi - once) * 100 / once;
        return y.ToString("+0.0;-0.0;0") + "%";
    }

    public override async Task Yenile()
    {
        // Only the end date has its time part removed. Bas is passed as is.
        var r = await Zincir.Rapor(Bas, Son.Date);
        Goster(r);
    }

    private void Goster(SubeRaporu r)
    {
        // The totals come precomputed from the report; they are not summed here.
        var t = r.Toplam;
        // KarYuzde is computed here and rounded to one decimal, falling back to 0 when ciro is 0.
        // Example: kâr 150 on ciro 1200 gives 12.5. SonVeri shows only the time for today, day and
        // time otherwise, and gets a warning prefix when VeriEski is set.
        var liste = r.Satirlar.Select(x => new Satir
        {
            Kod = x.Kod, Ad = x.Ad, Ciro = x.Ciro, Pay = x.Pay, Kar = x.Kar,
            KarYuzde = x.Ciro > 0 ? Math.Round(x.Kar * 100 / x.Ciro, 1) : 0,
            FisSayisi = x.FisSayisi, Sepet = x.OrtalamaSepet, Iade = x.Iade, OncekiCiro = x.OncekiCiro,
            Degisim = Degisim(x.Ciro, x.OncekiCiro),
            SonVeri = x.SonVeri is { } v ? (x.VeriEski ? "⚠ " : "") + (v.Date == DateTime.Today ? v.ToString("HH:mm") : v.ToString("dd.MM HH:mm")) : "henüz yok",
        }).ToList();
        // The total row goes last, with an empty Kod and SonVeri. Toplam = true triggers the bold
        // styling.
        liste.Add(new Satir
        {
            Ad = "TOPLAM", Ciro = t.Ciro, Pay = t.Pay, Kar = t.Kar,
            KarYuzde = t.Ciro > 0 ? Math.Round(t.Kar * 100 / t.Ciro, 1) : 0,
            FisSayisi = t.FisSayisi, Sepet = t.OrtalamaSepet, Iade = t.Iade, OncekiCiro = t.OncekiCiro,
            Degisim = Degisim(t.Ciro, t.OncekiCiro), Toplam = true,
        });
        // Assigning a new list rebinds the whole table.
        Tablo.ItemsSource = liste;

        // özet kartları
        _kartlar.Children.Clear();
        // The cards were cleared just above, so repeated refreshes do not stack duplicates.
        OzetKarti("TOPLAM CİRO", Metin.ParaTl(t.Ciro), $"önceki dönem {Metin.ParaTl(t.OncekiCiro)}  ({Degisim(t.Ciro, t.OncekiCiro)})", "#2563EB");
        // Here the ratio is not rounded before formatting, unlike KarYuzde, though "0.0" shows one
        // decimal.
        OzetKarti("TOPLAM KÂR", Metin.ParaTl(t.Kar), t.Ciro > 0 ? $"ciroya oranı %{t.Kar * 100 / t.Ciro:0.0}" : "", "#16A34A");
        OzetKarti("FİŞ SAYISI", t.FisSayisi.ToString("N0"), $"{r.Satirlar.Count} şube", "#EA580C");
        // The Count check guards MaxBy, which would otherwise return null for an empty list,
        // making the ! assertion valid.
        OzetKarti("SEPET ORTALAMASI", Metin.ParaTl(t.OrtalamaSepet), r.Satirlar.Count > 0 ? "en yüksek: " + r.Satirlar.MaxBy(x => x.OrtalamaSepet)!.Ad : "", "#7C3AED");

        // verisi eski olan şubeler özette ayrıca belirtilir; toplam eksik olabilir.
        var sessiz = r.Satirlar.Where(x => x.VeriEski).Select(x => x.Ad).ToList();
        // Stale branches are found only through the VeriEski flag. The "2 saattir" wording is
        // fixed text and is not computed here.
        Ozet.Text = $"{r.Baslangic:dd.MM.yyyy} – {r.Bitis:dd.MM.yyyy}   •   önceki dönem: {r.OncekiBaslangic:dd.MM.yyyy} – {r.OncekiBitis:dd.MM.yyyy}"
                    + (sessiz.Count > 0 ? $"   •   ⚠ {string.Join(", ", sessiz)}: 2 saattir veri gelmedi, rakamlar eksik olabilir" : "")
                    + "   •   Ciro iadeler düşülmeden, fiş toplamlarıdır.";

        // Inclusive day list. Example: from the 1st to the 3rd, Days is 2, giving 3 days.
        var gunler = Enumerable.Range(0, (r.Bitis - r.Baslangic).Days + 1).Select(i => r.Baslangic.AddDays(i)).ToList();
        // Keeps each branch's colour stable across the series built below.
        var seriler = r.Satirlar.Select((x, i) => (x.Kod, Ad: x.Ad, Renk: Renkler[i % Renkler.Length])).ToList();
        // For a single day the chart has one series whose bars are the branches, labelled with
        // branch names.
        if (gunler.Count == 1)
        {
            _grafik.Series = [new ColumnSeries<double>
            {
                Name = "Ciro", Values = r.Satirlar.Select(x => (double)x.Ciro).ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse("#2563EB")), Rx = 3, Ry = 3, MaxBarWidth = 40,
            }];
            _grafik.XAxes = [new Axis { Labels = r.Satirlar.Select(x => x.Ad).ToArray(), TextSize = 11 }];
        }
        else
        {
            // uzun aralıkta şube başına çizgi, kısa aralıkta günlük sütun karşılaştırması
            _grafik.Series = seriler.Select(s =>
            {
                // Finds the branch's daily entry for each day, using 0 when none exists. This
                // keeps every series one value per day, aligned with the axis labels.
                var degerler = gunler.Select(g => (double)(r.Gunluk.FirstOrDefault(x => x.Kod == s.Kod && x.Gun.Date == g)?.Ciro ?? 0)).ToArray();
                // Ranges over 14 days use one line per branch; ranges of 2 to 14 days use grouped
                // columns.
                if (gunler.Count > 14)
                    return (ISeries)new LineSeries<double>
                    {
                        Name = s.Ad,
                        Values = degerler,
                        Stroke = new SolidColorPaint(SKColor.Parse(s.Renk)) { StrokeThickness = 2.5f },
                        Fill = null, GeometrySize = 0, LineSmoothness = 0.3,
                    };
                return new ColumnSeries<double>
                {
                    Name = s.Ad,
                    Values = degerler,
                    Fill = new SolidColorPaint(SKColor.Parse(s.Renk)), Rx = 2, Ry = 2, MaxBarWidth = 18,
                };
            }).ToArray();
            // Date labels are tilted once the range passes 10 days.
            _grafik.XAxes = [new Axis { Labels = gunler.Select(g => g.ToString("dd.MM")).ToArray(), TextSize = 10, LabelsRotation = gunler.Count > 10 ? -45 : 0 }];
        }
        // The Y axis starts at zero, with values formatted with group separators.
        _grafik.YAxes = [new Axis { Labeler = v => v.ToString("N0"), TextSize = 10, MinLimit = 0 }];
    }

    /// <summary>
    /// Adds one card to _kartlar. The colour tints both the top border and the title; alt is the
    /// smaller wrapped note under the value.
    /// </summary>
    private void OzetKarti(string baslik, string deger, string alt, string renk)
    {
        _kartlar.Children.Add(new Border
        {
            Style = (Style)FindResource("DuzKart"), Margin = new Thickness(6, 0, 6, 4),
            BorderBrush = RenkFircasi.Firca(renk, "#64748B"), BorderThickness = new Thickness(0, 3, 0, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = baslik, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = RenkFircasi.Firca(renk, "#64748B") },
                    new TextBlock { Text = deger, FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 2) },
                    new TextBlock { Text = alt, FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"), TextWrapping = TextWrapping.Wrap },
                },
            },
        });
    }
}
