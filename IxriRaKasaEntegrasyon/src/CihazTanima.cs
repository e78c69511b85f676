using System.Management;
using System.Text.RegularExpressions;

namespace IxriRa.Kasa.Entegrasyon;

/// <summary>Bilgisayara bağlı, tanınan cihaz. Kodlar OkcCihazlari / PosTerminalleri kodlarıdır.</summary>
public sealed record TaninanCihaz(CihazTuru Tur, string Ozet, string? Port, string? OkcKodu = null, string? PosKodu = null);

/// <summary>Bağlı USB, seri ve Bluetooth cihazlarını Windows aygıt listesinden (WMI) tanır.</summary>
public static class CihazTanima
{
    /// <summary>Aygıt kimliğinde ya da adında aranan iz → yazarkasa / POS kodu.</summary>
    private static readonly (string Iz, string? Okc, string? Pos)[] Markalar =
    [
        ("VID_0B00&", "INGENICO", "INGENICO"), ("INGENICO", "INGENICO", "INGENICO"),
        ("VID_11CA&", "VERIFONE", "VERIFONE"), ("VERIFONE", "VERIFONE", "VERIFONE"),
        ("HUGIN", "HUGIN", null), ("BEKO", "BEKO", "BEKO"), ("PROFILO", "PROFILO", null),
        ("PAVO", "PAVO", "PAVO"), ("INPOS", "INPOS", null),
    ];

    /// <summary>USB-seri köprüleri: FTDI, Prolific, WCH CH340, Silicon Labs CP210x.</summary>
    private static readonly string[] SeriKopruler = ["VID_0403", "VID_067B", "VID_1A86", "VID_10C4"];

    private static readonly Regex PortDeseni = new(@"\((COM\d+)\)");

    /// <summary>Tanınan cihazlar. WMI yalnız Windows'ta vardır; başka sistemde PlatformNotSupportedException.</summary>
    public static List<TaninanCihaz> Listele()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Cihaz tanıma (WMI) yalnız Windows'ta çalışır.");
        var liste = new List<TaninanCihaz>();
        using var ara = new ManagementObjectSearcher("SELECT Name, DeviceID FROM Win32_PnPEntity");
        foreach (var o in ara.Get())
            using (o)
                if (Tani(o["DeviceID"] as string ?? "", o["Name"] as string ?? "") is { } c) liste.Add(c);
        return liste;
    }

    /// <summary>Bilinen marka → yazarkasa / POS; portu olanlar köprü, Bluetooth, anakart ya da bilinmeyen USB.</summary>
    private static TaninanCihaz? Tani(string kimlik, string ad)
    {
        var m = PortDeseni.Match(ad);
        var port = m.Success ? m.Groups[1].Value : null;
        var iz = (kimlik + " " + ad).ToUpperInvariant();
        var (_, okc, pos) = Markalar.FirstOrDefault(x => iz.Contains(x.Iz));
        if (okc != null || pos != null) return new(okc != null ? CihazTuru.Okc : CihazTuru.BankaPos, ad, port, okc, pos);
        if (port == null) return null;
        var tur = iz.StartsWith("BTHENUM") ? CihazTuru.Bluetooth
            : iz.Contains("PNP0501") ? CihazTuru.YerlesikSeri
            : iz.StartsWith("FTDIBUS") || SeriKopruler.Any(iz.Contains) ? CihazTuru.UsbSeri
            : iz.StartsWith("USB") ? CihazTuru.UsbBilinmeyen : CihazTuru.Bilinmiyor;
        return new(tur, ad, port);
    }
}
