/*
 * Describes one e-document prepared for sending and the summary of its result, and keeps the
 * registry of sending providers. Callers pick a provider by code through Bul; the storage folder
 * passed in is given only to the test provider.
 */
using System.Security.Cryptography;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.EBelge;

/// <summary>Gönderime hazırlanmış tek bir belge (fatura/iade/irsaliye)</summary>
public sealed class EBelgeGonderim
{
    /// <summary>
    /// Tur is required, so every initializer must set it.
    /// </summary>
    public required EBelgeTur Tur { get; init; }
    public string Uuid { get; init; } = "";
    public string BelgeNo { get; init; } = "";
    public string Xml { get; init; } = "";
    public EBelgeAlici Alici { get; init; } = new();
}

/// <summary>Bir gönderimin özeti</summary>
public sealed class EBelgeSonuc
{
    public required EBelgeDurum Durum { get; init; }
    public string? Mesaj { get; init; }
    /// <summary>Servisin verdiği belge no</summary>
    public string? BelgeNo { get; init; }
}

/// <summary>
/// E-belge özel entegratörlerinin listesi (Uyumsoft/Sovos/Logo/Nilvera …).
/// </summary>
public static class EBelgeSaglayicilari
{
    /// <summary>
    /// Each call builds a new list with the test provider first, then one placeholder entry per
    /// integrator code, display name and service description.
    /// </summary>
    public static IReadOnlyList<IEBelgeSaglayici> Tumu(string kayitKlasoru) =>
    [
        new TestSaglayici(kayitKlasoru),
        new HazirlikSaglayici("UYUMSOFT", "Uyumsoft", "SOAP servisleri (Integration.svc)"),
        new HazirlikSaglayici("SOVOS", "Sovos (Foriba)", "SOAP / REST servisleri"),
        new HazirlikSaglayici("LOGO", "Logo e-Dönüşüm", "Logo Connect / SOAP"),
        new HazirlikSaglayici("NILVERA", "Nilvera", "REST API (api.nilvera.com)"),
        new HazirlikSaglayici("IZIBIZ", "İzibiz", "SOAP servisleri"),
        new HazirlikSaglayici("EDM", "EDM Bilişim", "SOAP servisleri"),
        new HazirlikSaglayici("QNB", "QNB eSolutions (eFinans)", "SOAP servisleri"),
        new HazirlikSaglayici("MYSOFT", "Mysoft", "REST API"),
        new HazirlikSaglayici("PARASUT", "Paraşüt", "REST API (OAuth2)")
    ];

    /// <summary>
    /// Matches codes exactly and case-sensitively, so "nilvera" or an unknown code falls back to a
    /// new test provider instead of returning null.
    /// </summary>
    public static IEBelgeSaglayici Bul(string kod, string kayitKlasoru) =>
        Tumu(kayitKlasoru).FirstOrDefault(s => s.Kod == kod) ?? new TestSaglayici(kayitKlasoru);
}
