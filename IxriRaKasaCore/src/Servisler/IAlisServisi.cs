/*
 * Saves, lists, fetches and deletes purchases; saving is tagged UrunGirisi, deleting Yonetici.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

public interface IAlisServisi
{
    [Yetki(Yetki.UrunGirisi)]
    Task<int> Kaydet(AlisKayit kayit);
    Task<List<AlisOzet>> Liste(AlisFiltre filtre);
    Task<AlisDetay?> Getir(int id);
    [Yetki(Yetki.Yonetici)]
    Task Sil(int id);
}
