using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Bildirilen yeni sürüm.</summary>
public sealed record GuncellemeBilgisi(string Surum);

/// <summary>
/// Program güncellemesi; yalnız lisanslı kurulumlar içindir. Her denetim sunucudan güncelleme
/// yetkisini sorar (Lisans.GuncellemeYetkisi) ve sonucu bildirir. Bu kurulumda güncelleme dağıtım
/// adresi yoktur: yeni sürüm bildirilmedikçe <see cref="Yeni"/> boş, <see cref="Asama"/> Yok kalır.
/// </summary>
public static class Guncelleyici
{
    public static GuncellemeAsamasi Asama { get; private set; } = GuncellemeAsamasi.Yok;
    public static GuncellemeBilgisi? Yeni { get; private set; }
    /// <summary>Her denetimin sonunda; dinleyiciler aşamayı yeniden okur.</summary>
    public static event Action? Degisti;

    private static bool _denetlendi;

    /// <summary>Açılışta bir kez denetler: yerel ayarda açıksa ve kullanıcı güncelleme yetkisini
    /// sorabiliyorsa (Ayarlar yetkisi).</summary>
    public static void Baslat()
    {
        if (_denetlendi || !Durum.Yerel.GuncellemeDenetle || !Durum.Yetkili(Yetki.Ayarlar)) return;
        _denetlendi = true;
        _ = Denetle(false);
    }

    /// <summary>Güncelleme yetkisini sorar, sonucu günlüğe yazar; <paramref name="goster"/> ise kullanıcıya da gösterir.</summary>
    public static async Task Denetle(bool goster)
    {
        try
        {
            var yetki = await Api.Lisans.GuncellemeYetkisi();
            var metin = yetki.Lisansli
                ? $"Bu kurulum lisanslı; güncelleme alabilir. Kurulu sürüm {Durum.Surum}, yeni sürüm bildirilmedi."
                : yetki.Mesaj;
            Gunluk.Yaz("Güncelleme denetimi: " + metin);
            if (goster) Mesaj.Bilgi(metin, "Güncelleme");
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("Güncelleme denetlenemedi: " + ex.Message);
            if (goster) Mesaj.Hata(ex);
        }
        Degisti?.Invoke();
    }
}
