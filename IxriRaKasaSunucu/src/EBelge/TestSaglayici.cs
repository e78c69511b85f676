/*
 * Implements the e-document interface without any outside connection: sending writes the document
 * XML into a local folder, status queries report every document as approved, and taxpayer lookups
 * always answer that the recipient is not an e-Fatura taxpayer.
 */
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.EBelge;

/// <summary>Test Modu — belge entegratöre gönderilmez; XML yerel olarak kaydedilir, durum sorgusunda Onaylandi sayılır.</summary>
public sealed class TestSaglayici : IEBelgeSaglayici
{
    private readonly string _klasor;

    public TestSaglayici(string klasor) => _klasor = klasor;

    public string Kod => "TEST";
    public string Ad => "Test Modu (yerel kayıt)";
    public bool Hazir => true;
    public string Aciklama => "Belgeler gönderilmez; XML dosyası veri klasörüne kaydedilir.";

    public async Task<EBelgeSonuc> Gonder(EBelgeGonderim belge, EBelgeAyarlari ayar)
    {
        // Creating a folder that already exists does nothing, so this can run on every send.
        Directory.CreateDirectory(_klasor);
        // Files are named by BelgeNo and Uuid, so resending the same document overwrites its
        // earlier file.
        var yol = Path.Combine(_klasor, $"{belge.BelgeNo}_{belge.Uuid}.xml");
        await File.WriteAllTextAsync(yol, belge.Xml);
        return new EBelgeSonuc { Durum = EBelgeDurum.Gonderildi, Mesaj = $"Test modu: XML kaydedildi → {yol}" };
    }

    public Task<EBelgeSonuc> DurumSorgula(string uuid, EBelgeTur tur, EBelgeAyarlari ayar)
        => Task.FromResult(new EBelgeSonuc { Durum = EBelgeDurum.Onaylandi, Mesaj = "Test modu: belge onaylandı kabul edildi." });

    public Task<MukellefSorguSonuc> MukellefSorgula(string vknTckn, EBelgeAyarlari ayar)
        => Task.FromResult(new MukellefSorguSonuc { EFaturaMukellefi = false, Mesaj = "Test modunda GİB mükellef listesi sorgulanamaz. Belge e-Arşiv olarak düzenlenecek." });
}
