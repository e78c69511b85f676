// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package (not served here), written from the
// client's calls: the WPF charts hand the drawing on to the served LiveChartsCore.SkiaSharpView
// engine, whose in-memory chart is drawn into a bitmap that the control shows.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

internal static class GrafikResmi
{
    /// <summary>Draws the engine's chart at the control's size; null while it has no area.</summary>
    public static BitmapSource? Ciz(InMemorySkiaSharpChart grafik, Size boyut)
    {
        int g = (int)Math.Ceiling(boyut.Width), y = (int)Math.Ceiling(boyut.Height);
        if (g <= 0 || y <= 0) return null;
        grafik.Width = g;
        grafik.Height = y;
        grafik.Background = SKColors.Transparent;
        using var resim = grafik.GetImage();
        using var bitmap = new SKBitmap(new SKImageInfo(resim.Width, resim.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        resim.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes, 0, 0);
        var kaynak = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32, null,
            bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        kaynak.Freeze();
        return kaynak;
    }
}
