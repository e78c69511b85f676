using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Ürün resimleri ve logo: sunucudan önbellekli okuma, çözme ve JPEG olarak küçültme.</summary>
public static class Resimler
{
    /// <summary>Ürün no → çözülmüş (dondurulmuş) resim; null değer "resmi yok" demektir. Hızlı tuşlar
    /// resimlerini arka planda birlikte istediği için eşzamanlı sözlük.</summary>
    private static readonly ConcurrentDictionary<int, ImageSource?> _onbellek = new();

    /// <summary>Ürünün resmi (Api.Urun.Resim); okunamazsa null ve önbelleğe yazılmaz.</summary>
    public static async Task<ImageSource?> Urun(int urunId)
    {
        if (_onbellek.TryGetValue(urunId, out var r)) return r;
        try
        {
            var veri = await Api.Urun.Resim(urunId);
            return _onbellek[urunId] = veri is { Length: > 0 } ? Coz(veri) : null;
        }
        catch (Exception ex)
        {
            Gunluk.Yaz($"Ürün resmi okunamadı ({urunId}): {ex.Message}");
            return null;
        }
    }

    /// <summary>Resim değişince ya da kaldırılınca önbellekteki kopyayı atar.</summary>
    public static void Unut(int urunId) => _onbellek.TryRemove(urunId, out _);

    /// <summary>Baytları resme çözer; <paramref name="genislik"/> verilirse o genişlikte çözülür. Resim değilse null.</summary>
    public static BitmapSource? Coz(byte[] veri, int genislik = 0)
    {
        try { return Ac(veri, genislik); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException or IOException) { return null; }
    }

    /// <summary>Uzun kenarı en çok <paramref name="enBuyuk"/> piksel olacak biçimde küçültür ve JPEG yapar; resim değilse hata atar.</summary>
    public static byte[] Kucult(byte[] veri, int enBuyuk, int kalite) => Kucult(Ac(veri, 0), enBuyuk, kalite);

    public static byte[] Kucult(string dosyaYolu, int enBuyuk, int kalite) => Kucult(File.ReadAllBytes(dosyaYolu), enBuyuk, kalite);

    public static byte[] Kucult(BitmapSource kaynak, int enBuyuk, int kalite)
    {
        double oran = Math.Min(1, (double)enBuyuk / Math.Max(kaynak.PixelWidth, kaynak.PixelHeight));
        int g = Math.Max(1, (int)Math.Round(kaynak.PixelWidth * oran)), y = Math.Max(1, (int)Math.Round(kaynak.PixelHeight * oran));
        var cizim = new DrawingVisual();
        using (var dc = cizim.RenderOpen())
        {
            // JPEG has no transparency: transparent parts (PNG logos) come out white, not black.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, g, y));
            dc.DrawImage(kaynak, new Rect(0, 0, g, y));
        }
        var bmp = new RenderTargetBitmap(g, y, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(cizim);
        var kodlayici = new JpegBitmapEncoder { QualityLevel = Math.Clamp(kalite, 1, 100) };
        kodlayici.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        kodlayici.Save(ms);
        return ms.ToArray();
    }

    private static BitmapImage Ac(byte[] veri, int genislik)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        if (genislik > 0) bi.DecodePixelWidth = genislik;
        bi.StreamSource = new MemoryStream(veri);
        bi.EndInit();
        bi.Freeze();
        return bi;
    }
}
