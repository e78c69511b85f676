/*
 * Feeds canned scale replies through SahteTeraziKanali into CanliTerazi.KararliOku for each
 * TeraziProtokolu and checks the weight and the stable and overload flags it decodes. It also
 * checks that KararliOku waits for a stable reading, times out, and skips ports it cannot open,
 * and it checks the label lines that TeraziAktarici.Olustur writes in three formats.
 */
using System.Text;
using Xunit;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Entegrasyon.Terazi;

namespace IxriRaKasa.Tests.Entegrasyon;

/// <summary>Sahte terazi: ENQ'ya ACK verir; her okumada sıradaki cevabı (sonuncusu tekrarlanır) yollar.</summary>
sealed class SahteTeraziKanali(params string[] cevaplar) : ITeraziKanali
{
    /// <summary>
    /// Holds the last bytes written; Topla clears it on every read, so one ENQ earns one ACK and
    /// later reads go on to the replies.
    /// </summary>
    byte[]? _son;
    public int Okuma { get; private set; }
    public void Yaz(params byte[] veri) => _son = veri;
    public byte[] Topla(int ms, Func<byte[], bool>? yeterli = null)
    {
        if (_son is [0x05]) { _son = null; return [0x06]; }
        _son = null;
        // Okuma counts only non-ACK reads, and Math.Min keeps the last reply for every later read:
        // with four replies the fifth read gets index 3. At least one reply must be given, or the
        // index becomes -1.
        return Encoding.Latin1.GetBytes(cevaplar[Math.Min(Okuma++, cevaplar.Length - 1)]);
    }
    public void Bosalt() { }
    public void Dispose() { }
}

public class TeraziTestleri
{
    [Theory]
    [InlineData(TeraziProtokolu.CasEcr, "\u0001\u0002S  1.234kg\u0000\u0003\u0004", 1.234, true, false)]
    [InlineData(TeraziProtokolu.CasEcr, "\u0001\u0002S   OL  kg\u0000\u0003\u0004", 0, false, true)]
    [InlineData(TeraziProtokolu.Surekli, "0.5kg\r\nST,GS,+0001.234kg\r\nST,G", 1.234, true, false)]
    [InlineData(TeraziProtokolu.Surekli, "\r\nOL,GS,+9999.999kg\r\n", 0, false, true)]
    [InlineData(TeraziProtokolu.Toledo, "\u000201.234\r", 1.234, true, false)]
    [InlineData(TeraziProtokolu.Toledo, "\u0002?B\r", 0, true, true)]
    public void Protokol_kararli_kararsiz_ve_asiri_yuku_okur(TeraziProtokolu p, string cevap, double kg, bool kararli, bool asiri)
    {
        var o = CanliTerazi.KararliOku(new SahteTeraziKanali(cevap), p, 50);
        Assert.Equal(((decimal)kg, kararli, asiri), (o.Kg, o.Kararli, o.Asiri));
    }

    [Fact]
    public void KararliOku_sabitlenene_kadar_bekler()
    {
        var k = new SahteTeraziKanali("", "\r\nUS,GS,+0000.900kg\r\n", "\r\nUS,GS,+0001.100kg\r\n", "\r\nST,GS,+0001.000kg\r\n");
        var o = CanliTerazi.KararliOku(k, TeraziProtokolu.Surekli, 5000);
        // Four reads: the empty reply and the two US frames are passed over until the ST frame,
        // whose 1.000 kg is returned.
        Assert.Equal((1.000m, true, 4), (o.Kg, o.Kararli, k.Okuma));
    }

    [Fact]
    public void Yanit_vermeyen_terazi_zaman_asimi_verir_acilamayan_port_atlanir()
    {
        var ex = Assert.Throws<TimeoutException>(() => CanliTerazi.KararliOku(new SahteTeraziKanali(""), TeraziProtokolu.Toledo, 100));
        // Only the first line of the message is fixed; Split('\n')[0] lets any later lines vary.
        Assert.Equal("Terazi yanıt vermedi.", ex.Message.Split('\n')[0]);
        var mesajlar = new List<string>();
        Assert.Empty(CanliTerazi.Tara(["/dev/ixrira-olmayan-port"], mesajlar.Add));
        Assert.Contains(mesajlar, m => m.Contains("atlandı"));
    }

    [Theory]
    [InlineData("CSV", "PLU;Kod;Ad;Fiyat;Barkod\n2;00002;Elma, Amasya;12.50;2000002\n10;00010;Dana kıyma (yağsız, çekilmiş) 1. kalite;449.90;\n")]
    [InlineData("CAS", "     2  000002      1250  Elma; Amasya\n    10  000010     44990  Dana kıyma (yağsız, çekilmiş\n")]
    [InlineData("DIBAL", "2\t2\tElma; Amasya\t12.50\t2000002\n10\t10\tDana kıyma (yağsız, çeki\t449.90\t\n")]
    public void TeraziAktarici_tartili_urunleri_bicimde_doker(string bicim, string beklenen)
    {
        Urun[] urunler =
        [
            new() { Ad = "Dana kıyma (yağsız, çekilmiş) 1. kalite", SatisFiyati1 = 449.9m, Tartili = true, TeraziKodu = 10 },
            new() { Ad = "Elma; Amasya", Barkod = "2000002", SatisFiyati1 = 12.5m, Tartili = true, TeraziKodu = 2 },
            new() { Ad = "Su", SatisFiyati1 = 5m, TeraziKodu = 3 },
            new() { Ad = "Peynir", SatisFiyati1 = 300m, Tartili = true },
        ];
        // Su is not Tartili and Peynir has no TeraziKodu, so only codes 2 and 10 are written, in
        // code order although the array lists 10 first. Line endings are normalised so the check
        // holds whatever newline Olustur writes.
        Assert.Equal(beklenen, TeraziAktarici.Olustur(urunler, bicim).ReplaceLineEndings("\n"));
    }
}
