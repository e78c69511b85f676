/*
 * Runs a multi-branch business in which one installation acts as head office and the others as
 * branches, all exchanging data through the central server reached via the Merkez client. Public
 * methods set up a chain, issue and approve join codes, remove branches, leave the chain, and
 * recover the head-office keys from an escrow copy. The setup, join, leave and recovery methods
 * and the background round all take one semaphore, so they run one at a time. All chain state sits
 * in one JSON settings row that AyarOku reads and AyarYaz replaces whole, with keys stored in
 * protected form. A timer-driven round refreshes membership, pulls and decrypts incoming packets
 * and sends daily sales summaries, which the head office stores per branch in SubeGunOzeti and
 * turns into a comparison report.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Merkez;
using IxriRa.Kasa.Sunucu.Servisler;
using IxriRa.Kasa.Sunucu.Veri;
using Microsoft.Data.Sqlite;
using Dapper;

namespace IxriRa.Kasa.Sunucu.Zincir;

/// <summary>
/// Şube zinciri (çok şubeli işletme) yöneticisi. Genel merkez ile şubeler, merkez sunucusu
/// üzerinden şifreli paketlerle haberleşir; şubeler günlük özetlerini genel merkeze gönderir.
/// Kurulum, katılım, çıkarma, ayrılma, kurtarma ve şube raporu buradadır.
/// </summary>
public sealed partial class ZincirYoneticisi : IDisposable
{
    /// <summary>
    /// Key of the Ayar table row that holds the whole serialized settings object; AyarOku and
    /// AyarYaz both address that row through it.
    /// </summary>
    private const string AyarAnahtari = "zincir";
    /// <summary>
    /// Branch limit used when the license reports none; SubeSiniri falls back to it.
    /// </summary>
    public const int VarsayilanSubeSiniri = 2;

    /// <summary>
    /// Written as the "v" field of every outgoing envelope built in PaketGonder.
    /// </summary>
    private const int ZarfSurumu = 1;

    /// <summary>
    /// Minimum spacing between two same-day summary sends when the round is not forced and today's
    /// figures have changed.
    /// </summary>
    private static readonly TimeSpan OzetAraligi = TimeSpan.FromMinutes(15);
    /// <summary>
    /// UyeleriYenile skips the server call if the last membership refresh is newer than this,
    /// unless it is forced.
    /// </summary>
    private static readonly TimeSpan UyeAraligi = TimeSpan.FromMinutes(5);

    private readonly SunucuBaglami _baglam;
    /// <summary>
    /// Single-slot semaphore that serializes the setup, join, leave and recovery operations with
    /// the background round.
    /// </summary>
    private readonly SemaphoreSlim _kilit;
    private Timer? _zaman;
    /// <summary>
    /// Set at the end of each successful member round and reported by Durum as the last sync time.
    /// </summary>
    private DateTime? _sonEsitleme;
    /// <summary>
    /// Last background error message shown by Durum; cleared at the start of each round for a chain
    /// member.
    /// </summary>
    private string? _hata;
    /// <summary>
    /// Time of the last membership refresh; MinValue makes the first round always refresh.
    /// </summary>
    private DateTime _sonUyeYenileme = DateTime.MinValue;
    /// <summary>
    /// Time of the last summary send; with _sonOzetIzi it throttles OzetleriGonder.
    /// </summary>
    private DateTime _sonOzet = DateTime.MinValue;
    /// <summary>
    /// Throttles background error logging to one entry per 30 minutes.
    /// </summary>
    private DateTime _sonHataLog = DateTime.MinValue;
    /// <summary>
    /// Serialized copy of today's summary as last sent; an identical new one is not resent on later
    /// same-day rounds. Starts null, so the first summary is never skipped as a repeat.
    /// </summary>
    private string? _sonOzetIzi;

    /// <summary>Uyandırma turu sürerken yenisinin başlatılmaması için.</summary>
    private int _uyandirildi;

    public ZincirYoneticisi(SunucuBaglami b)
    {
        _baglam = b;
        _kilit = new SemaphoreSlim(1, 1);
        _sonOzetIzi = null;
    }

    /// <summary>Arka plan eşitlemesini başlatır (20 sn sonra, ardından dakikada bir).</summary>
    public void Baslat()
    {
        // The callback discards the task; Tur catches its own errors and tries the lock with zero
        // wait, so a tick that overlaps a running operation is simply skipped.
        _zaman = new Timer(
            a => _ = Tur(false),
            null,
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(60));
    }

    /// <summary>Arayüz bir zincir ekranı açtığında bir sonraki turu hemen koşturur.</summary>
    public void Uyandir()
    {
        // Exchange returns the previous value, so only the caller that flips 0 to 1 starts a
        // round; later calls return until the flag is reset.
        if (Interlocked.Exchange(ref _uyandirildi, 1) == 1) return; // ayakta zaten bir istek var
        // The finally clears the flag even if Tur throws, so a failed round does not block later
        // wake-ups.
        _ = Task.Run(async () =>
        {
            try { await Tur(false); }
            finally { Interlocked.Exchange(ref _uyandirildi, 0); }
        });
    }

    public void Dispose()
    {
        // Stops only the timer; a round already running is left to finish on its own.
        _zaman?.Dispose();
    }

    // ------------ Ayar / kapı ------------

    private sealed class Ayar
    {
        /// <summary>
        /// Settings object persisted as one JSON document; a fresh instance with default values
        /// means no chain and no pending request.
        /// </summary>
        public ZincirRolu Rol { get; set; }
        public string? ZincirId { get; set; }
        public string? ZincirAdi { get; set; }
        public string? SubeKodu { get; set; }
        public string? SubeAdi { get; set; }
        public bool MerkezSatisYapar { get; set; }
        /// <summary>Genel merkezin imza açık anahtarı (base64).</summary>
        public string? GmAcik { get; set; }
        /// <summary>Zincirin ortak şifreleme anahtarı (korumayla saklanır).</summary>
        public string? Anahtar { get; set; }
        /// <summary>Genel merkez imza özel anahtarı (korumayla saklanır; yalnız genel merkezde).</summary>
        public string? GmOzel { get; set; }

        /// <summary>Katılım isteği gönderilmiş ama henüz onaylanmamış şube.</summary>
        public Katilim? Katilim { get; set; }
        /// <summary>
        /// Message describing how the last membership ended; the reset writes a new Ayar holding
        /// only this field, so it survives the reset.
        /// </summary>
        public string? SonDurum { get; set; }
        /// <summary>
        /// Date in yyyy-MM-dd form of the day on which the full seven-day summary was last sent.
        /// </summary>
        public string? SonTamGonderim { get; set; }
    }

    /// <summary>Şubenin genel merkeze gönderdiği katılım isteği.</summary>
    private sealed class Katilim
    {
        /// <summary>
        /// The eight-character join code as cleaned by KatilimKoduTemizle; KatilimKontrol sends it
        /// to the server to ask for the answer.
        /// </summary>
        public string Kod { get; set; } = "";
        public string ZincirId { get; set; } = "";
        public string ZincirAdi { get; set; } = "";
        public string SubeKodu { get; set; } = "";
        public string SubeAdi { get; set; } = "";
        public string GmAcik { get; set; } = "";
        public string SubeAcik { get; set; } = "";
        /// <summary>
        /// Branch private key in protected form; KatilimKontrol unprotects it only to open the head
        /// office's answer.
        /// </summary>
        public string SubeOzel { get; set; } = "";
        /// <summary>
        /// Tur polls the server only while this is "istek"; KatilimKontrol sets "reddedildi" or
        /// "hata", which stops polling.
        /// </summary>
        public string Durum { get; set; } = "istek";
        public string? Mesaj { get; set; }
        /// <summary>
        /// Local time at which the request was sent, shown on the status screen.
        /// </summary>
        public DateTime Zaman { get; set; }
    }

    private sealed class GunOzeti
    {
        /// <summary>
        /// One day's figures; Hesapla fills the sales columns through Dapper's alias mapping and
        /// takes Kar, Gider and Gelir from the report service.
        /// </summary>
        public DateTime Gun { get; set; }
        public decimal Ciro { get; set; }
        public decimal Iade { get; set; }
        public decimal Kar { get; set; }
        public int FisSayisi { get; set; }
        public int IadeFis { get; set; }
        public decimal Iskonto { get; set; }
        public int IptalAdet { get; set; }
        public decimal IptalTutar { get; set; }
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Diger { get; set; }
        public decimal Gider { get; set; }
        public decimal Gelir { get; set; }
    }

    private sealed class Toplam
    {
        /// <summary>
        /// Per-branch revenue and profit totals for the comparison period in Rapor.
        /// </summary>
        public string Kod { get; set; } = "";
        public decimal Ciro { get; set; }
        public decimal Kar { get; set; }
    }

    private async Task<Ayar> AyarOku()
    {
        // A missing row or malformed JSON yields a fresh Ayar with default values rather than an
        // error.
        var json = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>(
            "SELECT Deger FROM Ayar WHERE Anahtar=@AyarAnahtari", new { AyarAnahtari }));
        if (json == null) return new Ayar();
        try { return JsonSerializer.Deserialize<Ayar>(json) ?? new Ayar(); }
        catch (JsonException) { return new Ayar(); }
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites the whole document, so callers must pass a complete object;
    /// writing a new Ayar drops every field not set on it.
    /// </summary>
    private Task AyarYaz(Ayar a) => _baglam.Vt.Yaz((c, t) => c.ExecuteAsync(
        "INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES(@AyarAnahtari,@d)",
        new { AyarAnahtari, d = JsonSerializer.Serialize(a) },
        t));

    /// <summary>
    /// Requires Anahtar to be set, which holds only for a chain member; returns the raw chain key
    /// bytes.
    /// </summary>
    private static byte[] ZincirAnahtari(Ayar a) => ZincirKripto.KorumayiAc(a.Anahtar!);

    /// <summary>
    /// Head office only; returns the unprotected private key as base64 because the ZincirKripto
    /// calls here take it in that form.
    /// </summary>
    private static string GmOzelAnahtar(Ayar a) =>
        Convert.ToBase64String(ZincirKripto.KorumayiAc(a.GmOzel!));

    /// <summary>
    /// Throws the user-facing error when the central-server connection is absent, so every Istek
    /// fails early in that case.
    /// </summary>
    private MerkezIstemcisi M => _baglam.Merkez
        ?? throw new IslemHatasi("CYTAREX merkez bağlantısı kapalı. Şube zinciri için ana kasanın internete bağlı olması gerekir.");

    /// <summary>
    /// Network failures and timeouts become IslemHatasi with a connection message; other
    /// exceptions, such as MerkezHatasi carrying codes like "zincir_yok" or "paket_yok", pass
    /// through for callers to inspect.
    /// </summary>
    private async Task<JsonNode> Istek(string islem, Dictionary<string, string?> alanlar)
    {
        try
        {
            return await M.Istek(islem, alanlar, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new IslemHatasi("CYTAREX merkezine ulaşılamadı. İnternet bağlantısını kontrol edin.");
        }
    }

    /// <summary>
    /// User and till IDs come from the current session and are null when no session exists, as in
    /// the background round.
    /// </summary>
    private Task Logla(string islem, string? detay) => _baglam.Vt.Yaz((c, t) => c.ExecuteAsync(
        "INSERT INTO IslemLogu(Tarih,KullaniciId,KasaId,Islem,Detay) VALUES(@T,@K,@Ka,@I,@D)",
        new
        {
            T = Vt.Simdi(), K = OturumBaglami.Mevcut?.KullaniciId,
            Ka = OturumBaglami.Mevcut?.KasaId, I = islem, D = detay
        },
        t));

    /// <summary>
    /// A null branch limit on the license becomes the default of 2.
    /// </summary>
    private static int SubeSiniri(LisansDurum l) => l.SubeSiniri ?? VarsayilanSubeSiniri;
    /// <summary>
    /// A limit of zero or less means unlimited; with limit 2, two active branches is full and one
    /// is not.
    /// </summary>
    private static bool SinirDolu(int sinir, int mevcut) => sinir > 0 && mevcut >= sinir;

    /// <summary>
    /// Adds the stored license text under "lisans" to the same dictionary and returns it, for
    /// requests the server checks against the license.
    /// </summary>
    private async Task<Dictionary<string, string?>> Lisansli(Dictionary<string, string?> alanlar)
    {
        alanlar["lisans"] = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>(
            "SELECT Deger FROM Ayar WHERE Anahtar='lisans'"));
        return alanlar;
    }

    private static string SinirMesaji(int sinir) =>
        $"Lisansınız genel merkeze en fazla {sinir} şube bağlamaya izin veriyor. Daha fazla şube için CYTAREX ile iletişime geçin.";

    // Zincir kurmak, zincire katılmak ve kurtarmak için geçerli bir lisans ya da deneme süresi gerekir.
    private async Task<LisansDurum> LisansDenetle()
    {
        // Cancelled licenses and expired demo or paid periods are rejected with the license's own
        // message appended.
        var l = await _baglam.Lisans.Durum(false);
        if (l.Iptal || l.Tur == LisansTuru.DemoBitti || l.Tur == LisansTuru.SuresiDoldu)
            throw new IslemHatasi("Şube zinciri için geçerli bir lisans ya da deneme süresi gerekir. " + l.Mesaj);
        return l;
    }

    // Şube kodu 1-6 harf/rakam.
    [GeneratedRegex("^[A-Z0-9]{1,6}$")]
    private static partial Regex SubeKoduDeseni();

    /// <summary>
    /// Trims and uppercases before matching, so " 2a " becomes "2A"; "ABCDEFG" fails for being
    /// seven characters.
    /// </summary>
    private static string SubeKoduTemizle(string? kod)
    {
        var k = (kod ?? "").Trim().ToUpperInvariant();
        if (!SubeKoduDeseni().IsMatch(k))
            throw new IslemHatasi("Şube kodu 1-6 harf ya da rakam olmalı (ör. 02).");
        return k;
    }

    // Katılım kodu 8 karakter; harf ve rakam dışındakiler atılır.
    private static string KatilimKoduTemizle(string? kod)
    {
        // Keeps only letters and digits after uppercasing, so "abcd-1234" becomes "ABCD1234"; any
        // other resulting length is rejected.
        var k = new string((kod ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (k.Length != 8)
            throw new IslemHatasi("Katılım kodu 8 karakterdir. Genel merkezin ekranındaki kodu eksiksiz yazın.");
        return k;
    }

    /// <summary>
    /// Returns null when the node is missing or its text does not parse as a date.
    /// </summary>
    private static DateTime? Tarih(JsonNode? n) =>
        DateTime.TryParse(n?.ToString(), out var d) ? d : null;

    /// <summary>
    /// Converts Unix seconds to local time; a missing or non-numeric value becomes
    /// DateTime.MinValue.
    /// </summary>
    private static DateTime Unix(JsonNode? n) =>
        long.TryParse(n?.ToString(), out var u)
        ? DateTimeOffset.FromUnixTimeSeconds(u).LocalDateTime
        : DateTime.MinValue;

    // ------------ Durum ekranı ------------

    public async Task<ZincirDurumu> Durum(bool davetlerle = true)
    {
        // Reads settings fresh each call and asks the license service for the branch limit; it
        // does not take the semaphore.
        var a = await AyarOku();
        var d = new ZincirDurumu
        {
            Rol = a.Rol,
            ZincirId = a.ZincirId,
            ZincirAdi = a.ZincirAdi,
            SubeKodu = a.SubeKodu,
            SubeAdi = a.SubeAdi,
            MerkezSatisYapar = a.MerkezSatisYapar,
            MerkezAcik = _baglam.Merkez != null,
            SonEsitleme = _sonEsitleme,
            Hata = _hata,
            SubeSiniri = SubeSiniri(await _baglam.Lisans.Durum(false)),
            SonDurum = a.SonDurum
        };

        // For a pending request the verification number is built from the branch and head-office
        // public keys so both screens can show the same number for comparison.
        if (a.Katilim is { } k)
        {
            d.Katilim = new KatilimBeklemesi
            {
                Kod = k.Kod,
                ZincirAdi = k.ZincirAdi,
                SubeKodu = k.SubeKodu,
                SubeAdi = k.SubeAdi,
                Durum = k.Durum,
                Mesaj = k.Mesaj,
                Zaman = k.Zaman,
                DogrulamaNo = ZincirKripto.DogrulamaNumarasi(k.SubeAcik, k.GmAcik)
            };
        }

        // The branch list is loaded only while this installation is in a chain.
        if (a.Rol != ZincirRolu.Yok)
            d.Subeler = await Subeler(a);

        // Invitations are fetched only on a connected head office; a failure here does not fail
        // the status call, and ??= keeps any earlier round error in place.
        if (a.Rol == ZincirRolu.GenelMerkez && davetlerle && _baglam.Merkez != null)
        {
            try { d.Davetler = (await DavetleriAl()).Select(x => x.Item1).ToList(); }
            catch (Exception ex) { d.Hata ??= ex is IslemHatasi ? ex.Message : "Katılım istekleri alınamadı."; }
        }
        return d;
    }

    private async Task<List<SubeBilgi>> Subeler(Ayar a)
    {
        // Lists only active rows; branches without a summary row for today show 0 revenue and 0
        // receipts, and the head office row sorts first because Merkez DESC orders 1 before 0.
        var liste = (await _baglam.Vt.Oku(c => c.QueryAsync<SubeBilgi>(
            """
            SELECT s.Kod, s.Ad, s.Merkez, s.Aktif, s.Katilma, s.SonGorulme, s.SonOzet, s.BekleyenPaket AS BekleyenPaket,
                   COALESCE(g.Ciro,0) AS BugunCiro, COALESCE(g.FisSayisi,0) AS BugunFis
            FROM Sube s LEFT JOIN SubeGunOzeti g ON g.SubeKod=s.Kod AND g.Gun=@bugun
            WHERE s.Aktif=1 ORDER BY s.Merkez DESC, s.Kod
            """, new { bugun = DateTime.Today.ToString("yyyy-MM-dd") }))).ToList();
        // Marks the row whose code matches this installation's own branch code.
        foreach (var s in liste) s.Ben = s.Kod == a.SubeKodu;
        return liste;
    }

    // ------------ Genel merkezde katılım istekleri ------------

    /// <summary>Genel merkezin katılım kodları ve gelen istekler (şubenin açık anahtarıyla birlikte).</summary>
    private async Task<List<(SubeDaveti Davet, string? SubeAcik)>> DavetleriAl()
    {
        // Settings are read after the server call to get the head office public key for
        // verification numbers; an entry without a status counts as "bekliyor".
        var yanit = await Istek("zincir_istekler", new());
        var a = await AyarOku();
        var liste = yanit["davetler"] as JsonArray ?? new JsonArray();
        return liste.OfType<JsonObject>().Select(x =>
        {
            var subeAcik = x["sube_acik"]?.ToString();
            var durum = x["durum"]?.ToString() ?? "bekliyor";
            // The branch public key is returned beside each invite because KatilimiOnayla needs it
            // to encrypt the approval.
            return (new SubeDaveti
            {
                Kod = x["kod"]?.ToString() ?? "",
                SubeKodu = x["sube_kodu"]?.ToString() ?? "",
                SubeAdi = x["ad"]?.ToString() ?? "",
                Bitis = Unix(x["bitis"]),
                Durum = durum,
                // İstek gelmiş kodlar için iki tarafta karşılaştırılacak doğrulama numarası.
                DogrulamaNo = durum == "istek" && subeAcik != null && a.GmAcik != null
                    ? ZincirKripto.DogrulamaNumarasi(subeAcik, a.GmAcik) : null
            }, subeAcik);
        }).ToList();
    }

    // ------------ Canlı zincir bilgisi ------------

    /// <summary>Zincir durumu özeti; zincirde değilse null. Genel merkezde şubelerin bugünkü
    /// cirosu da eklenir.</summary>
    public async Task<JsonObject?> CanliBilgi()
    {
        // Returns null outside a chain; the branch count excludes the head office row.
        var a = await AyarOku();
        if (a.Rol == ZincirRolu.Yok) return null;
        var subeSayisi = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM Sube WHERE Aktif=1 AND Merkez=0"));
        var d = new JsonObject
        {
            ["rol"] = a.Rol == ZincirRolu.GenelMerkez ? "merkez" : "sube",
            ["ad"] = a.ZincirAdi,
            ["sube_kodu"] = a.SubeKodu,
            ["sube_sayisi"] = subeSayisi
        };
        if (a.Rol == ZincirRolu.GenelMerkez)
        {
            // The head office row is listed only when it also sells; at most 50 rows, with revenue
            // written as double for JSON.
            d["subeler"] = new JsonArray((await Subeler(a))
                .Where(s => !s.Merkez || a.MerkezSatisYapar)
                .Take(50)
                .Select(s => (JsonNode)new JsonObject
                {
                    ["kod"] = s.Kod,
                    ["ad"] = s.Ad,
                    ["ciro"] = (double)s.BugunCiro,
                    ["fis"] = s.BugunFis,
                    ["ben"] = s.Ben,
                    ["son"] = s.SonOzet?.ToString("yyyy-MM-dd HH:mm:ss")
                }).ToArray());
        }
        return d;
    }

    // ------------ Genel merkez: kurulum, davet, çıkarma ------------

    public async Task<ZincirKurulumSonucu> Kur(string zincirAdi, bool merkezSatisYapar, string? merkezSubeAdi)
    {
        // Name is trimmed; fewer than two characters is rejected, and more than 80 is cut to 80.
        var ad = (zincirAdi ?? "").Trim();
        if (ad.Length < 2) throw new IslemHatasi("İşletmenin (zincirin) adını yazın.");
        if (ad.Length > 80) ad = ad[..80];

        // The lock is held across the whole setup so a background round cannot read half-written
        // settings.
        await _kilit.WaitAsync();
        try
        {
            var a = await AyarOku();
            if (a.Rol != ZincirRolu.Yok)
                throw new IslemHatasi("Bu kurulum zaten bir şube zincirine bağlı.");
            await LisansDenetle();

            // The signing key pair and the chain key are generated locally; only the public
            // signing key goes to the server in zincir_kur.
            var (gmOzel, gmAcik) = ZincirKripto.ImzaAnahtariUret();
            var zincirAnahtari = ZincirKripto.RastgeleAnahtar();
            // A selling head office takes code "01" and gets its own summary rows; a non-selling
            // one takes "00".
            var kod = merkezSatisYapar ? "01" : "00";
            var subeAdi = merkezSatisYapar
                ? (string.IsNullOrWhiteSpace(merkezSubeAdi) ? "Merkez mağaza" : merkezSubeAdi.Trim())
                : "Genel merkez";

            var d = await Istek("zincir_kur", new()
            {
                ["ad"] = ad, ["gm_acik"] = gmAcik, ["sube_kodu"] = kod, ["sube_ad"] = subeAdi
            });

            // Replaces any earlier settings, including a leftover SonDurum, and stores both secret
            // keys in protected form.
            a = new Ayar
            {
                Rol = ZincirRolu.GenelMerkez,
                ZincirId = d["zincir"]!.ToString(),
                ZincirAdi = ad,
                SubeKodu = kod,
                SubeAdi = subeAdi,
                MerkezSatisYapar = merkezSatisYapar,
                GmAcik = gmAcik,
                Anahtar = ZincirKripto.Koru(zincirAnahtari),
                GmOzel = ZincirKripto.Koru(Convert.FromBase64String(gmOzel))
            };
            await AyarYaz(a);
            // Upserts the head office's own row as Merkez=1 and active, so the code may already
            // exist from an earlier chain.
            await _baglam.Vt.Yaz((c, t) => c.ExecuteAsync(
                "INSERT INTO Sube(Kod,Ad,Merkez,Aktif,Katilma) VALUES(@kod,@subeAdi,1,1,@T)\n"
                + "ON CONFLICT(Kod) DO UPDATE SET Ad=excluded.Ad, Merkez=1, Aktif=1",
                new { kod, subeAdi, T = Vt.Simdi() }, t));
            await Logla("Şube zinciri kuruldu", ad + " — bu kurulum genel merkez (" + subeAdi + ")");

            var sonuc = new ZincirKurulumSonucu { ZincirId = a.ZincirId! };
            // An escrow failure does not undo the setup; the result carries a warning telling the
            // user to make a new recovery code later.
            try { sonuc.KurtarmaKodu = await KurtarmaEmanetiYaz(a); }
            catch (Exception ex)
            {
                sonuc.Uyari = "Kurtarma kodu CYTAREX Merkez'e kaydedilemedi ("
                              + ex.Message + "). Ayarlar › Şubeler'den \"Yeni kurtarma kodu\" oluşturun.";
            }
            // A selling head office seeds its own summaries for today and the six days before.
            if (merkezSatisYapar)
                await KendiOzetleriniYaz(a, tam: true);
            return sonuc;
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Kurulum genel merkez değilse işlemi durdurur.</summary>
    private async Task<ZincirYoneticisi.Ayar> GenelMerkezGerekli()
    {
        // Throws unless the stored role is head office; returns the settings it read so callers
        // avoid a second read.
        var a = await AyarOku();
        if (a.Rol != ZincirRolu.GenelMerkez)
            throw new IslemHatasi("Bu işlem yalnızca genel merkezde yapılabilir.");
        return a;
    }

    /// <summary>Zincir anahtarını, imza özel anahtarını ve merkez satış ayarını kurtarma koduyla
    /// şifreleyip merkeze emanet eder; kurtarma kodunu döndürür.</summary>
    private async Task<string> KurtarmaEmanetiYaz(Ayar a)
    {
        // Key and verifier come from the recovery code and chain ID; the server receives the
        // encrypted keys and the verifier, and the code itself goes back to the user.
        var kod = ZincirKripto.KurtarmaKoduUret();
        var (anahtar, dogrulayici) = ZincirKripto.KurtarmaAnahtari(kod, a.ZincirId!);
        var icerik = new JsonObject
        {
            ["anahtar"] = Convert.ToBase64String(ZincirAnahtari(a)),
            ["gm_ozel"] = GmOzelAnahtar(a),
            ["satis"] = a.MerkezSatisYapar
        };
        await Istek("zincir_emanet", new()
        {
            ["emanet"] = ZincirKripto.EmanetSifrele(
                anahtar, Encoding.UTF8.GetBytes(icerik.ToJsonString())),
            ["dogrulayici"] = dogrulayici
        });
        return ZincirKripto.KurtarmaKoduYaz(kod);
    }

    /// <summary>Yeni kurtarma kodu üretir ve emaneti yeniler.</summary>
    public async Task<string> YeniKurtarmaKodu()
    {
        // Sends a fresh escrow under a new code through the same path as Kur, restricted to the
        // head office.
        await _kilit.WaitAsync();
        try
        {
            var a = await GenelMerkezGerekli();
            var kod = await KurtarmaEmanetiYaz(a);
            await Logla("Şube zinciri: yeni kurtarma kodu oluşturuldu", null);
            return kod;
        }
        finally { _kilit.Release(); }
    }

    /// <summary>
    /// Counts active branch rows, not the head office row, to match the license limit.
    /// </summary>
    private async Task<int> AktifSubeSayisi() =>
        await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM Sube WHERE Aktif=1 AND Merkez=0"));

    /// <summary>Bir şube için katılım kodu üretir (yalnız genel merkezde).</summary>
    public async Task<SubeDaveti> SubeDavetEt(string subeKodu, string subeAdi, bool yenidenBagla)
    {
        // Input is validated before taking the lock; the name is trimmed and cut to 80 characters.
        string kod = SubeKoduTemizle(subeKodu);
        string ad = (subeAdi ?? "").Trim();
        if (ad.Length == 0) throw new IslemHatasi("Şubenin adını yazın (ör. Çarşı Şube).");
        if (ad.Length > 80) ad = ad[..80];

        await _kilit.WaitAsync();
        try
        {
            var a = await GenelMerkezGerekli();
            if (kod == a.SubeKodu)
                throw new IslemHatasi(kod + " genel merkezin kendi kodu. Şubeye başka bir kod verin.");
            // Forced refresh so the limit check below sees the server's current member list.
            a = await UyeleriYenile(a, zorla: true);

            // Zincirde zaten olan şube sınıra yeniden sayılmaz.
            var mevcut = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Sube WHERE Kod=@kod AND Aktif=1", new { kod })) > 0;
            // A code already active is not counted again; with limit 2 and two active branches,
            // inviting a new code fails, while re-inviting one of those two is allowed.
            var sinir = SubeSiniri(await _baglam.Lisans.Durum(false));
            if (!mevcut && SinirDolu(sinir, await AktifSubeSayisi()))
                throw new IslemHatasi(SinirMesaji(sinir));

            var d = await Istek("zincir_davet", await Lisansli(new()
            {
                ["sube_kodu"] = kod, ["ad"] = ad,
                ["yeniden"] = yenidenBagla ? "1" : null
            }));

            await Logla("Şube zinciri: katılım kodu üretildi",
                kod + " " + ad + (yenidenBagla ? " (yeniden bağlama)" : ""));
            // The returned invite is built locally from the server's code and expiry, with status
            // "bekliyor".
            return new SubeDaveti
            {
                Kod = d["kod"]!.ToString(),
                SubeKodu = kod, SubeAdi = ad,
                Bitis = Unix(d["bitis"]), Durum = "bekliyor"
            };
        }
        finally { _kilit.Release(); }
    }

    public async Task DavetSil(string kod)
    {
        // Runs without the semaphore; it only asks the server to delete the code.
        string k = KatilimKoduTemizle(kod);
        await GenelMerkezGerekli();
        await Istek("zincir_davet_sil", new() { ["kod"] = k });
    }

    /// <summary>Şubenin katılım isteğini onaylar ya da reddeder. Onayda zincir bilgileri şubenin
    /// açık anahtarı için şifrelenip genel merkez imzasıyla gönderilir.</summary>
    public async Task KatilimiOnayla(string kod, bool onay)
    {
        string k = KatilimKoduTemizle(kod);

        await _kilit.WaitAsync();
        try
        {
            var a = await GenelMerkezGerekli();
            // Re-reads invitations from the server; an unknown code gives the default tuple, whose
            // null Davet triggers the not-found error.
            var (d, subeAcik) = (await DavetleriAl()).FirstOrDefault(x => x.Davet.Kod == k);
            if (d == null)
                throw new IslemHatasi("Katılım isteği bulunamadı (süresi dolmuş ya da silinmiş olabilir).");

            // Rejection is sent even when no branch has entered the code yet.
            if (!onay)
            {
                await Istek("zincir_onayla", new() { ["kod"] = k, ["karar"] = "red" });
                await Logla("Şube zinciri: katılım isteği reddedildi", d.SubeKodu + " " + d.SubeAdi);
                return;
            }
            // Approval needs an actual request, meaning status "istek" and the branch's public
            // key.
            if (d.Durum != "istek" || subeAcik == null)
                throw new IslemHatasi("Bu kodla henüz katılım isteği gelmedi. Şubede kodun girilmesini bekleyin.");

            // The limit is checked again at approval time, since other branches may have joined
            // after the invite was issued.
            a = await UyeleriYenile(a, zorla: true);
            string kod2 = d.SubeKodu;
            var mevcut = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Sube WHERE Kod=@kod2 AND Aktif=1", new { kod2 })) > 0;
            var sinir = SubeSiniri(await _baglam.Lisans.Durum(false));
            if (!mevcut && SinirDolu(sinir, await AktifSubeSayisi()))
                throw new IslemHatasi(SinirMesaji(sinir));

            // The approval payload gives the branch the chain ID and name, the raw chain key, its
            // code and name, and the head office public key.
            var cevapAlanlari = new JsonObject
            {
                ["zincir"] = a.ZincirId,
                ["ad"] = a.ZincirAdi,
                ["anahtar"] = Convert.ToBase64String(ZincirAnahtari(a)),
                ["sube_kodu"] = d.SubeKodu,
                ["sube_ad"] = d.SubeAdi,
                ["gm_acik"] = a.GmAcik
            };
            // Built from the head office private key, the branch public key and the join code;
            // KatilimKontrol on the branch opens it with the matching counterparts.
            var cevap = ZincirKripto.KatilimCevabi(
                GmOzelAnahtar(a), subeAcik!, k, Encoding.UTF8.GetBytes(cevapAlanlari.ToJsonString()));

            await Istek("zincir_onayla", await Lisansli(new()
            {
                ["kod"] = k, ["karar"] = "onay", ["cevap"] = cevap
            }));

            await Logla("Şube zincire katıldı",
                $"{d.SubeKodu} {d.SubeAdi} (doğrulama numarası {d.DogrulamaNo})");
            // Forced refresh so the new branch shows in the local list at once.
            await UyeleriYenile(a, zorla: true);
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Şubeyi zincirden çıkarır; yerel listede pasif yapılır.</summary>
    public async Task SubeCikar(string subeKodu)
    {
        // The server removal runs first; if it throws, the local row stays active and nothing is
        // logged.
        string kod = SubeKoduTemizle(subeKodu);

        await _kilit.WaitAsync();
        try
        {
            var a = await GenelMerkezGerekli();
            if (kod == a.SubeKodu)
                throw new IslemHatasi("Genel merkez kendini çıkaramaz. Zinciri kapatmak için \"Zinciri kapat\"ı kullanın.");

            await Istek("zincir_cikar", new() { ["sube_kodu"] = kod });
            await _baglam.Vt.Yaz((c, t) => c.ExecuteAsync(
                "UPDATE Sube SET Aktif=0 WHERE Kod=@kod", new { kod }, t));
            await Logla("Şube zincirden çıkarıldı", kod);
        }
        finally { _kilit.Release(); }
    }

    // ------------ Şubede: katılım ve ayrılma ------------

    /// <summary>Genel merkezin verdiği katılım koduyla, şubenin açık anahtarını gönderip katılım
    /// isteği oluşturur.</summary>
    public async Task<KatilimBeklemesi> Katil(string kod)
    {
        // Refuses while in any chain; a pending request is replaced, because the role is still the
        // default here.
        string k = KatilimKoduTemizle(kod);

        await _kilit.WaitAsync();
        try
        {
            var a = await AyarOku();
            if (a.Rol != ZincirRolu.Yok)
                throw new IslemHatasi("Bu kurulum zaten bir şube zincirine bağlı. Önce zincirden ayrılın.");
            await LisansDenetle();

            // A new key pair for each request; only the public half is sent, and the private half
            // is kept protected inside the pending request.
            var (ozel, acik) = ZincirKripto.KatilimAnahtariUret();
            var d = await Istek("zincir_katil", new() { ["kod"] = k, ["sube_acik"] = acik });

            // Chain details from the server are stored only as a pending request; the role stays
            // unchanged so Tur keeps polling through KatilimKontrol.
            a.Katilim = new Katilim
            {
                Kod = k,
                ZincirId = d["zincir"]!.ToString(),
                ZincirAdi = d["zincir_ad"]?.ToString() ?? "",
                SubeKodu = d["sube_kodu"]!.ToString(),
                SubeAdi = d["sube_ad"]?.ToString() ?? "",
                GmAcik = d["gm_acik"]!.ToString(),
                SubeAcik = acik,
                SubeOzel = ZincirKripto.Koru(Convert.FromBase64String(ozel)),
                Zaman = DateTime.Now
            };
            // Clears the message left by an earlier membership end.
            a.SonDurum = null;
            await AyarYaz(a);
            await Logla("Şube zincirine katılım isteği gönderildi",
                $"{a.Katilim.ZincirAdi} — şube {a.Katilim.SubeKodu} {a.Katilim.SubeAdi}");
            // Returns the pending request through Durum so the verification number is computed the
            // same way as on the status screen.
            return (await Durum(davetlerle: false)).Katilim!;
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Bekleyen katılım isteğinden yerel olarak vazgeçer.</summary>
    public async Task KatilimdanVazgec()
    {
        await _kilit.WaitAsync();
        try
        {
            // Local only: the server is not told, and the code stays valid there until it expires
            // or is deleted.
            var a = await AyarOku();
            if (a.Katilim == null) return;
            a.Katilim = null;
            await AyarYaz(a);
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Bekleyen katılım isteğinin cevabını genel merkezden sorar. Onay geldiyse cevap şubenin
    /// özel anahtarıyla açılır ve bu kurulum şube olur; red ya da süresi dolan kod durum olarak yazılır.</summary>
    private async Task KatilimKontrol(Ayar a)
    {
        // Any answer other than onay, red or yok leaves the request untouched, so it is asked
        // again on the next round.
        var k = a.Katilim!;
        var d = await Istek("zincir_katilim", new() { ["kod"] = k.Kod });
        switch (d["durum"]?.ToString())
        {
            case "onay":
                JsonNode icerik;
                try
                {
                    // The signature is checked against the head-office key received when joining,
                    // so only the head office that issued the code can make this installation a
                    // branch.
                    icerik = JsonNode.Parse(ZincirKripto.KatilimCevabiAc(d["cevap"]?.ToString() ?? "",
                        Convert.ToBase64String(ZincirKripto.KorumayiAc(k.SubeOzel)), k.SubeAcik, k.GmAcik, k.Kod))!;
                }
                catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
                {
                    // Marking the request "hata" stops further polling, since Tur only checks
                    // requests still in "istek".
                    k.Durum = "hata";
                    k.Mesaj = "Genel merkezin cevabı doğrulanamadı (" + ex.Message + "). Katılım kodunu yeniden isteyin.";
                    await AyarYaz(a);
                    return;
                }
                // A fresh Ayar drops the pending request; decrypted fields take priority with
                // pending values as fallback, while the head office key stays the one received at
                // request time.
                var yeni = new Ayar
                {
                    Rol = ZincirRolu.Sube,
                    ZincirId = icerik["zincir"]!.ToString(),
                    ZincirAdi = icerik["ad"]?.ToString() ?? k.ZincirAdi,
                    SubeKodu = icerik["sube_kodu"]?.ToString() ?? k.SubeKodu,
                    SubeAdi = icerik["sube_ad"]?.ToString() ?? k.SubeAdi,
                    GmAcik = k.GmAcik,
                    Anahtar = ZincirKripto.Koru(Convert.FromBase64String(icerik["anahtar"]!.ToString()))
                };
                await AyarYaz(yeni);
                await Logla("Şube zincirine katılındı", $"{yeni.ZincirAdi} — şube {yeni.SubeKodu} {yeni.SubeAdi}");
                await UyeleriYenile(yeni, zorla: true);
                break;
            case "red":
                // The request is kept with its new status so the status screen can show the
                // rejection.
                k.Durum = "reddedildi";
                k.Mesaj = "Genel merkez katılım isteğini reddetti.";
                await AyarYaz(a);
                break;
            case "yok":
                // "yok" means the server no longer knows the code, so waiting longer cannot help.
                k.Durum = "hata";
                k.Mesaj = "Katılım kodunun süresi doldu ya da kod silindi. Genel merkezden yeni kod isteyin.";
                await AyarYaz(a);
                break;
            // Any other answer means the head office has not decided yet.
        }
    }

    /// <summary>Zincirden ayrılır; genel merkezde zinciri kapatır. Yerel şube listesi pasif yapılır.</summary>
    public async Task Ayril()
    {
        await _kilit.WaitAsync();
        try
        {
            var a = await AyarOku();
            // Outside a chain only a pending request is dropped; the server is not contacted.
            if (a.Rol == ZincirRolu.Yok)
            {
                if (a.Katilim != null) // bekleyen istek varsa onu da bırak
                {
                    a.Katilim = null;
                    await AyarYaz(a);
                }
                return;
            }
            // "zincir_yok" is ignored so leaving still clears local state when the server already
            // dropped the chain.
            try { await Istek("zincir_ayril", new()); }
            catch (MerkezHatasi ex) when (ex.Kod == "zincir_yok") { /* zaten yok */ }
            var gm = a.Rol == ZincirRolu.GenelMerkez;
            await Logla(gm ? "Şube zinciri kapatıldı" : "Şube zincirinden ayrılındı", a.ZincirAdi);
            // Settings are replaced with only the end message, clearing role, keys and chain IDs.
            await AyarYaz(new Ayar
            {
                SonDurum = gm
                    ? "\"" + a.ZincirAdi + "\" şube zinciri kapatıldı."
                    : "\"" + a.ZincirAdi + "\" şube zincirinden ayrıldınız."
            });
            // Marks every local branch row inactive; summary rows are kept.
            await _baglam.Vt.Yaz((c, t) => c.ExecuteAsync("UPDATE Sube SET Aktif=0", null, t));
        }
        finally { _kilit.Release(); }
    }

    // ------------ Kurtarma (Ayarlar › Şubeler) ------------

    /// <summary>Zincir numarası ve kurtarma koduyla emaneti açar; bu kurulumu genel merkez yapar.</summary>
    public async Task Kurtar(string zincirId, string kurtarmaKodu)
    {
        // Chain ID is lowercased and must be exactly 16 hex characters.
        string zid = (zincirId ?? "").Trim().ToLowerInvariant();
        if (!Regex.IsMatch(zid, "^[a-f0-9]{16}$"))
            throw new IslemHatasi("Zincir numarası 16 karakterdir (eski genel merkezin Ayarlar › Şubeler ekranında ve kurtarma kodu çıktısında yazar).");
        // KurtarmaKoduOku returns null for unreadable input, which becomes the format error.
        var kod = ZincirKripto.KurtarmaKoduOku(kurtarmaKodu)
                  ?? throw new IslemHatasi("Kurtarma kodu 24 harf / rakamdan oluşur (ör. ABCD-EFGH-…). Eksiksiz yazın.");

        await _kilit.WaitAsync();
        try
        {
            var a = await AyarOku();
            // A branch of the same chain may promote itself to head office; a branch of another
            // chain must leave first.
            if (a.Rol == ZincirRolu.GenelMerkez)
                throw new IslemHatasi("Bu kurulum zaten genel merkez.");
            if (a.Rol == ZincirRolu.Sube && a.ZincirId != zid)
                throw new IslemHatasi("Bu kurulum başka bir zincirin şubesi. Önce zincirden ayrılın.");
            await LisansDenetle();

            // Same derivation as KurtarmaEmanetiYaz, so matching code and chain ID yield the
            // verifier the server holds and the key that opens the escrow.
            var (anahtar, dogrulayici) = ZincirKripto.KurtarmaAnahtari(kod, zid);
            var d = await Istek("zincir_kurtar", new()
            {
                ["zincir"] = zid, ["dogrulayici"] = dogrulayici
            });

            JsonNode icerik;
            try
            {
                icerik = JsonNode.Parse(ZincirKripto.EmanetCoz(anahtar, d["emanet"]?.ToString() ?? ""))!;
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                throw new IslemHatasi("Kurtarma bilgisi açılamadı. CYTAREX ile iletişime geçin.");
            }
            var gmOzel = icerik["gm_ozel"]!.ToString();

            // The public signing key is recomputed from the recovered private key; names come from
            // the server, with "00" and "Genel merkez" as defaults.
            var yeni = new Ayar
            {
                Rol = ZincirRolu.GenelMerkez,
                ZincirId = zid,
                ZincirAdi = d["ad"]?.ToString(),
                SubeKodu = d["sube_kodu"]?.ToString() ?? "00",
                SubeAdi = d["sube_ad"]?.ToString() ?? "Genel merkez",
                MerkezSatisYapar = icerik["satis"]?.GetValue<bool>() ?? false,
                GmAcik = ZincirKripto.ImzaAcikAnahtari(gmOzel),
                Anahtar = ZincirKripto.Koru(Convert.FromBase64String(icerik["anahtar"]!.ToString())),
                GmOzel = ZincirKripto.Koru(Convert.FromBase64String(gmOzel))
            };
            await AyarYaz(yeni);
            await Logla("Şube zinciri kurtarma koduyla geri alındı", yeni.ZincirAdi + " — bu kurulum genel merkez");
            await UyeleriYenile(yeni, zorla: true);
        }
        finally { _kilit.Release(); }
    }

    /// <summary>
    /// Forces a round that waits up to 90 seconds for the lock; if the lock is not won, Tur returns
    /// quietly and the status is still returned.
    /// </summary>
    public async Task<ZincirDurumu> Esitle()
    {
        await Tur(zorla: true);
        return await Durum();
    }

    // ------------ Arka plan turu ------------

    private async Task Tur(bool zorla)
    {
        // With no connection the round does nothing, not even error reporting.
        if (_baglam.Merkez == null) return;
        // Background rounds try the lock with zero wait and skip the tick if it is busy.
        if (!await _kilit.WaitAsync(zorla ? TimeSpan.FromSeconds(90) : TimeSpan.Zero)) return;
        try
        {
            var a = await AyarOku();
            // Outside a chain the round only polls a pending request still in "istek".
            if (a.Rol == ZincirRolu.Yok)
            {
                // Bekleyen katılım isteğinin cevabını sor.
                if (a.Katilim is { Durum: "istek" }) await KatilimKontrol(a);
                return;
            }
            _hata = null;
            // Membership first, then packets, then summaries; the refresh may end membership and
            // return reset settings, checked on the next line.
            a = await UyeleriYenile(a, zorla);
            if (a.Rol == ZincirRolu.Yok) return; // üyelik bitmiş olabilir
            await PaketleriAl(a);
            // _sonEsitleme is set only when all three steps succeed.
            await OzetleriGonder(a, zorla);
            _sonEsitleme = DateTime.Now;
        }
        catch (MerkezHatasi ex) when (ex.Kod == "zincir_yok")
        {
            // Zincir merkezde yok: üyelik durumunu yenile.
            try { var y = await AyarOku(); await UyeleriYenile(y, zorla: true); }
            catch (Exception) { _hata = ex.Message; }
        }
        catch (Exception ex)
        {
            // Error text is always updated, but the full exception is logged at most every 30
            // minutes; an error 10 minutes after a logged one only changes _hata.
            _hata = ex is IslemHatasi ? ex.Message : "Şube eşitlemesi yapılamadı: " + ex.Message;
            // Arka plan hatası en fazla 30 dk'da bir kaydedilir.
            if (DateTime.Now - _sonHataLog > TimeSpan.FromMinutes(30))
            {
                _sonHataLog = DateTime.Now;
                _baglam.Logla("Şube zinciri: " + ex);
            }
        }
        finally { _kilit.Release(); }
    }

    private async Task<Ayar> UyeleriYenile(Ayar a, bool zorla)
    {
        // Unforced calls within five minutes of the last refresh return the settings unchanged
        // without a server call.
        if (!zorla && DateTime.Now - _sonUyeYenileme < UyeAraligi) return a;
        var d = await Istek("zincir_durum", new());
        _sonUyeYenileme = DateTime.Now;

        // Anything other than an explicit true, including a missing field, is treated as ended
        // membership.
        if (d["uye"]?.GetValue<bool>() != true)
        {
            // Üyelik bitti: ayarlar sıfırlanır, yalnız son durum mesajı kalır.
            var mesaj = d["durum"]?.ToString() switch
            {
                "cikarildi" => "Bu kurulum \"" + a.ZincirAdi + "\" şube zincirinden genel merkez tarafından çıkarıldı.",
                "kapandi" => "Genel merkez \"" + a.ZincirAdi + "\" şube zincirini kapattı.",
                "ayrildi" => "\"" + a.ZincirAdi + "\" şube zincirinden ayrıldınız.",
                _ => "Şube zinciri bağlantısı sona erdi."
            };
            await Logla("Şube zinciri üyeliği bitti", mesaj);
            // Reset settings keep only the message; returning them lets Tur see the cleared role
            // and stop.
            var bos = new Ayar { SonDurum = mesaj };
            await AyarYaz(bos);
            await _baglam.Vt.Yaz((c, t) => c.ExecuteAsync("UPDATE Sube SET Aktif=0", null, t));
            return bos;
        }

        // In one write call all rows are deactivated, then each listed member is upserted as
        // active, so branches the server no longer lists stay inactive.
        var uyeler = (d["uyeler"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        await _baglam.Vt.Yaz(async (c, t) =>
        {
            await c.ExecuteAsync("UPDATE Sube SET Aktif=0", null, t);
            foreach (var u in uyeler)
                await c.ExecuteAsync(
                    "INSERT INTO Sube(Kod,Ad,Merkez,Aktif,Katilma,SonGorulme,BekleyenPaket) VALUES(@Kod,@Ad,@Merkez,1,@Katilma,@SonGorulme,@Bekleyen)\n"
                    + "ON CONFLICT(Kod) DO UPDATE SET Ad=excluded.Ad, Merkez=excluded.Merkez, Aktif=1, Katilma=excluded.Katilma,\n"
                    + "    SonGorulme=excluded.SonGorulme, BekleyenPaket=excluded.BekleyenPaket",
                    new
                    {
                        Kod = u["sube_kodu"]?.ToString() ?? "",
                        Ad = u["ad"]?.ToString() ?? "",
                        Merkez = (u["rol"]?.ToString() == "merkez") ? 1 : 0,
                        Katilma = Tarih(u["katilma"]),
                        SonGorulme = Tarih(u["son_gorulme"]),
                        Bekleyen = u["bekleyen"]?.GetValue<int>() ?? 0
                    }, t);
        });

        // The chain name follows the server; settings are rewritten only when it changed.
        var ad = d["ad"]?.ToString();
        if (ad != null && ad != a.ZincirAdi)
        {
            a.ZincirAdi = ad;
            await AyarYaz(a);
        }
        return a;
    }

    // ------------ Gelen paketler ------------

    /// <summary>Merkezde bekleyen paketleri sayfa sayfa alır, işler ve işlenenleri onaylar.
    /// İşlenemeyen paket kalırsa durur.</summary>
    private async Task PaketleriAl(Ayar a)
    {
        // At most 20 listing pages per round; an empty listing ends the loop.
        int sayfa = 0;
        while (sayfa < 20)
        {
            var y = await Istek("paket_listele", new());
            var paketler = y["paketler"] as JsonArray ?? new JsonArray();
            var liste = paketler.OfType<JsonObject>().ToList();
            if (liste.Count == 0) return;

            var onay = new List<string>();
            foreach (var p in liste)
            {
                if (await PaketIsle(a, p["id"]!.ToString(), p["gonderen_kodu"]?.ToString() ?? ""))
                    onay.Add(p["id"]!.ToString());
            }
            // Only processed IDs are acknowledged, so the rest remain on the server.
            if (onay.Count > 0)
                await Istek("paket_onayla", new() { ["ids"] = string.Join(',', onay) });
            // If any packet in the page was not processed it would come back on the next listing,
            // so the loop stops instead of fetching the same page again.
            if (onay.Count < liste.Count) return;
            sayfa++;
        }
    }

    /// <summary>Bir gelen paketi çözüp işler; true ise paket onaylanır.</summary>
    private async Task<bool> PaketIsle(Ayar a, string id, string gonderen)
    {
        byte[] blok;
        try
        {
            // "paket_yok" means the server no longer holds the packet, so it is treated as done
            // and acknowledged.
            var y = await Istek("paket_al", new() { ["id"] = id });
            blok = Convert.FromBase64String(y["veri"]!.ToString());
        }
        catch (MerkezHatasi ex) when (ex.Kod == "paket_yok")
        {
            // Paket merkezde artık yok: onaylanıp listeden düşsün.
            return true;
        }

        JsonObject? zarf;
        try
        {
            // Decrypts with the chain key and chain ID; parse failures and non-object JSON both
            // leave zarf null.
            zarf = JsonNode.Parse(ZincirKripto.PaketCoz(ZincirAnahtari(a), a.ZincirId!, blok)) as JsonObject;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidDataException)
        {
            zarf = null;
        }
        if (zarf == null)
        {
            // Undecryptable packets are recorded under a "merkez-" prefixed ID and acknowledged so
            // they do not block the queue.
            await PaketGunlugu("merkez-" + id, 1, null, gonderen, "hata", "Paketin şifresi çözülemedi");
            _baglam.Logla($"Şube zinciri: {gonderen} şubesinden gelen paket ({id}) çözülemedi; atlandı.");
            return true; // bozuk paket kuyruğu tıkamasın
        }
        var uuid = zarf["uuid"]?.ToString() ?? ("merkez-" + id);
        var tur = zarf["tur"]?.ToString() ?? "";
        // The sender inside the decrypted envelope must match the sender the server listed; a
        // mismatch is recorded as an error and acknowledged without processing.
        if (zarf["gonderen"]?.ToString() != gonderen)
        {
            await PaketGunlugu(uuid, 1, tur, gonderen, "hata", "Gönderen tutmuyor");
            return true;
        }
        // Packets whose UUID already appears in the packet log are acknowledged again without
        // reprocessing.
        var onceden = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM ZincirPaket WHERE Uuid=@uuid", new { uuid }));
        if (onceden > 0) return true; // daha önce işlenmiş

        // Only the head office stores summaries; a branch receiving one still logs it as
        // processed.
        if (tur == "gun_ozeti")
        {
            if (a.Rol == ZincirRolu.GenelMerkez)
                await GunOzetleriniYaz(gonderen, OzetleriOku(zarf["govde"]?["gunler"]));
        }
        else
        {
            // An unknown type is not acknowledged and sets a round error; PaketleriAl then stops,
            // and the packet is retried after an update.
            _hata = "Zincirdeki daha yeni bir program sürümünden paket geldi. Bu kasa programını güncelleyin.";
            return false;
        }
        await PaketGunlugu(uuid, 1, tur, gonderen, "islendi", null);
        return true;
    }

    /// <summary>
    /// INSERT OR IGNORE keeps the first entry per UUID; Yon is 1 for incoming and 2 for outgoing.
    /// </summary>
    private Task PaketGunlugu(string uuid, int yon, string? tur, string karsi, string durum, string? hata) => _baglam.Vt.Yaz((c, t) => c.ExecuteAsync(
        "INSERT OR IGNORE INTO ZincirPaket(Uuid,Yon,Tur,Karsi,Zaman,Durum,Hata) "
        + "VALUES(@uuid,@yon,@tur,@karsi,@T,@durum,@hata)",
        new { uuid, yon, tur, karsi, T = Vt.Simdi(), durum, hata },
        t));

    // ------------ Özet gönderimi ------------

    private async Task PaketGonder(Ayar a, string alici, string tur, JsonNode govde)
    {
        // Each envelope gets a fresh UUID, which the receiving side uses to skip duplicates.
        var uuid = Guid.NewGuid().ToString("N");
        var zarf = new JsonObject
        {
            ["v"] = ZarfSurumu,
            ["uuid"] = uuid,
            ["tur"] = tur,
            ["gonderen"] = a.SubeKodu,
            ["zaman"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["govde"] = govde
        };
        var blok = ZincirKripto.PaketSifrele(
            ZincirAnahtari(a), a.ZincirId!, Encoding.UTF8.GetBytes(zarf.ToJsonString()));
        // The limit applies to the encrypted block before base64 encoding, and it is checked
        // before anything is sent.
        if (blok.Length > 2000000)
            throw new IslemHatasi("Şube paketi çok büyük.");
        await Istek("paket_gonder", new() { ["alici"] = alici, ["veri"] = Convert.ToBase64String(blok) });
        // Logged only after the server accepted the packet.
        await PaketGunlugu(uuid, 2, tur, alici, "gonderildi", null);
    }

    private async Task<GunOzeti> Hesapla(DateTime gun)
    {
        // The window runs from midnight to 23:59:59 of the same day, both ends included by
        // BETWEEN.
        var bas = gun.Date;
        var son = bas.AddDays(1).AddSeconds(-1);
        var o = await _baglam.Vt.Oku(async c =>
        {
            // Only rows with Durum=1 count; Tur=1 rows feed revenue, receipts, discounts and
            // payment columns, Tur=2 rows feed returns, and Diger adds Havale and YemekKarti.
            var x = await c.QuerySingleAsync<GunOzeti>(
                "SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Toplam END),0) AS Ciro,\n"
                + "       COALESCE(SUM(CASE WHEN Tur=2 THEN Toplam END),0) AS Iade,\n"
                + "       COUNT(CASE WHEN Tur=1 THEN 1 END) AS FisSayisi,\n"
                + "       COUNT(CASE WHEN Tur=2 THEN 1 END) AS IadeFis,\n"
                + "       COALESCE(SUM(CASE WHEN Tur=1 THEN IskontoTutari END),0) AS Iskonto,\n"
                + "       COALESCE(SUM(CASE WHEN Tur=1 THEN Nakit END),0) AS Nakit,\n"
                + "       COALESCE(SUM(CASE WHEN Tur=1 THEN Kart END),0) AS Kart,\n"
                + "       COALESCE(SUM(CASE WHEN Tur=1 THEN Veresiye END),0) AS Veresiye,\n"
                + "       COALESCE(SUM(CASE WHEN Tur=1 THEN Havale + YemekKarti END),0) AS Diger\n"
                + "FROM Satis WHERE Durum=1 AND Tarih BETWEEN @bas AND @son",
                new { bas, son });
            // Gün içinde iptal edilen satışlar
            var iptal = await c.QuerySingleAsync<GunOzeti>(
                "SELECT COUNT(*) AS IptalAdet, COALESCE(SUM(Toplam),0) AS IptalTutar "
                + "FROM Satis WHERE Durum=2 AND IptalTarihi BETWEEN @bas AND @son",
                new { bas, son });
            // Cancellations are counted by cancellation time with Durum=2, so a sale cancelled the
            // next day appears in that next day's figures.
            x.IptalAdet = iptal.IptalAdet;
            x.IptalTutar = iptal.IptalTutar;
            return x;
        });
        // Kâr, gider ve gelir Raporlar ekranıyla aynı hesaptan alınır.
        var r = await new RaporServisi(_baglam).Ozet(new() { Baslangic = bas, Bitis = son });
        // Kar, Gider and Gelir come from RaporServisi for the same window, so they match the
        // Raporlar screen.
        o.Gun = bas;
        o.Kar = r.ToplamKar;
        o.Gider = r.DigerGiderler;
        o.Gelir = r.DigerGelirler;
        return o;
    }

    /// <summary>
    /// Field names here must match those read back in OzetleriOku on the receiving side.
    /// </summary>
    private static JsonArray OzetleriYaz(IEnumerable<GunOzeti> l) => new(l.Select(g =>
        (JsonNode)new JsonObject
        {
            ["gun"] = g.Gun.ToString("yyyy-MM-dd"), ["ciro"] = g.Ciro, ["iade"] = g.Iade, ["kar"] = g.Kar,
            ["fis"] = g.FisSayisi, ["iade_fis"] = g.IadeFis, ["iskonto"] = g.Iskonto,
            ["iptal_adet"] = g.IptalAdet, ["iptal_tutar"] = g.IptalTutar,
            ["nakit"] = g.Nakit, ["kart"] = g.Kart, ["veresiye"] = g.Veresiye, ["diger"] = g.Diger,
            ["gider"] = g.Gider, ["gelir"] = g.Gelir
        }).ToArray());

    // Sayı olmayan alanlar 0 sayılır.
    internal static decimal Ondalik(JsonNode? x) => x is JsonValue v && v.TryGetValue<decimal>(out var n) ? n : 0m;
    /// <summary>
    /// Missing or non-numeric values become 0 rather than failing the whole summary.
    /// </summary>
    internal static int Tamsayi(JsonNode? x) => x is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
    /// <summary>
    /// Day key format shared by SubeGunOzeti queries and the summary payload.
    /// </summary>
    internal static string GunYaz(DateTime d) => d.ToString("yyyy-MM-dd");

    private static List<GunOzeti> OzetleriOku(JsonNode? n)
    {
        var l = new List<GunOzeti>();
        var dizi = n as JsonArray ?? new JsonArray();
        foreach (var o in dizi.OfType<JsonObject>())
        {
            // Entries whose day is not exactly yyyy-MM-dd are skipped rather than rejected.
            if (!DateTime.TryParseExact(o["gun"]?.ToString(), "yyyy-MM-dd",
                        null, System.Globalization.DateTimeStyles.None, out var d)) continue;
            // Days more than two days ahead of today or more than three years back are dropped.
            if (d > DateTime.Today.AddDays(2) || d < DateTime.Today.AddYears(-3)) continue;
            l.Add(new GunOzeti
            {
                Gun = d, Ciro = Ondalik(o["ciro"]), Iade = Ondalik(o["iade"]), Kar = Ondalik(o["kar"]),
                FisSayisi = Tamsayi(o["fis"]), IadeFis = Tamsayi(o["iade_fis"]), Iskonto = Ondalik(o["iskonto"]),
                IptalAdet = Tamsayi(o["iptal_adet"]), IptalTutar = Ondalik(o["iptal_tutar"]),
                Nakit = Ondalik(o["nakit"]), Kart = Ondalik(o["kart"]), Veresiye = Ondalik(o["veresiye"]),
                Diger = Ondalik(o["diger"]), Gider = Ondalik(o["gider"]), Gelir = Ondalik(o["gelir"])
            });
        }
        return l;
    }

    /// <summary>
    /// Each day is written with INSERT OR REPLACE in one write call, then the branch's SonOzet is
    /// stamped so the report can judge freshness.
    /// </summary>
    private Task GunOzetleriniYaz(string subeKod, List<GunOzeti> l) => _baglam.Vt.Yaz(async (c, t) =>
    {
        foreach (var g in l)
            await c.ExecuteAsync(
                "INSERT OR REPLACE INTO SubeGunOzeti(SubeKod,Gun,Ciro,Iade,Kar,FisSayisi,IadeFis,Iskonto,"
                + "IptalAdet,IptalTutar,Nakit,Kart,Veresiye,Diger,Gider,Gelir,Guncelleme)\n"
                + "VALUES(@subeKod,@G,@Ciro,@Iade,@Kar,@FisSayisi,@IadeFis,@Iskonto," +
                "@IptalAdet,@IptalTutar,@Nakit,@Kart,@Veresiye,@Diger,@Gider,@Gelir,@T)",
                new
                {
                    subeKod, G = g.Gun.ToString("yyyy-MM-dd"), g.Ciro, g.Iade, g.Kar, g.FisSayisi, g.IadeFis,
                    g.Iskonto, g.IptalAdet, g.IptalTutar, g.Nakit, g.Kart, g.Veresiye, g.Diger, g.Gider, g.Gelir, T = Vt.Simdi()
                }, t);
        await c.ExecuteAsync("UPDATE Sube SET SonOzet=@T WHERE Kod=@subeKod",
            new { subeKod, T = Vt.Simdi() }, t);
    });

    private async Task KendiOzetleriniYaz(Ayar a, bool tam)
    {
        // For tam, i runs 0..6 giving today minus 6 through today, so today is last; otherwise
        // only today.
        IEnumerable<DateTime> gunler = tam
            ? Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(i - 6))
            : new[] { DateTime.Today };
        var l = new List<GunOzeti>();
        foreach (var gun in gunler) l.Add(await Hesapla(gun));
        await GunOzetleriniYaz(a.SubeKodu!, l);
    }

    private async Task OzetleriGonder(Ayar a, bool zorla)
    {
        var gm = a.Rol == ZincirRolu.GenelMerkez;
        // A non-selling head office has no sales of its own to summarize.
        if (gm && !a.MerkezSatisYapar) return; // satış yapmayan genel merkezin özeti yok
        var bugun = DateTime.Today.ToString("yyyy-MM-dd");
        // The first send of each calendar day is full, covering seven days, which also carries
        // late changes to earlier days.
        bool tam = a.SonTamGonderim != bugun;
        var gunler = tam
            ? Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(i - 6)).ToList()
            : new List<DateTime> { DateTime.Today };
        var l = new List<GunOzeti>();
        foreach (var gun in gunler) l.Add(await Hesapla(gun));

        // Günün ilk turunda son 7 gün, sonra yalnız bugün; bugünün özeti değişmediyse ya da
        // aralık dolmadıysa gönderilmez.
        var iz = JsonSerializer.Serialize(l[^1]);
        // iz serializes today's figures, the last element in both cases; a full send skips both
        // checks, while a same-day send stops if nothing changed or if it is within 15 minutes of
        // the last send and not forced.
        if (!tam)
        {
            if (iz == _sonOzetIzi) return;
            if (!zorla && _sonOzetIzi != null && DateTime.Now - _sonOzet < OzetAraligi) return;
        }
        // The head office writes its own rows directly; a branch sends an encrypted packet
        // addressed to "MERKEZ".
        if (gm) await GunOzetleriniYaz(a.SubeKodu!, l);
        else await PaketGonder(a, "MERKEZ", "gun_ozeti", new JsonObject
        {
            ["gunler"] = OzetleriYaz(l)
        });
        _sonOzetIzi = iz;
        _sonOzet = DateTime.Now;
        // SonTamGonderim is saved only after a successful full send, and packet log entries older
        // than 60 days are pruned once per day.
        if (tam)
        {
            a.SonTamGonderim = bugun;
            await AyarYaz(a);
            await _baglam.Vt.Yaz((c, t) => c.ExecuteAsync(
                // 60 günden eski paket kayıtlarını temizle
                "DELETE FROM ZincirPaket WHERE Zaman < @once",
                new { once = Vt.Simdi().AddDays(-60) }, t));
        }
    }

    // ------------ Merkez için şube raporu ------------

    public async Task<SubeRaporu> Rapor(DateTime baslangic, DateTime bitis)
    {
        // Head office only; it reads SubeGunOzeti and does not take the semaphore.
        var a = await AyarOku();
        if (a.Rol != ZincirRolu.GenelMerkez)
            throw new IslemHatasi("Şube raporu yalnızca genel merkezde alınabilir.");
        var (bas, bit) = (baslangic.Date, bitis.Date);
        // Reversed dates are swapped rather than rejected.
        if (bit < bas) (bas, bit) = (bit, bas);
        // A span of more than 366 days is rejected.
        if ((bit - bas).TotalDays > 366)
            throw new IslemHatasi("En fazla bir yıllık şube raporu alınabilir.");
        // When the range reaches today, a selling head office recomputes today's own summary
        // first.
        if (a.MerkezSatisYapar && bit >= DateTime.Today)
            await KendiOzetleriniYaz(a, tam: false); // kendi bugünkü özeti bayat kalmasın

        // The comparison period has the same length and ends the day before bas; for a seven-day
        // range it covers the seven days just before it.
        var gunSayisi = (bit - bas).Days + 1;
        var oBas = bas.AddDays(-gunSayisi);
        var oBit = bas.AddDays(-1);

        var (satirlar, onceki, subeler, gunluk) = await _baglam.Vt.Oku(async c =>
        {
            var r = await c.QueryAsync<SubeRaporSatiri>(
                "SELECT SubeKod AS Kod, SUM(Ciro) AS Ciro, SUM(Iade) AS Iade, SUM(Kar) AS Kar, SUM(FisSayisi) AS FisSayisi, SUM(Iskonto) AS Iskonto,\n"
                + "       SUM(IptalAdet) AS IptalAdet, SUM(IptalTutar) AS IptalTutar, SUM(Nakit) AS Nakit, SUM(Kart) AS Kart, SUM(Veresiye) AS Veresiye,\n"
                + "       SUM(Diger) AS Diger, SUM(Gider) AS Gider\n"
                + "FROM SubeGunOzeti WHERE Gun BETWEEN @b AND @e GROUP BY SubeKod",
                new { b = GunYaz(bas), e = GunYaz(bit) });
            // Current-period sums keyed by branch code; codes with no rows in range are absent.
            var s = r.ToDictionary(x => x.Kod);
            var oncekiToplamlar = await c.QueryAsync<Toplam>(
                "SELECT SubeKod AS Kod, SUM(Ciro) AS Ciro, SUM(Kar) AS Kar FROM SubeGunOzeti WHERE Gun BETWEEN @b AND @e GROUP BY SubeKod",
                new { b = GunYaz(oBas), e = GunYaz(oBit) });
            var e = oncekiToplamlar.ToDictionary(x => x.Kod);
            // All branch rows, including inactive ones, so removed branches with data still get
            // names.
            var bl = (await c.QueryAsync<SubeBilgi>("SELECT Kod, Ad, Merkez, Aktif, SonOzet FROM Sube")).ToList();
            var v = await c.QueryAsync<SubeGunDegeri>(
                "SELECT Gun, SubeKod AS Kod, Ciro, Kar, FisSayisi FROM SubeGunOzeti WHERE Gun BETWEEN @b AND @e ORDER BY Gun, SubeKod",
                new { b = GunYaz(bas), e = GunYaz(bit) });
            return (s, e, bl, v.ToList());
        });

        var rapor = new SubeRaporu { Baslangic = bas, Bitis = bit, OncekiBaslangic = oBas, OncekiBitis = oBit, Gunluk = gunluk };
        // Active branches, plus the head office when it sells, are listed even with no data; any
        // code with data in range is added, even if inactive.
        foreach (var kod in subeler.Where(s => s.Aktif && (!s.Merkez || a.MerkezSatisYapar)).Select(s => s.Kod)
                     .Union(satirlar.Keys).Distinct())
        {
            var bilgi = subeler.FirstOrDefault(x => x.Kod == kod);
            // Branches without data get an all-zero row.
            var s = satirlar.GetValueOrDefault(kod) ?? new SubeRaporSatiri { Kod = kod };
            s.Ad = bilgi?.Ad ?? kod;
            s.Merkez = bilgi?.Merkez ?? false;
            if (onceki.TryGetValue(kod, out var o)) { s.OncekiCiro = o.Ciro; s.OncekiKar = o.Kar; }
            var kendi = kod == a.SubeKodu;
            // The own row counts as current; other rows use the time of their last stored summary.
            s.SonVeri = kendi ? DateTime.Now : bilgi?.SonOzet;
            // Only when the range reaches today is a branch marked stale: no summary at all, or
            // the last one more than two hours old.
            s.VeriEski =
                !kendi && bit >= DateTime.Today &&
                (s.SonVeri == null || DateTime.Now - s.SonVeri > TimeSpan.FromHours(2));
            rapor.Satirlar.Add(s);
        }

        var t = rapor.Toplam;
        foreach (var s in rapor.Satirlar)
        {
            t.Ciro += s.Ciro; t.Iade += s.Iade; t.Kar += s.Kar; t.FisSayisi += s.FisSayisi;
            t.Iskonto += s.Iskonto; t.IptalAdet += s.IptalAdet; t.IptalTutar += s.IptalTutar;
            t.Nakit += s.Nakit; t.Kart += s.Kart; t.Veresiye += s.Veresiye; t.Diger += s.Diger;
            t.Gider += s.Gider; t.OncekiCiro += s.OncekiCiro; t.OncekiKar += s.OncekiKar;
        }
        // Share of total revenue: 100 for the total when revenue is positive, otherwise 0.
        t.Pay = t.Ciro > 0 ? 100m : 0m;
        foreach (var s in rapor.Satirlar)
            s.Pay = t.Ciro > 0 ? Math.Round(s.Ciro * 100m / t.Ciro, 1) : 0;
        // Sorted by revenue, highest first, with branch code breaking ties.
        rapor.Satirlar = rapor.Satirlar.OrderByDescending(x => x.Ciro).ThenBy(x => x.Kod).ToList();
        return rapor;
    }
}
