/*
 * Keeps this installation in touch with a central server using only outbound HTTP POSTs. A
 * background loop started by Baslat polls at an interval chosen from the current state, reports
 * licence and shop details, forwards queued error reports and runs the signed commands found in
 * each poll reply. Every request goes through Istek, which first makes sure the installation is
 * registered. Registration stores a generated installation number and a server-issued secret in
 * the Ayar table, with the secret DPAPI-protected, and clears the secret when the server answers
 * with code "kimlik". Commands are checked for signature, target, age and earlier processing
 * before they run; data and admin commands run only while a support session is open, and such a
 * session opens only after the panel approves it through OturumYanitla. Session state is held only
 * in memory, while inbox messages and processed command ids persist in Ayar rows; DisposeAsync
 * closes any open session before stopping the loop.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Lisans;
using IxriRa.Kasa.Sunucu.Servisler;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// CYTAREX merkezine bağlantı: kimlik kaydı, gelen mesaja onaylanan destek oturumu,
/// lisans ve müşteri kasasının özeti. Sadece dışarı doğru HTTP yapar (port açmaz);
/// müşterinin firewall’ı gelen bağlantı istemez, internete çıkış genelde açıktır.
/// </summary>
public sealed class MerkezIstemcisi : IAsyncDisposable
{
    /// <summary>
    /// Shared server context; every database, settings, licence, backup-folder and log access in
    /// this class goes through it.
    /// </summary>
    private readonly SunucuBaglami b;
    /// <summary>
    /// Base address of the central server; trailing slashes are trimmed wherever it is used.
    /// </summary>
    private readonly string adres;
    /// <summary>
    /// Passed to LisansDenetleyici.ImzaliOku in KomutIsle when a command document is verified.
    /// </summary>
    private const string KomutOneki = "SZK1"; // komut imzası çözümleme eki

    /// <summary>
    /// One client serves every call; the user agent is added in Baslat and the client is disposed
    /// last in DisposeAsync.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Cancelled in DisposeAsync; its token is passed to every wait, POST and body read, so
    /// shutdown interrupts the loop promptly.
    /// </summary>
    private readonly CancellationTokenSource _kapat;
    /// <summary>
    /// Starts at zero; each Release makes the loop's current or next Bekle return at once instead
    /// of waiting out its interval, and unconsumed releases add up.
    /// </summary>
    internal readonly SemaphoreSlim _uyandir;
    /// <summary>
    /// Binary lock so that concurrent first requests trigger only one registration.
    /// </summary>
    private readonly SemaphoreSlim _kayitKilidi;
    /// <summary>
    /// Kept so DisposeAsync can wait for the loop to finish.
    /// </summary>
    private Task? _dongu;
    /// <summary>
    /// Installation number and secret, cached after being read from or written to Ayar; _gizli
    /// becomes null again when the server reports code "kimlik", forcing re-registration on the
    /// next request.
    /// </summary>
    private string? _no, _gizli;
    /// <summary>
    /// Status shown in the panel through Durum; updated at the end of every poll attempt.
    /// </summary>
    private bool _bagli;
    private DateTime? _sonBaglanti;
    private string? _hata;
    private int _okunmamis;

    /// <summary>
    /// Only one request is held; a later "oturum_iste" replaces it, and it is cleared when answered
    /// or after 10 minutes.
    /// </summary>
    private DestekOturumIstegi? _istek;          // müşteri henüz yanıtlamadıysa

    // Onaylı destek oturumu (geçici, RAM)
    private DateTime? _oturumBitis;
    /// <summary>
    /// Id of the command that asked for the session; the "kapandi" result is reported against it. A
    /// null _oturumBitis means no session.
    /// </summary>
    private string? _oturumKomutId;
    /// <summary>Telefon cihaz sayısı (merkezin bildirdiği).</summary>
    public int TelefonSayisi { get; private set; }
    /// <summary>Canlı sipariş izleme açık mı (merkezin bildirdiği; telefon senkronize edebilir).</summary>
    public bool Izleniyor { get; private set; }

    /// <summary>Merkez durum yanıtındaki telefon alanı.</summary>
    internal void TelefonDurumu(JsonNode? cep)
    {
        // A missing "cep" node leaves both values unchanged; Yokla zeroes TelefonSayisi first, so
        // on that path a missing node means 0 phones.
        if (cep is null) return;
        // A missing "cihaz" keeps the previous count, whereas a missing "izleniyor" switches
        // monitoring off.
        TelefonSayisi = cep["cihaz"]?.GetValue<int>() ?? TelefonSayisi;
        Izleniyor = cep["izleniyor"]?.GetValue<bool>() ?? false;
    }

    /// <summary>
    /// Interval used while connected with no phones, no pending request and no session.
    /// </summary>
    private static readonly TimeSpan NormalAralik = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Interval used while a session request is pending or a session is open, so commands are
    /// picked up quickly.
    /// </summary>
    private static readonly TimeSpan HizliAralik = TimeSpan.FromSeconds(4);

    // Merkez kimliği (kurulum numarası + merkezce üretilen gizli şifre) bilgisayar
    // başına DPAPI anahtarıyla korunur — veritabanı başka bilgisayardan gelmiş olsa
    // bile gizli şifre okunamaz, merkez bu bilgisayara erişemez.
    private static readonly byte[] KimlikEntropi = "IxriRa.Kasa.MerkezKimligi.v1"u8.ToArray();
    /// <summary>
    /// Marks a stored value as DPAPI-protected; a value without it is treated as unprotected plain
    /// text.
    /// </summary>
    private const string KorumaOneki = "DPAPI1:";

    /// <summary>Korunmuş değeri açar; korumasız değeri aynen, bozuksa null döner.</summary>
    public static string? GizliAc(string? deger)
    {
        // Null or empty input gives null, which the caller treats as not registered.
        if (string.IsNullOrEmpty(deger)) return null;
        // An unprefixed value comes back unchanged; KayitliOlKilitli then rewrites it in protected
        // form.
        if (!deger.StartsWith(KorumaOneki)) return deger;
        try
        {
            // The text after the prefix is the Base64 of the DPAPI blob; LocalMachine scope plus
            // the fixed entropy means only this computer can unprotect it.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(deger[KorumaOneki.Length..]), KimlikEntropi, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Bad Base64 or a blob made on another computer yields null, which leads to a fresh
            // registration rather than an exception.
            return null;
        }
    }

    /// <summary>Metni bu bilgisayara özel korur.</summary>
    public static string GizliKoru(string gizli) =>
        KorumaOneki + Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(gizli), KimlikEntropi, DataProtectionScope.LocalMachine));

    /// <summary>
    /// Only builds the objects; nothing contacts the server until Baslat is called.
    /// </summary>
    public MerkezIstemcisi(SunucuBaglami b, string adres)
    {
        this.b = b;
        this.adres = adres;
        // The timeout applies per request, including each backup chunk upload.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        _kapat = new CancellationTokenSource();
        // Initial count zero, so waits block until their timeout, a Release or cancellation.
        _uyandir = new SemaphoreSlim(0);
        _kayitKilidi = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Trailing slashes are removed so the path joins with a single slash, and islem becomes the r
    /// query value.
    /// </summary>
    private string Url(string islem) => adres.TrimEnd('/') + "/merkez.php?r=" + islem;

    /// <summary>Yoklamanın gideceği merkez sunucusunun adresi.</summary>
    public string Adres => adres.TrimEnd('/');

    /// <summary>
    /// Sets the user agent with the program version, then runs the loop on the thread pool.
    /// </summary>
    public void Baslat()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("IxriRaKasa/" + b.Surum);
        _dongu = Task.Run(Dongu);
    }

    /// <summary>
    /// True only while an end time is set and still in the future, so an expired session counts as
    /// closed here even before OturumuKapat runs.
    /// </summary>
    private bool OturumAcik => _oturumBitis is { } t && t > DateTime.Now;

    /// <summary>
    /// Each pass polls, then handles an expired session and a stale request, then waits an interval
    /// chosen from the state.
    /// </summary>
    private async Task Dongu()
    {
        // The start delay can still be cut short by a Release or by shutdown.
        await Bekle(TimeSpan.FromSeconds(8)); // program tam açılsın
        while (!_kapat.IsCancellationRequested)
        {
            try
            {
                // The connected flags are set only after Yokla returns, and error reports are sent
                // only on a pass whose poll succeeded.
                await Yokla();
                _bagli = true;
                _hata = null;
                _sonBaglanti = DateTime.Now;
                await HatalariGonder();
            }
            catch (OperationCanceledException) when (_kapat.IsCancellationRequested)
            {
                // Only cancellation from shutdown ends the loop; a TaskCanceledException from the
                // HttpClient timeout falls to the general handler below.
                break;
            }
            catch (Exception ex)
            {
                _bagli = false;
                Izleniyor = false;
                // IslemHatasi messages are shown as they are; any other failure shows the generic
                // unreachable text.
                _hata = ex is IslemHatasi ? ex.Message : "CYTAREX merkezine ulaşılamadı (internet bağlantısını kontrol edin).";
            }

            // Oturum süresi dolduysa kapat
            try
            {
                // Runs even after a failed poll, so a session still ends on time while offline; a
                // failed send of its result is only logged by SonucGonder.
                if (_oturumBitis is { } bit && bit <= DateTime.Now)
                    await OturumuKapat("süre doldu");
                // Müşteri 10 dakikadır yanıtlamadı → "meşgul" say
                if (_istek is { } asili && DateTime.Now - asili.Tarih > TimeSpan.FromMinutes(10))
                {
                    // The request is cleared before sending, so it is not rejected again on the
                    // next pass even if the send fails.
                    var reddId = _istek.Id;
                    _istek = null;
                    await SonucGonder(reddId, "reddedildi", new { sonuc = "Müşteri 10 dakika içinde yanıt vermedi." });
                }
            }
            catch (OperationCanceledException) when (_kapat.IsCancellationRequested) { break; }
            catch (Exception ex) { b.Logla("Merkez döngüsü: " + ex.Message); }

            // Pending request or open session gives 4 s; connected with phones 15 s; connected
            // without phones 30 s; disconnected 60 s. Example: connected, TelefonSayisi 2, no
            // session gives 15 s.
            await Bekle(_istek is not null || OturumAcik ? HizliAralik
                        : _bagli ? (TelefonSayisi > 0 ? TimeSpan.FromSeconds(15) : NormalAralik) : TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Returns on timeout, on Release or on shutdown; cancellation is swallowed so the while
    /// condition ends the loop.
    /// </summary>
    private async Task Bekle(TimeSpan sure)
    {
        try { await _uyandir.WaitAsync(sure, _kapat.Token); }
        catch (OperationCanceledException) { }
    }

    // ---------- HTTP ----------

    internal async Task<JsonNode> Istek(string islem, Dictionary<string, string?> alanlar, bool kimlik = true)
    {
        // With kimlik, registration is ensured first and the credentials are written into the
        // caller's dictionary, overwriting any "no" or "gizli" keys.
        if (kimlik)
        {
            await KayitliOl();
            alanlar["no"] = _no;
            alanlar["gizli"] = _gizli;
        }
        // Fields go as multipart form parts; null values are skipped, so optional fields such as
        // "ek" are simply absent.
        using var icerik = new MultipartFormDataContent();
        foreach (var (ad, deger) in alanlar)
            if (deger is not null) icerik.Add(new StringContent(deger), ad);

        // The body is read whatever the status code; the code appears only in the error text.
        using var yanit = await _http.PostAsync(Url(islem), icerik, _kapat.Token);
        var metin = await yanit.Content.ReadAsStringAsync(_kapat.Token);
        JsonNode n;
        // A body that is not JSON, and JSON that is not an object, both become IslemHatasi
        // carrying the HTTP status number.
        try { n = JsonNode.Parse(metin)!; }
        catch { throw new IslemHatasi($"CYTAREX merkezi beklenmeyen bir yanıt verdi ({(int)yanit.StatusCode})."); }
        if (n is not JsonObject o)
            throw new IslemHatasi($"CYTAREX merkezi beklenmeyen bir yanıt verdi ({(int)yanit.StatusCode}).");

        // Success needs "ok" to be a boolean true; a missing value or the string "true" counts as
        // refusal.
        var ok = o["ok"] is JsonValue v && v.TryGetValue<bool>(out var d) && d;
        if (!ok)
        {
            var hata = o["hata"] is JsonValue h && h.TryGetValue<string>(out var hs) ? hs : "CYTAREX merkezi isteği kabul etmedi.";
            var kod = o["kod"] is JsonValue k && k.TryGetValue<string>(out var ks) ? ks : null; // "kimlik": kasa merkezce unutuldu
            // Code "kimlik" wipes the cached and stored secret, so the next Istek registers again
            // under the same installation number.
            if (kod == "kimlik")
            {
                _gizli = null;
                await AyarYaz("merkez_gizli", null);
            }
            // The exception carries the code so callers such as KayitliOlKilitli can react to
            // specific codes.
            throw new MerkezHatasi(hata, kod);
        }
        return n;
    }

    /// <summary>
    /// Fast path without the lock once both values are known; KayitliOlKilitli checks each field
    /// again, so a caller that waited on the lock does not register twice.
    /// </summary>
    private async Task KayitliOl()
    {
        if (_no is not null && _gizli is not null) return;
        // Waiting for the lock is abandoned on shutdown through the cancellation token.
        await _kayitKilidi.WaitAsync(_kapat.Token); // eşzamanlı isteklerde tek kaydolma
        try { await KayitliOlKilitli(); }
        finally { _kayitKilidi.Release(); }
    }

    private async Task KayitliOlKilitli()
    {
        // The number comes from Ayar or, if none exists, is a new GUID in "N" form (32 hex digits)
        // stored before any server contact.
        _no ??= await AyarOku("merkez_no");
        if (_no is null)
        {
            _no = Guid.NewGuid().ToString("N");
            await AyarYaz("merkez_no", _no);
        }
        if (_gizli is null)
        {
            // The stored secret is opened; an unprotected old value comes back as it is and is
            // immediately rewritten in protected form.
            var kayitli = await AyarOku("merkez_gizli");
            _gizli = GizliAc(kayitli);
            // Eski düz metin korunarak yeniden yazılır; bu bilgisayarda açılamayan kimlikle
            // (veri dosyası başka bilgisayardan gelmiş olabilir) yeniden kaydolunur.
            if (_gizli is not null && !kayitli!.StartsWith(KorumaOneki))
                await AyarYaz("merkez_gizli", GizliKoru(_gizli));
            // A stored value that could not be opened leaves _gizli null, so the registration
            // below runs and overwrites it.
            if (_gizli is null && kayitli is not null)
                b.Logla("CYTAREX merkez kimliği bu bilgisayarda açılamadı (veritabanı başka bilgisayardan gelmiş olabilir); yeniden kaydolunuyor.");
        }
        // The server is contacted only when no usable secret exists.
        if (_gizli is not null) return;
        // Settings are read once; the local Alanlar builds a fresh dictionary per call, so the
        // retry after a new number carries the new _no.
        var ayar = await b.Ayarlar();
        // Kayıt isteği makine kodunu taşır; kurulum numarası başka bilgisayara aitse
        // merkez reddeder ve yeni kurulum numarasıyla yeniden kaydolunur.
        Dictionary<string, string?> Alanlar() => new()
        {
            ["no"] = _no, ["urun"] = "KASA", ["makine"] = LisansDenetleyici.MakineKodu(),
            ["firma"] = ayar.Firma.FirmaAdi, ["surum"] = b.Surum,
        };
        JsonNode n;
        try
        {
            // Sent without credentials, which also keeps Istek from calling back into KayitliOl.
            n = await Istek("kayit", Alanlar(), kimlik: false);
        }
        catch (MerkezHatasi m) when (m.Kod == "makine")
        {
            // Code "makine" means the number belongs to another computer: a new number is
            // generated, stored and registration retried once; a second failure propagates.
            b.Logla("CYTAREX merkez: kurulum numarası başka bilgisayara ait; bu bilgisayar yeni kurulum olarak kaydoluyor.");
            _no = Guid.NewGuid().ToString("N");
            await AyarYaz("merkez_no", _no);
            n = await Istek("kayit", Alanlar(), kimlik: false);
        }
        // A reply without "gizli" throws here; the secret is persisted only in protected form.
        _gizli = n["gizli"]!.GetValue<string>();
        await AyarYaz("merkez_gizli", GizliKoru(_gizli));
    }

    // ---------- Kasayı yokla ----------

    private async Task Yokla()
    {
        // Gathers firm details, licence state and the count of active registers into the JSON
        // "bilgi" field.
        var ayar = await b.Ayarlar();
        var lisans = await b.Lisans.Durum(false);
        var kasaSayisi = await b.Vt.Oku(c => c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Kasa WHERE Aktif=1"));

        // A revoked licence reports type "Iptal" whatever its type; demo_kalan is set only for
        // demo licences and lisans_bitis is yyyy-MM-dd or null.
        var bilgi = new JsonObject
        {
            ["firma"] = ayar.Firma.FirmaAdi,
            ["telefon"] = ayar.Firma.Telefon,
            ["il"] = ayar.Firma.Il,
            ["ilce"] = ayar.Firma.Ilce,
            ["surum"] = b.Surum,
            ["makine"] = lisans.MakineKodu,
            ["lisans_tur"] = lisans.Iptal ? "Iptal" : lisans.Tur.ToString(),
            ["lisans_id"] = lisans.AnahtarNo,
            ["lisans_musteri"] = lisans.Musteri,
            ["lisans_bitis"] = lisans.Bitis?.ToString("yyyy-MM-dd"),
            ["demo_kalan"] = lisans.Demo ? (JsonNode)lisans.KalanGun : null,
            ["kasa_sayisi"] = kasaSayisi,
            ["oturum"] = OturumAcik,
            ["istek_bekliyor"] = _istek is not null,
        };

        // Sent with credentials, so the first poll also performs registration.
        var n = await Istek("yokla", new()
        {
            ["bilgi"] = bilgi.ToJsonString(),
        });

        // Unread reply count for the panel; 0 when the field is absent.
        _okunmamis = n["okunmamis"]?.GetValue<int>() ?? 0;
        TelefonSayisi = 0; // bayatlamasın: bildirim yoksa veya sunucu bilmiyorsa 0
        TelefonDurumu(n["cep"]);
        // Merkezde bekleyen zincir işi varsa zincir hemen uyandırılır.
        if (n["zincir"]?["bekleyen"] is JsonValue zb && zb.TryGetValue<int>(out var zbn) && zbn > 0)
            b.Zincir?.Uyandir();

        // Merkezden iptal listesi bildirilirse uygula
        if (n["iptal"] is JsonValue iv && iv.TryGetValue<string>(out var iptalHash)
            && await b.Lisans.IptalListesiAl(iptalHash))
        {
            // After IptalListesiAl reports a change, the licence is re-read so the title matches
            // the new state; the Ticks-based id makes each change a separate message.
            var ld = await b.Lisans.Durum(false);
            await MesajEkle(new MerkezMesaji
            {
                Id = "iptal-" + DateTime.Now.Ticks,
                Tarih = DateTime.Now,
                Baslik = ld.Iptal ? "Lisansınız iptal edildi" : "Lisansınız yeniden etkin",
                Metin = ld.Mesaj,
            });
        }

        // Commands run one after another within this poll; entries without "belge" are ignored.
        if (n["komutlar"] is JsonArray arr)
            foreach (var x in arr)
            {
                var belge = x?["belge"]?.GetValue<string>();
                if (belge is not null)
                    await KomutIsle(x!["id"]!.ToString(), belge);
            }
    }

    /// <summary>
    /// Sends at most 20 reports per pass and marks them sent only after a successful POST; for
    /// example 45 pending go out as 20, 20 and 5 over three successful passes.
    /// </summary>
    private async Task HatalariGonder()
    {
        var bekleyenler = b.Hatalar.Bekleyenler();
        if (bekleyenler.Count == 0) return;
        try
        {
            var dizi = new JsonArray(bekleyenler
                .Take(20)
                .Select(x => (JsonNode)new JsonObject
                {
                    ["iz"] = x.Item1,
                    ["kaynak"] = x.Item2.Kaynak,
                    ["tur"] = x.Item2.Tur,
                    ["mesaj"] = x.Item2.Mesaj,
                    ["ayrinti"] = x.Item2.Ayrinti,
                    ["surum"] = x.Item2.Surum,
                    ["adet"] = x.Item2.Adet,
                })
                .ToArray());
            await Istek("hata_bildir", new Dictionary<string, string?> { ["hatalar"] = dizi.ToJsonString() });
            b.Hatalar.Gonderildi(bekleyenler.Take(20));
        }
        catch (OperationCanceledException) when (_kapat.IsCancellationRequested) { throw; }
        catch { /* ağ hatası — sonraki döngüde yeniden denenir */ }
    }

    /// <summary>
    /// Never throws: any failure, cancellation included, is only logged. The result object is
    /// serialized with RpcSabitleri.Json into the "sonuc" field.
    /// </summary>
    private async Task SonucGonder(string komutId, string durum, object sonuc)
    {
        try
        {
            await Istek("sonuc", new()
            {
                ["komut"] = komutId,
                ["durum"] = durum,
                ["sonuc"] = JsonSerializer.Serialize(sonuc, RpcSabitleri.Json),
            });
        }
        catch (Exception ex) { b.Logla("Merkeze komut sonucu gönderilemedi: " + ex.Message); }
    }

    /// <summary>
    /// merkezId identifies the delivery for reporting; the signed "id" inside the document
    /// identifies the command for replay checks.
    /// </summary>
    private async Task KomutIsle(string merkezId, string belge)
    {
        // Besides the signature, field "k" must equal this installation's number, so a command
        // addressed to another installation is rejected.
        var v = LisansDenetleyici.ImzaliOku(belge, KomutOneki);
        if (v is null || v.Value.GetProperty("k").GetString() != _no)
        {
            await SonucGonder(merkezId, "hata", new { sonuc = "Komutun imzası doğrulanamadı; uygulanmadı." });
            b.Logla("Merkezden imzası geçersiz bir komut geldi; yok sayıldı.");
            return;
        }

        var komutId = v.Value.GetProperty("id").GetString() ?? "";
        // "t" is Unix seconds, converted to local time for the age check.
        var tarih = DateTimeOffset.FromUnixTimeSeconds(v.Value.GetProperty("t").GetInt64()).LocalDateTime;
        // Commands older than 14 days or already in the processed list are refused.
        if (DateTime.Now - tarih > TimeSpan.FromDays(14) || await IslendiMi(komutId))
        {
            await SonucGonder(merkezId, "hata", new { sonuc = "Komut süresi geçmiş ya da daha önce uygulanmış." });
            return;
        }
        // Marked before running, so a command that fails or stops midway is not run again if
        // delivered again.
        await IslendiOlarakIsaretle(komutId);

        var tur = v.Value.GetProperty("tur").GetString();
        // Without "v", p is a default JsonElement whose kind is Undefined, so P returns null for
        // every name.
        var p = v.Value.TryGetProperty("v", out var pe) ? pe : default;
        // Any non-null value becomes its text, so int.TryParse works whether the value was sent as
        // "30" or 30.
        string? P(string ad) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(ad, out var e) && e.ValueKind != JsonValueKind.Null
            ? e.ToString() : null;

        try
        {
            switch (tur)
            {
                case "mesaj":
                    // The signed command id becomes the message id, so MesajEkle ignores a
                    // repeated announcement.
                    await MesajEkle(new MerkezMesaji
                    {
                        Id = komutId,
                        Baslik = P("baslik") ?? "CYTAREX",
                        Metin = P("metin") ?? "",
                        Tarih = DateTime.Now,
                    });
                    await SonucGonder(merkezId, "tamam", new { sonuc = "Duyuru kasaya iletildi." });
                    break;

                case "lisans":
                    // A missing key is passed as an empty string; Etkinlestir's message is used
                    // for the log, the inbox and the result.
                    var ld = await b.Lisans.Etkinlestir(P("anahtar") ?? "");
                    await Logla("Lisans uzaktan yüklendi", ld.Mesaj);
                    await MesajEkle(new MerkezMesaji { Id = komutId, Baslik = "Lisansınız güncellendi", Metin = ld.Mesaj, Tarih = DateTime.Now });
                    await SonucGonder(merkezId, "tamam", new { sonuc = ld.Mesaj });
                    break;

                case "oturum_iste":
                    // If a session is already open, the current end time is confirmed at once.
                    if (OturumAcik)
                    {
                        await SonucGonder(merkezId, "onaylandi", new { bitis = _oturumBitis, sonuc = "Oturum zaten açık." });
                        break;
                    }
                    // Minutes are clamped: 5 becomes 10, 300 becomes 240, and a missing or
                    // non-numeric value gives 60. An earlier pending request is replaced without
                    // an answer.
                    _istek = new DestekOturumIstegi
                    {
                        Id = merkezId,
                        Sebep = P("sebep"),
                        Tarih = DateTime.Now,
                        Dakika = int.TryParse(P("dakika"), out var d) ? Math.Clamp(d, 10, 240) : 60,
                    };
                    break; // sonuç müşterinin onayından sonra gider

                case "oturum_bitir":
                    // Replies "tamam" even when no session was open, since OturumuKapat then does
                    // nothing.
                    await OturumuKapat("CYTAREX oturumu bitirdi");
                    await SonucGonder(merkezId, "tamam", new { sonuc = "Destek oturumu kapatıldı." });
                    break;

                default:
                    // Oturum komutları — yalnız onaylı oturum süresince
                    if (!OturumAcik)
                    {
                        await SonucGonder(merkezId, "hata", new { sonuc = "Destek oturumu açık değil. Önce bağlanma isteği gönderin; müşteri onaylamalı." });
                        break;
                    }
                    // Each session command fills sonuc in the inner switch; it is logged and sent
                    // as "tamam" only after it completes.
                    object sonuc;
                    switch (tur)
                    {
                        case "ozet":
                            sonuc = await Ozet();
                            break;
                        case "islem_kaydi":
                            // 10 to 500 entries, default 100.
                            sonuc = await IslemKaydi(int.TryParse(P("adet"), out var islemAdet) ? Math.Clamp(islemAdet, 10, 500) : 100);
                            break;
                        case "kullanicilar":
                            sonuc = await b.Vt.Oku(async c =>
                                (await c.QueryAsync("SELECT Id, AdSoyad, KullaniciAdi, Aktif, SonGiris FROM Kullanici WHERE Silindi=0 ORDER BY Id")).ToList());
                            break;
                        case "sifre_sifirla":
                            // A non-numeric id throws FormatException, reported through the catch
                            // below with the "Kasada hata:" prefix; a missing id is passed as 0.
                            sonuc = await SifreSifirla(int.Parse(P("kullanici_id") ?? "0"), P("sifre") ?? "");
                            break;
                        case "kullanici_durum":
                            var kullaniciId = int.Parse(P("kullanici_id") ?? "0");
                            var aktifDeger = P("aktif");
                            // Only the exact texts "true", "True" or "1" activate; anything else,
                            // a missing value included, deactivates.
                            sonuc = await KullaniciDurum(kullaniciId, aktifDeger is "true" or "True" or "1");
                            break;
                        case "yedek_al":
                            sonuc = await YedekAl();
                            break;
                        case "yedek_indir":
                            sonuc = await YedekIndir(merkezId);
                            break;
                        case "ayarlar":
                            sonuc = await AyarlarGizli();
                            break;
                        case "ayar_kaydet":
                            // Passes the "ayarlar" object, or an Undefined element that AyarKaydet
                            // rejects.
                            sonuc = await AyarKaydet(p.ValueKind == JsonValueKind.Object && p.TryGetProperty("ayarlar", out var ayarlar) ? ayarlar : default);
                            break;
                        case "ciro_raporu":
                            // 1 to 366 days, default 30.
                            sonuc = await CiroRaporu(int.TryParse(P("gun"), out var gunSayisi) ? Math.Clamp(gunSayisi, 1, 366) : 30);
                            break;
                        case "satislar":
                            sonuc = await Satislar(int.TryParse(P("adet"), out var satisAdet) ? Math.Clamp(satisAdet, 10, 500) : 100);
                            break;
                        case "urunler":
                            // 10 to 1000 products, default 300; "ara" may be null.
                            sonuc = await Urunler(P("ara"), int.TryParse(P("adet"), out var urunAdet) ? Math.Clamp(urunAdet, 10, 1000) : 300);
                            break;
                        default:
                            // Thrown as IslemHatasi so the catch reports the text unchanged.
                            throw new IslemHatasi("Bu sürüm \"" + tur + "\" komutunu tanımıyor.");
                    }
                    // The audit entry is written only after success; refused or failed commands
                    // are not logged here.
                    await Logla("CYTAREX destek: " + tur, null);
                    await SonucGonder(merkezId, "tamam", sonuc);
                    break;
            }
        }
        catch (Exception ex)
        {
            // IslemHatasi messages pass through as they are; any other exception is prefixed with
            // "Kasada hata:".
            await SonucGonder(merkezId, "hata", new { sonuc = ex is IslemHatasi ? ex.Message : "Kasada hata: " + ex.Message });
        }
    }

    // ---------- Onaylı destek komutları ----------

    private async Task<object> Ozet()
    {
        // Today starts at local midnight; ciro7 starts six days earlier, so it covers seven
        // calendar days including today, e.g. from the 4th when today is the 10th.
        var bugun = DateTime.Today;
        var lisans = await b.Lisans.Durum(false);
        var ayar = await b.Ayarlar();
        return await b.Vt.Oku(async c =>
        {
            var firma = ayar.Firma.FirmaAdi;
            var surum = b.Surum;
            var lisansMesaji = lisans.Mesaj;
            // Durum=1 with Tur=1 selects completed sales, the same filter used by the reports
            // below.
            var satisAdeti = await c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@d", new { d = bugun });
            var ciro = await c.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@d", new { d = bugun });
            var ciro7 = await c.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@d", new { d = bugun.AddDays(-6) });
            var urunAdeti = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Urun WHERE Silindi=0");
            // Low stock counts only active, stock-tracked products that have a positive minimum.
            var azalan = await c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Urun WHERE Silindi=0 AND Aktif=1 AND StokTakibi=1 AND AsgariStok>0 AND Stok<=AsgariStok");
            var kullanici = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Kullanici WHERE Silindi=0");
            var kasalar = await c.QueryAsync("SELECT Ad, MakineAdi, SonGorulme FROM Kasa WHERE Aktif=1");
            // veri_mb is the database file size in MiB to one decimal, e.g. 5,242,880 bytes gives
            // 5.0.
            return new
            {
                firma,
                surum,
                lisans = lisansMesaji,
                satis_adeti = satisAdeti,
                ciro,
                ciro7,
                urun_adeti = urunAdeti,
                azalan_stok = azalan,
                kullanici,
                kasalar = kasalar.ToList(),
                son_yedek = YedekServisi.SonYedekZamani(b.YedekKlasoru),
                veri_mb = Math.Round(new FileInfo(Path.Combine(b.VeriKlasoru, "ixrira-kasa.db")).Length / 1048576.0, 1),
            };
        });
    }

    /// <summary>
    /// Newest first by Id; the LEFT JOIN keeps entries whose user no longer exists, with a null
    /// name.
    /// </summary>
    private Task<List<object>> IslemKaydi(int adet) => b.Vt.Oku(async c =>
        (await c.QueryAsync(
            "SELECT l.Tarih, k.AdSoyad AS Kullanici, l.Islem, l.Detay FROM IslemLogu l LEFT JOIN Kullanici k ON k.Id=l.KullaniciId ORDER BY l.Id DESC LIMIT @adet", new { adet }))
        .ToList());

    private async Task<object> SifreSifirla(int kullaniciId, string sifre)
    {
        // At least 4 characters, checked before any database access.
        if (sifre.Length < 4) throw new IslemHatasi("Yeni şifre en az 4 karakter olmalı.");
        // Deleted users are treated as not found.
        var ad = await b.Vt.Oku(c => c.ExecuteScalarAsync<string>(
            "SELECT AdSoyad FROM Kullanici WHERE Id=@kullaniciId AND Silindi=0", new { kullaniciId })) ?? throw new IslemHatasi("Kullanıcı bulunamadı.");
        // The password is stored as the output of SifreYardimci.Hashle.
        await b.Vt.Yaz((c, t) => c.ExecuteAsync(
            "UPDATE Kullanici SET SifreHash=@S WHERE Id=@kullaniciId", new { S = SifreYardimci.Hashle(sifre), kullaniciId }, t));
        await Logla("CYTAREX destek: şifre sıfırlandı", ad);
        return new { sonuc = ad + " kullanıcısının şifresi değiştirildi." };
    }

    private async Task<object> YedekAl()
    {
        // Tagged "destek"; only the name and size are returned, and the file stays on this
        // computer.
        var yedek = await YedekServisi.Yedekle(b, "destek");
        return new { sonuc = "Yedek alındı.", ad = yedek.Ad, boyut = yedek.Boyut };
    }

    /// <summary>Yedeği sıkıştırıp parçalar halinde (1,5 MB / istek) merkeze gönderir.</summary>
    private async Task<object> YedekIndir(string merkezId)
    {
        // A new backup is made for every call, compressed in memory and uploaded in chunks.
        var yedek = await YedekServisi.Yedekle(b, "destek");
        using var akis = new MemoryStream();
        // The leaveOpen argument set to true keeps akis usable after the gzip stream is disposed.
        // Disposal flushes the gzip footer, so ToArray must come after this block.
        await using (var gzip = new System.IO.Compression.GZipStream(akis, System.IO.Compression.CompressionLevel.SmallestSize, true))
        await using (var dosya = File.OpenRead(Path.Combine(b.YedekKlasoru, yedek.Ad)))
            await dosya.CopyToAsync(gzip);
        // Taken after the gzip block so the footer written on disposal is included.
        var sikistirilmis = akis.ToArray();
        const int parcaBoyu = 1_500_000;
        // Ceiling division: 3,200,000 bytes gives 3 chunks (1.5 MB, 1.5 MB, 0.2 MB); empty data
        // still gives 1 chunk.
        var adet = Math.Max(1, (sikistirilmis.Length + parcaBoyu - 1) / parcaBoyu);
        // The 150-chunk cap is 225,000,000 compressed bytes, checked before any upload.
        if (adet > 150) throw new IslemHatasi("Yedek çok büyük; uzaktan indirilemez. Müşterinin bilgisayarındaki yedek klasörünü kullanın.");
        for (var i = 0; i < adet; i++)
        {
            // The last chunk is shorter; with empty data the single chunk is empty.
            var parca = sikistirilmis.AsSpan(i * parcaBoyu, Math.Min(parcaBoyu, sikistirilmis.Length - i * parcaBoyu)).ToArray();
            // Chunks go in order, tied to merkezId by "komut"; a failure midway throws and the
            // command is reported as an error.
            await Istek("dosya_parca", new Dictionary<string, string?>
            {
                ["komut"] = merkezId,
                ["parca"] = i.ToString(),
                ["veri"] = Convert.ToBase64String(parca),
            });
        }
        // gonderilen is the compressed size, not the backup size.
        return new { sonuc = "Yedek gönderildi.", ad = yedek.Ad, boyut = yedek.Boyut, gonderilen = sikistirilmis.Length, parca = adet };
    }

    private async Task<object> KullaniciDurum(int kullaniciId, bool aktif)
    {
        var ad = await b.Vt.Oku(c => c.ExecuteScalarAsync<string>(
            "SELECT AdSoyad FROM Kullanici WHERE Id=@kullaniciId AND Silindi=0", new { kullaniciId })) ?? throw new IslemHatasi("Kullanıcı bulunamadı.");
        // Only when deactivating, at least one other active, non-deleted user must remain: with
        // two active users one can be deactivated, the last cannot.
        if (!aktif && await b.Vt.Oku(c => c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM Kullanici WHERE Silindi=0 AND Aktif=1 AND Id<>@kullaniciId", new { kullaniciId })) == 0)
            throw new IslemHatasi("Son aktif kullanıcı pasif yapılamaz.");
        await b.Vt.Yaz((c, t) => c.ExecuteAsync(
            "UPDATE Kullanici SET Aktif=@aktif WHERE Id=@kullaniciId", new { aktif = aktif ? 1 : 0, kullaniciId }, t));
        await Logla("CYTAREX destek: kullanıcı " + (aktif ? "aktif" : "pasif") + " yapıldı", ad);
        return new { sonuc = ad + " kullanıcısı " + (aktif ? "aktif" : "pasif") + " yapıldı." };
    }

    /// <summary>Gizli bilgiler (API anahtarı / GİB şifresi) merkeze gönderilmez.</summary>
    private async Task<GenelAyarlar> AyarlarGizli()
    {
        // The JSON round trip gives a separate copy, so clearing the secrets does not touch the
        // settings object returned by b.Ayarlar.
        var kopya = JsonSerializer.Deserialize<GenelAyarlar>(JsonSerializer.Serialize(await b.Ayarlar(), RpcSabitleri.Json), RpcSabitleri.Json)!;
        kopya.EBelge.Sifre = null;
        kopya.EBelge.ApiAnahtari = null;
        return kopya;
    }

    private async Task<object> AyarKaydet(JsonElement yeni)
    {
        // Anything other than a JSON object, including an Undefined element, is refused.
        if (yeni.ValueKind != JsonValueKind.Object) throw new IslemHatasi("Ayarlar okunamadı.");
        GenelAyarlar ayar;
        // Deserialization errors are wrapped so their text reaches the server.
        try { ayar = JsonSerializer.Deserialize<GenelAyarlar>(yeni, RpcSabitleri.Json) ?? throw new IslemHatasi("Ayarlar okunamadı."); }
        catch (JsonException ex) { throw new IslemHatasi("Ayarlar okunamadı: " + ex.Message); }
        // Firm name must not be blank and the scale code length must be 4, 5 or 6.
        if (string.IsNullOrWhiteSpace(ayar.Firma.FirmaAdi)) throw new IslemHatasi("Firma adı boş olamaz.");
        if (ayar.Terazi.UrunKoduUzunlugu is < 4 or > 6) throw new IslemHatasi("Terazi ürün kodu uzunluğu 4 ile 6 arasında olmalı.");
        // Gizli alanlar (şifre, API anahtarı) merkeze gitmediği için null gelir; eskisi korunur
        var eski = await b.Ayarlar();
        // Secrets arrive null because AyarlarGizli strips them; null is replaced by the stored
        // value, while a non-null value overwrites it.
        ayar.EBelge.Sifre ??= eski.EBelge.Sifre;
        ayar.EBelge.ApiAnahtari ??= eski.EBelge.ApiAnahtari;
        // The whole settings object is stored as one JSON row under key 'genel'.
        await b.Vt.Yaz((c, t) => c.ExecuteAsync(
            "INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('genel',@D)",
            new { D = JsonSerializer.Serialize(ayar, RpcSabitleri.Json) }, t));
        b.AyarlariYenile(); // ayarlar hemen devreye girsin
        await Logla("CYTAREX destek: ayarlar güncellendi", null);
        return new { sonuc = "Ayarlar kaydedildi. Kasalar ayarları birkaç saniye içinde yeniden okur." };
    }

    private Task<object> CiroRaporu(int gun)
    {
        // The start date makes the range end today: 30 days starts 29 days back, 1 day means today
        // only.
        var bas = DateTime.Today.AddDays(-(gun - 1));
        return b.Vt.Oku<object>(async c =>
        {
            // Days are grouped by the first 10 characters of Tarih and keyed by that text,
            // matching the yyyy-MM-dd keys built below.
            var gunluk = (await c.QueryAsync<(string Gun, long Fis, double Ciro)>(
                "SELECT substr(Tarih,1,10), COUNT(*), TOTAL(Toplam) FROM Satis WHERE Durum=1 AND Tur=1 " +
                "AND Tarih>=@bas GROUP BY substr(Tarih,1,10)", new { bas }))
                .ToDictionary(x => x.Gun);
            // One row of totals per payment method, zero where no sales exist.
            var odeme = await c.QueryFirstAsync<(double Nakit, double Kart, double Veresiye, double Havale, double YemekKarti)>(
                "SELECT COALESCE(SUM(Nakit),0), COALESCE(SUM(Kart),0), COALESCE(SUM(Veresiye),0), COALESCE(SUM(Havale),0), COALESCE(SUM(YemekKarti),0) " +
                "FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@bas", new { bas });
            // Returns (Tur=2) are summed separately and not subtracted from the revenue.
            var iade = await c.ExecuteScalarAsync<double>(
                "SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=2 AND Tarih>=@bas", new { bas });
            // Top 20 products by revenue, grouped by the name stored on the sale line.
            var urunler = (await c.QueryAsync(
                "SELECT ss.UrunAdi AS urun, ROUND(SUM(ss.Miktar),2) AS miktar, ROUND(SUM(ss.Tutar),2) AS tutar " +
                "FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId " +
                "WHERE s.Durum=1 AND s.Tur=1 AND s.Tarih>=@bas GROUP BY ss.UrunAdi ORDER BY SUM(ss.Tutar) DESC LIMIT 20",
                new { bas }))
                .ToList();
            // One entry per day, oldest first, with zeros for days without sales, so the list
            // always has gun entries and its last entry is today.
            var liste = Enumerable.Range(0, gun).Select(i => bas.AddDays(i).ToString("yyyy-MM-dd"))
                .Select(d => new
                {
                    gun = d,
                    fis = gunluk.TryGetValue(d, out var x) ? x.Fis : 0L,
                    ciro = Math.Round(gunluk.TryGetValue(d, out var y) ? y.Ciro : 0, 2),
                }).ToList();
            // Totals add up the already rounded daily figures.
            var toplamCiro = liste.Sum(x => x.ciro);
            var toplamFis = liste.Sum(x => x.fis);
            // The average ticket divides revenue by ticket count, e.g. 1,000 over 40 gives 25.00,
            // and is 0 when there are no tickets.
            return new
            {
                donem = $"{bas:dd.MM.yyyy} – {DateTime.Today:dd.MM.yyyy}",
                toplam_ciro = Math.Round(toplamCiro, 2),
                toplam_fis = toplamFis,
                ortalama_fis = toplamFis > 0 ? Math.Round(toplamCiro / toplamFis, 2) : 0d,
                iade_toplam = Math.Round(iade, 2),
                bugun = liste.Last().ciro,
                gunluk = liste,
                odemeler = new[]
                {
                    new { odeme = "Nakit", tutar = odeme.Nakit },
                    new { odeme = "Kart", tutar = odeme.Kart },
                    new { odeme = "Veresiye", tutar = odeme.Veresiye },
                    new { odeme = "Havale", tutar = odeme.Havale },
                    new { odeme = "Yemek kartı", tutar = odeme.YemekKarti },
                },
                urunler,
            };
        });
    }

    /// <summary>Son satış ve iadelerin listesi.</summary>
    private Task<List<object>> Satislar(int adet) => b.Vt.Oku(async c =>
        (await c.QueryAsync(
            "SELECT s.FisNo, s.Tarih, CASE s.Tur WHEN 1 THEN 'Satış' ELSE 'İade' END AS Tur, CASE s.Durum WHEN 1 THEN 'Tamam' ELSE 'İptal' END AS Durum,\n" +
            "       ROUND(s.Toplam,2) AS Toplam, ROUND(s.Nakit,2) AS Nakit, ROUND(s.Kart,2) AS Kart, ROUND(s.Veresiye,2) AS Veresiye, k.AdSoyad AS Kullanici, ka.Ad AS Kasa\n" +
            "FROM Satis s LEFT JOIN Kullanici k ON k.Id=s.KullaniciId LEFT JOIN Kasa ka ON ka.Id=s.KasaId\n" +
            "ORDER BY s.Id DESC LIMIT @adet", new { adet })).ToList());

    /// <summary>
    /// Each search word adds an AND clause, so every word must appear in the search text or the
    /// barcode.
    /// </summary>
    private Task<object> Urunler(string? ara, int adet) => b.Vt.Oku<object>(async c =>
    {
        var p = new DynamicParameters(new { adet });
        var where = new System.Text.StringBuilder();
        // The search text is normalized by Metin.Normal and split on spaces; an empty search adds
        // no clause.
        var kelimeler = Metin.Normal(ara ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < kelimeler.Length; i++)
        {
            where.Append($" AND (u.AramaMetni LIKE @k{i} OR u.Barkod LIKE @k{i})");
            // Words are bound as parameters k0, k1 and so on, wrapped in %; only the placeholder
            // names are built into the SQL.
            p.Add($"k{i}", "%" + kelimeler[i] + "%");
        }
        var urunler = (await c.QueryAsync(
            "SELECT u.Barkod, u.Ad, g.Ad AS Grup, ROUND(u.SatisFiyati1,2) AS Fiyat, ROUND(u.AlisFiyati,2) AS Alis, u.Stok, u.AsgariStok,\n" +
            "       CASE u.Aktif WHEN 1 THEN 'Evet' ELSE 'Hayır' END AS Aktif\n" +
            "FROM Urun u LEFT JOIN Tanim g ON g.Id=u.GrupId\n" +
            "WHERE u.Silindi=0" + where + "\n" +
            "ORDER BY u.Ad LIMIT @adet", p)).ToList();
        // toplam counts all non-deleted products whatever the filter, so gosterilen can be smaller
        // because of the filter or the limit.
        var toplam = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Urun WHERE Silindi=0");
        return new { toplam, gosterilen = urunler.Count, urunler };
    });

    /// <summary>
    /// The audit entry carries no user id; its time comes from Vt.Simdi.
    /// </summary>
    private Task Logla(string islem, string? detay) => b.Vt.Yaz((c, t) => c.ExecuteAsync(
        "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,@I,@D)", new { T = Vt.Simdi(), I = islem, D = detay }, t));

    // ---------- Oturum isteği: müşteri onayı ----------

    public async Task OturumYanitla(string istekId, bool izin, string kullanici)
    {
        // The id must match the pending request, so a stale or repeated answer is refused.
        if (_istek is null || _istek.Id != istekId) throw new IslemHatasi("Bu bağlanma isteği artık geçerli değil.");
        var istek = _istek;
        // Cleared before any await, so the loop's 10-minute check cannot also reject the same
        // request.
        _istek = null;

        if (!izin)
        {
            await Logla("CYTAREX destek bağlantısı reddedildi", kullanici);
            await SonucGonder(istek.Id, "reddedildi", new { sonuc = kullanici + " bağlantıyı reddetti." });
            return;
        }

        // The session ends the clamped number of minutes after approval, e.g. 60 minutes from now.
        _oturumBitis = DateTime.Now.AddMinutes(istek.Dakika);
        _oturumKomutId = istek.Id;
        await Logla("CYTAREX destek bağlantısına izin verildi", $"{kullanici} — {istek.Dakika} dakika");
        await SonucGonder(istek.Id, "onaylandi", new { bitis = _oturumBitis, sonuc = $"{kullanici} {istek.Dakika} dakikalık destek oturumunu onayladı." });
        // Wakes the loop so the next poll runs at once and the 4 s interval takes effect.
        _uyandir.Release();
    }

    /// <summary>
    /// Lets a panel user end the session; the user's name becomes the reason.
    /// </summary>
    public Task OturumuBitir(string kullanici) => OturumuKapat(kullanici + " oturumu bitirdi");

    private async Task OturumuKapat(string neden)
    {
        // Does nothing without a session; the end time is cleared before the awaits so no second
        // close follows.
        if (_oturumBitis is null) return;
        _oturumBitis = null;
        await Logla("CYTAREX destek oturumu kapandı", neden);
        // The "kapandi" result goes to the command that opened the session.
        if (_oturumKomutId is not null)
            await SonucGonder(_oturumKomutId, "kapandi", new { sonuc = "Destek oturumu kapandı: " + neden });
        _oturumKomutId = null;
    }

    // ---------- Panel için durum ----------

    public async Task<DestekDurumu> Durum() => new()
    {
        Etkin = true,
        Bagli = _bagli,
        SonBaglanti = _sonBaglanti,
        Hata = _hata,
        OkunmamisYanit = _okunmamis,
        BekleyenIstek = _istek,
        OturumBitis = OturumAcik ? _oturumBitis : null,
        Mesajlar = (await Mesajlar()).Where(m => !m.Okundu).ToList(),
    };

    // ---------- Merkez mesajları (panelde okutulur) ----------

    private async Task<List<MerkezMesaji>> Mesajlar()
    {
        // Messages are stored as one JSON list in Ayar; no row gives an empty list.
        var n = await AyarOku("merkez_mesajlar");
        return n is null ? [] : JsonSerializer.Deserialize<List<MerkezMesaji>>(n, RpcSabitleri.Json) ?? [];
    }

    internal async Task MesajEkle(MerkezMesaji m)
    {
        var liste = await Mesajlar();
        // A repeated id is ignored, so a message delivered twice appears once.
        if (liste.Any(x => x.Id == m.Id)) return;
        // Newest first; only 50 are kept, so the oldest are dropped.
        liste.Insert(0, m);
        await AyarYaz("merkez_mesajlar", JsonSerializer.Serialize(liste.Take(50).ToList(), RpcSabitleri.Json));
    }

    public async Task MesajOkundu(string id)
    {
        var liste = await Mesajlar();
        // Marks every entry with that id; an unknown id changes nothing but the list is still
        // written back.
        foreach (var m in liste.Where(m => m.Id == id)) m.Okundu = true;
        await AyarYaz("merkez_mesajlar", JsonSerializer.Serialize(liste, RpcSabitleri.Json));
    }

    /// <summary>
    /// Linear search through at most 500 stored ids.
    /// </summary>
    private async Task<bool> IslendiMi(string id) => (await IslenenKomutlar()).Contains(id);

    private async Task<List<string>> IslenenKomutlar()
    {
        var n = await AyarOku("merkez_islenen");
        // Read with default serializer options, matching the write in IslendiOlarakIsaretle.
        return n is null ? [] : JsonSerializer.Deserialize<List<string>>(n) ?? [];
    }

    private async Task IslendiOlarakIsaretle(string id)
    {
        var liste = await IslenenKomutlar();
        liste.Add(id);
        // Keeps the newest 500 ids; for an id that has dropped out, only the 14-day age check
        // still blocks a replay.
        await AyarYaz("merkez_islenen", JsonSerializer.Serialize(liste.TakeLast(500).ToList()));
    }

    /// <summary>
    /// A missing or unparseable date becomes DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime Tarih(JsonNode? n) =>
        DateTime.TryParse(n?.ToString(), out var d) ? d : DateTime.MinValue;

    /// <summary>
    /// "id" is required; the status defaults to "acik" and Okunmamis is true only for a count above
    /// zero, a missing count included as false.
    /// </summary>
    private static DestekTalebi TalepOku(JsonNode t) => new()
    {
        Id = t["id"]!.GetValue<int>(),
        Konu = t["konu"]?.ToString() ?? "",
        Kategori = t["kategori"]?.ToString() ?? "",
        Durum = t["durum"]?.ToString() ?? "acik",
        Olusturma = Tarih(t["olusturma"]),
        Guncelleme = Tarih(t["guncelleme"]),
        Okunmamis = t["okunmamis"]?.GetValue<int>() > 0,
    };

    public async Task<List<DestekTalebi>> Talepler()
    {
        var n = await Istek("taleplerim", new());
        // A reply without a "talepler" array gives an empty list.
        return (n["talepler"] as JsonArray ?? new JsonArray()).Select(t => TalepOku(t!)).ToList();
    }

    public async Task<DestekTalebi> Talep(int id)
    {
        var n = await Istek("talep", new() { ["id"] = id.ToString() });
        var talep = TalepOku(n["talep"]!);
        // Messages without an author default to "musteri"; a missing attachment name stays null.
        talep.Mesajlar = (n["talep"]!["mesajlar"] as JsonArray ?? new JsonArray()).Select(m => new DestekMesaji
        {
            Id = m!["id"]!.GetValue<int>(),
            Yazan = m["yazan"]?.ToString() ?? "musteri",
            Ad = m["ad"]?.ToString() ?? "",
            Metin = m["metin"]?.ToString() ?? "",
            Tarih = Tarih(m["tarih"]),
            EkAdi = m["ek_adi"]?.ToString(),
        }).ToList();
        _uyandir.Release(); // görüntülendi → merkezde "görüldü" işareti (hızlı yokla)
        return talep;
    }

    public async Task<int> TalepAc(YeniDestekTalebi t, string kullanici)
    {
        // The attachment is sent as Base64 only when non-empty; the sender name carries the firm
        // name in parentheses.
        var n = await Istek("talep_ac", new()
        {
            ["konu"] = t.Konu, ["kategori"] = t.Kategori, ["metin"] = t.Metin,
            ["ad"] = kullanici + " (" + (await b.Ayarlar()).Firma.FirmaAdi + ")",
            ["ek"] = t.Ek is { Length: > 0 } bt ? Convert.ToBase64String(bt) : null,
            ["ek_adi"] = t.EkAdi,
        });
        // The new ticket's id comes from the reply; a missing id throws.
        return n["id"]!.GetValue<int>();
    }

    /// <summary>
    /// Same attachment rule as TalepAc; the reply content is not used.
    /// </summary>
    public Task Yanitla(int talepId, string metin, byte[]? ek, string? ekAdi, string kullanici) =>
        Istek("talep_yanit", new()
        {
            ["id"] = talepId.ToString(), ["metin"] = metin, ["ad"] = kullanici,
            ["ek"] = ek is { Length: > 0 } bt ? Convert.ToBase64String(bt) : null,
            ["ek_adi"] = ekAdi,
        });

    public Task TalepKapat(int talepId) =>
        Istek("talep_kapat", new() { ["id"] = talepId.ToString() });

    /// <summary>
    /// The attachment arrives as Base64 in "veri"; a missing field throws.
    /// </summary>
    public async Task<byte[]> Ek(int mesajId)
    {
        var n = await Istek("ek", new() { ["mesaj"] = mesajId.ToString() });
        return Convert.FromBase64String(n["veri"]!.GetValue<string>());
    }

    // ---------- Ayar deposu (genel tablo) ----------

    private Task<string?> AyarOku(string anahtar) =>
        b.Vt.Oku(c => c.ExecuteScalarAsync<string?>("SELECT Deger FROM Ayar WHERE Anahtar=@anahtar", new { anahtar }));

    /// <summary>
    /// A null value deletes the key; otherwise the row is inserted or replaced.
    /// </summary>
    private Task AyarYaz(string anahtar, string? deger) => b.Vt.Yaz((c, t) =>
        deger is null
            ? c.ExecuteAsync("DELETE FROM Ayar WHERE Anahtar=@anahtar", new { anahtar }, t)
            : c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES(@anahtar,@deger)", new { anahtar, deger }, t));

    /// <summary>
    /// The session is closed first, while HTTP still works, so its "kapandi" result can be sent;
    /// then the loop is cancelled and awaited.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (OturumAcik) await OturumuKapat("program kapandı");
        _kapat.Cancel();
        // Waits at most 3 s; a timeout or a loop exception is ignored so the client is always
        // disposed.
        if (_dongu is not null) try { await _dongu.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        _http.Dispose();
    }
}
