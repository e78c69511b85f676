using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Hızlı satış sekmelerindeki düzen. Herkes görür; düzenlemek
/// Ürün girişi yetkisi ister.
/// </summary>
public interface IHizliTusServisi
{
    /// <summary>
    /// Has no Yetki attribute, so any session can read the layout; only the changes need
    /// UrunGirisi.
    /// </summary>
    Task<List<HizliTusGrup>> Gruplar();

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<int> GrupKaydet(HizliTusGrup grup);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task GrupSil(int id);

    /// <summary>
    /// Takes a nullable urunId, so the same call both places a product on a slot and empties it.
    /// </summary>
    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task TusAta(int grupId, int sira, int? urunId);
}
