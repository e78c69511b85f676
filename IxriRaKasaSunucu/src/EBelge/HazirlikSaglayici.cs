/*
 * Represents an e-document connector that appears in the list but cannot be used: Hazir is always
 * false, Aciklama names the connection type given to the constructor, and every operation fails
 * with an IslemHatasi naming the connector.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Sunucu.EBelge;

/// <summary>
/// Henüz etkin olmayan entegratör/GİB bağlayıcısı; arayüzde "Hazır değil" görünür,
/// her işlemde hata verir.
/// </summary>
public sealed class HazirlikSaglayici : IEBelgeSaglayici
{
    private readonly string _kod, _ad, _teknoloji;

    public HazirlikSaglayici(string kod, string ad, string teknoloji)
    {
        _kod = kod; _ad = ad; _teknoloji = teknoloji;
    }

    public string Kod => _kod;
    public string Ad => _ad;
    public bool Hazir => false;
    public string Aciklama => $"Bağlantı türü: {_teknoloji}. Entegratör sözleşmesi ve test hesabı bilgileri girildiğinde etkinleştirilecek.";

    /// <summary>
    /// The methods below are not async, so they throw this error as soon as they are called, before
    /// any Task exists, rather than when a task is awaited.
    /// </summary>
    private IslemHatasi HazirDegil() => new IslemHatasi(
        $"{_ad} bağlantısı henüz etkin değil. Entegratör sözleşmesi yapıldıktan sonra bu bağlantı tamamlanacaktır. Şimdilik Test modunu kullanın.");

    public Task<EBelgeSonuc> Gonder(EBelgeGonderim belge, EBelgeAyarlari ayar) => throw HazirDegil();
    public Task<EBelgeSonuc> DurumSorgula(string uuid, EBelgeTur tur, EBelgeAyarlari ayar) => throw HazirDegil();
    public Task<MukellefSorguSonuc> MukellefSorgula(string vknTckn, EBelgeAyarlari ayar) => throw HazirDegil();
}
