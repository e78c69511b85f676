using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Sunucu.Merkez;

namespace IxriRa.Kasa.Altyapi;

/// <summary>İstemcide yakalanan beklenmeyen hataları toplar ve kasa sunucusuna bildirir;
/// sunucu aynı hataları tek kayıtta sayıp merkeze iletir.</summary>
public static class HataRaporu
{
    private static readonly List<HataKaydi> Bekleyen = [];
    private static Timer? _zamanlayici;

    public static void Ekle(Exception hata, string baglam)
    {
        // Expected errors (business rules, session, connection) are not reported.
        if (HataRaporlari.Onemsiz(hata)) return;
        var kaynak = "Kasa · " + baglam + (Mesgul.SonPencere is { } pencere ? " · " + pencere : "");
        lock (Bekleyen)
            if (Bekleyen.Count < HataRaporlari.EnFazla) Bekleyen.Add(HataRaporlari.Olustur(kaynak, hata, Durum.Surum));
    }

    /// <summary>Gönderimi başlatır: ilk kez 30 sn sonra, sonra 5 dakikada bir. İkinci çağrı bir şey yapmaz.</summary>
    public static void Baslat() =>
        _zamanlayici ??= new Timer(_ => _ = Gonder(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5));

    private static async Task Gonder()
    {
        List<HataKaydi> liste;
        lock (Bekleyen)
        {
            if (Bekleyen.Count == 0 || Durum.Istemci is null) return;
            liste = [.. Bekleyen];
            Bekleyen.Clear();
        }
        try { await Api.Destek.HataBildir(liste); }
        catch (Exception ex)
        {
            // The reports go back to the front of the queue and are tried again on the next round.
            Gunluk.Yaz("Hata raporu gönderilemedi: " + ex.Message);
            lock (Bekleyen) Bekleyen.InsertRange(0, liste.Take(Math.Max(0, HataRaporlari.EnFazla - Bekleyen.Count)));
        }
    }
}
