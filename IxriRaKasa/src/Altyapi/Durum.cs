/*
 * Holds process-wide client state in static properties: local settings, the RPC client, the
 * optional local server, the login result, and the settings, logo and licence fetched from the
 * server. Reads fall back to defaults or new empty objects when nothing is set. AyarlariYenile
 * refreshes the server-fetched values through Api.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Cihazın/istemcinin genel durumu (yerel ayarlar, aktif sunucu, oturum) — tüm ekranlar buradan okur.</summary>
public static class Durum
{
    public static YerelAyarlar Yerel { get; set; } = new();
    public static RpcIstemci? Istemci { get; set; }
    public static KasaSunucusu? Sunucu { get; set; }
    public static OturumSonuc? Oturum { get; set; }
    public static GenelAyarlar Ayarlar { get; set; } = new();
    public static byte[]? Logo { get; set; }
    /// <summary>
    /// Until the server reports otherwise, the licence starts as none with sales open.
    /// </summary>
    public static LisansDurum Lisans { get; set; } = new() { Tur = LisansTuru.Yok, SatisAcik = true };

    /// <summary>
    /// Without a session these create new empty objects on each read, so changes made to them are
    /// not kept.
    /// </summary>
    public static Kullanici Kullanici => Oturum?.Kullanici ?? new Kullanici();
    public static KasaBilgi Kasa => Oturum?.Kasa ?? new KasaBilgi();
    public static string FirmaAdi => string.IsNullOrWhiteSpace(Ayarlar.Firma.FirmaAdi) ? "IxriRa Kasa" : Ayarlar.Firma.FirmaAdi;
    public static string Surum => typeof(Durum).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public static bool Yetkili(Yetki y) => Kullanici.Yetkili(y);

    public static async Task AyarlariYenile()
    {
        // Only the settings fetch lets its exception propagate; a failed logo fetch clears the
        // logo, and a failed licence fetch keeps the previous value.
        Ayarlar = await Api.Ayar.Getir();
        try { Logo = await Api.Ayar.Logo(); } catch { Logo = null; }
        try { Lisans = await Api.Lisans.Durum(); } catch { /* lisans uygulamayı kilitlemez */ }
    }
}
