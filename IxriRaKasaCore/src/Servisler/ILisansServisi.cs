using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Lisans durumu ve etkinleştirme. Durum sorgusu anonim.
/// </summary>
public interface ILisansServisi
{
    /// <summary>
    /// Anonymous so licence status can be read before login.
    /// </summary>
    [Rpc.Anonim]
    Task<LisansDurum> Durum();

    [Yetki(Modeller.Yetki.Ayarlar)]
    Task<LisansDurum> Etkinlestir(string anahtar);

    /// <summary>
    /// Shares the Ayarlar permission with activation.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task<GuncellemeYetkisi> GuncellemeYetkisi();
}
