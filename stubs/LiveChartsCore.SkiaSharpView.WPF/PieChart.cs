// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package (not served here), written from the
// client's calls: a still picture of the chart, redrawn when a property or the size changes (no
// tooltips or animation; TooltipPosition is handed on to the engine).
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : FrameworkElement
{
    private readonly SKPieChart _grafik = new();

    public IEnumerable<ISeries> Series { get => _grafik.Series; set { _grafik.Series = value; InvalidateVisual(); } }
    public LegendPosition LegendPosition { get => _grafik.LegendPosition; set { _grafik.LegendPosition = value; InvalidateVisual(); } }
    public TooltipPosition TooltipPosition { get => _grafik.TooltipPosition; set { _grafik.TooltipPosition = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        var resim = GrafikResmi.Ciz(_grafik, RenderSize);
        if (resim != null) dc.DrawImage(resim, new Rect(RenderSize));
    }
}
