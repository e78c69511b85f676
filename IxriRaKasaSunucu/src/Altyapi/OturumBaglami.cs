using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.Altyapi;

/// <summary>
/// Eşzamanlı isteklerde geçerli oturumu tutar (AsyncLocal). Bir istek
/// kendi oturumunu kurar; iş kurallarındaki geçerli kullanıcı bundan okunur.
/// </summary>
public static class OturumBaglami
{
    /// <summary>
    /// AsyncLocal values flow into awaited continuations and child tasks but not back to the
    /// caller, so each request sees only what it set.
    /// </summary>
    private static readonly AsyncLocal<Oturum?> _mevcut = new();

    public static Oturum? Mevcut
    {
        get => _mevcut.Value;
        set => _mevcut.Value = value;
    }

    /// <summary>
    /// Bu oturumun o anda kullandığı yetkiler. Bir iş hatayla biterse
    /// bunlar oturuma geri verilir.
    /// </summary>
    private static readonly AsyncLocal<List<Yetki>?> _kullanilan = new();

    /// <summary>
    /// Read by IzinIadeli on failure; null or empty means nothing is handed back to the session.
    /// </summary>
    public static List<Yetki>? KullanilanIzinler
    {
        get => _kullanilan.Value;
        set => _kullanilan.Value = value;
    }

    /// <summary>
    /// İsteği getiren istemcinin IP'si.
    /// </summary>
    private static readonly AsyncLocal<string?> _ip = new();

    public static string? IstemciIp
    {
        get => _ip.Value;
        set => _ip.Value = value;
    }

    /// <summary>
    /// İsteği gönderen istemcinin sürümü.
    /// </summary>
    private static readonly AsyncLocal<string?> _surum = new();

    public static string? IstemciSurumu
    {
        get => _surum.Value;
        set => _surum.Value = value;
    }
}
