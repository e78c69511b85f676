using System.Reflection;
using System.Windows;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Kullanıcıya bilgi, uyarı, hata ve soru pencereleri (MesajPenceresi ile).</summary>
public static class Mesaj
{
    public static void Bilgi(string mesaj, string baslik = "Bilgi") => Goster(baslik, mesaj, MesajTuru.Bilgi);

    public static void Basari(string mesaj, string baslik = "Tamam") => Goster(baslik, mesaj, MesajTuru.Basari);

    public static void Uyari(string mesaj, string baslik = "Uyarı") => Goster(baslik, mesaj, MesajTuru.Uyari);

    public static void Hata(string mesaj, string baslik = "Hata") => Goster(baslik, mesaj, MesajTuru.Hata);

    /// <summary>İş kuralı, yetki, oturum ve bağlantı hatalarını uyarı olarak gösterir; beklenmeyen
    /// hatayı günlüğe ve hata raporuna yazar, ekranın o anki görüntüsünü saklar ve hata olarak gösterir.</summary>
    public static void Hata(Exception hata)
    {
        // Wrappers with a single real error inside (Task waits, reflection calls) are opened first.
        while (hata is AggregateException { InnerExceptions.Count: 1 } or TargetInvocationException { InnerException: not null })
            hata = hata.InnerException!;
        switch (hata)
        {
            case IslemHatasi: Uyari(hata.Message); return;
            case YetkiHatasi: Uyari(hata.Message, "Yetki yok"); return;
            case OturumHatasi: Uyari(hata.Message, "Oturum"); return;
            case BaglantiHatasi: Uyari(hata.Message, "Bağlantı yok"); return;
        }
        Gunluk.Yaz(hata);
        HataRaporu.Ekle(hata, "Arayüz");
        // The screen as it was at the error goes to the support attachments (DestekEki).
        if ((Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow) is { } pencere)
            EkranHafizasi.Sakla(pencere, pencere.Title, hata.Message);
        Hata(hata.Message, "Beklenmeyen hata");
    }

    /// <summary>Evet/hayır sorusu; <paramref name="tehlikeli"/> ise evet düğmesi kırmızıdır;
    /// <paramref name="varsayilanEvet"/> false ise Enter hayır düğmesine basar.</summary>
    public static bool Sor(string mesaj, string baslik = "Onay", string evet = "Evet", string hayir = "Vazgeç", bool tehlikeli = false, bool varsayilanEvet = true)
        => Goster(baslik, mesaj, tehlikeli ? MesajTuru.Hata : MesajTuru.Soru, [evet, hayir], varsayilanEvet ? 0 : 1) == 0;

    /// <summary>Seçilen düğmenin sırası; pencere düğmeye basılmadan kapanırsa -1.</summary>
    public static int Secenek(string baslik, string mesaj, params string[] secenekler)
        => Goster(baslik, mesaj, MesajTuru.Soru, secenekler);

    private static int Goster(string baslik, string mesaj, MesajTuru tur, params string[] dugmeler)
        => Goster(baslik, mesaj, tur, dugmeler, 0);

    /// <param name="varsayilan">The button that Enter presses and that has the first focus.</param>
    private static int Goster(string baslik, string mesaj, MesajTuru tur, string[] dugmeler, int varsayilan)
    {
        // Windows are built on the UI thread only, so calls from other threads are handed to it.
        if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
            return d.Invoke(() => Goster(baslik, mesaj, tur, dugmeler, varsayilan));
        var pencere = new MesajPenceresi(baslik, mesaj, tur, dugmeler);
        if (varsayilan > 0 && pencere.dugmeler.Children[varsayilan] is IkonButon dugme)
        {
            ((IkonButon)pencere.dugmeler.Children[0]).IsDefault = false;
            dugme.IsDefault = true;
            pencere.Loaded += (_, _) => dugme.Focus();
        }
        pencere.ShowDialog();
        return pencere.Secilen;
    }
}
