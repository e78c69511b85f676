/*
 * Sends raw bytes to receipt printers, and queries their status, without going through a printer
 * driver. Gonder sends Windows targets to the spooler through winspool P/Invoke. Network and
 * serial targets go through Ac, which opens a socket or COM port and returns an owner to dispose
 * plus the stream to write. DurumSorgula uses Ac to exchange four status bytes. SeriPortlar and
 * AgdaAra list candidate ports and network printers for setup.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace IxriRa.Kasa.Entegrasyon.Yazici;

/// <summary>
/// Yazıcıya sürücüden geçmeden ham bayt (ESC/POS) gönderir: Windows kuyruğuna RAW iş,
/// ağ yazıcısına TCP (çoğunda 9100), seri yazıcıya COM portu. Hatalar IOException,
/// InvalidOperationException, Win32Exception (SocketException dahil), UnauthorizedAccessException
/// ya da TimeoutException olarak çıkar.
/// </summary>
public static class HamYazici
{
    /// <summary>Bilgisayardaki seri portlar, doğal sırayla (COM2, COM10).</summary>
    public static List<string> SeriPortlar()
    {
        try
        {
            // Sorted by the prefix before the digits, then by length, then by text, so COM1,
            // COM10, COM2 come out as COM1, COM2, COM10; duplicates that differ only in case are
            // dropped.
            return SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p.TrimEnd("0123456789".ToCharArray())).ThenBy(p => p.Length).ThenBy(p => p)
                .ToList();
        }
        // Port listesi okunamazsa ayar ekranı yine açılsın.
        catch { return []; }
    }

    /// <summary>
    /// Her yerel IPv4 adresinin /24 ağında verilen portu açık cihazları arar (hepsi aynı anda,
    /// her biri en çok <paramref name="zamanAsimiMs"/> bekler).
    /// </summary>
    public static async Task<List<string>> AgdaAra(IEnumerable<string> yerelAdresler, int port, int zamanAsimiMs)
    {
        var adaylar = yerelAdresler
            .Where(a => IPAddress.TryParse(a, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a[..(a.LastIndexOf('.') + 1)]).Distinct()
            .SelectMany(ag => Enumerable.Range(1, 254).Select(i => ag + i));
        // Every candidate connects at the same time; the token cancels a slow connect after
        // zamanAsimiMs, and any failure gives null.
        var sonuc = await Task.WhenAll(adaylar.Select(async a =>
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(zamanAsimiMs);
            try { await s.ConnectAsync(IPAddress.Parse(a), port, cts.Token); return a; }
            catch { return null; }
        }));
        // Task.WhenAll keeps candidate order, so the hosts that answered come back in scan order,
        // with the nulls removed.
        return sonuc.OfType<string>().ToList();
    }

    /// <summary>Baytları hedefe gönderir.</summary>
    public static void Gonder(YaziciHedefi hedef, byte[] veri)
    {
        if (hedef.Baglanti == YaziciBaglantisi.Windows) { WindowsGonder(hedef.YaziciAdi, veri); return; }
        // Flush pushes the bytes out, and disposing the owner then closes the socket or serial
        // port.
        var (sahip, akis) = Ac(hedef, 5000);
        using (sahip) { akis.Write(veri); akis.Flush(); }
    }

    /// <summary>
    /// ESC/POS DLE EOT 1..4 ile yazıcı, çevrimdışı, hata ve kâğıt durumunu sorar (ağ ve seri
    /// bağlantı). Hata fırlatmaz: ulaşılamayan yazıcı Erisilebilir=false ile döner.
    /// </summary>
    public static YaziciDurumu DurumSorgula(YaziciHedefi hedef)
    {
        try
        {
            // d holds the four answers. For example, d[3] = 0x0C sets KagitAz, while d[1] = 0x04
            // only adds the cover-open note to Aciklama and marks no error.
            var d = new byte[4];
            // For a Windows target Ac throws, and the catch below reports it as unreachable with
            // that message.
            var (sahip, akis) = Ac(hedef, 2000);
            using (sahip)
                for (int n = 1; n <= 4; n++)
                {
                    // DLE EOT n asks for status n; n runs from 1 to 4 and fills d[0] to d[3].
                    akis.Write([0x10, 0x04, (byte)n]);
                    akis.Flush();
                    // Each query is answered by one byte. -1 means the peer closed the connection,
                    // and a read timeout throws; the catch reports both as unreachable.
                    int b = akis.ReadByte();
                    d[n - 1] = b >= 0 ? (byte)b : throw new IOException("Yazıcı bağlantıyı kapattı.");
                }
            // 1: bit2 çekmece, bit3 çevrimdışı; 2: bit2 kapak, bit5 kâğıt bitti, bit6 hata;
            // 3: bit2/3/5/6 mekanik, kesici, kalıcı ve geçici hata; 4: bit2-3 kâğıt az, bit5-6 bitti.
            return new YaziciDurumu(
                Erisilebilir: true,
                Cevrimdisi: (d[0] & 0x08) != 0,
                KagitBitti: (d[1] & 0x20) != 0 || (d[3] & 0x60) != 0,
                KagitAz: (d[3] & 0x0C) != 0,
                CekmeceAcik: (d[0] & 0x04) != 0,
                Hata: (d[1] & 0x40) != 0 || (d[2] & 0x6C) != 0,
                Aciklama: hedef + ((d[1] & 0x04) != 0 ? " — kapak açık." : ""));
        }
        catch (Exception ex) { return new YaziciDurumu(false, false, false, false, false, false, ex.Message); }
    }

    /// <summary>Ağ ya da seri bağlantıyı açar; ilk öğe kapatılınca bağlantı kapanır.</summary>
    private static (IDisposable Sahip, Stream Akis) Ac(YaziciHedefi h, int ms)
    {
        if (h.Baglanti == YaziciBaglantisi.Ag)
        {
            if (string.IsNullOrWhiteSpace(h.AgAdresi)) throw new InvalidOperationException("Yazıcının ağ adresi girilmemiş.");
            // The socket is disposed on every failed connect; a cancel by the ms token becomes a
            // TimeoutException.
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(ms);
            // Blocks on the async connect so that the token can limit the wait to ms.
            try { s.ConnectAsync(h.AgAdresi.Trim(), h.AgPortu, cts.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { s.Dispose(); throw new TimeoutException($"{h.AgAdresi}:{h.AgPortu} yanıt vermedi."); }
            catch { s.Dispose(); throw; }
            // With ownsSocket set to true, the stream closes the socket, so the same object serves
            // as both owner and stream.
            var ns = new NetworkStream(s, true) { ReadTimeout = ms, WriteTimeout = ms };
            return (ns, ns);
        }
        if (h.Baglanti == YaziciBaglantisi.Seri)
        {
            if (string.IsNullOrWhiteSpace(h.SeriPort)) throw new InvalidOperationException("Yazıcının seri portu seçilmemiş.");
            // DTR and RTS are raised when the port opens, and the same ms limits each read and
            // each write.
            var sp = new SerialPort(h.SeriPort, h.SeriHiz) { ReadTimeout = ms, WriteTimeout = ms, DtrEnable = true, RtsEnable = true };
            // A failed open disposes the port and is rethrown as an IOException that keeps the
            // inner exception.
            try { sp.Open(); }
            catch (Exception ex) { sp.Dispose(); throw new IOException(h.SeriPort + " açılamadı. Yazıcı bağlı değil ya da port başka bir program tarafından kullanılıyor.", ex); }
            return (sp, sp.BaseStream);
        }
        // Reached for the Windows connection type; Gonder does not come here because it handles
        // Windows first.
        throw new InvalidOperationException("Windows yazıcısı durum sorgusuna ham bağlantıyla yanıt vermez.");
    }

    /// <summary>Windows kuyruğuna RAW iş (winspool: OpenPrinter, StartDocPrinter "RAW", WritePrinter).</summary>
    private static void WindowsGonder(string? ad, byte[] veri)
    {
        if (string.IsNullOrWhiteSpace(ad)) throw new InvalidOperationException("Fiş yazıcısı seçilmemiş.");
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Windows yazıcısına ham gönderim yalnız Windows'ta yapılabilir.");
        // Win32Exception() without arguments reads the last Win32 error, which SetLastError on the
        // imports keeps.
        if (!OpenPrinter(ad, out var h, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            var belge = new BelgeBilgisi { Ad = "IxriRa Kasa", Tur = "RAW" };
            // Once the document has started, the nested finally blocks end the page and the
            // document and then close the handle, even when writing fails.
            if (StartDocPrinter(h, 1, ref belge) == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(h) || !WritePrinter(h, veri, veri.Length, out var yazilan)) throw new Win32Exception();
                // WritePrinter can succeed yet write fewer bytes than asked; a short write becomes
                // an IOException that gives both counts.
                if (yazilan != veri.Length) throw new IOException($"Yazıcıya {veri.Length} bayttan yalnız {yazilan} bayt yazılabildi.");
            }
            finally { EndPagePrinter(h); EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Field order and Unicode layout match the level-1 DOC_INFO_1 structure: document name, output
    /// file (null here), data type. The "RAW" type makes the spooler pass the bytes through
    /// unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BelgeBilgisi { public string Ad; public string? Dosya; public string Tur; }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string ad, out IntPtr h, IntPtr varsayilan);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr h, int duzey, ref BelgeBilgisi belge);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr h, byte[] veri, int uzunluk, out int yazilan);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr h);
}
