using System.Text;

namespace IxriRa.Kasa.Entegrasyon.Yazici;

/// <summary>
/// ESC/POS bayt üretici (Epson/Star uyumlu). Hiçbir yere bağlı değil; üretilen
/// baytlar <see cref="Bayt"/> ile alınır.
/// </summary>
public sealed class EscPos
{
    /// <summary>
    /// CP857 and CP1254 are not available on .NET without this provider; it must be registered
    /// before any constructor calls GetEncoding.
    /// </summary>
    static EscPos() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

    private readonly List<byte> _b = new();
    private readonly Encoding _kodlama;
    private readonly EscKarakter _karakter;

    /// <param name="kodSayfasi">ESC t değeri (13 = CP857/Türkçe). Duz'de yoksayılır.</param>
    public EscPos(int kodSayfasi = 13, EscKarakter karakter = EscKarakter.Pc857, bool kucukYazi = false)
    {
        _karakter = karakter;
        int cp = karakter switch { EscKarakter.Win1254 => 1254, EscKarakter.Duz => 20127, _ => 857 };
        // Characters the code page cannot hold become "?" instead of throwing, so one odd
        // character never breaks a receipt.
        _kodlama = Encoding.GetEncoding(cp, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
        // ESC @ (başlat) + kod sayfası + Font B ise ESC M 1
        _b.AddRange(new byte[] { 0x1B, 0x40 });
        // Plain ASCII mode sends no ESC t, leaving the printer's own code page in use; other modes
        // clamp the value to one byte.
        if (karakter != EscKarakter.Duz) _b.AddRange(new byte[] { 0x1B, 0x74, (byte)Math.Clamp(kodSayfasi, 0, 255) });
        if (kucukYazi) _b.AddRange(new byte[] { 0x1B, 0x4D, 1 });
    }

    /// <summary>Kağıt genişliğine ve yazı boyutuna göre satırdaki karakter sayısı.</summary>
    public static int KarakterSayisi(int kagitMm, bool kucukYazi) => kagitMm switch
    {
        < 80 => kucukYazi ? 42 : 32,
        _ => kucukYazi ? 64 : 48
    };

    /// <summary>GS v 0 raster modunda kağıdın noktaca genişliği (58 mm→384, 80 mm→576).</summary>
    public static int NoktaGenisligi(int kagitMm) => kagitMm < 80 ? 384 : 576;

    public EscPos Hizala(int h) { _b.AddRange(new byte[] { 0x1B, 0x61, (byte)Math.Clamp(h, 0, 2) }); return this; }
    public EscPos Kalin(bool a = true) { _b.AddRange(new byte[] { 0x1B, 0x45, (byte)(a ? 1 : 0) }); return this; }
    public EscPos AltiCizili(bool a) { _b.AddRange(new byte[] { 0x1B, 0x2D, (byte)(a ? 1 : 0) }); return this; }
    public EscPos Ters(bool a) { _b.AddRange(new byte[] { 0x1D, 0x42, (byte)(a ? 1 : 0) }); return this; }
    public EscPos Boyut(int genislik, int yukseklik)
    {
        // GS ! : üst 4 bit genişlik-1, alt 4 bit yükseklik-1
        _b.AddRange(new byte[] { 0x1D, 0x21, (byte)(((Math.Clamp(genislik, 1, 8) - 1) << 4) | (Math.Clamp(yukseklik, 1, 8) - 1)) });
        return this;
    }

    public EscPos Yaz(string s) { _b.AddRange(_kodlama.GetBytes(Harfler(s))); return this; }
    public EscPos Satir(string s = "") => Yaz(s + "\n");
    public EscPos Bosluk(int n = 1) { if (n > 0) _b.AddRange(new byte[] { 0x1B, 0x64, (byte)Math.Clamp(n, 1, 255) }); return this; }
    public EscPos Ham(params byte[] b) { _b.AddRange(b); return this; }

    /// <summary>Kağıdı keser (GS V 65 / 66); tur 2 ise kesmeden yalnız besleme yapar. Kesiciden önce besleme (varsayılan 4).</summary>
    public EscPos Kes(int tur = 0, int besleme = 4)
    {
        // tur 2: kesici yok, yalnız besleme basılır.
        if (tur == 2) return Bosluk(Math.Max(besleme, 3));
        Bosluk(besleme);
        // Type 1 sends 0x41 and every other value 0x42; both take a feed count byte, here 0.
        _b.AddRange(new byte[] { 0x1D, 0x56, (byte)(tur == 1 ? 0x41 : 0x42), 0x00 });
        return this;
    }

    /// <summary>Çekmece/kasa kapısı: pin 0 = pin2 (çoğu kasa), 1 = pin5, 2 = her iki pin.</summary>
    public EscPos CekmeceAc(int pin = 0)
    {
        // 0x19 and 0xFA are the pulse on and off times; pin 2 sends both commands one after the
        // other.
        if (pin == 0 || pin == 2) _b.AddRange(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA });
        if (pin == 1 || pin == 2) _b.AddRange(new byte[] { 0x1B, 0x70, 0x01, 0x19, 0xFA });
        return this;
    }

    /// <summary>
    /// Yazdırılabilir alanı sınırlar (GS L sol kenar + GS W genişlik, nokta cinsinden).
    /// </summary>
    public EscPos YazmaAlani(int solNokta, int genislikNokta)
    {
        // Each value goes low byte first; values above 65535 lose their high bits.
        _b.AddRange(new byte[] { 0x1D, 0x4C, (byte)(solNokta & 0xFF), (byte)(solNokta >> 8) });
        _b.AddRange(new byte[] { 0x1D, 0x57, (byte)(genislikNokta & 0xFF), (byte)(genislikNokta >> 8) });
        return this;
    }

    /// <summary>
    /// CODE128 barkod (GS k 73, {B kod kümesi). Veriden yalnız yazdırılabilir ASCII
    /// karakterler gönderilir; barkod metni altta basılır.
    /// </summary>
    public EscPos Barkod(string veri, int yukseklik = 60, int cubuk = 2)
    {
        // Uzunluk tek baytla yollanır: veri en çok 255 bayt.
        var gercek = System.Text.Encoding.ASCII.GetBytes("{B" + new string(veri.Where(c => c >= 32 && c <= 126).ToArray()));
        // Trimming keeps the length byte right, but it can cut the data short.
        if (gercek.Length > 255) gercek = gercek[..255];
        _b.AddRange(new byte[] { 0x1D, 0x68, (byte)Math.Clamp(yukseklik, 20, 255), 0x1D, 0x77, (byte)Math.Clamp(cubuk, 1, 6), 0x1D, 0x48, 0x02 });
        _b.AddRange(new byte[] { 0x1D, 0x6B, 0x49, (byte)gercek.Length });
        _b.AddRange(gercek);
        _b.Add(0x0A);
        return this;
    }

    // ----- biçim yardımcıları (genişliğe saygılı) -----

    /// <summary>Tek satır: sol bilgi + sağdaki fiyat, arada en az 1 boşluk. Yer yoksa alt satıra sarılır, fiyat hep sığar.</summary>
    public EscPos IkiYana(string sol, string sag, int genislik)
    {
        sag = Temizle(sag).Trim();
        // Room left for the left text after the price and one space, e.g. width 32 and "12,50"
        // leaves 26.
        int solAlan = genislik - sag.Length - 1;
        // Sol metin için taban genişlik: 10 karakter ya da metnin tamamı, hangisi küçükse.
        int taban = Math.Min(Temizle(sol).Trim().Length, 10);
        // If the left text cannot keep even its base width, it goes on its own lines, so the price
        // is never cut.
        if (solAlan < taban)
        {
            // Yer yoksa sol metin tam genişlikte sarılır, fiyat ayrı satırda sağa yaslanır
            foreach (var p in Sar(sol, genislik)) Satir(p);
            foreach (var p in Sar(sag, genislik)) Satir(new string(' ', Math.Max(0, genislik - p.Length)) + p);
            return this;
        }
        var sl = Sar(sol, solAlan);
        for (int i = 0; i < sl.Count - 1; i++) Satir(sl[i]);
        var son = sl.Count == 0 ? "" : sl[^1];
        // At least one space is kept; the last wrapped left line fits in solAlan, so the line
        // never goes past genislik.
        return Satir(son + new string(' ', Math.Max(1, genislik - son.Length - sag.Length)) + sag);
    }

    /// <summary>
    /// Genişliğe göre satırlara böler (kelime sınırı; sığmayan kelimeyi böler).
    /// Her mantıksal satırın baş girintisi sonraki satırlarına da korunur.
    /// </summary>
    public static List<string> Sar(string metin, int genislik)
    {
        genislik = Math.Max(1, genislik);
        var o = new List<string>();
        foreach (var ham in Temizle(metin ?? "").Replace("\r", "").Split('\n'))
        {
            int girinti = ham.Length - ham.TrimStart(' ').Length;
            // An indent wider than the line would leave no room for text, so it is dropped.
            if (girinti >= genislik) girinti = 0;    // kendi satırını tüketiyorsa düz başla
            string baz = new(' ', girinti), satir = baz;
            foreach (var sozcuk in ham.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var s = sozcuk;
                // A word that would overflow starts a new line, but only if the current line holds
                // text beyond the indent.
                if (satir.Length > girinti && satir.Length + 1 + s.Length > genislik) { o.Add(satir); satir = baz; }
                // A word longer than the room left is split by hard cuts; because girinti is below
                // genislik, alan is always at least 1.
                while (satir.Length + s.Length > genislik)
                {
                    int alan = genislik - satir.Length;
                    o.Add(satir + s[..alan]);
                    s = s[alan..];
                    satir = baz;
                }
                satir += (satir.Length > girinti ? " " : "") + s;
            }
            // Every input line gives at least one output line, so blank lines are kept.
            o.Add(satir);
        }
        return o;
    }

    // CP857 / CP1254 termal kodlamada tire, tırnak, üç nokta ve para simgeleri
    // temsil edilemez; ASCII karşılıkları yazılır.
    private static string Temizle(string s) => s
        .Replace('—', '-').Replace('–', '-')
        .Replace('‘', '\'').Replace('’', '\'')
        .Replace('“', '"').Replace('”', '"')
        .Replace("…", "...").Replace("₺", "TL").Replace("€", "EUR")
        // Sekme ve bölünmez boşluklar tek boşluk olur.
        .Replace('\t', ' ').Replace('\u00A0', ' ').Replace('\u202F', ' ');

    // EscKarakter.Duz'de Türkçe harfler ve şapkalı harfler ASCII karşılıklarına indirilir.
    private string Harfler(string s)
    {
        s = Temizle(s);
        // Only ASCII mode folds Turkish letters; CP857 and CP1254 print them as they are.
        if (_karakter != EscKarakter.Duz) return s;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(c switch
        {
            'ç' => 'c', 'Ç' => 'C', 'ğ' => 'g', 'Ğ' => 'G', 'ı' => 'i', 'İ' => 'I',
            'ö' => 'o', 'Ö' => 'O', 'ş' => 's', 'Ş' => 'S', 'ü' => 'u', 'Ü' => 'U',
            'â' => 'a', 'Â' => 'A', 'î' => 'i', 'Î' => 'I', 'û' => 'u', 'Û' => 'U',
            _ => c
        });
        return sb.ToString();
    }

    /// <summary>
    /// Gri tonlamalı görüntüyü raster (GS v 0) olarak basar. <paramref name="titreme"/>
    /// açıksa hata yayılımı uygulanır, kapalıysa 128 eşiğiyle siyah/beyaza ayrılır.
    /// </summary>
    public EscPos Resim(byte[] gri, int genislik, int yukseklik, bool titreme = true)
    {
        // Bad sizes or a short buffer print nothing instead of throwing.
        if (genislik <= 0 || yukseklik <= 0 || gri.Length < genislik * yukseklik) return this;
        // Hata yayılımı: 7/16 sonraki sütuna, 5/16 altına, 3/16 alt-sola, 1/16 alt-sağa.
        float[] g = new float[genislik * yukseklik];
        for (int i = 0; i < g.Length; i++) g[i] = gri[i];
        bool[] siyah = new bool[genislik * yukseklik];
        for (int y = 0; y < yukseklik; y++)
            for (int x = 0; x < genislik; x++)
            {
                int i = y * genislik + x;
                float eski = g[i];
                // Pixels are judged after earlier error has been added, so values can go outside
                // 0..255; that is expected.
                bool s = eski < 128f;
                siyah[i] = s;
                if (titreme)
                {
                    // Error is the gap to the chosen level, e.g. 100 made black gives +100, 200
                    // made white gives -55.
                    float hata = eski - (s ? 0f : 255f);
                    if (x + 1 < genislik) g[i + 1] += hata * 7 / 16;
                    if (y + 1 < yukseklik)
                    {
                        if (x > 0) g[i + genislik - 1] += hata * 3 / 16;
                        g[i + genislik] += hata * 5 / 16;
                        if (x + 1 < genislik) g[i + genislik + 1] += hata * 1 / 16;
                    }
                }
            }
        return Raster(siyah, genislik, yukseklik);
    }

    /// <summary>
    /// Modül matrisini (ör. QR) GS v 0 (raster bit image) ile çizer. Her modül
    /// <paramref name="modul"/> noktalık karedir.
    /// </summary>
    public EscPos Matris(bool[,] m, int modul)
    {
        modul = Math.Clamp(modul, 1, 16);
        // The first dimension is rows; a 25x25 matrix with modul 4 gives a 100x100 dot image.
        int n = m.GetLength(0), genislik = m.GetLength(1) * modul, yukseklik = n * modul;
        var siyah = new bool[genislik * yukseklik];
        for (int y = 0; y < yukseklik; y++)
            for (int x = 0; x < genislik; x++) siyah[y * genislik + x] = m[y / modul, x / modul];
        return Raster(siyah, genislik, yukseklik);
    }

    /// <summary>GS v 0 raster çıktısı: satır genişliği 8'in katına yuvarlanır.</summary>
    private EscPos Raster(bool[] siyah, int genislik, int yukseklik)
    {
        // Each row is padded to whole bytes, e.g. 100 dots give 13 bytes with the 4 spare bits
        // left white.
        int byteG = (genislik + 7) / 8;
        // Görüntü en çok 96 satırlık parçalar hâlinde gönderilir.
        for (int yy = 0; yy < yukseklik; yy += 96)
        {
            // Each block has its own GS v 0 header with its height; the last one holds the rows
            // left over.
            int h = Math.Min(96, yukseklik - yy);
            _b.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)(byteG & 0xFF), (byte)(byteG >> 8), (byte)(h & 0xFF), (byte)(h >> 8) });
            for (int y = yy; y < yy + h; y++)
                for (int bx = 0; bx < byteG; bx++)
                {
                    byte v = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        int x = bx * 8 + k;
                        // The leftmost pixel is the high bit, as the raster format expects.
                        if (x < genislik && siyah[y * genislik + x]) v |= (byte)(0x80 >> k);
                    }
                    _b.Add(v);
                }
        }
        _b.Add(0x0A);
        return this;
    }

    public byte[] Bayt() => _b.ToArray();

    /// <summary>Yalnız çekmece açma baytları.</summary>
    public static byte[] CekmeceKomutu(int pin = 0) => new EscPos(0, EscKarakter.Duz, false).CekmeceAc(pin).Bayt();
}
