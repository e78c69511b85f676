// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package (not served here), written from the
// client's calls: a still picture of the chart, redrawn when a property or the size changes (no
// tooltips, zoom or animation).
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    private readonly SKCartesianChart _grafik = new();

    public IEnumerable<ISeries> Series { get => _grafik.Series; set { _grafik.Series = value; InvalidateVisual(); } }
    public IEnumerable<ICartesianAxis> XAxes { get => _grafik.XAxes; set { _grafik.XAxes = value; InvalidateVisual(); } }
    public IEnumerable<ICartesianAxis> YAxes { get => _grafik.YAxes; set { _grafik.YAxes = value; InvalidateVisual(); } }
    public LegendPosition LegendPosition { get => _grafik.LegendPosition; set { _grafik.LegendPosition = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        var resim = GrafikResmi.Ciz(_grafik, RenderSize);
        if (resim != null) dc.DrawImage(resim, new Rect(RenderSize));
    }
}
