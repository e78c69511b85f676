using System.IO;
using QRCoder;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IoPath = System.IO.Path;

namespace IxriRa.Kasa.Yazdirma;

/// <summary>
/// Yazıcı çıktısı için yardımcılar: logoyu gri tona indirme ve QR matrisi / görseli.
/// Saf görüntü işleme; yazıcıdan bağımsız.
/// </summary>
public static class FisResmi
{
    /// <summary>Bir WPF birimine (1/96 inç) düşen yazıcı noktası: 203 dpi / 96.</summary>
    public const double NoktaBasinaDip = 2.1145833333333335;

    // Aynı logonun her fiş için baştan çözülüp taranmaması için son sonucun önbelleği.
    // Bayt dizisi referansla karşılaştırılır.
    private static (byte[] Girdi, int HedefGen, int HedefYuk, byte[] Sonuc, int SonucGen, int SonucYuk)? _logoOnbellek;

    /// <summary>Logoyu gri (0 = siyah, 255 = beyaz) düz bir diziye çevirir; şeffaf alanlar beyaz
    /// kabul edilir. Hedef kutusuna en-boy oranını koruyarak sığdırır (gerekirse büyütür ya da küçültür).</summary>
    public static (byte[] Veri, int Genislik, int Yukseklik)? LogoGri(byte[] veri,
        int maksGenislik, int maksYukseklik)
    {
        // Aynı dizi ve aynı hedef kutu istenirse önbellekteki sonuç döner.
        if (_logoOnbellek is { } onbellek
            && onbellek.Girdi == veri && onbellek.HedefGen == maksGenislik && onbellek.HedefYuk == maksYukseklik)
        {
            // Only the input array's reference and the target box are compared, so changing the
            // bytes inside the same array still returns the old result.
            return (onbellek.Sonuc, onbellek.SonucGen, onbellek.SonucYuk);
        }

        try
        {
            var ms = new MemoryStream(veri);
            // OnLoad reads all pixels while the stream is open, so the MemoryStream can be left
            // for collection.
            var kod = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // The smaller of the two ratios fits both sides. A 400x200 logo in a 576x300 box gives
            // min(1.44, 1.5) = 1.44, so 576x288.
            var oran = Math.Min((double)maksGenislik / kod.PixelWidth,
                                (double)maksYukseklik / kod.PixelHeight);
            BitmapSource kaynak = kod;
            // Ratios within 0.001 of 1 skip resampling, so a logo already at size keeps its exact
            // pixels.
            if (Math.Abs(oran - 1.0) > 0.001)
                kaynak = new TransformedBitmap(kod, new ScaleTransform(oran, oran));

            // Converting to Bgra32 puts every input format, paletted or without alpha, into a
            // fixed four-byte B, G, R, A layout for the loop below.
            var bgra = new FormatConvertedBitmap(kaynak, PixelFormats.Bgra32, null, 0);
            var g = bgra.PixelWidth;
            var y = bgra.PixelHeight;
            // Rounding a very small scale can leave a side at zero, and that returns null.
            if (g <= 0 || y <= 0) return null;

            var px = new byte[g * y * 4];
            bgra.CopyPixels(px, g * 4, 0);
            var sonuc = new byte[g * y];
            for (var i = 0; i < sonuc.Length; i++)
            {
                var mav = px[i * 4]; var yesil = px[i * 4 + 1]; var kirmizi = px[i * 4 + 2];
                var alfa = px[i * 4 + 3] / 255.0;
                // Beyazla harmanla + BT.601 ağırlıklı gri dönüşüm
                var parlaklik = 0.299 * kirmizi + 0.587 * yesil + 0.114 * mav;
                // Blending against white keeps transparent areas from printing black. At alpha 0
                // the result is always 255; at alpha 1 it is the pure luminance.
                sonuc[i] = (byte)Math.Clamp(Math.Round(parlaklik * alfa + 255 * (1 - alfa)), 0, 255);
            }
            // The cache is written only after a successful conversion, so a failed decode never
            // replaces a good entry.
            _logoOnbellek = (veri, maksGenislik, maksYukseklik, sonuc, g, y);
            return (sonuc, g, y);
        }
        catch
        {
            // A failure to decode or scale gives null instead of an exception, so a bad logo does
            // not stop the receipt.
            return null;
        }
    }

    /// <summary>Bir metni QR modül matrisi olarak üretir: true = siyah, false = beyaz. Boş metinde null.</summary>
    public static bool[,]? QrMatris(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        using var uretici = new QRCodeGenerator();
        // The text is trimmed and ECC level M is used, the same settings as QrGorsel, so the
        // preview matches the printed code.
        using var veri = uretici.CreateQrCode(metin.Trim(), QRCodeGenerator.ECCLevel.M);
        var kare = veri.ModuleMatrix;
        var matris = new bool[kare.Count, kare.Count];
        for (var y = 0; y < kare.Count; y++)
            for (var x = 0; x < kare.Count; x++)
                matris[y, x] = kare[y][x];
        return matris;
    }

    /// <summary>Ön izlemede göstermek için QR kodunu bitmap olarak üretir —
    /// çıktıyla aynı üretici ve aynı hata düzeltme seviyesi. Boş metinde null.</summary>
    public static BitmapSource? QrGorsel(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        using var uretici = new QRCodeGenerator();
        using var veri = uretici.CreateQrCode(metin.Trim(), QRCodeGenerator.ECCLevel.M);
        // The PNG is then decoded by WPF without going through System.Drawing.
        var png = new PngByteQRCode(veri); // saf-.NET: GDI+ (System.Drawing) YOK
        // modül başına 8 piksel, kenar boşluklu
        var bayt = png.GetGraphic(8, true); // siyah-üzeri-beyaz PNG
        var kaynak = new BitmapImage();
        kaynak.BeginInit();
        kaynak.CacheOption = BitmapCacheOption.OnLoad;
        kaynak.StreamSource = new MemoryStream(bayt);
        kaynak.EndInit();
        // Freezing lets the image be used on threads other than the one that made it.
        kaynak.Freeze();
        return kaynak;
    }
}
