/*
 * Checks the EscPos byte builder and HamYazici against real loopback sockets: bytes sent to a
 * network printer, the status query exchange, failures on printers nobody answers, and the network
 * scan. Each socket test binds a TcpListener to port 0 and reads the assigned port through Port.
 * WaitAsync bounds the listener's task, so a stuck exchange fails instead of hanging.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Xunit;
using IxriRa.Kasa.Entegrasyon.Yazici;

namespace IxriRaKasa.Tests.Entegrasyon;

public class YaziciTestleri
{
    /// <summary>
    /// Builds a network target from positional arguments; only the address and port change between
    /// tests.
    /// </summary>
    static YaziciHedefi Ag(string? adres, int port) => new(YaziciBaglantisi.Ag, null, adres, port, null, 9600);
    static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

    [Fact]
    public void EscPos_fis_baytlari_hiza_kalin_barkod_cekmece_kesim()
    {
        var b = new EscPos().Hizala(1).Kalin().Satir("Çay").Kalin(false).Hizala(0)
            .Barkod("123").CekmeceAc().Kes(1, 0).Bayt();
        // The whole byte sequence is compared at once, so any builder step that changes its output
        // or its place in the order fails this test.
        Assert.Equal(Convert.FromHexString("1B40" + "1B740D" + "1B6101" + "1B4501" + "8061790A" + "1B4500" + "1B6100"
            + "1D683C1D77021D4802" + "1D6B4905" + "7B42313233" + "0A" + "1B700019FA" + "1D564100"), b);
    }

    [Theory]
    [InlineData(EscKarakter.Pc857, "1B40 1B740D 80A6989E999A87A78D9F9481")]
    [InlineData(EscKarakter.Win1254, "1B40 1B740D C7D0DDDED6DCE7F0FDFEF6FC")]
    [InlineData(EscKarakter.Duz, "1B40 434749534F55636769736F75")]
    public void EscPos_turkce_harfler_kod_sayfasiyla(EscKarakter k, string hex) =>
        Assert.Equal(Convert.FromHexString(hex.Replace(" ", "")), new EscPos(13, k).Yaz("ÇĞİŞÖÜçğışöü").Bayt());

    [Fact]
    public async Task Gonder_ag_yazicisina_baytlari_aynen_iletir()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var alinan = Task.Run(async () =>
        {
            using var c = await l.AcceptTcpClientAsync();
            var ms = new MemoryStream();
            // CopyToAsync ends only when the sender closes its side, so this also requires Gonder
            // to close the connection after writing.
            await c.GetStream().CopyToAsync(ms);
            return ms.ToArray();
        });
        var fis = new EscPos().Satir("Çay 2 x 15,00").Kes().Bayt();
        HamYazici.Gonder(Ag("127.0.0.1", Port(l)), fis);
        Assert.Equal(fis, await alinan.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Theory]
    [InlineData("1A32127E", false, true, true, true)]    // çevrimdışı, kâğıt bitti
    public async Task DurumSorgula_DLE_EOT_yanitini_cozer(string yanit, bool hazir, bool cevrimdisi, bool bitti, bool az)
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var istekler = Task.Run(async () =>
        {
            using var c = await l.AcceptTcpClientAsync();
            var s = c.GetStream();
            var alinan = new byte[12];
            // Four rounds of a three-byte request and a one-byte reply, so DurumSorgula must wait
            // for each reply before it sends the next request.
            for (int n = 0; n < 4; n++)
            {
                await s.ReadExactlyAsync(alinan.AsMemory(n * 3, 3));
                s.WriteByte(Convert.FromHexString(yanit)[n]);
            }
            return alinan;
        });
        var d = HamYazici.DurumSorgula(Ag("127.0.0.1", Port(l)));
        Assert.Equal(Convert.FromHexString("100401100402100403100404"), await istekler.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal((true, hazir, cevrimdisi, bitti, az), (d.Erisilebilir, d.Hazir, d.Cevrimdisi, d.KagitBitti, d.KagitAz));
    }

    [Theory]
    [InlineData(YaziciBaglantisi.Ag, "127.0.0.1")]
    [InlineData(YaziciBaglantisi.Ag, null)]
    [InlineData(YaziciBaglantisi.Seri, null)]
    [InlineData(YaziciBaglantisi.Windows, "Olmayan Yazıcı")]
    public void Ulasilamayan_yazici_Yazicilarin_yakaladigi_hatayla_duser(YaziciBaglantisi b, string? adres)
    {
        int bos;
        // The listener is disposed before use, so nothing listens on the port handed to the
        // target.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); bos = Port(l); }
        var h = new YaziciHedefi(b, adres, adres, bos, null, 9600);
        var ex = Record.Exception(() => HamYazici.Gonder(h, [0x1B, 0x40]));
        // Gonder may fail with any of these types depending on the connection kind; the assertion
        // message carries the exception text when the check fails.
        Assert.True(ex is IOException or InvalidOperationException or Win32Exception or UnauthorizedAccessException or TimeoutException, ex?.ToString());
        var d = HamYazici.DurumSorgula(h);
        Assert.False(d.Erisilebilir || d.Hazir);
        Assert.StartsWith("Yazıcıya ulaşılamadı.", d.Mesaj);
    }

    [Fact]
    public async Task AgdaAra_portu_acik_adresi_bulur()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The listener is bound to IPv4 loopback only, so "::1" is not reported.
        Assert.Equal(["127.0.0.1"], await HamYazici.AgdaAra(["127.0.0.1", "::1"], Port(l), 350));
    }
}
