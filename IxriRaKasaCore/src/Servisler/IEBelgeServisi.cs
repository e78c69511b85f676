/*
 * Lists, creates, sends and queries e-documents and their XML, and looks up taxpayers. Every
 * member except Saglayicilar is tagged Yetki.EBelge. Olustur starts from a sale id, an EBelgeTur
 * and a recipient.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

public interface IEBelgeServisi
{
    [Yetki(Yetki.EBelge)] Task<List<EBelgeKayit>> Liste(EBelgeFiltre filtre);
    [Yetki(Yetki.EBelge)] Task<EBelgeKayit> Olustur(int satisId, EBelgeTur tur, EBelgeAlici alici);
    [Yetki(Yetki.EBelge)] Task<EBelgeKayit> Gonder(int id);
    [Yetki(Yetki.EBelge)] Task<EBelgeKayit> DurumSorgula(int id);
    [Yetki(Yetki.EBelge)] Task<string?> Xml(int id);
    [Yetki(Yetki.EBelge)] Task<MukellefSorguSonuc> MukellefSorgula(string vknTckn);
    Task<List<EBelgeSaglayiciBilgi>> Saglayicilar();
}
