/*
 * Runs the cash-register server. Baslat opens the database, builds the shared SunucuBaglami and
 * registers each service interface by reflection into a table keyed by name. It then starts a
 * Kestrel app whose POST /rpc/{servis}/{metot} route checks the network key, session and
 * permission, binds a JSON array to the method's parameters and writes the awaited result back as
 * JSON. Alongside this it serves identity answers derived from a secret kept per data folder,
 * answers UDP discovery broadcasts when network sharing is on, and runs a timer for local and
 * cloud backups. All shutdown paths go through ArkaPlaniDurdur, which runs once, so the exit
 * backup is taken only after background work has stopped.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Merkez;
using IxriRa.Kasa.Sunucu.Servisler;
using IxriRa.Kasa.Sunucu.Veri;
using IxriRa.Kasa.Sunucu.Zincir;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace IxriRa.Kasa.Sunucu;

/// <summary>Sunucu çalışırken gereken nesneleri ve bağlantıları toplar.</summary>
public sealed class KasaSunucusu : IAsyncDisposable
{
    /// <summary>
    /// Null until Baslat builds it; ArkaPlaniDurdur and DisposeAsync check for null before stopping
    /// or disposing it.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// The discovery receive loop keeps running only while this field still holds its own client,
    /// so replacing or nulling it ends that loop.
    /// </summary>
    private volatile UdpClient? _kesif;
    private Timer? _yedekZamanlayici;
    private Timer? _kesifTekrar;
    /// <summary>
    /// Set at shutdown so that a pending discovery retry timer does not bind a new socket
    /// afterwards.
    /// </summary>
    private volatile bool _kapandi;
    private SunucuSecenekleri _secenek = null!;
    /// <summary>
    /// Route segments are looked up case-insensitively, so /rpc/urun/... and /rpc/Urun/... reach
    /// the same service.
    /// </summary>
    private readonly Dictionary<string, ServisKaydi> _servisler = new(StringComparer.OrdinalIgnoreCase);
    private string _kimlikSirri = "";
    /// <summary>
    /// 0 or 1, switched with Interlocked so that two timer ticks never run OtomatikYedek at the
    /// same time.
    /// </summary>
    private int _yedekCalisiyor;
    /// <summary>
    /// 0 or 1, switched with Interlocked so that ArkaPlaniDurdur does its work only on the first
    /// call.
    /// </summary>
    private int _durduruldu;

    /// <summary>
    /// A source is locked for AnahtarKilitSuresi once it makes this many wrong attempts within one
    /// AnahtarDenemePenceresi.
    /// </summary>
    private const int AnahtarDenemeSiniri = 20;
    /// <summary>
    /// Keyed by the remote IP text; every read and write happens under a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, AnahtarDenemesi> _anahtarDenemeleri = [];
    private static readonly TimeSpan AnahtarDenemePenceresi = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AnahtarKilitSuresi = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Failed network-key attempts from one source: the count, when the current window began, and
    /// when any lock ends.
    /// </summary>
    private sealed class AnahtarDenemesi
    {
        public int Sayi;
        public DateTime PencereBasi;
        public DateTime KilitBitis;
    }

    public IxriRa.Kasa.Sunucu.Altyapi.SunucuBaglami Baglam { get; private set; } = null!;
    /// <summary>
    /// Reads _secenek, so it is only meaningful after Baslat has run.
    /// </summary>
    public int Port => _secenek.Port;

    /// <summary>
    /// Must be called once before any other member; services are registered before the routes are
    /// mapped, and the central-server clients start only after Kestrel is listening.
    /// </summary>
    public async Task Baslat(SunucuSecenekleri s)
    {
        _secenek = s;
        Directory.CreateDirectory(s.VeriKlasoru);
        // The SQLite-style database lives inside the data folder and is prepared before any
        // service receives the shared context.
        var vt = new Vt(Path.Combine(s.VeriKlasoru, "ixrira-kasa.db"));
        vt.Hazirla();
        Baglam = new SunucuBaglami
        {
            Vt = vt,
            VeriKlasoru = s.VeriKlasoru,
            Surum = s.Surum,
            LisansKayitYolu = s.LisansKayitYolu,
        };

        // Each instance is registered under its interface type, and one instance serves every
        // request for that service.
        Kaydet<IOturumServisi>(new OturumServisi(Baglam));
        Kaydet<IUrunServisi>(new UrunServisi(Baglam));
        Kaydet<ISatisServisi>(new SatisServisi(Baglam));
        Kaydet<ICariServisi>(new CariServisi(Baglam));
        Kaydet<IAlisServisi>(new AlisServisi(Baglam));
        Kaydet<IGelirGiderServisi>(new GelirGiderServisi(Baglam));
        Kaydet<IKasaServisi>(new KasaServisi(Baglam));
        Kaydet<IRaporServisi>(new RaporServisi(Baglam));
        Kaydet<IKullaniciServisi>(new KullaniciServisi(Baglam));
        Kaydet<IAyarServisi>(new AyarServisi(Baglam));
        Kaydet<IHizliTusServisi>(new HizliTusServisi(Baglam));
        Kaydet<IYedekServisi>(new YedekServisi(Baglam));
        Kaydet<IEBelgeServisi>(new EBelgeServisi(Baglam));
        Kaydet<ILisansServisi>(new LisansServisi(Baglam));
        Kaydet<IDestekServisi>(new DestekServisi(Baglam));
        Kaydet<ICanliServisi>(new CanliServisi(Baglam));
        Kaydet<IZincirServisi>(new ZincirServisi(Baglam));

        // ContentRootPath points at the data folder, so the web host resolves relative paths
        // there.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = s.VeriKlasoru,
        });
        // Framework logging is removed; the server records events through Baglam.Logla instead.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Ağ paylaşımı açıkken tüm arayüzler, kapalıyken yalnız yerel döngü dinlenir.
            if (s.AgPaylasimi) k.ListenAnyIP(s.Port);
            else k.Listen(IPAddress.Loopback, s.Port);
            // 50 * 1024 * 1024 = 52,428,800 bytes is the largest request body Kestrel accepts.
            k.Limits.MaxRequestBodySize = 50 * 1024 * 1024; //Çok sayıda ürünlü veri alışverişi için
        });
        _app = builder.Build();

        // Ağ dışına sızanlar kimlik üretemesin diye kök sır ilk açılışta yaratılır.
        _kimlikSirri = KimlikSirriniYukle(s.VeriKlasoru);

        // _servisler sözlüğü kurulduktan sonra kaydedilmek zorunda.
        _app.MapGet("/saglik", () => Results.Text("IXRIRA-KASA OK"));
        _app.MapPost("/rpc/{servis}/{metot}", Isle);

        // Sır port taramayla bulunamasın diye yalnız nonce'la türetilen yanıt döner.
        _app.MapGet("/kimlik", (string n) =>
            AgKimligi.SayiGecerli(n) ? Results.Text(AgKimligi.Hesapla(_kimlikSirri, n)) : Results.BadRequest());

        // Ağ anahtarı ve geçerli bir oturum olmadan sır verilmez.
        _app.MapGet("/kimlik-sirri", async ctx =>
        {
            // The network key is checked before the session, so a caller with the wrong key gets
            // 403 or 429 without the session being looked up.
            if (!await AgAnahtariDenetle(ctx)) return;
            if (Baglam.Oturumlar.Bul(ctx.Request.Headers["X-Oturum"].ToString()) == null)
            { await Yanit(ctx, 401, new { hata = "Oturum süresi doldu. Lütfen tekrar giriş yapın." }); return; }
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync(_kimlikSirri);
        });

        try
        {
            // A bind failure surfaces as IOException and is rethrown as an IslemHatasi carrying a
            // message about the port.
            await _app.StartAsync();
        }
        catch (IOException)
        {
            throw new IslemHatasi($"{s.Port} numaralı port kullanımda. Program zaten açık olabilir ya da başka bir uygulama bu portu kullanıyor.");
        }
        // Discovery only starts with network sharing on, which is also the case where Kestrel
        // listens on all interfaces.
        if (s.AgPaylasimi) KesifBaslat();

        // The first tick comes after 2 minutes and then one every 30 minutes; the returned task is
        // discarded, so OtomatikYedek handles its own errors.
        _yedekZamanlayici = new Timer(_ => _ = OtomatikYedek(),
            null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));

        // Yalnız merkez adresi belirtilmişse bağlanır; aksi hâlde sunucu yerel olarak
        // bağımsız çalışmaya devam eder. Canlı bildirimler merkez kimliğine ihtiyaç
        // duyduğu için önce bağlanır.
        if (!string.IsNullOrWhiteSpace(s.MerkezAdresi))
        {
            Baglam.Merkez = new MerkezIstemcisi(Baglam, s.MerkezAdresi);
            Baglam.Merkez.Baslat();
            Baglam.Canli = new CanliYayinci(Baglam);
            Baglam.Canli.Baslat();
            Baglam.Patron = new PatronIstekleri(Baglam);
            Baglam.Patron.Baslat();
            Baglam.Zincir = new ZincirYoneticisi(Baglam);
            Baglam.Zincir.Baslat();
        }
        Baglam.Logla($"Sunucu başlatıldı. Port {s.Port}, ağ paylaşımı " +
                     (s.AgPaylasimi ? "açık" : "kapalı") + ".");
    }

    #region Kayıt

    /// <summary>
    /// A registered service: the shared instance and its methods keyed by name, compared
    /// case-insensitively.
    /// </summary>
    private sealed record ServisKaydi(object Ornek, Dictionary<string, MetotKaydi> Metotlar);
    /// <summary>
    /// Sonuc is the Result property of a generic return type such as Task&lt;T&gt;, or null for a
    /// plain Task.
    /// </summary>
    private sealed record MetotKaydi(MethodInfo Metot, ParameterInfo[] Parametreler,
        bool Anonim, Yetki Yetki, PropertyInfo? Sonuc);

    /// <summary>
    /// Reflection walks the interface T and not the instance's class, so only interface methods
    /// become callable; a method-level YetkiAttribute overrides the interface-level one, and with
    /// neither the permission is 0.
    /// </summary>
    private void Kaydet<T>(T ornek) where T : class
    {
        var tip = typeof(T);
        var sinifYetki = tip.GetCustomAttribute<YetkiAttribute>()?.Yetki ?? 0;
        var metotlar = new Dictionary<string, MetotKaydi>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in tip.GetMethods())
        {
            var yetki = m.GetCustomAttribute<YetkiAttribute>()?.Yetki ?? sinifYetki;
            // Task<T> dönen metotların sonucu Result özelliğinden alınır.
            var sonuc = m.ReturnType.IsGenericType ? m.ReturnType.GetProperty("Result") : null;
            // Methods are keyed by name alone, so when a name is overloaded the entry seen last in
            // GetMethods is the one kept.
            metotlar[m.Name] = new MetotKaydi(m, m.GetParameters(),
                m.GetCustomAttribute<AnonimAttribute>() != null, yetki, sonuc);
        }
        _servisler[RpcSabitleri.ServisAdi(tip)] = new ServisKaydi(ornek, metotlar);
    }

    #endregion

    #region Ağ işlemleri

    /// <summary>Aynı bilgisayarda çalışan istemciler (masa, yan kasa, araçlar).</summary>
    private static bool Yerel(HttpContext ctx) =>
        ctx.Connection.RemoteIpAddress is { } a && IPAddress.IsLoopback(a);

    /// <summary>
    /// Birleşik kipindeki sanal kasa sahte DNS adı kullanır; alan adlarındaki
    /// DNS arama zinciri de bu sahte adları bazen gerçek bir kasaya çözebiliyordu.
    /// Paylaşılan sır yerine her kasanın kendi rastgele sırrı varsa bu olasılık kalmaz.
    /// </summary>
    private static string KimlikSirriniYukle(string klasor)
    {
        // The secret file sits in the data folder, next to the database.
        var yol = Path.Combine(klasor, "kimlik.anahtar");
        try
        {
            if (File.Exists(yol))
            {
                var kayitli = File.ReadAllText(yol).Trim();
                // A stored value is used only if AgKimligi.SirGecerli accepts it; otherwise a new
                // secret replaces it.
                if (AgKimligi.SirGecerli(kayitli)) return kayitli;
            }
        }
        catch { }
        // Okunamayan ya da elle bozulmuş bir dosyada yine de sır üretilir; kimlik üretilmemesi
        // hiçbir anahtarı işe yaramaz hale getirirdi.
        var yeni = AgKimligi.YeniSir();
        try
        {
            // Bu dosyayı başka bir süreç (yedek alma, antivirüs) okuduğu anda üzerine
            // yazmak dosyayı paylaşılamaz kilitleyerek sunucunun açılışını kesiyordu.
            var gecici = yol + ".tmp";
            // If writing or moving fails, the error is ignored and the new secret still serves
            // this run, but the next start will not find it on disk.
            File.WriteAllText(gecici, yeni);
            File.Move(gecici, yol, overwrite: true);
        }
        catch { }
        return yeni;
    }

    /// <summary>Ağ anahtarı ayarlandıysa isteği doğrular (zaman sabit karşılaştırma).</summary>
    private async Task<bool> AgAnahtariDenetle(HttpContext ctx)
    {
        // Yerel istekler ve ağ anahtarı tanımlanmamış sunucular denetlenmez.
        if (Yerel(ctx) || string.IsNullOrEmpty(_secenek.AgAnahtari)) return true;
        // Hatalı anahtar denemeleri üst üste gelirse kaynak adres bir süre engellenir.
        var kaynak = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
        var simdi = DateTime.UtcNow;
        bool kilitli;
        lock (_anahtarDenemeleri)
        {
            // This lock only reads the lock state; the response is written outside the lock.
            kilitli = _anahtarDenemeleri.TryGetValue(kaynak, out var deneme) && deneme.KilitBitis > simdi;
        }
        if (kilitli)
        {
            await Yanit(ctx, 429, new
            {
                hata = "Bu bilgisayardan çok sayıda hatalı ağ anahtarı denendi. " +
                    "15 dakika sonra yeniden deneyin; yan kasa ayarlarındaki eşleştirme anahtarını kontrol edin.",
                tur = "ag",
            });
            return false;
        }

        var gelen = ctx.Request.Headers["X-Ag-Anahtari"].ToString();
        // FixedTimeEquals compares the UTF-8 bytes and returns false when the lengths differ, so a
        // missing header never matches a non-empty key.
        var gecerli = CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(gelen),
            Encoding.UTF8.GetBytes(_secenek.AgAnahtari));
        if (gecerli)
        {
            // A correct key clears that source's failure history.
            lock (_anahtarDenemeleri) _anahtarDenemeleri.Remove(kaynak);
            return true;
        }

        lock (_anahtarDenemeleri)
        {
            // A new window starts when the source has no entry or its window is older than five
            // minutes. Example: the first wrong key comes at minute 0 and the twentieth at minute
            // 4, so the source is locked until minute 19; the next wrong key after that opens a
            // fresh window with a count of 1.
            if (!_anahtarDenemeleri.TryGetValue(kaynak, out var deneme) ||
                simdi - deneme.PencereBasi > AnahtarDenemePenceresi)
                _anahtarDenemeleri[kaynak] = deneme = new AnahtarDenemesi { PencereBasi = simdi };
            if (++deneme.Sayi >= AnahtarDenemeSiniri)
            {
                deneme.KilitBitis = simdi + AnahtarKilitSuresi;
                Baglam.Logla($"{kaynak} adresinden çok sayıda hatalı ağ anahtarı denendi: " +
                    $"{AnahtarKilitSuresi.TotalMinutes:0} dakika engellendi.");
            }
            // Kayıt sayısı sınırı aşarsa süresi dolmuş kayıtlar temizlenir ki bellek sınırsız büyümesin.
            if (_anahtarDenemeleri.Count > 1000)
                foreach (var anahtar in _anahtarDenemeleri
                    .Where(x => x.Value.KilitBitis < simdi &&
                        simdi - x.Value.PencereBasi > AnahtarDenemePenceresi)
                    .Select(x => x.Key).ToList())
                    _anahtarDenemeleri.Remove(anahtar);
        }
        await Yanit(ctx, 403, new
        {
            hata = "Ağ anahtarı hatalı. Yan kasa ayarlarındaki eşleştirme anahtarını kontrol edin.",
            tur = "ag",
        });
        return false;
    }

    /// <summary>
    /// Full RPC pipeline: network key, method lookup (404), session (401) and permission (403) for
    /// non-anonymous methods, argument binding (400), invocation, then a JSON result or an error
    /// mapped from the exception type.
    /// </summary>
    private async Task Isle(HttpContext ctx, string servis, string metot)
    {
        if (!await AgAnahtariDenetle(ctx)) return;
        if (!_servisler.TryGetValue(servis, out var kayit) ||
            !kayit.Metotlar.TryGetValue(metot, out var m))
        {
            await Yanit(ctx, 404, new { hata = $"Bilinmeyen işlem: {servis}.{metot}. Kasa sürümleri farklı olabilir." });
            return;
        }

        Oturum? oturum = null;
        var kullanilanIzinler = new List<Yetki>();
        // The list is set before the session check, so permission checks made during the call add
        // to it.
        OturumBaglami.KullanilanIzinler = kullanilanIzinler;
        // Anonymous methods skip the session entirely, and oturum stays null for the call.
        if (!m.Anonim)
        {
            oturum = Baglam.Oturumlar.Bul(ctx.Request.Headers["X-Oturum"].ToString());
            if (oturum == null) { await Yanit(ctx, 401, new { hata = "Oturum süresi doldu. Lütfen tekrar giriş yapın." }); return; }
            // The session remembers the address of the most recent request that used it.
            oturum.IpAdresi = ctx.Connection.RemoteIpAddress?.ToString();
            if (!oturum.Yetkili(m.Yetki))
            { await Yanit(ctx, 403, new { hata = $"Bu işlem için \"{SabitMetinler.Ad(m.Yetki)}\" yetkiniz yok." }); return; }
        }

        object?[] args;
        try
        {
            using var gelen = await JsonDocument.ParseAsync(ctx.Request.Body);
            // A body whose root is not an array binds no values, so every parameter gets its
            // default.
            var dizi = gelen.RootElement.ValueKind == JsonValueKind.Array
                ? gelen.RootElement.EnumerateArray().ToList() : new List<JsonElement>();
            args = new object?[m.Parametreler.Length];
            for (var i = 0; i < args.Length; i++)
            {
                var tip = m.Parametreler[i].ParameterType;
                // Missing or JSON null arguments become default(T) for value types and null
                // otherwise. Example: for (int a, string b) the body [5] binds a=5 and b=null, and
                // [] binds a=0.
                args[i] = i < dizi.Count && dizi[i].ValueKind != JsonValueKind.Null
                    ? JsonSerializer.Deserialize(dizi[i], tip, RpcSabitleri.Json)
                    : (tip.IsValueType ? Activator.CreateInstance(tip) : null);
            }
        }
        catch (Exception ex)
        {
            await Yanit(ctx, 400, new { hata = "İstek okunamadı: " + ex.Message });
            return;
        }

        OturumBaglami.Mevcut = oturum;
        // Bir istek ağdaki herhangi bir makineden gelebildiği için istemci adresi
        // her istekte o isteğin bağlantısından alınır.
        OturumBaglami.IstemciIp = ctx.Connection.RemoteIpAddress?.ToString();
        var surum = ctx.Request.Headers["X-Kasa-Surum"].ToString();
        // The version header is kept only when it is 1 to 20 characters long; otherwise it is
        // null.
        OturumBaglami.IstemciSurumu = surum is { Length: > 0 and <= 20 } ? surum : null;

        try
        {
            // The return value is cast to Task, so registered methods are expected to return Task
            // or Task<T>; exceptions thrown by the method arrive wrapped in
            // TargetInvocationException.
            var gorev = (Task)m.Metot.Invoke(kayit.Ornek, args)!;
            await gorev;
            // Used permissions are consumed only after the call completes without throwing.
            if (kullanilanIzinler.Count > 0) oturum?.IzinleriTuket(kullanilanIzinler);
            // For a plain Task, Sonuc is null, so null is written as typeof(object), which gives
            // the JSON body null.
            var sonuc = m.Sonuc?.GetValue(gorev);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await JsonSerializer.SerializeAsync(ctx.Response.Body, sonuc,
                m.Sonuc?.PropertyType ?? typeof(object), RpcSabitleri.Json);
        }
        catch (Exception ex)
        {
            // Unwrapping exposes the service's own exception type to the switch below.
            var hata = ex is TargetInvocationException ti ? ti.InnerException ?? ti : ex;
            switch (hata)
            {
                // YetkiHatasi, IslemHatasi and OturumHatasi map to 403, 400 and 401 with their own
                // message; anything else is reported and returns 500.
                case YetkiHatasi: await Yanit(ctx, 403, new { hata = hata.Message }); break;
                case IslemHatasi: await Yanit(ctx, 400, new { hata = hata.Message }); break;
                case OturumHatasi: await Yanit(ctx, 401, new { hata = hata.Message }); break;
                default:
                    Baglam.HataBildir($"{servis}.{metot}", hata);
                    await Yanit(ctx, 500, new { hata = "Sunucuda beklenmeyen bir hata oluştu: " + hata.Message });
                    break;
            }
        }
        finally
        {
            // Cleared after every invocation, whether it succeeded or failed, so these values do
            // not carry over past this request.
            OturumBaglami.Mevcut = null;
            OturumBaglami.IstemciIp = null;
            OturumBaglami.IstemciSurumu = null;
            OturumBaglami.KullanilanIzinler = null;
        }
    }

    /// <summary>
    /// Sets the status and content type and then writes the JSON body, so it must run before
    /// anything else is written to the response.
    /// </summary>
    private static Task Yanit(HttpContext ctx, int kod, object govde)
    {
        ctx.Response.StatusCode = kod;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return JsonSerializer.SerializeAsync(ctx.Response.Body, govde, RpcSabitleri.Json);
    }

    /// <summary>
    /// Bağımlı sanal kasa birleşmedeki ana kasayı bu yolla bulur.
    /// </summary>
    private void KesifBaslat(bool tekrar = false)
    {
        if (_kapandi) return;
        try
        {
            // The socket binds UDP port 5898 on every interface with broadcast enabled.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 5898))
            {
                EnableBroadcast = true,
            };
            try
            {
                // Ulaşılamayan istemciden dönen ICMP yanıtı sonraki alımları bozmasın.
                const uint SIO_UDP_CONNRESET = 0x9800000C;
                udp.Client.IOControl(unchecked((int)SIO_UDP_CONNRESET), new byte[] { 0 }, null);
            }
            catch { }
            // The field is published before the loop starts, so the loop condition holds from its
            // first check.
            _kesif = udp;
            if (tekrar) Baglam.Logla("Keşif servisi başlatıldı.");

            _ = Task.Run(async () =>
            {
                // ArkaPlaniDurdur nulls and disposes the client; the pending ReceiveAsync then
                // throws, and the filtered catch ends the loop.
                while (_kesif == udp)
                {
                    try
                    {
                        var r = await udp.ReceiveAsync();
                        // Only this exact text gets an answer; any other datagram is ignored.
                        if (Encoding.UTF8.GetString(r.Buffer) != "IXRIRA-KASA-KESIF") continue;
                        var ayarlar = await Baglam.Ayarlar();
                        var yanit = JsonSerializer.SerializeToUtf8Bytes(new KesifYaniti
                        {
                            FirmaAdi = ayarlar.Firma.FirmaAdi,
                            MakineAdi = Environment.MachineName,
                            Port = _secenek.Port,
                        }, RpcSabitleri.Json);
                        // The reply is sent only to the sender's endpoint, carrying the firm name,
                        // machine name and HTTP port.
                        await udp.SendAsync(yanit, yanit.Length, r.RemoteEndPoint);
                    }
                    catch (Exception) when (_kesif != udp) { break; }
                    catch (Exception ex)
                    {
                        Baglam.Logla("Keşif hatası: " + ex.Message);
                        // The one-second pause keeps a repeating error from spinning the loop.
                        await Task.Delay(1000);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Ağ arayüzü geç gelebiliyordu; tek seferlik başlatma bunu kalıcı
            // sorun haline getiriyordu.
            if (!tekrar) Baglam.Logla("Keşif servisi başlatılamadı, yeniden denenecek: " + ex.Message);
            // Each failure schedules a single retry 30 seconds later, and only the first failure
            // is logged; retries go on until binding succeeds or _kapandi is set.
            _kesifTekrar?.Dispose();
            _kesifTekrar = new Timer(_ => KesifBaslat(tekrar: true),
                null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
        }
    }

    #endregion

    #region Yedek

    /// <summary>
    /// The 30-minute timer only checks; the real interval comes from settings. Example: with
    /// SaatAraligi 0, Math.Max gives 1 hour, so a backup from 45 minutes ago skips this tick; with
    /// no earlier backup, MinValue makes the run happen.
    /// </summary>
    internal async Task OtomatikYedek()
    {
        if (Interlocked.Exchange(ref _yedekCalisiyor, 1) == 1) return;
        try
        {
            try
            {
                var ayarlar = await Baglam.Ayarlar();
                var son = YedekServisi.SonYedekZamani(Baglam.YedekKlasoru) ?? DateTime.MinValue;
                if (ayarlar.Yedek.OtomatikYedek &&
                    DateTime.Now - son >= TimeSpan.FromHours(Math.Max(1, ayarlar.Yedek.SaatAraligi)))
                    await YedekServisi.Yedekle(Baglam, "otomatik");
            }
            catch (Exception ex) { Baglam.HataBildir("Otomatik yedek", ex); }

            // Yerel yedeğin başarısına bağlı değil.
            try { await BulutYedek.Otomatik(Baglam); }
            catch (Exception ex) when (HataRaporlari.Onemsiz(ex))
            { Baglam.Logla("Bulut yedeği gönderilemedi: " + ex.Message); }
            catch (Exception ex) { Baglam.HataBildir("Bulut yedek", ex); }
        }
        finally
        {
            // Released in finally so that a failed run does not block later ticks.
            Interlocked.Exchange(ref _yedekCalisiyor, 0);
        }
    }

    /// <summary>Çıkışta yedek ayarı açıksa kapanırken bir yedek alır.</summary>
    public async Task<YedekBilgi?> KapanisYedegi()
    {
        // Returns null when exit backups are turned off; a failure is logged and then rethrown to
        // the caller.
        try
        {
            var ayarlar = await Baglam.Ayarlar();
            if (!ayarlar.Yedek.CikistaYedek) return null;
            var yedek = await YedekServisi.Yedekle(Baglam, "cikis");
            Baglam.Logla("Çıkış yedeği alındı: " + yedek.Ad);
            return yedek;
        }
        catch (Exception ex)
        {
            Baglam.Logla("Kapanış yedeği alınamadı: " + ex.Message);
            throw;
        }
    }

    public async Task<YedekBilgi?> KapanirkenYedekle()
    {
        // Background work is stopped before the exit backup is taken.
        await ArkaPlaniDurdur();
        return await KapanisYedegi();
    }

    #endregion

    // Arka plan işlerini ve sunucuyu yalnız bir kez durdurur.
    private async Task ArkaPlaniDurdur()
    {
        // Later calls return at once, so KapanirkenYedekle followed by DisposeAsync stops
        // everything only once.
        if (Interlocked.Exchange(ref _durduruldu, 1) == 1) return;
        // Set first so that a discovery retry firing during shutdown returns without binding.
        _kapandi = true;
        _yedekZamanlayici?.Dispose();
        _kesifTekrar?.Dispose();
        Baglam?.Canli?.Dispose();
        Baglam?.Patron?.Dispose();
        Baglam?.Zincir?.Dispose();
        if (Baglam?.Merkez is { } merkez) await merkez.DisposeAsync();
        // The field is nulled before disposing so that the receive loop sees the change when its
        // pending receive throws.
        var kesif = _kesif;
        _kesif = null;
        kesif?.Dispose();
        if (_app != null)
        {
            // Stopping the web app is given at most 5 seconds.
            using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _app.StopAsync(sure.Token);
        }
    }

    /// <summary>
    /// After KapanirkenYedekle the stop step returns immediately, and only the web app is disposed
    /// here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ArkaPlaniDurdur();
        if (_app != null) await _app.DisposeAsync();
    }
}
