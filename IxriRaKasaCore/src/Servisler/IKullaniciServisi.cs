/*
 * Declares user administration calls: listing, saving with an optional new password, deleting, a
 * login-screen list and a search over operation logs.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Kullanıcı işlemleri. <see cref="Basit"/> giriş ekranı içindir.
/// </summary>
public interface IKullaniciServisi
{
    [Yetki(Modeller.Yetki.Kullanicilar)]
    Task<List<Kullanici>> Liste();

    [Yetki(Modeller.Yetki.Kullanicilar)]
    Task<int> Kaydet(Kullanici kullanici, string? yeniSifre);

    [Yetki(Modeller.Yetki.Kullanicilar)]
    Task Sil(int id);

    /// <summary>Giriş ekranı listesi.</summary>
    Task<List<GirisKullanicisi>> Basit();

    /// <summary>
    /// Loglar is marked Yonetici rather than Kullanicilar, and Basit carries no Yetki attribute.
    /// </summary>
    [Yetki(Modeller.Yetki.Yonetici)]
    Task<List<IslemLogu>> Loglar(DateTime baslangic, DateTime bitis, string? arama);
}
