/*
 * Fits content laid out for a fixed design size (1400 by 800 by default) into smaller space by one
 * uniform scale that is never above 1. The child is measured and arranged in design-size units,
 * and a reused ScaleTransform maps it back into the real area.
 */
using System.Windows;
using System.Windows.Media;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// Sabit bir tasarım boyutuna göre hazırlanmış içeriği, alan daha küçükse
/// <see cref="ScaleTransform"/> ile orantılı küçülterek sığdırır; hiçbir zaman büyütmez.
/// </summary>
public sealed class OlcekliAlan : System.Windows.Controls.Decorator
{
    public double TasarimGenislik { get; set; } = 1400;
    public double TasarimYukseklik { get; set; } = 800;

    private readonly System.Windows.Media.ScaleTransform _olcek = new(1, 1);

    /// <summary>
    /// An infinite or non-positive side counts as 1. For example, 700 by 800 gives min(0.5, 1),
    /// which is 0.5.
    /// </summary>
    private double Oran(Size alan)
    {
        double a = double.IsInfinity(alan.Width) || alan.Width <= 0 ? 1 : alan.Width / TasarimGenislik;
        double b = double.IsInfinity(alan.Height) || alan.Height <= 0 ? 1 : alan.Height / TasarimYukseklik;
        return Math.Min(1, Math.Min(a, b));
    }

    protected override Size MeasureOverride(Size alan)
    {
        if (Child is null) return default;
        double o = Oran(alan);
        // Dividing by the ratio gives the child design-size room: 700 wide at ratio 0.5 becomes
        // 1400.
        Child.Measure(new Size(alan.Width / o, alan.Height / o));
        return new Size(double.IsInfinity(alan.Width) ? Child.DesiredSize.Width * o : alan.Width,
                        double.IsInfinity(alan.Height) ? Child.DesiredSize.Height * o : alan.Height);
    }

    protected override Size ArrangeOverride(Size son)
    {
        if (Child is null) return son;
        double o = Oran(son);
        _olcek.ScaleX = _olcek.ScaleY = o;
        Child.RenderTransform = o < 1 ? _olcek : System.Windows.Media.Transform.Identity;
        Child.Arrange(new Rect(0, 0, son.Width / o, son.Height / o));
        return son;
    }
}
