using System.Net.Http;
using System.Text.Json;

namespace IxriRa.Kasa.Altyapi;

/// <summary>
/// İnternetten ürün resmi: Open Food Facts'in açık ürün veritabanında barkodla ve adla arar,
/// seçilen resmi indirir (world.openfoodfacts.org; anahtar istemez).
/// </summary>
public static class InternetResim
{
    private const string Adres = "https://world.openfoodfacts.org";
    /// <summary>Bir sayfadaki sonuç; ResimSecPenceresi tam sayfayı "daha fazla var" sayar.</summary>
    internal const int SayfaBoyu = 20;
    private const string Alanlar = "image_front_url,image_front_small_url,image_front_thumb_url,image_url,image_small_url";

    private static readonly HttpClient _http = Yeni();

    public sealed class Sonuc
    {
        public string BuyukResim { get; init; } = "";
        public string KucukResim { get; init; } = "";
        /// <summary>Büyük resim inmezse sırayla denenecek diğer adresler.</summary>
        public IEnumerable<string> Yedekler { get; init; } = [];
    }

    /// <summary>
    /// <paramref name="sayfa"/> 0'dan başlar. Barkod verilirse önce o ürünün resmi gelir; ardından
    /// metinle arama sonuçları.
    /// </summary>
    public static async Task<List<Sonuc>> Ara(string? barkod, string metin, int sayfa)
    {
        var liste = new List<Sonuc>();
        if (!string.IsNullOrWhiteSpace(barkod))
        {
            using var yanit = await _http.GetAsync($"{Adres}/api/v2/product/{Uri.EscapeDataString(barkod.Trim())}.json?fields={Alanlar}");
            // An unknown barcode answers 404; the text search still runs.
            if (yanit.IsSuccessStatusCode)
            {
                using var belge = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync());
                if (belge.RootElement.TryGetProperty("product", out var u) && Oku(u) is { } s) liste.Add(s);
            }
        }
        if (!string.IsNullOrWhiteSpace(metin))
        {
            using var belge = JsonDocument.Parse(await _http.GetStringAsync($"{Adres}/cgi/search.pl?search_terms={Uri.EscapeDataString(metin.Trim())}"
                + $"&search_simple=1&action=process&json=1&page_size={SayfaBoyu}&page={sayfa + 1}&fields={Alanlar}"));
            if (belge.RootElement.TryGetProperty("products", out var urunler))
                foreach (var u in urunler.EnumerateArray())
                    if (Oku(u) is { } s) liste.Add(s);
        }
        return liste;
    }

    public static Task<byte[]> Indir(string url) => _http.GetByteArrayAsync(url);

    /// <summary>Resmi olmayan ürün null.</summary>
    private static Sonuc? Oku(JsonElement u)
    {
        string? A(string ad) => u.TryGetProperty(ad, out var d) && d.ValueKind == JsonValueKind.String && d.GetString() is { Length: > 0 } s ? s : null;
        var buyuk = A("image_front_url") ?? A("image_url");
        if (buyuk is null) return null;
        return new Sonuc
        {
            BuyukResim = buyuk,
            KucukResim = A("image_front_small_url") ?? A("image_small_url") ?? buyuk,
            Yedekler = new[] { A("image_url"), A("image_front_thumb_url") }.OfType<string>().ToList(),
        };
    }

    private static HttpClient Yeni()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The service asks callers to name their program.
        h.DefaultRequestHeaders.UserAgent.ParseAdd("IxriRaKasa/1.0");
        return h;
    }
}
