using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Oturum açma/kapama ve sunucu ilk çalıştırma (kurulum). Bilgi, giriş kullanıcıları,
/// giriş ve kurulum anonimdir.
/// </summary>
public interface IOturumServisi
{
    /// <summary>Sunucu bilgisi — girişten önce bağlantı kontrolü için.</summary>
    [Rpc.Anonim]
    Task<SunucuBilgi> Bilgi();

    /// <summary>Giriş ekranının kullanıcı seçim kutusu içindir.</summary>
    [Rpc.Anonim]
    Task<List<GirisKullanicisi>> GirisKullanicilari();

    /// <summary>
    /// Anonymous because no session exists yet; the till code and name are sent with the
    /// credentials.
    /// </summary>
    [Rpc.Anonim]
    Task<OturumSonuc> Giris(string kullaniciAdi, string sifre, string kasaKodu, string kasaAdi,
        string? makineAdi);

    /// <summary>İlk çalıştırma kurulumu.</summary>
    [Rpc.Anonim]
    Task Kur(KurulumBilgi bilgi);

    /// <summary>Oturumu kapatır.</summary>
    Task Cikis();

    /// <summary>Oturum açan kendi parolasını değiştirir.</summary>
    Task SifreDegistir(string eskiSifre, string yeniSifre);

    /// <summary>
    /// Verilen kullanıcının parolasını ve gereken yetkiyi doğrular (yönetici onayı).
    /// </summary>
    Task<bool> YoneticiOnayi(string kullaniciAdi, string sifre, Yetki gereken);
}
