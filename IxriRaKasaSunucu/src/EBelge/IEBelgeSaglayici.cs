/*
 * Contract for e-invoice and e-archive integrators: identifying and readiness properties, sending
 * a document, checking its status by UUID and querying a taxpayer, each given the provider's
 * settings.
 */
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.EBelge;

/// <summary>
/// e-Fatura/e-Arşiv entegratörü sağlayıcı sözleşmesi.
/// </summary>
public interface IEBelgeSaglayici
{
    string Kod { get; }
    string Ad { get; }
    bool Hazir { get; }
    string Aciklama { get; }
    Task<EBelgeSonuc> Gonder(EBelgeGonderim belge, EBelgeAyarlari ayar);
    Task<EBelgeSonuc> DurumSorgula(string uuid, EBelgeTur tur, EBelgeAyarlari ayar);
    Task<MukellefSorguSonuc> MukellefSorgula(string vknTckn, EBelgeAyarlari ayar);
}
