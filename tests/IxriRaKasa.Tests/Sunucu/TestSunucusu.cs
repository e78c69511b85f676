using System.Net;
using System.Net.Sockets;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu;

namespace IxriRaKasa.Tests.Sunucu;

/// <summary>
/// A till server started as the till program starts it (KasaSunucusu.Baslat on loopback), in a
/// fresh temporary folder and on a free port, with RpcIstemci clients talking to it over HTTP.
/// By default the first-run setup is done and <see cref="Istemci"/> is logged in as the admin.
/// </summary>
public sealed class TestSunucusu : IAsyncDisposable
{
    public const string Firma = "Test Market";
    public const string AdminSifre = "admin123";

    private readonly List<RpcIstemci> _istemciler = [];

    public KasaSunucusu Sunucu { get; } = new();
    public string Klasor { get; }
    public string Url => $"http://127.0.0.1:{Sunucu.Port}";
    /// <summary>The admin's client (not logged in when started with kur: false).</summary>
    public RpcIstemci Istemci { get; private set; } = null!;

    private TestSunucusu(string klasor) => Klasor = klasor;

    /// <param name="klasor">An existing data folder (e.g. with a prepared database); default a new temporary one.</param>
    /// <param name="merkezAdresi">The head-office address (the stand-in's); default none.</param>
    public static async Task<TestSunucusu> Baslat(bool kur = true, bool ornekVeri = false, string? klasor = null, string? merkezAdresi = null)
    {
        var t = new TestSunucusu(klasor ?? YeniKlasor());
        await t.Sunucu.Baslat(new SunucuSecenekleri { VeriKlasoru = t.Klasor, Port = BosPort(), Surum = "test", MerkezAdresi = merkezAdresi });
        t.Istemci = t.YeniIstemci();
        if (kur)
        {
            await t.Servis<IOturumServisi>().Kur(new KurulumBilgi { FirmaAdi = Firma, YoneticiSifre = AdminSifre, OrnekVeri = ornekVeri });
            await Giris(t.Istemci, "admin", AdminSifre);
        }
        return t;
    }

    /// <summary>The admin client's proxy for a service interface.</summary>
    public T Servis<T>() where T : class => Istemci.Servis<T>();

    /// <summary>A new client of this server, disposed with it; not logged in.</summary>
    public RpcIstemci YeniIstemci()
    {
        var i = new RpcIstemci(Url, null) { KasaKodu = "TEST", Surum = "test" };
        _istemciler.Add(i);
        return i;
    }

    /// <summary>Logs in on a new client from the till "TEST" and returns it.</summary>
    public async Task<RpcIstemci> Oturum(string kullaniciAdi, string sifre)
    {
        var i = YeniIstemci();
        await Giris(i, kullaniciAdi, sifre);
        return i;
    }

    /// <summary>Saves a user with these rights (password "1234") and logs in as that user on a new client.</summary>
    public async Task<RpcIstemci> Kullanici(string ad, Yetki yetkiler)
    {
        await Servis<IKullaniciServisi>().Kaydet(new Kullanici { AdSoyad = ad, KullaniciAdi = ad, Yetkiler = yetkiler }, "1234");
        return await Oturum(ad, "1234");
    }

    /// <summary>Reads the settings, changes them and saves them.</summary>
    public async Task Ayarla(Action<GenelAyarlar> degistir)
    {
        var ayar = Servis<IAyarServisi>();
        var a = await ayar.Getir();
        degistir(a);
        await ayar.Kaydet(a);
    }

    public static async Task<OturumSonuc> Giris(RpcIstemci i, string kullaniciAdi, string sifre)
    {
        var s = await i.Servis<IOturumServisi>().Giris(kullaniciAdi, sifre, i.KasaKodu, "Test kasası", "test-makinesi");
        i.Token = s.Token;
        return s;
    }

    public static string YeniKlasor()
    {
        var k = Path.Combine(Path.GetTempPath(), "ixrira-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(k);
        return k;
    }

    public static int BosPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var i in _istemciler) i.Dispose();
        await Sunucu.DisposeAsync();
        try { Directory.Delete(Klasor, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
