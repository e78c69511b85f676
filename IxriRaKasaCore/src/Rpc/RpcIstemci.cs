/*
 * Turns calls on service interfaces into HTTP POSTs to the cash server and turns the replies back
 * into results. Servis<T> hands out one cached DispatchProxy per interface. The proxy's Invoke
 * finds the awaited result type and calls Cagir through the CagirTanimi reflection handle, passing
 * the service and method names. Cagir serializes the arguments as a JSON array and retries once
 * after a 401 if OturumYenile renews the session; other statuses become the Hatalar exception
 * types. A network failure switches the shared offline flag through CevrimdisiAyarla, and while
 * offline Yedek is asked for a local answer first.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace IxriRa.Kasa.Core.Rpc;

/// <summary>
/// Kasa sunucusunun HTTP istemcisi: servis arayüzleri için vekil verir, her çağrıyı
/// POST /rpc/{servis}/{metot} olarak gönderir. Sunucuya ulaşılamazsa çevrimdışına geçer
/// ve yanıtı <see cref="Yedek"/>'ten ister.
/// </summary>
public class RpcIstemci : IDisposable
{
    // A dead host is noticed after 5 s instead of the system's TCP connect timeout.
    readonly HttpClient _http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) });
    /// <summary>
    /// Sent as X-Ag-Anahtari on each request when non-empty; unlike the address, it is fixed for
    /// the client's lifetime.
    /// </summary>
    readonly string? _agAnahtari;
    /// <summary>
    /// Keyed by interface type, so repeated Servis&lt;T&gt;() calls for one interface return the
    /// same proxy.
    /// </summary>
    readonly ConcurrentDictionary<Type, object> _vekiller = new();
    /// <summary>
    /// Guards only the compare-and-set of _cevrimdisi, so when two threads switch to the same
    /// state, only one of them raises CevrimdisiDegisti.
    /// </summary>
    readonly object _kilit = new();
    // Calls made from inside OturumYenile do not start another renewal (no recursion, no deadlock).
    readonly AsyncLocal<bool> _yenileniyor = new();
    /// <summary>
    /// AdresDegistir may replace the address while calls run on other threads, so each request
    /// reads it when its message is built.
    /// </summary>
    volatile string _url;
    volatile bool _cevrimdisi;

    /// <summary>
    /// This is the open generic Cagir&lt;T&gt;; Vekil closes it over the awaited type on each call
    /// with MakeGenericMethod.
    /// </summary>
    static readonly MethodInfo CagirTanimi =
        typeof(RpcIstemci).GetMethod(nameof(Cagir), BindingFlags.NonPublic | BindingFlags.Instance)!;

    public RpcIstemci(string sunucuUrl, string? agAnahtari)
    {
        _url = sunucuUrl.TrimEnd('/');
        _agAnahtari = agAnahtari;
    }

    /// <summary>X-Oturum başlığı; boşsa çevrimdışı oturumdur.</summary>
    public string? Token { get; set; }
    public string KasaKodu { get; set; } = "";
    /// <summary>X-Kasa-Surum başlığı.</summary>
    public string Surum { get; set; } = "";

    /// <summary>Çevrimdışı yerel yanıt: (servis, metot, argümanlar); null = yanıt yok.</summary>
    public Func<string, string, object[], Task<object>>? Yedek { get; set; }
    /// <summary>401'de reddedilen token ile çağrılır; true dönerse istek yeni Token ile yinelenir.</summary>
    public Func<string, Task<bool>>? OturumYenile { get; set; }
    public Action<string>? Gunluk { get; set; }

    public bool Cevrimdisi => _cevrimdisi;
    public event Action<bool>? CevrimdisiDegisti;

    public void CevrimdisiAyarla(bool cevrimdisi)
    {
        lock (_kilit)
        {
            // Setting the current state again does nothing, so listeners hear only real changes.
            if (_cevrimdisi == cevrimdisi) return;
            _cevrimdisi = cevrimdisi;
        }
        // Work the listeners start (sync, poll timer) is not part of a running renewal.
        var onceki = _yenileniyor.Value;
        // Without this reset, an offline switch raised during a renewal would leave the flag true
        // for the listeners' async work, and their 401s would skip renewal.
        _yenileniyor.Value = false;
        try { CevrimdisiDegisti?.Invoke(cevrimdisi); }
        finally { _yenileniyor.Value = onceki; }
    }

    /// <summary>Yeni adres; token, olaylar ve vekiller korunur.</summary>
    public void AdresDegistir(string sunucuUrl)
    {
        var yeni = sunucuUrl.TrimEnd('/');
        if (yeni == _url) return;
        Gunluk?.Invoke($"Sunucu adresi değişti: {_url} → {yeni}");
        _url = yeni;
    }

    public T Servis<T>() where T : class =>
        (T)_vekiller.GetOrAdd(typeof(T), _ =>
        {
            // DispatchProxy.Create builds a runtime class that implements T on top of Vekil. The
            // cast through object reaches the Vekil fields, which tie it to this client and to the
            // service name, e.g. ISatisServisi gives "Satis".
            var vekil = DispatchProxy.Create<T, Vekil>();
            var v = (Vekil)(object)vekil;
            v.Istemci = this;
            v.Ad = RpcSabitleri.ServisAdi(typeof(T));
            return vekil;
        });

    /// <summary>GET /saglik; yalnız 200 ve "IXRIRA-KASA OK" ise true. Hata atmaz.</summary>
    public async Task<bool> Saglikli(TimeSpan zamanAsimi)
    {
        try
        {
            // One token covers both the request and the body read, so the whole check ends within
            // zamanAsimi; any failure, the timeout included, gives false.
            using var cts = new CancellationTokenSource(zamanAsimi);
            using var yanit = await _http.GetAsync(_url + "/saglik", cts.Token).ConfigureAwait(false);
            return yanit.StatusCode == HttpStatusCode.OK &&
                (await yanit.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false)).Trim() == "IXRIRA-KASA OK";
        }
        catch { return false; }
    }

    /// <summary>GET /kimlik-sirri (ağ anahtarı + oturum); olmazsa null.</summary>
    public async Task<string?> KimlikSirri()
    {
        try
        {
            using var istek = Istek(HttpMethod.Get, "/kimlik-sirri", Token);
            using var yanit = await _http.SendAsync(istek).ConfigureAwait(false);
            // A non-success status also gives null, the same as a caught network error.
            return yanit.IsSuccessStatusCode ? (await yanit.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim() : null;
        }
        catch { return null; }
    }

    HttpRequestMessage Istek(HttpMethod yontem, string yol, string? token)
    {
        var istek = new HttpRequestMessage(yontem, _url + yol);
        if (!string.IsNullOrEmpty(token)) istek.Headers.TryAddWithoutValidation("X-Oturum", token);
        if (!string.IsNullOrEmpty(_agAnahtari)) istek.Headers.TryAddWithoutValidation("X-Ag-Anahtari", _agAnahtari);
        if (!string.IsNullOrEmpty(Surum)) istek.Headers.TryAddWithoutValidation("X-Kasa-Surum", Surum);
        return istek;
    }

    async Task<T?> Cagir<T>(string servis, string metot, object?[] args)
    {
        // Çevrimdışıyken önce yerel yanıt; yoksa ağ denenir.
        var yedekSoruldu = false;
        // yedekSoruldu keeps the catch below from asking Yedek a second time after it has already
        // declined here.
        if (_cevrimdisi && Yedek is { } ilk)
        {
            yedekSoruldu = true;
            // A null task means Yedek has no answer, and the call goes on to the network.
            if (ilk(servis, metot, args!) is { } yerel) return Donustur<T>(await yerel.ConfigureAwait(false));
        }
        // The body is serialized once, before the loop, so a retry after renewal resends the same
        // body.
        var govde = JsonSerializer.Serialize(args, RpcSabitleri.Json);
        var yenilendi = false;
        while (true)
        {
            // Token is read again on each pass, so the retry after a successful OturumYenile
            // carries the new token.
            var token = Token;
            HttpStatusCode kod;
            string metin;
            try
            {
                using var istek = Istek(HttpMethod.Post, $"/rpc/{servis}/{metot}", token);
                istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
                using var yanit = await _http.SendAsync(istek).ConfigureAwait(false);
                kod = yanit.StatusCode;
                metin = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
            {
                if (!_cevrimdisi) Gunluk?.Invoke($"Sunucuya ulaşılamadı ({_url}, {servis}.{metot}): {ex.Message}");
                // Only the three caught exception types count as unreachable; any other error
                // propagates unchanged and leaves the offline state alone.
                CevrimdisiAyarla(true);
                if (!yedekSoruldu && Yedek?.Invoke(servis, metot, args!) is { } yedek)
                    return Donustur<T>(await yedek.ConfigureAwait(false));
                throw new BaglantiHatasi("Sunucuya ulaşılamıyor: " + ex.Message, ex);
            }

            // A 200 body is deserialized as T; for methods that return a plain Task, T is object
            // and the value is discarded.
            if (kod == HttpStatusCode.OK) return JsonSerializer.Deserialize<T>(metin, RpcSabitleri.Json);
            // The server's {"hata": ...} message is preferred; otherwise the text reads e.g.
            // "Sunucu yanıtı: 404 NotFound".
            var hata = HataMetni(metin) ?? $"Sunucu yanıtı: {(int)kod} {kod}";
            // Renewal runs at most once per call (yenilendi) and never inside a running renewal
            // (_yenileniyor). A server that keeps answering 401 therefore ends in OturumHatasi
            // instead of a loop.
            if (kod == HttpStatusCode.Unauthorized && !yenilendi && !_yenileniyor.Value && OturumYenile is { } yenile)
            {
                yenilendi = true;
                bool tamam;
                _yenileniyor.Value = true;
                // The rejected token is passed, or an empty string when none was sent; the flag is
                // reset in finally even when the callback throws.
                try { tamam = await yenile(token ?? "").ConfigureAwait(false); }
                finally { _yenileniyor.Value = false; }
                if (tamam) continue;
            }
            // For example, 429 becomes IslemHatasi, 502 becomes SunucuHatasi, and a 401 that was
            // not renewed becomes OturumHatasi.
            throw (int)kod switch
            {
                401 => new OturumHatasi(hata),
                403 => new YetkiHatasi(hata),
                >= 500 => new SunucuHatasi(hata),
                _ => new IslemHatasi(hata), // 400, 404, 429
            };
        }
    }

    static string? HataMetni(string metin)
    {
        try
        {
            using var belge = JsonDocument.Parse(metin);
            // Gives null for non-object JSON, for a missing hata, or for text that cannot be
            // parsed; GetString throws on a non-string hata, and the catch turns that into null
            // too.
            return belge.RootElement.ValueKind == JsonValueKind.Object &&
                belge.RootElement.TryGetProperty("hata", out var h) ? h.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Yerel yanıt türü tutmuyorsa JSON üzerinden çevrilir.</summary>
    static T? Donustur<T>(object? deger) =>
        deger is T t ? t
        : deger == null ? default
        : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(deger, RpcSabitleri.Json), RpcSabitleri.Json);

    public void Dispose() => _http.Dispose();

    /// <summary>Servis arayüzünün vekili: metot çağrısını Cagir&lt;T&gt;'ye yönlendirir.</summary>
    private class Vekil : DispatchProxy
    {
        internal RpcIstemci Istemci = null!;
        internal string Ad = "";

        protected override object? Invoke(MethodInfo? metot, object?[]? args)
        {
            var donus = metot!.ReturnType;
            // Task<R> → Cagir<R>; plain Task → Cagir<object> (Task<object> is a Task).
            var tip = donus.IsGenericType && donus.GetGenericTypeDefinition() == typeof(Task<>)
                ? donus.GetGenericArguments()[0] : typeof(object);
            // The reflected Cagir returns Task<R?>, which the proxy hands back as the interface's
            // Task<R>; a null args becomes an empty array.
            return CagirTanimi.MakeGenericMethod(tip).Invoke(Istemci, [Ad, metot.Name, args ?? []]);
        }
    }
}
