using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace IxriRa.Kasa.Ekran;

/// <summary>Bilgisayara bağlı tüm ekranları, Win32'nin verdiği piksel değerleriyle raporlar. Ana ekran her zaman listenin başındadır.</summary>
public static class Monitorler
{
    /// <param name="No">1'den başlar; listede ana ekran en önde olduğundan ana ekran hep 1'dir.</param>
    /// <param name="Alan">Ekranın Win32'ye göre konumu ve boyutu.</param>
    public sealed record Monitor(int No, Rect Alan, bool Birincil)
    {
        public override string ToString() => $"Ekran {No}  ({Alan.Width:0} × {Alan.Height:0})" + (Birincil ? "  — ana ekran" : "");
    }

    private struct RECT { public int Left, Top, Right, Bottom; }

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO mi);

    public static List<Monitor> Liste()
    {
        var liste = new List<Monitor>();
        EnumDisplayMonitors(nint.Zero, nint.Zero, (h, _, _, _) =>
        {
            // cbSize must hold the struct size before the call, otherwise GetMonitorInfo fails and
            // that monitor is left out of the list.
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(h, ref mi))
                liste.Add(new Monitor(0, new Rect(mi.rcMonitor.Left, mi.rcMonitor.Top,
                    mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top),
                    (mi.dwFlags & 1) != 0));
            return true;
        }, nint.Zero);

        // The primary monitor sorts first (true before false), then the rest left to right;
        // numbers are given after sorting. Example: primary at x=0 and another at x=-1920 gives
        // the primary 1 and the other 2.
        return liste.OrderByDescending(m => m.Birincil).ThenBy(m => m.Alan.Left).Select((m, i) => m with { No = i + 1 }).ToList();
    }
}
