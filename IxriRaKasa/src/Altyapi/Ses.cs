using System.Media;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Kasa sesleri: barkod okununca kısa bip, hatada ve onayda Windows sesleri.</summary>
public static class Ses
{
    /// <summary>Barkod sesi; yerel ayarlarda kapalıysa çalmaz.</summary>
    public static void Bip()
    {
        if (!Durum.Yerel.BarkodSesi) return;
        // Console.Beep blocks for its duration, so it runs off the UI thread.
        Task.Run(() => { try { Console.Beep(2200, 70); } catch { } });
    }

    public static void HataSesi() => SystemSounds.Hand.Play();

    public static void Tamam() => SystemSounds.Asterisk.Play();
}
