/*
 * Lays out one child at a logical size derived from the design size and shrinks it to fit the real
 * space. MeasureOverride picks the scale factor and stores it in _oran. ArrangeOverride, which WPF
 * runs after measuring, then applies that factor as a render transform.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// İçeriği sabit tasarım ölçüsünde (varsayılan 1340×736) ölçer ve oranı korunarak
/// ölçekler.
/// </summary>
public sealed class Tuval : Decorator
{
    /// <summary>Ölçüm sırasında, verilen alanın tasarım ölçeğindeki karşılığı bildirilir.</summary>
    public Action<Size>? BoyutBelli;

    public double TasarimGenislik { get; set; } = 1340;
    public double TasarimYukseklik { get; set; } = 736;

    private readonly ScaleTransform _olcek = new(1, 1);
    private double _oran = 1;

    protected override Size MeasureOverride(Size alan)
    {
        if (Child is null) return default;
        // With unbounded or empty space no scale can be derived, so the child keeps its natural
        // size at factor 1.
        if (double.IsInfinity(alan.Width) || double.IsInfinity(alan.Height) || alan.Width <= 0 || alan.Height <= 0)
        { _oran = 1; Child.Measure(alan); return Child.DesiredSize; }
        // İçerik dikeyde sığmazsa oran düşürülür ve yeniden ölçülür (en çok 4 deneme).
        var oran = Math.Min(alan.Height / TasarimYukseklik, alan.Width / TasarimGenislik);
        BoyutBelli?.Invoke(new Size(alan.Width / oran, alan.Height / oran));
        for (var deneme = 0; deneme < 4; deneme++)
        {
            Child.Measure(new Size(alan.Width / oran, double.PositiveInfinity));
            var talep = Child.DesiredSize;
            if (talep.Height <= alan.Height / oran + 0.5) break;
            // Example: with 670×368 available, oran is 0.5; if the child wants height 900, oran
            // becomes 368/900 ≈ 0.409 and the child is measured again.
            oran = alan.Height / talep.Height;
        }
        _oran = oran;
        Child.Measure(new Size(alan.Width / oran, alan.Height / oran));
        return alan;
    }

    protected override Size ArrangeOverride(Size son)
    {
        if (Child is null) return son;
        _olcek.ScaleX = _olcek.ScaleY = _oran;
        Child.RenderTransform = _olcek;
        // The child is arranged at the unscaled size, so scaling by _oran fills exactly the final
        // area.
        Child.Arrange(new Rect(0, 0, son.Width / _oran, son.Height / _oran));
        return son;
    }
}
