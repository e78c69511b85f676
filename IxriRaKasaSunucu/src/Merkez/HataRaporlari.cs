using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// İstemcilerden gelen hata raporlarının merkez tarafı: e-posta ve kullanıcı klasörü gibi
/// bilgileri ayıklar, aynı hatanın tekrarlarını tek kayıtta sayar ve kayıtları merkeze
/// gönderilene kadar yerel olarak bekletir.
/// </summary>
public sealed partial class HataRaporlari
{
    /// <summary>En çok bu kadar farklı hata bekletilir; fazlası atılır.</summary>
    public const int EnFazla = 50;

    const int MesajSiniri = 500, AyrintiSiniri = 6000;

    readonly object _kilit = new();
    readonly string _dosya;
    Dictionary<string, HataKaydi>? _bekleyen;

    public HataRaporlari(string veriKlasoru) =>
        _dosya = Path.Combine(veriKlasoru, "Loglar", "gonderilecek-hatalar.json");

    /// <summary>
    /// Raporlanmaya değmeyen, beklenen hatalar: istemci–sunucu hataları (oturum, işlem,
    /// bağlantı, sunucu), HTTP hataları, iptal ve zaman aşımı.
    /// </summary>
    public static bool Onemsiz(Exception ex)
    {
        ex = Ic(ex);
        return ex is IslemHatasi or OturumHatasi or BaglantiHatasi or SunucuHatasi
            or HttpRequestException or OperationCanceledException or TimeoutException;
    }

    /// <summary>Sarmalayıcı katmanların (tek iç hatalı AggregateException,
    /// TargetInvocationException) altındaki gerçek hatayı bulur.</summary>
    static Exception Ic(Exception ex)
    {
        while (true)
        {
            // Only an AggregateException with exactly one inner error is unwrapped, because with
            // several inner errors no single one is the real error.
            if (ex is AggregateException { InnerExceptions.Count: 1 } ag) { ex = ag.InnerExceptions[0]; continue; }
            if (ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null)
            { ex = tie.InnerException; continue; }
            return ex;
        }
    }

    public static HataKaydi Olustur(string kaynak, Exception ex, string surum)
    {
        ex = Ic(ex);
        return new HataKaydi
        {
            Kaynak = kaynak,
            Tur = ex.GetType().FullName ?? ex.GetType().Name,
            Mesaj = ex.Message,
            Ayrinti = ex.ToString(),
            Surum = surum,
        };
    }

    /// <summary>Aynı hata tekrarlıyor mu? Hata türü + kalıba indirgenmiş mesaj + yığının ilk
    /// dört satırı (dosya yolu ve satır numarası olmadan).</summary>
    public static string Iz(HataKaydi h)
    {
        var ilkSatirlar = h.Ayrinti.Split('\n')
            .Select(s => s.Trim()).Where(s => s.StartsWith("at "))
            .Take(4).Select(s => SatirNo().Replace(s, ""));
        var metin = $"{h.Tur}|{Kalip(h.Mesaj)}|{string.Join("|", ilkSatirlar)}";
        // The first 20 hex characters are kept, which is 80 bits of the SHA-256.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metin))).Substring(0, 20).ToLowerInvariant();
    }

    /// <summary>Aynı hatada hep aynı çıksın diye mesajdaki sayıları ve tırnaklı değerleri yer tutucuyla değiştirir.</summary>
    static string Kalip(string s) => Sayi().Replace(Tirnak().Replace(s, "'?'"), "#");

    /// <summary>Hata metninden e-posta adreslerini, kullanıcı klasörü adlarını ve uzun
    /// sayıları temizler ve verilen sınıra kırpar.</summary>
    public static string Temizle(string? s, int enFazla)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = Eposta().Replace(s, "‹e-posta›");
        // The "\Users\" part is kept, and only the folder name after it is replaced.
        s = KullaniciKlasoru().Replace(s, "$1…");
        s = UzunSayi().Replace(s, "‹sayı›");
        // The text is trimmed after scrubbing, so a cut cannot leave part of an e-mail address.
        // The result can be one character over the limit because of "…".
        return s.Length <= enFazla ? s : s.Substring(0, enFazla) + "…";
    }

    /// <summary>Bekleyenlere ekler; aynı parmak izi varsa adedi artırır, son zamanı, kaynağı
    /// ve sürümü günceller. Liste doluysa yeni hata atılır.</summary>
    public void Ekle(HataKaydi h)
    {
        var temiz = new HataKaydi
        {
            Kaynak = Temizle(h.Kaynak, 120),
            Tur = Temizle(h.Tur, 200),
            Mesaj = Temizle(h.Mesaj, MesajSiniri),
            Ayrinti = Temizle(h.Ayrinti, AyrintiSiniri),
            Surum = Temizle(h.Surum, 20),
            Adet = Math.Clamp(h.Adet, 1, 100_000),
            Ilk = h.Ilk,
            Son = h.Son,
        };
        // The fingerprint is taken from the scrubbed record, so the same error carrying different
        // e-mail addresses or user folders is counted under one key.
        var iz = Iz(temiz);

        lock (_kilit)
        {
            var l = Yukle();
            if (l.TryGetValue(iz, out var varolan))
            {
                // Each report is already clamped to 1..100000, and the running total stops at
                // 1,000,000.
                varolan.Adet = Math.Min(varolan.Adet + temiz.Adet, 1_000_000);
                varolan.Son = temiz.Son > varolan.Son ? temiz.Son : varolan.Son;
                varolan.Kaynak = temiz.Kaynak;
                varolan.Surum = temiz.Surum;
            }
            else if (l.Count < EnFazla) l[iz] = temiz;
            else return;
            Kaydet(l);
        }
    }

    public List<(string Iz, HataKaydi Hata)> Bekleyenler()
    {
        // Copies are handed out so later Ekle calls cannot change the counts the caller sends.
        // Gonderildi depends on those counts staying as they were sent.
        lock (_kilit) return Yukle().Select(x => (x.Key, Kopya(x.Value))).ToList();
    }

    /// <summary>Gönderilenleri bekletme listesinden çıkarır; gönderimden sonra adedi artmış
    /// kayıtlar silinmez, yalnızca gönderilen adet düşülür.</summary>
    public void Gonderildi(IEnumerable<(string Iz, HataKaydi Hata)> gonderilen)
    {
        lock (_kilit)
        {
            var l = Yukle();
            foreach (var (iz, hata) in gonderilen)
                if (l.TryGetValue(iz, out var varolan))
                {
                    // Equal or lower means nothing new arrived since the snapshot, so the entry is
                    // removed.
                    if (varolan.Adet <= hata.Adet) l.Remove(iz);
                    else
                    {
                        // Reports that arrived after the snapshot was sent stay pending. For
                        // example, 7 pending minus 5 sent leaves 2 still to send.
                        varolan.Adet -= hata.Adet;
                        // The remaining count starts after the last occurrence that was sent, so
                        // the next report's first time does not overlap the one already sent.
                        varolan.Ilk = hata.Son;
                    }
                }
            Kaydet(l);
        }
    }

    static HataKaydi Kopya(HataKaydi h) => new()
    {
        Kaynak = h.Kaynak,
        Tur = h.Tur,
        Mesaj = h.Mesaj,
        Ayrinti = h.Ayrinti,
        Surum = h.Surum,
        Adet = h.Adet,
        Ilk = h.Ilk,
        Son = h.Son,
    };

    Dictionary<string, HataKaydi> Yukle()
    {
        if (_bekleyen != null) return _bekleyen;
        try
        {
            if (File.Exists(_dosya))
                _bekleyen = JsonSerializer.Deserialize<Dictionary<string, HataKaydi>>(File.ReadAllText(_dosya), RpcSabitleri.Json);
        }
        catch { /* bozuk dosya: temizden başlanır */ }
        // A missing or unreadable file gives an empty list. It is cached, so the file is read only
        // once per instance.
        return _bekleyen ??= new Dictionary<string, HataKaydi>();
    }

    void Kaydet(Dictionary<string, HataKaydi> l)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_dosya)!);
            // An empty list removes the file instead of writing "{}".
            if (l.Count == 0) { File.Delete(_dosya); return; }
            // The file is written to a temporary file and then moved over the old one, so a crash
            // mid-write leaves the previous file whole.
            var yeni = _dosya + ".tmp";
            File.WriteAllText(yeni, JsonSerializer.Serialize(l, RpcSabitleri.Json));
            File.Move(yeni, _dosya, true);
        }
        catch { /* kayıt başarısızlığı uygulamayı düşürmesin */ }
    }

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")] private static partial Regex Eposta();
    [GeneratedRegex(@"(?i)([\\/]Users[\\/])[^\\/:*?""<>|\r\n]+")] private static partial Regex KullaniciKlasoru();
    [GeneratedRegex(@"\d{6,}")] private static partial Regex UzunSayi();
    [GeneratedRegex(@"\d+")] private static partial Regex Sayi();
    [GeneratedRegex(@"'[^']*'|""[^""]*""")] private static partial Regex Tirnak();
    [GeneratedRegex(@"\s+in .+:line \d+$|:line \d+$")] private static partial Regex SatirNo();
}
