using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Yedek alma, geri yükleme, bakım ve bulut yedekleme.
/// </summary>
public interface IYedekServisi
{
    [Yetki(Modeller.Yetki.Yedekleme)]
    Task<YedekBilgi> YedekAl(string aciklama);

    [Yetki(Modeller.Yetki.Yedekleme)]
    Task<List<YedekBilgi>> Yedekler();

    /// <summary>
    /// Overwrites local data, so it needs Yonetici rather than Yedekleme.
    /// </summary>
    [Yetki(Modeller.Yetki.Yonetici)]
    Task GeriYukle(string ad);

    [Yetki(Modeller.Yetki.Yedekleme)]
    Task<VeritabaniBilgi> Bilgi();

    /// <summary>
    /// Downloading the backup file also needs Yonetici, not Yedekleme.
    /// </summary>
    [Yetki(Modeller.Yetki.Yonetici)]
    Task<byte[]> YedekIndir(string ad);

    [Yetki(Modeller.Yetki.Yonetici)]
    Task Bakim();

    [Yetki(Modeller.Yetki.Yedekleme)]
    Task<BulutDurumu> BulutDurum();

    [Yetki(Modeller.Yetki.Yedekleme)]
    Task BulutaYedekle();

    /// <summary>
    /// Buluttaki bir yedeği yerel verinin yerine koyar.
    /// </summary>
    [Yetki(Modeller.Yetki.Yonetici)]
    Task BuluttanGeriYukle(long id);
}
