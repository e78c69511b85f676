using System.Windows;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Açık kasa pencereleri (diyaloglar ve satış ekranı), açılış sırasıyla; hata raporu
/// hatanın hangi pencerede olduğunu buradan yazar.</summary>
public static class Mesgul
{
    /// <summary>
    /// The title is taken when the window opens, so other threads can read it without touching
    /// the window.
    /// </summary>
    private static readonly List<(Window Pencere, string Baslik)> Acik = [];

    public static void PencereAcildi(Window pencere)
    {
        lock (Acik)
            if (!Acik.Exists(a => a.Pencere == pencere)) Acik.Add((pencere, pencere.Title));
    }

    public static void PencereKapandi(Window pencere)
    {
        lock (Acik) Acik.RemoveAll(a => a.Pencere == pencere);
    }

    /// <summary>En son açılan ve hâlâ açık olan pencerenin başlığı; yoksa null.</summary>
    internal static string? SonPencere
    {
        get { lock (Acik) return Acik.Count > 0 ? Acik[^1].Baslik : null; }
    }
}
