/*
 * Lists, saves and deletes accounts and their movements, gives date-range statements and per-type
 * balance totals, and bulk-imports accounts. None of its methods carry a Yetki tag.
 */
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Core.Servisler;

public interface ICariServisi
{
    Task<List<Cari>> Liste(CariFiltre filtre);
    Task<Cari?> Getir(int id);
    Task<int> Kaydet(Cari cari);
    Task Sil(int id);
    Task<List<CariHareket>> Ekstre(int cariId, DateTime baslangic, DateTime bitis);
    Task<int> Islem(CariIslemIstek istek);
    Task HareketSil(int hareketId);
    Task<decimal> ToplamBakiye(CariTur tur);
    Task<IceAktarSonuc> IceAktar(List<Cari> cariler);
}
