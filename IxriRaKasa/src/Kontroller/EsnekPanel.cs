/*
 * Stacks children top to bottom. When the panel gets a finite height larger than the children ask
 * for, it shares the surplus among the visible children in proportion to their attached Agirlik
 * weight. MeasureOverride stores each child's final height in _boylar, and ArrangeOverride places
 * children from those stored heights instead of recomputing them. Collapsed children take neither
 * height nor spacing.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// Çocuklarını dikey olarak dizip kalan yüksekliği <see cref="AgirlikProperty"/>
/// oranında aralarında paylaştıran yığın.
/// </summary>
public sealed class EsnekPanel : Panel
{
    /// <summary>
    /// The default weight of 1 gives equal shares. Through AffectsParentMeasure, changing any
    /// child's weight measures the panel again.
    /// </summary>
    public static readonly DependencyProperty AgirlikProperty =
        DependencyProperty.RegisterAttached("Agirlik", typeof(double), typeof(EsnekPanel),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static double GetAgirlik(UIElement e) => (double)e.GetValue(AgirlikProperty);
    public static void SetAgirlik(UIElement e, double deger) => e.SetValue(AgirlikProperty, deger);

    /// <summary>Çocuklar arası dikey boşluk.</summary>
    public double Bosluk { get; set; }

    /// <summary>
    /// Heights indexed like InternalChildren, from the last measure; a collapsed child's entry
    /// stays 0.
    /// </summary>
    private double[] _boylar = [];

    protected override Size MeasureOverride(Size alan)
    {
        var cocuklar = InternalChildren;
        _boylar = new double[cocuklar.Count];
        double taban = 0, enAzGenislik = 0, toplamAgirlik = 0;
        int gorunen = 0;
        for (int i = 0; i < cocuklar.Count; i++)
        {
            var c = cocuklar[i];
            c.Measure(new Size(alan.Width, double.PositiveInfinity));
            if (c.Visibility == Visibility.Collapsed) continue;
            _boylar[i] = c.DesiredSize.Height;
            taban += _boylar[i];
            enAzGenislik = Math.Max(enAzGenislik, c.DesiredSize.Width);
            toplamAgirlik += GetAgirlik(c);
            gorunen++;
        }
        // Only the gaps between visible children count: three visible children with Bosluk 10 add
        // 20.
        taban += Bosluk * Math.Max(0, gorunen - 1);

        // Boy sınırlı ve isteklerden büyükse fazlalığı ağırlık oranında paylaştır.
        if (!double.IsInfinity(alan.Height) && alan.Height > taban && toplamAgirlik > 0)
        {
            // Example: height 300, children asking 50 and 30, and Bosluk 10 give taban 90 and
            // fazla 210. With weights 1 and 2 the children get 120 and 170, which fills exactly
            // 300.
            double fazla = alan.Height - taban;
            for (int i = 0; i < cocuklar.Count; i++)
            {
                var c = cocuklar[i];
                if (c.Visibility == Visibility.Collapsed) continue;
                _boylar[i] += fazla * GetAgirlik(c) / toplamAgirlik;
                // The second measure gives each child its stretched height so its content can lay
                // out to fill the slot.
                c.Measure(new Size(alan.Width, _boylar[i]));
            }
            taban = alan.Height;
        }

        // With unbounded width the panel reports the width of its widest visible child.
        return new Size(double.IsInfinity(alan.Width) ? enAzGenislik : alan.Width, taban);
    }

    protected override Size ArrangeOverride(Size son)
    {
        var cocuklar = InternalChildren;
        double y = 0;
        for (int i = 0; i < cocuklar.Count; i++)
        {
            var c = cocuklar[i];
            if (c.Visibility == Visibility.Collapsed) continue;
            // A child added after the last measure has no stored height, so its DesiredSize is
            // used.
            double h = i < _boylar.Length ? _boylar[i] : c.DesiredSize.Height;
            c.Arrange(new Rect(0, y, son.Width, h));
            y += h + Bosluk;
        }
        return son;
    }
}
