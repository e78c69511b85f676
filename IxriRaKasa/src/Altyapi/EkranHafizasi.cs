/*
 * Keeps an in-memory list of recent window snapshots, newest first, capped at four entries. It
 * also offers helpers that render a WPF window to a bitmap, capture the whole monitor under the
 * mouse cursor through GDI, and encode a bitmap as JPEG. Sakla uses Ciz and swallows any failure,
 * so it can be called from error paths. Ciz, TumEkran and Jpeg are independent of each other, and
 * Jpeg accepts the output of either capture.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Ekran hafızası — pencerelerin son görüntülerini bellekte tutar (en fazla 4 kayıt).</summary>
public static class EkranHafizasi
{
    public sealed record Kayit(string Ad, DateTime Zaman, System.Windows.Media.Imaging.BitmapSource? Resim, string? Hata);

    /// <summary>
    /// Liste hands out this same list read-only, so readers see later Sakla changes.
    /// </summary>
    private static readonly List<Kayit> _liste = [];  // 0 en yeni
    public static IReadOnlyList<Kayit> Liste => _liste;

    private const int EnFazla = 4;

    public static void Sakla(Window pencere, string ad, string? hata = null)
    {
        try
        {
            // Hidden or minimized windows, and windows narrower than 100 units, are skipped
            // without recording anything.
            if (pencere is null || !pencere.IsVisible || pencere.WindowState == WindowState.Minimized || pencere.ActualWidth < 100) return;
            var bmp = Ciz(pencere);
            // Hatalı olmayan ve aynı başlığa ait önceki kayıt düşer
            if (hata is null) _liste.RemoveAll(x => x.Hata is null && x.Ad == ad);
            // Error entries are never removed by the dedupe above, so they leave the list only
            // through the cap below.
            _liste.Insert(0, new Kayit(ad, DateTime.Now, bmp, hata));
            // With five entries, RemoveRange(4, 1) drops the oldest and leaves four.
            if (_liste.Count > EnFazla) _liste.RemoveRange(EnFazla, _liste.Count - EnFazla);
        }
        catch { }
    }

    public static BitmapSource Ciz(Window pencere)
    {
        var dpi = VisualTreeHelper.GetDpi(pencere);
        // Pixel size is the window's device-independent size times the DPI scale, e.g. 800×600 at
        // 150% gives 1200×900.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(pencere.ActualWidth * dpi.DpiScaleX), (int)(pencere.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(pencere);
        // Freezing makes the bitmap immutable, so it can be stored in the list and read from other
        // threads.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Tek ekran görüntüsü (JPEG byte'ları).</summary>
    public static byte[] Jpeg(BitmapSource kaynak)
    {
        var hedef = kaynak;
        // Wider images are scaled down proportionally to 1600 pixels wide, e.g. 3200×1800 becomes
        // 1600×900. Narrower images keep their size.
        if (kaynak.PixelWidth > 1600)
        {
            double oran = 1600d / kaynak.PixelWidth;
            hedef = new System.Windows.Media.Imaging.TransformedBitmap(kaynak, new System.Windows.Media.ScaleTransform(oran, oran));
        }
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(hedef));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT p, uint bayrak);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr nesne);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hedef, int x, int y, int w, int h, IntPtr kaynak, int kx, int ky, int islem);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr nesne);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    private struct POINT { public int X, Y; }
    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

    /// <summary>Fare imlecinin bulunduğu monitörün tam ekran görüntüsü (hata olursa null).</summary>
    public static BitmapSource? TumEkran()
    {
        // Handles start at zero so the finally block releases only what was actually created.
        IntPtr ekran = IntPtr.Zero, gorunum = IntPtr.Zero, bmp = IntPtr.Zero, eski = IntPtr.Zero;
        try
        {
            GetCursorPos(out POINT p);
            // cbSize must hold the struct size before GetMonitorInfo fills it.
            var bilgi = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromPoint(p, 2), ref bilgi)) return null;
            var sinir = bilgi.rcMonitor;
            // rcMonitor is in virtual-screen coordinates, so a monitor left of the primary has a
            // negative Left, and the copy starts from there.
            int genislik = sinir.Right - sinir.Left, yukseklik = sinir.Bottom - sinir.Top;
            ekran = GetDC(IntPtr.Zero);
            gorunum = CreateCompatibleDC(ekran);
            bmp = CreateCompatibleBitmap(ekran, genislik, yukseklik);
            eski = SelectObject(gorunum, bmp);
            BitBlt(gorunum, 0, 0, genislik, yukseklik, ekran, sinir.Left, sinir.Top, 0x40CC0020);
            // The previous object is selected back so the memory DC no longer holds bmp when both
            // are deleted in finally.
            SelectObject(gorunum, eski);
            var resim = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            resim.Freeze();
            return resim;
        }
        catch { return null; }
        finally
        {
            if (bmp != IntPtr.Zero) DeleteObject(bmp);
            if (gorunum != IntPtr.Zero) DeleteDC(gorunum);
            if (ekran != IntPtr.Zero) ReleaseDC(IntPtr.Zero, ekran);
        }
    }
}
