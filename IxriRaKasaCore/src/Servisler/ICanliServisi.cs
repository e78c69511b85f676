/*
 * Reports the live cart and events, manages paired phones and their permissions under Yonetici
 * tags, and handles approval requests. A request names a Yetki flag, an operation, an optional
 * detail and an optional amount.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

public interface ICanliServisi
{
    Task Bildir(CanliSepet sepet);
    Task Olay(string tur, string metin);
    [Yetki(Yetki.Yonetici)] Task<TelefonEslesme> EslesmeKodu();
    [Yetki(Yetki.Yonetici)] Task<List<TelefonCihazi>> Telefonlar();
    [Yetki(Yetki.Yonetici)] Task TelefonKaldir(string id);
    [Yetki(Yetki.Yonetici)] Task TelefonYetkileriKaydet(string id, TelefonYetkileri yetkiler);
    Task<string> OnayIste(Yetki yetki, string islem, string? detay, decimal? tutar);
    Task<OnayDurumu> OnayDurum(string id);
    Task OnayIptal(string id);
    Task<List<KasaMesaji>> Mesajlarim();
}
