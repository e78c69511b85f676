using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Satış ve iptal. Kaydetmek Satış yetkisi, iptal Fiş İptal yetkisi gerektirir.
/// </summary>
public interface ISatisServisi
{
    [Yetki(Modeller.Yetki.Satis)]
    Task<SatisSonuc> Kaydet(SatisKayit kayit);

    /// <summary>
    /// Reading sales needs no permission; only saving and voiding are restricted.
    /// </summary>
    Task<SatisDetay> Getir(int id);
    Task<SatisDetay> FisNoIleGetir(string fisNo);
    Task<List<SatisOzet>> Liste(SatisFiltre filtre);

    [Yetki(Modeller.Yetki.FisIptal)]
    Task Iptal(int id, string neden);

    /// <summary>
    /// adet sets how many recent receipts are returned.
    /// </summary>
    Task<List<SatisOzet>> SonFisler(int adet);
}
