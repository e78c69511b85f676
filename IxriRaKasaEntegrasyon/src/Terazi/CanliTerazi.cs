using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace IxriRa.Kasa.Entegrasyon.Terazi;

/// <summary>"Otomatik bul" ile bulunan terazi: port, hız, veri biti, protokol ve okunan ağırlık.</summary>
public sealed record TeraziBulgu(string Port, int Hiz, bool YediBit, TeraziProtokolu Protokol, TeraziOkuma Okuma)
{
    public string Aciklama => $"{Port}: {TeraziModelleri.ProtokolAdi(Protokol)}, {Hiz} baud {(YediBit ? "7E1" : "8N1")} — {Okuma.Metin}";
    public CanliTeraziAyarlari Ayarlar() => new() { Model = "DIGER", Port = Port, Hiz = Hiz, YediBit = YediBit, Protokol = Protokol };
}

/// <summary>Canlı terazi: seri porttaki teraziden ağırlık okur, portlarda terazi arar.</summary>
public static class CanliTerazi
{
    private const byte SOH = 0x01, STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, DC1 = 0x11, CR = 0x0D, LF = 0x0A;

    /// <summary>Aramada denenen hızlar; en yaygın 9600 önce.</summary>
    private static readonly int[] Hizlar = [9600, 2400, 4800, 19200, 38400, 115200];

    /// <summary>Ayardaki porttan kararlı ağırlık okur (bkz. kanal alan sürüm).</summary>
    public static TeraziOkuma KararliOku(CanliTeraziAyarlari ayar, int ms)
    {
        using var k = new SeriTeraziKanali(ayar.Port!, ayar.Hiz, ayar.YediBit);
        return KararliOku(k, ayar.Protokol, ms);
    }

    /// <summary>
    /// Kararlı ya da aşırı yük okuması gelene kadar ms süresince yeniden okur; süre dolunca son
    /// kararsız okumayı döndürür. Terazi hiç yanıt vermezse TimeoutException.
    /// </summary>
    public static TeraziOkuma KararliOku(ITeraziKanali kanal, TeraziProtokolu protokol, int ms)
    {
        long bitis = Environment.TickCount64 + ms;
        TeraziOkuma? son = null;
        do
        {
            if (Oku(kanal, protokol) is { } o)
            {
                if (o.Kararli || o.Asiri) return o;
                son = o;
            }
        } while (Environment.TickCount64 < bitis);
        return son ?? throw new TimeoutException("Terazi yanıt vermedi.\nPort, hız ve protokol ayarını, terazinin iletişim modunu kontrol edin.");
    }

    /// <summary>
    /// Portları hız × veri biti × protokol ile dener; her portta ilk yanıt veren ayar alınır.
    /// Açılamayan (meşgul / olmayan) port atlanır.
    /// </summary>
    public static List<TeraziBulgu> Tara(IEnumerable<string> portlar, Action<string>? ilerleme)
    {
        var bulunan = new List<TeraziBulgu>();
        foreach (var port in portlar)
            try
            {
                if (PortuDene(port, ilerleme) is { } b) bulunan.Add(b);
            }
            catch (IOException) { ilerleme?.Invoke(port + " açılamadı, atlandı."); }
        return bulunan;
    }

    private static TeraziBulgu? PortuDene(string port, Action<string>? ilerleme)
    {
        foreach (var hiz in Hizlar)
            foreach (var yedi in new[] { false, true })
            {
                ilerleme?.Invoke($"{port} deneniyor: {hiz} baud, {(yedi ? "7E1" : "8N1")}...");
                using var k = new SeriTeraziKanali(port, hiz, yedi);
                foreach (var p in Enum.GetValues<TeraziProtokolu>())
                    if (Oku(k, p) is { } o) return new TeraziBulgu(port, hiz, yedi, p, o);
            }
        return null;
    }

    /// <summary>Tek okuma: protokolün isteğini yollar, yanıtı çözer; yanıt yoksa null.</summary>
    private static TeraziOkuma? Oku(ITeraziKanali k, TeraziProtokolu p)
    {
        k.Bosalt();
        switch (p)
        {
            case TeraziProtokolu.CasEcr:
                // ENQ → ACK, sonra DC1 → SOH STX durum işaret ağırlık(6) birim(2) BCC ETX EOT
                k.Yaz(ENQ);
                if (!k.Topla(300, b => b.Contains(ACK)).Contains(ACK)) return null;
                k.Yaz(DC1);
                return CasEcrCoz(k.Topla(500, b => CasEcrCoz(b) != null));
            case TeraziProtokolu.Toledo:
                // "W" CR → STX ağırlık CR, ya da hareket / aşırı yükte STX "?" durum CR
                k.Yaz((byte)'W', CR);
                return ToledoCoz(k.Topla(500, b => ToledoCoz(b) != null));
            default:
                // Sürekli gönderim: istek yok, akıştaki son tam çerçeve alınır.
                return SurekliCoz(k.Topla(600, b => SurekliCoz(b) != null));
        }
    }

    private static TeraziOkuma? CasEcrCoz(byte[] b)
    {
        int i = b.AsSpan().IndexOf([SOH, STX]);
        if (i < 0 || b.Length < i + 15 || b[i + 13] != ETX || b[i + 14] != EOT) return null;
        var agirlik = Encoding.ASCII.GetString(b, i + 4, 6).Trim();
        var birim = Encoding.ASCII.GetString(b, i + 10, 2).Trim();
        // Aşırı yükte ağırlık alanında "OL" gelir; durum S kararlı, U kararsız.
        if (agirlik.Contains("OL", StringComparison.OrdinalIgnoreCase)) return new TeraziOkuma(0, false, true);
        if (!decimal.TryParse(agirlik, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite, CultureInfo.InvariantCulture, out var kg)) return null;
        if (birim.Equals("g", StringComparison.OrdinalIgnoreCase)) kg /= 1000;
        return new TeraziOkuma(b[i + 3] == '-' ? -kg : kg, b[i + 2] == 'S');
    }

    private static TeraziOkuma? ToledoCoz(byte[] b)
    {
        int i = Array.IndexOf(b, STX), son = i < 0 ? -1 : Array.IndexOf(b, CR, i);
        if (son < 0) return null;
        var metin = Encoding.ASCII.GetString(b, i + 1, son - i - 1);
        // Durum baytı: bit0 hareket, bit1 aşırı yük, bit2 sıfırın altı.
        if (metin.StartsWith('?') && metin.Length > 1)
            return new TeraziOkuma(0, (metin[1] & 1) == 0, (metin[1] & 2) != 0);
        return decimal.TryParse(metin.Trim().TrimEnd('k', 'g', 'K', 'G', ' '), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var kg)
            ? new TeraziOkuma(kg, true) : null;
    }

    // "ST,GS,+0001.234kg" gibi: ST kararlı, US kararsız, OL aşırı yük; durumsuz çerçeve kararlı sayılır.
    private static readonly Regex SurekliDesen = new(
        @"^(?:(?<d>ST|US|OL)\s*,\s*)?(?:[A-Z]{2}\s*,\s*)?(?<i>[-+])?\s*(?<k>\d+(?:\.\d+)?|OL)\s*(?<b>kg|g)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static TeraziOkuma? SurekliCoz(byte[] b)
    {
        // Çerçeveler STX/ETX/CR/LF ile ayrılır. İlk parça yarıda başlamış, son parça bitmemiş
        // olabilir; ikisi de atlanır, sondan geriye ilk geçerli çerçeve alınır.
        var parcalar = Encoding.ASCII.GetString(b).Split([(char)STX, (char)ETX, (char)CR, (char)LF]);
        for (int n = parcalar.Length - 2; n >= 1; n--)
        {
            var m = SurekliDesen.Match(parcalar[n].Trim());
            if (!m.Success) continue;
            var d = m.Groups["d"].Value.ToUpperInvariant();
            if (d == "OL" || m.Groups["k"].Value.Equals("OL", StringComparison.OrdinalIgnoreCase)) return new TeraziOkuma(0, false, true);
            var kg = decimal.Parse(m.Groups["k"].Value, CultureInfo.InvariantCulture);
            if (m.Groups["b"].Value.Equals("g", StringComparison.OrdinalIgnoreCase)) kg /= 1000;
            return new TeraziOkuma(m.Groups["i"].Value == "-" ? -kg : kg, d != "US");
        }
        return null;
    }
}
