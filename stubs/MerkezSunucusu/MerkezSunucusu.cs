// Stand-in for the maker's head-office server (merkez.php), which cannot be had here: the real one is
// a server that commands other machines. One route, POST /merkez.php?r=<action>: multipart form
// fields in, JSON {ok, hata, kod, ...} out. State lives in memory and every answer is worked out from
// what was sent: installs and their secrets, support tickets, paired phones and their requests,
// approvals, the live feed, error reports, branch chains with their invitations and packet queues.
// It cannot make the maker's signed commands (SZK1), revocation lists (SZR1) or licence keys (SZL1)
// and never sends them: yokla.komutlar carries only what a test puts there (KomutEkle), and cloud
// backup answers "bulut_yok", since no licence key can be checked here.
// Tests start it with Baslat() on loopback and play the owner's phone through Telefon (Telefon.cs).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MerkezSunucusu;

public sealed class MerkezSunucusu : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _kilit = new();
    private int _sonId;

    /// <summary>"http://127.0.0.1:port": the value for SunucuSecenekleri.MerkezAdresi.</summary>
    public string Adres { get; private set; } = "";

    private MerkezSunucusu(WebApplication app) => _app = app;

    /// <summary>Starts the stand-in on loopback, on any free port.</summary>
    public static async Task<MerkezSunucusu> Baslat()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
        var app = b.Build();
        var m = new MerkezSunucusu(app);
        app.MapPost("/merkez.php", m.Karsila);
        await app.StartAsync();
        m.Adres = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return m;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private sealed class Red(string mesaj, string? kod = null) : Exception(mesaj)
    {
        public string? Kod { get; } = kod;
    }

    private async Task Karsila(HttpContext c)
    {
        var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
        var f = form.ToDictionary(x => x.Key, x => x.Value.ToString());
        JsonObject y;
        lock (_kilit)
        {
            try
            {
                y = Isle(c.Request.Query["r"].ToString(), f);
                y["ok"] = true;
            }
            catch (Red e) { y = new() { ["ok"] = false, ["hata"] = e.Message, ["kod"] = e.Kod }; }
            catch (Exception e) when (e is FormatException or JsonException)
            { y = new() { ["ok"] = false, ["hata"] = "Gönderilen alan okunamadı: " + e.Message }; }
        }
        c.Response.ContentType = "application/json";
        await c.Response.WriteAsync(y.ToJsonString());
    }

    private JsonObject Isle(string r, Dictionary<string, string> f)
    {
        if (r == "kayit") return Kayit(f);
        var k = Kimlik(f);
        return r switch
        {
            "yokla" => Yokla(k, f),
            "hata_bildir" => Ekle(k.Hatalar, JsonNode.Parse(A(f, "hatalar")) as JsonArray ?? throw new Red("hatalar dizi değil.")),
            "sonuc" => Sonuc(k, f),
            "taleplerim" => new() { ["talepler"] = Dizi(_talepler.Values.Where(t => t.KurulumNo == k.No)
                .OrderByDescending(t => t.Guncelleme).Select(t => TalepJson(t, false))) },
            "talep" => TalepGoster(TalepBul(k, A(f, "id"))),
            "talep_ac" => TalepAc(k, f),
            "talep_yanit" => TalepYanit(TalepBul(k, A(f, "id")), f, "musteri"),
            "talep_kapat" => Bos(TalepBul(k, A(f, "id")).Durum = "kapali"),
            "ek" => EkVer(k, A(f, "mesaj")),
            "canli" => Ekle(k.Canli, new JsonArray(JsonNode.Parse(A(f, "veri")))),
            "tel_kod" => TelKod(k),
            "tel_cihazlar" => new() { ["cihazlar"] = Dizi(_cihazlar.Values.Where(x => x.KurulumNo == k.No).Select(CihazJson)) },
            "tel_cihaz_sil" => CihazSil(k, A(f, "id")),
            "tel_istekler" => TelIstekler(k),
            "tel_yanit" => TelYanit(k, f),
            "onay_iste" => OnayIste(k, f),
            "onay_iptal" => Bos(OnayBul(k, A(f, "id")) is { Durum: "bekliyor" } o ? o.Durum = "iptal" : null),
            "onay_durum" => OnayDurum(OnayBul(k, A(f, "id"))),
            "zincir_kur" => ZincirKur(k, f),
            "zincir_emanet" => Emanet(MerkezGerekli(k), f),
            "zincir_davet" => DavetEt(MerkezGerekli(k), f),
            "zincir_istekler" => new() { ["davetler"] = Dizi(Davetler(MerkezGerekli(k).Id).Select(DavetJson)) },
            "zincir_davet_sil" => Bos(_davetler.Remove(DavetBul(MerkezGerekli(k).Id, A(f, "kod")).Kod)),
            "zincir_onayla" => Onayla(MerkezGerekli(k), f),
            "zincir_cikar" => SubeCikar(MerkezGerekli(k), A(f, "sube_kodu")),
            "zincir_katil" => Katil(k, f),
            "zincir_katilim" => Katilim(k, A(f, "kod")),
            "zincir_ayril" => Ayril(k),
            "zincir_kurtar" => Kurtar(k, f),
            "zincir_durum" => ZincirDurum(k),
            "paket_gonder" => PaketGonder(UyeGerekli(k), f),
            "paket_listele" => PaketListele(UyeGerekli(k)),
            "paket_al" => PaketAl(UyeGerekli(k), A(f, "id")),
            "paket_onayla" => PaketOnayla(UyeGerekli(k), A(f, "ids")),
            _ when r.StartsWith("bulut_") => throw Bulut(r, f),
            _ => throw new Red("Bilinmeyen işlem: " + r),
        };
    }

    // ---------- yardımcılar ----------

    private static string A(Dictionary<string, string> f, string ad) =>
        f.TryGetValue(ad, out var v) && v.Length > 0 ? v : throw new Red(ad + " alanı eksik.");
    private static string? S(Dictionary<string, string> f, string ad) => f.GetValueOrDefault(ad);
    private static JsonObject Bos(object? _) => new();
    private static JsonArray Dizi(IEnumerable<JsonNode> l) => new(l.ToArray());
    private static JsonObject Ekle(List<JsonNode> liste, JsonArray yeni)
    {
        foreach (var x in yeni) liste.Add(x!.DeepClone());
        return new();
    }
    private static string Hex(int bayt) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bayt)).ToLowerInvariant();
    private static string Z(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");
    private string YeniId() => (++_sonId).ToString();

    // ---------- kurulumlar: kayıt, kimlik, yoklama ----------

    private sealed class Kurulum
    {
        public string No = "", Makine = "", Gizli = "";
        public int Kayit;
        public JsonNode? Bilgi;
        public List<JsonNode> Hatalar = [], Sonuclar = [], Canli = [];
        public List<(string Id, string Belge)> Komutlar = [];
    }
    private readonly Dictionary<string, Kurulum> _kurulumlar = [];

    private JsonObject Kayit(Dictionary<string, string> f)
    {
        var no = A(f, "no");
        var makine = A(f, "makine");
        // A known install number from another machine is refused; the till then registers anew.
        if (_kurulumlar.TryGetValue(no, out var k) && k.Makine != makine)
            throw new Red("Bu kurulum numarası başka bir bilgisayara ait.", "makine");
        k ??= _kurulumlar[no] = new Kurulum { No = no, Makine = makine };
        k.Kayit++;
        k.Gizli = Hex(32);
        return new() { ["gizli"] = k.Gizli };
    }

    private Kurulum Kimlik(Dictionary<string, string> f) =>
        f.TryGetValue("no", out var no) && _kurulumlar.TryGetValue(no, out var k) && S(f, "gizli") == k.Gizli
            ? k : throw new Red("Kurulum tanınmadı.", "kimlik");

    private JsonObject Yokla(Kurulum k, Dictionary<string, string> f)
    {
        k.Bilgi = JsonNode.Parse(A(f, "bilgi"));
        var cihazlar = _cihazlar.Values.Where(x => x.KurulumNo == k.No).ToList();
        return new()
        {
            ["okunmamis"] = _talepler.Values.Count(t => t.KurulumNo == k.No && t.Okunmamis > 0),
            // A paired phone is taken to be watching.
            ["cep"] = new JsonObject { ["cihaz"] = cihazlar.Count, ["izleniyor"] = cihazlar.Count > 0 },
            ["zincir"] = new JsonObject { ["bekleyen"] = ZincirBekleyen(k.No) },
            // Commands stay until their result comes back.
            ["komutlar"] = Dizi(k.Komutlar.Select(x => new JsonObject { ["id"] = x.Id, ["belge"] = x.Belge })),
        };
    }

    private JsonObject Sonuc(Kurulum k, Dictionary<string, string> f)
    {
        var komut = A(f, "komut");
        k.Sonuclar.Add(new JsonObject { ["komut"] = komut, ["durum"] = A(f, "durum"), ["sonuc"] = JsonNode.Parse(A(f, "sonuc")) });
        k.Komutlar.RemoveAll(x => x.Id == komut);
        return new();
    }

    // ---------- destek talepleri ----------

    private sealed class Talep
    {
        public string Id = "", KurulumNo = "", Konu = "", Kategori = "", Durum = "acik";
        public DateTime Olusturma, Guncelleme;
        public List<Mesaj> Mesajlar = [];
        public int Okunmamis => Mesajlar.Count(m => m.Yazan == "ixrira" && !m.Okundu);
    }
    private sealed class Mesaj
    {
        public string Id = "", Yazan = "", Ad = "", Metin = "";
        public string? EkAdi;
        public byte[]? Ek;
        public DateTime Tarih;
        public bool Okundu;
    }
    private readonly Dictionary<string, Talep> _talepler = [];

    private Talep TalepBul(Kurulum k, string id) =>
        _talepler.TryGetValue(id, out var t) && t.KurulumNo == k.No ? t : throw new Red("Talep bulunamadı.");

    private static JsonObject TalepJson(Talep t, bool mesajlarla)
    {
        var o = new JsonObject
        {
            ["id"] = int.Parse(t.Id), ["konu"] = t.Konu, ["kategori"] = t.Kategori, ["durum"] = t.Durum,
            ["olusturma"] = Z(t.Olusturma), ["guncelleme"] = Z(t.Guncelleme), ["okunmamis"] = t.Okunmamis,
        };
        if (mesajlarla)
            o["mesajlar"] = Dizi(t.Mesajlar.Select(m => new JsonObject
            {
                ["id"] = int.Parse(m.Id), ["yazan"] = m.Yazan, ["ad"] = m.Ad, ["metin"] = m.Metin,
                ["tarih"] = Z(m.Tarih), ["ek_adi"] = m.EkAdi,
            }));
        return o;
    }

    private static JsonObject TalepGoster(Talep t)
    {
        var o = new JsonObject { ["talep"] = TalepJson(t, true) };
        foreach (var m in t.Mesajlar) m.Okundu = true;
        return o;
    }

    private JsonObject TalepAc(Kurulum k, Dictionary<string, string> f)
    {
        var t = new Talep { Id = YeniId(), KurulumNo = k.No, Konu = A(f, "konu"), Kategori = S(f, "kategori") ?? "", Olusturma = DateTime.Now };
        _talepler[t.Id] = t;
        TalepYanit(t, f, "musteri");
        return new() { ["id"] = int.Parse(t.Id) };
    }

    private JsonObject TalepYanit(Talep t, Dictionary<string, string> f, string yazan)
    {
        t.Mesajlar.Add(new Mesaj
        {
            Id = YeniId(), Yazan = yazan, Ad = S(f, "ad") ?? "", Metin = A(f, "metin"), Tarih = DateTime.Now,
            EkAdi = S(f, "ek_adi"), Ek = S(f, "ek") is { Length: > 0 } ek ? Convert.FromBase64String(ek) : null,
        });
        // A support reply marks the ticket answered; the customer's message opens it again.
        t.Durum = yazan == "ixrira" ? "yanitlandi" : "acik";
        t.Guncelleme = DateTime.Now;
        return new();
    }

    private JsonObject EkVer(Kurulum k, string mesajId) =>
        _talepler.Values.Where(t => t.KurulumNo == k.No).SelectMany(t => t.Mesajlar).FirstOrDefault(m => m.Id == mesajId)?.Ek is { } ek
            ? new() { ["veri"] = Convert.ToBase64String(ek) }
            : throw new Red("Ek bulunamadı.");

    // ---------- patron telefonu: eşleşme, istekler, onaylar ----------

    private sealed class Cihaz
    {
        public string Id = "", KurulumNo = "", Ad = "", Kod = "";
        public string? Platform;
        public bool Bildirim;
        public DateTime Olusturma, SonGorulme;
    }
    private sealed class Istek
    {
        public string Id = "", CihazId = "", Tur = "", Veri = "";
        public JsonObject Imza = new();
        public DateTime Zaman;
        public JsonObject? Yanit;
    }
    private sealed class Onay
    {
        public string Id = "", KurulumNo = "", Durum = "bekliyor";
        public JsonObject Veri = new();
        public DateTime Zaman;
        public Cihaz? Cihaz;
        public JsonObject? Karar;
    }
    private readonly Dictionary<string, (string KurulumNo, DateTime Bitis)> _eslesmeKodlari = [];
    private readonly Dictionary<string, Cihaz> _cihazlar = [];
    private readonly Dictionary<string, Istek> _istekler = [];
    private readonly Dictionary<string, Onay> _onaylar = [];

    private JsonObject TelKod(Kurulum k)
    {
        var kod = RandomNumberGenerator.GetString("0123456789", 8);
        _eslesmeKodlari[kod] = (k.No, DateTime.Now.AddMinutes(10));
        return new() { ["kod"] = kod };
    }

    private static JsonNode CihazJson(Cihaz c) => new JsonObject
    {
        ["id"] = c.Id, ["ad"] = c.Ad, ["platform"] = c.Platform, ["olusturma"] = Z(c.Olusturma),
        ["son_gorulme"] = Z(c.SonGorulme), ["bildirim"] = c.Bildirim, ["kod"] = c.Kod,
    };

    private JsonObject CihazSil(Kurulum k, string id)
    {
        if (!_cihazlar.TryGetValue(id, out var c) || c.KurulumNo != k.No) throw new Red("Telefon bulunamadı.");
        _cihazlar.Remove(id);
        foreach (var i in _istekler.Values.Where(i => i.CihazId == id).ToList()) _istekler.Remove(i.Id);
        return new();
    }

    private JsonObject TelIstekler(Kurulum k)
    {
        var cihazlar = _cihazlar.Values.Where(x => x.KurulumNo == k.No).ToDictionary(x => x.Id);
        return new()
        {
            ["cihaz"] = cihazlar.Count,
            ["izleniyor"] = cihazlar.Count > 0,
            ["istekler"] = Dizi(_istekler.Values.Where(i => i.Yanit == null && cihazlar.ContainsKey(i.CihazId)).Select(i => new JsonObject
            {
                ["id"] = i.Id, ["tur"] = i.Tur, ["veri"] = i.Veri, ["cihaz_ad"] = cihazlar[i.CihazId].Ad,
                ["cihaz_kod"] = cihazlar[i.CihazId].Kod, ["imza"] = i.Imza.DeepClone(),
                ["yas"] = (long)(DateTime.Now - i.Zaman).TotalSeconds,
            })),
        };
    }

    private JsonObject TelYanit(Kurulum k, Dictionary<string, string> f)
    {
        if (!_istekler.TryGetValue(A(f, "id"), out var i) || _cihazlar.GetValueOrDefault(i.CihazId)?.KurulumNo != k.No)
            throw new Red("İstek bulunamadı.");
        i.Yanit = new JsonObject { ["durum"] = A(f, "durum"), ["sonuc"] = A(f, "sonuc"), ["mac"] = S(f, "mac") };
        return new();
    }

    private JsonObject OnayIste(Kurulum k, Dictionary<string, string> f)
    {
        var o = new Onay
        {
            Id = YeniId(), KurulumNo = k.No, Zaman = DateTime.Now,
            Veri = JsonNode.Parse(A(f, "veri")) as JsonObject ?? throw new Red("veri nesne değil."),
        };
        _onaylar[o.Id] = o;
        return new() { ["id"] = o.Id };
    }

    private Onay OnayBul(Kurulum k, string id) =>
        _onaylar.TryGetValue(id, out var o) && o.KurulumNo == k.No ? o : throw new Red("Onay isteği bulunamadı.");

    private static JsonObject OnayDurum(Onay o)
    {
        // An unanswered request times out after 5 minutes.
        if (o.Durum == "bekliyor" && DateTime.Now - o.Zaman > TimeSpan.FromMinutes(5)) o.Durum = "zaman_asimi";
        return new()
        {
            ["durum"] = o.Durum, ["cihaz_ad"] = o.Cihaz?.Ad, ["cihaz_kod"] = o.Cihaz?.Kod, ["karar"] = o.Karar?.DeepClone(),
        };
    }

    // Telefon (the test's phone) reaches the state through these.
    internal string Eslestir(string kod, string ad, string? platform, bool bildirim)
    {
        lock (_kilit)
        {
            if (!_eslesmeKodlari.Remove(kod, out var e) || e.Bitis < DateTime.Now)
                throw new InvalidOperationException("Eşleşme kodu geçersiz ya da süresi dolmuş.");
            var c = new Cihaz { Id = YeniId(), KurulumNo = e.KurulumNo, Ad = ad, Platform = platform, Bildirim = bildirim, Kod = kod, Olusturma = DateTime.Now, SonGorulme = DateTime.Now };
            _cihazlar[c.Id] = c;
            return c.Id;
        }
    }

    private Cihaz CihazGerekli(string cihazId) =>
        _cihazlar.GetValueOrDefault(cihazId) ?? throw new InvalidOperationException("Telefon eşleşmesi kaldırılmış.");

    internal string IstekKoy(string cihazId, string tur, string veri, JsonObject imza)
    {
        lock (_kilit)
        {
            CihazGerekli(cihazId).SonGorulme = DateTime.Now;
            var i = new Istek { Id = YeniId(), CihazId = cihazId, Tur = tur, Veri = veri, Imza = imza, Zaman = DateTime.Now };
            _istekler[i.Id] = i;
            return i.Id;
        }
    }

    internal JsonObject? IstekYaniti(string istekId)
    {
        lock (_kilit) return _istekler.GetValueOrDefault(istekId)?.Yanit?.DeepClone().AsObject();
    }

    internal JsonObject OnayVerisi(string cihazId, string onayId)
    {
        lock (_kilit)
        {
            var c = CihazGerekli(cihazId);
            return _onaylar.TryGetValue(onayId, out var o) && o.KurulumNo == c.KurulumNo
                ? o.Veri.DeepClone().AsObject() : throw new InvalidOperationException("Onay isteği bulunamadı.");
        }
    }

    internal void KararVer(string cihazId, string onayId, JsonObject karar)
    {
        lock (_kilit)
        {
            var c = CihazGerekli(cihazId);
            if (!_onaylar.TryGetValue(onayId, out var o) || o.KurulumNo != c.KurulumNo || o.Durum != "bekliyor")
                throw new InvalidOperationException("Onay isteği yanıt beklemiyor.");
            o.Durum = karar["karar"]?.ToString() == "onay" ? "onaylandi" : "reddedildi";
            o.Cihaz = c;
            o.Karar = karar;
        }
    }

    internal List<JsonNode> CanliAkisi(string cihazId)
    {
        lock (_kilit) return _kurulumlar[CihazGerekli(cihazId).KurulumNo].Canli.Select(x => x.DeepClone()).ToList();
    }

    // ---------- şube zinciri ----------

    private sealed class Zincir
    {
        public string Id = "", Ad = "", GmAcik = "";
        public string? Emanet, Dogrulayici;
        public List<Uye> Uyeler = [];
    }
    private sealed class Uye
    {
        public string KurulumNo = "", SubeKodu = "", Ad = "", Rol = "sube";
        public DateTime Katilma, SonGorulme;
    }
    private sealed class Davet
    {
        public string Kod = "", ZincirId = "", SubeKodu = "", Ad = "", Durum = "bekliyor";
        public long Bitis;
        public string? SubeAcik, SubeNo, Cevap;
        public bool Alindi;
    }
    private sealed class Paket
    {
        public string Id = "", ZincirId = "", Alici = "", Gonderen = "";
        public byte[] Veri = [];
    }
    private readonly Dictionary<string, Zincir> _zincirler = [];
    private readonly Dictionary<string, Davet> _davetler = [];
    private readonly List<Paket> _paketler = [];
    // Why an install's membership ended: cikarildi, kapandi or ayrildi.
    private readonly Dictionary<string, string> _bitenUyelik = [];

    private (Zincir Z, Uye U)? Uyelik(string no) =>
        _zincirler.Values.SelectMany(z => z.Uyeler.Select(u => (z, u))).FirstOrDefault(x => x.u.KurulumNo == no) is ({ } z, { } u) ? (z, u) : null;

    private (Zincir Z, Uye U) UyeGerekli(Kurulum k) =>
        Uyelik(k.No) ?? throw new Red("Bu kurulum bir şube zincirinde değil.", "zincir_yok");

    private Zincir MerkezGerekli(Kurulum k) =>
        UyeGerekli(k) is { U.Rol: "merkez" } m ? m.Z : throw new Red("Bu işlemi yalnızca genel merkez yapabilir.");

    private static long Simdi() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private IEnumerable<Davet> Davetler(string zincirId) =>
        _davetler.Values.Where(d => d.ZincirId == zincirId && d.Bitis > Simdi());

    private Davet DavetBul(string zincirId, string kod) =>
        Davetler(zincirId).FirstOrDefault(d => d.Kod == kod) ?? throw new Red("Katılım kodu bulunamadı ya da süresi doldu.");

    private static JsonNode DavetJson(Davet d) => new JsonObject
    {
        ["kod"] = d.Kod, ["sube_kodu"] = d.SubeKodu, ["ad"] = d.Ad, ["bitis"] = d.Bitis, ["durum"] = d.Durum, ["sube_acik"] = d.SubeAcik,
    };

    private int ZincirBekleyen(string no) =>
        Uyelik(no) is { } m
            ? Gelenler(m).Count()
            // A branch waiting to join is told when the head office has answered.
            : _davetler.Values.Count(d => d.SubeNo == no && d.Durum is "onaylandi" or "reddedildi" && !d.Alindi);

    private JsonObject ZincirKur(Kurulum k, Dictionary<string, string> f)
    {
        if (Uyelik(k.No) != null) throw new Red("Bu kurulum zaten bir şube zincirinde.");
        var z = new Zincir { Id = Hex(8), Ad = A(f, "ad"), GmAcik = A(f, "gm_acik") };
        z.Uyeler.Add(new Uye { KurulumNo = k.No, SubeKodu = A(f, "sube_kodu"), Ad = S(f, "sube_ad") ?? "", Rol = "merkez", Katilma = DateTime.Now });
        _zincirler[z.Id] = z;
        _bitenUyelik.Remove(k.No);
        return new() { ["zincir"] = z.Id };
    }

    private static JsonObject Emanet(Zincir z, Dictionary<string, string> f)
    {
        z.Emanet = A(f, "emanet");
        z.Dogrulayici = A(f, "dogrulayici");
        return new();
    }

    private JsonObject DavetEt(Zincir z, Dictionary<string, string> f)
    {
        var subeKodu = A(f, "sube_kodu");
        if (z.Uyeler.Any(u => u.SubeKodu == subeKodu) && S(f, "yeniden") != "1")
            throw new Red(subeKodu + " kodlu şube zincirde zaten var.");
        var d = new Davet
        {
            Kod = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), ZincirId = z.Id,
            SubeKodu = subeKodu, Ad = A(f, "ad"), Bitis = Simdi() + 24 * 3600,
        };
        _davetler[d.Kod] = d;
        return new() { ["kod"] = d.Kod, ["bitis"] = d.Bitis };
    }

    private JsonObject Onayla(Zincir z, Dictionary<string, string> f)
    {
        var d = DavetBul(z.Id, A(f, "kod"));
        if (A(f, "karar") != "onay")
        {
            d.Durum = "reddedildi";
            return new();
        }
        if (d.Durum != "istek" || d.SubeNo == null) throw new Red("Bu kodla henüz katılım isteği gelmedi.");
        d.Cevap = A(f, "cevap");
        d.Durum = "onaylandi";
        // A branch joining again under its code takes the old member's place.
        z.Uyeler.RemoveAll(u => u.SubeKodu == d.SubeKodu);
        z.Uyeler.Add(new Uye { KurulumNo = d.SubeNo, SubeKodu = d.SubeKodu, Ad = d.Ad, Katilma = DateTime.Now });
        _bitenUyelik.Remove(d.SubeNo);
        return new();
    }

    private JsonObject SubeCikar(Zincir z, string subeKodu)
    {
        var u = z.Uyeler.FirstOrDefault(x => x.SubeKodu == subeKodu && x.Rol != "merkez") ?? throw new Red("Şube zincirde değil.");
        UyeyiCikar(z, u, "cikarildi");
        return new();
    }

    private void UyeyiCikar(Zincir z, Uye u, string neden)
    {
        z.Uyeler.Remove(u);
        _paketler.RemoveAll(p => p.ZincirId == z.Id && p.Alici == u.SubeKodu);
        _bitenUyelik[u.KurulumNo] = neden;
    }

    private JsonObject Katil(Kurulum k, Dictionary<string, string> f)
    {
        if (Uyelik(k.No) != null) throw new Red("Bu kurulum zaten bir şube zincirinde.");
        var kod = A(f, "kod");
        var d = _davetler.GetValueOrDefault(kod) is { } x && x.Bitis > Simdi() && (x.Durum == "bekliyor" || x.Durum == "istek" && x.SubeNo == k.No)
            ? x : throw new Red("Katılım kodu geçersiz, kullanılmış ya da süresi dolmuş.");
        var z = _zincirler[d.ZincirId];
        d.Durum = "istek";
        d.SubeAcik = A(f, "sube_acik");
        d.SubeNo = k.No;
        return new()
        {
            ["zincir"] = z.Id, ["zincir_ad"] = z.Ad, ["sube_kodu"] = d.SubeKodu, ["sube_ad"] = d.Ad, ["gm_acik"] = z.GmAcik,
        };
    }

    // The branch's poll for the answer to its join request: onay (with the head office's cevap), red,
    // yok (the code was deleted or ran out) or bekliyor.
    private JsonObject Katilim(Kurulum k, string kod)
    {
        if (_davetler.GetValueOrDefault(kod) is not { } d || d.SubeNo != k.No || d.Durum == "istek" && d.Bitis <= Simdi())
            return new() { ["durum"] = "yok" };
        d.Alindi = d.Durum != "istek";
        return new() { ["durum"] = d.Durum switch { "onaylandi" => "onay", "reddedildi" => "red", _ => "bekliyor" }, ["cevap"] = d.Cevap };
    }

    private JsonObject Ayril(Kurulum k)
    {
        var (z, u) = UyeGerekli(k);
        if (u.Rol != "merkez")
        {
            UyeyiCikar(z, u, "ayrildi");
            return new();
        }
        // The head office leaving closes the chain for everyone.
        foreach (var x in z.Uyeler.ToList()) UyeyiCikar(z, x, "kapandi");
        _zincirler.Remove(z.Id);
        return new();
    }

    private JsonObject Kurtar(Kurulum k, Dictionary<string, string> f)
    {
        var z = _zincirler.GetValueOrDefault(A(f, "zincir"));
        if (z?.Dogrulayici == null || z.Dogrulayici != A(f, "dogrulayici"))
            throw new Red("Zincir numarası ya da kurtarma kodu yanlış.");
        if (Uyelik(k.No) is { } b && b.Z != z) throw new Red("Bu kurulum başka bir şube zincirinde.");
        // A branch of the same chain taking over gives up its branch place.
        z.Uyeler.RemoveAll(u => u.KurulumNo == k.No && u.Rol != "merkez");
        var gm = z.Uyeler.First(u => u.Rol == "merkez");
        gm.KurulumNo = k.No;
        _bitenUyelik.Remove(k.No);
        return new() { ["emanet"] = z.Emanet, ["ad"] = z.Ad, ["sube_kodu"] = gm.SubeKodu, ["sube_ad"] = gm.Ad };
    }

    private JsonObject ZincirDurum(Kurulum k)
    {
        if (Uyelik(k.No) is not { } m)
            return new() { ["uye"] = false, ["durum"] = _bitenUyelik.GetValueOrDefault(k.No) };
        var (z, ben) = m;
        ben.SonGorulme = DateTime.Now;
        return new()
        {
            ["uye"] = true, ["ad"] = z.Ad,
            ["uyeler"] = Dizi(z.Uyeler.Select(u => new JsonObject
            {
                ["sube_kodu"] = u.SubeKodu, ["ad"] = u.Ad, ["rol"] = u.Rol, ["katilma"] = Z(u.Katilma),
                ["son_gorulme"] = u.SonGorulme == default ? null : Z(u.SonGorulme),
                ["bekleyen"] = _paketler.Count(p => p.ZincirId == z.Id && p.Alici == u.SubeKodu),
            })),
        };
    }

    private JsonObject PaketGonder((Zincir Z, Uye U) m, Dictionary<string, string> f)
    {
        var alici = A(f, "alici") == "MERKEZ" ? m.Z.Uyeler.First(u => u.Rol == "merkez").SubeKodu : f["alici"];
        if (m.Z.Uyeler.All(u => u.SubeKodu != alici)) throw new Red("Alıcı şube zincirde değil.");
        var veri = Convert.FromBase64String(A(f, "veri"));
        if (veri.Length > 2_000_000) throw new Red("Paket çok büyük.");
        _paketler.Add(new Paket { Id = YeniId(), ZincirId = m.Z.Id, Alici = alici, Gonderen = m.U.SubeKodu, Veri = veri });
        return new();
    }

    private IEnumerable<Paket> Gelenler((Zincir Z, Uye U) m) =>
        _paketler.Where(p => p.ZincirId == m.Z.Id && p.Alici == m.U.SubeKodu);

    private JsonObject PaketListele((Zincir Z, Uye U) m) => new()
    {
        ["paketler"] = Dizi(Gelenler(m).Select(p => new JsonObject { ["id"] = p.Id, ["gonderen_kodu"] = p.Gonderen })),
    };

    private JsonObject PaketAl((Zincir Z, Uye U) m, string id) =>
        Gelenler(m).FirstOrDefault(p => p.Id == id) is { } p
            ? new() { ["veri"] = Convert.ToBase64String(p.Veri) }
            : throw new Red("Paket bulunamadı.", "paket_yok");

    private JsonObject PaketOnayla((Zincir Z, Uye U) m, string ids)
    {
        var liste = ids.Split(',').ToHashSet();
        _paketler.RemoveAll(p => p.ZincirId == m.Z.Id && p.Alici == m.U.SubeKodu && liste.Contains(p.Id));
        return new();
    }

    // ---------- bulut yedek ----------

    // Only a licence key checked against the maker's key opens the cloud; none can be checked here.
    private static Red Bulut(string r, Dictionary<string, string> f) =>
        r is "bulut_parca" or "bulut_bitir"
            ? new("Yükleme bulunamadı.", "bulut_yok")
            : new(S(f, "lisans") is { Length: > 0 }
                ? "Lisans anahtarı doğrulanamadı; bulut yedek bu kurulum için tanımlı değil."
                : "Bulut yedek için lisans anahtarı gerekli.", "bulut_yok");

    // ---------- testler için ----------

    public sealed record KurulumBilgisi(string No, int KayitSayisi, JsonNode? Bilgi, JsonNode[] Hatalar, JsonNode[] Sonuclar);

    /// <summary>What the stand-in knows of each install (a copy).</summary>
    public List<KurulumBilgisi> Kurulumlar()
    {
        lock (_kilit)
            return _kurulumlar.Values.Select(k => new KurulumBilgisi(k.No, k.Kayit, k.Bilgi?.DeepClone(),
                k.Hatalar.Select(x => x.DeepClone()).ToArray(), k.Sonuclar.Select(x => x.DeepClone()).ToArray())).ToList();
    }

    /// <summary>Puts a command document into the install's next yokla answers, until its result comes.</summary>
    public void KomutEkle(string no, string id, string belge)
    {
        lock (_kilit) _kurulumlar[no].Komutlar.Add((id, belge));
    }

    /// <summary>A support agent's reply to a ticket.</summary>
    public void DestekYaniti(int talepId, string metin)
    {
        lock (_kilit)
            TalepYanit(_talepler[talepId.ToString()], new() { ["metin"] = metin, ["ad"] = "Destek" }, "ixrira");
    }

    /// <summary>Pairs a phone from the till's QR text (ixrira-patron://eslestir?m=..&amp;k=..&amp;s=..);
    /// the phone tells its name, platform and whether its notifications are on.</summary>
    public Telefon TelefonEslestir(string qrMetni, string ad = "Test telefonu", string? platform = null, bool bildirim = false)
    {
        var q = QueryHelpers.ParseQuery(new Uri(qrMetni).Query);
        if (q["m"].ToString().TrimEnd('/') != Adres.TrimEnd('/'))
            throw new InvalidOperationException("QR başka bir merkez adresi gösteriyor: " + q["m"]);
        return new Telefon(this, Eslestir(q["k"].ToString(), ad, platform, bildirim), q["s"].ToString());
    }
}
