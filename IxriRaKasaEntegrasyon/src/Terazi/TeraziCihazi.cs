/*
 * Defines the scale protocols, a single weight reading and a serial-port channel for talking to
 * the scale. The channel opens its port in the constructor. A caller can clear stale input with
 * Bosalt, send a request with Yaz, and then collect the reply with Topla until a time limit passes
 * or a predicate accepts the bytes. Dispose closes the port.
 */
namespace IxriRa.Kasa.Entegrasyon.Terazi;

public enum TeraziProtokolu
{
    /// <summary>CAS ER / ER Plus / AP: ENQ-DC1, ayarlar 9600 8N1.</summary>
    CasEcr,
    /// <summary>Terazi ağırlığı sürekli yollar (Aclas ve benzerleri).</summary>
    Surekli,
    /// <summary>Toledo: "W&lt;CR&gt;".</summary>
    Toledo
}

public sealed record TeraziOkuma(decimal Kg, bool Kararli, bool Asiri = false)
{
    /// <summary>
    /// Formats with Turkish culture, so 1.5 kg becomes "1,500 kg", with " (sabitlenmedi)" added
    /// when unstable. An overload reading is shown as "aşırı yük" instead.
    /// </summary>
    public string Metin => Asiri ? "aşırı yük" : Kg.ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " kg" + (Kararli ? "" : " (sabitlenmedi)");
}

public sealed class SeriTeraziKanali : ITeraziKanali, IDisposable
{
    private readonly System.IO.Ports.SerialPort _sp;

    public SeriTeraziKanali(string port, int hiz, bool yediBit)
    {
        // The 40 ms read timeout keeps each Read short, so Topla's loop can check its deadline
        // often.
        _sp = new System.IO.Ports.SerialPort(port, hiz,
            yediBit ? System.IO.Ports.Parity.Even : System.IO.Ports.Parity.None,
            yediBit ? 7 : 8, System.IO.Ports.StopBits.One)
        {
            ReadTimeout = 40, WriteTimeout = 500,
            Handshake = System.IO.Ports.Handshake.None,
            DtrEnable = true, RtsEnable = true
        };
        // If opening fails, the port is released and the error is rethrown as an IOException
        // naming the port.
        try { _sp.Open(); }
        catch (Exception ex) { _sp.Dispose(); throw new IOException(port + " açılamadı. Terazi bağlı değil ya da port başka bir program tarafından kullanılıyor.", ex); }
    }
    public void Yaz(params byte[] veri) => _sp.Write(veri, 0, veri.Length);
    public void Bosalt() { try { _sp.DiscardInBuffer(); } catch { } }
    public byte[] Topla(int ms, Func<byte[], bool>? yeterli = null)
    {
        var top = new List<byte>();
        var tampon = new byte[256];
        long bitis = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < bitis)
        {
            int n;
            try { n = _sp.Read(tampon, 0, tampon.Length); }
            catch (TimeoutException) { continue; }
            if (n <= 0) continue;
            top.AddRange(tampon.AsSpan(0, n));
            // Past 4096 bytes only the newest 1024 are kept, so a scale that sends without pause
            // cannot grow the buffer without limit.
            if (top.Count > 4096) top.RemoveRange(0, top.Count - 1024);
            // The predicate gets a fresh copy of everything collected after each chunk.
            if (yeterli != null && yeterli(top.ToArray())) break;
        }
        return top.ToArray();
    }
    public void Dispose()
    {
        try { _sp.Close(); } catch { }
        _sp.Dispose();
    }
}
