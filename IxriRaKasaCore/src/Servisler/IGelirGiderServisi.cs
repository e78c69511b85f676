/*
 * Declares the asynchronous contract for the income and expense ledger: listing entries by filter,
 * saving and deleting them, managing their categories and fetching an entry's document.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>Gelir/gider defteri.</summary>
public interface IGelirGiderServisi
{
    [Yetki(Modeller.Yetki.GelirGider)]
    Task<List<GelirGider>> Liste(GelirGiderFiltre filtre);

    [Yetki(Modeller.Yetki.GelirGider)]
    Task<int> Kaydet(GelirGider kayit);

    [Yetki(Modeller.Yetki.GelirGider)]
    Task Sil(int id);

    /// <summary>
    /// Kategoriler is the only member here without a Yetki attribute.
    /// </summary>
    Task<List<GelirGiderKategori>> Kategoriler();

    [Yetki(Modeller.Yetki.GelirGider)]
    Task<int> KategoriKaydet(GelirGiderKategori kategori);

    [Yetki(Modeller.Yetki.GelirGider)]
    Task KategoriSil(int id);

    /// <summary>Kaydın belgesi; yoksa null.</summary>
    [Yetki(Modeller.Yetki.GelirGider)]
    Task<byte[]?> Belge(int id);
}
