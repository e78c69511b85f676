/*
 * Handles live-sale traffic from the desktop register and the bridge to the boss's phone. Cart
 * snapshots go to the live channel, and selected till events are written to the log. Pairing,
 * device listing and removal go through the central server client via Istek, which turns network
 * failures into a user-facing error. Permission and approval calls go through Patron. Both
 * accessors throw when their context member is null.
 */
using System.Net.Http;

using System.Text.Json;
using System.Text.Json.Nodes;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Merkez;
using static IxriRa.Kasa.Sunucu.Altyapi.ServisTabani;

namespace IxriRa.Kasa.Sunucu.Servisler;

/// <summary>Satış sırasında masaüstünden gönderilen canlı durum ve telefon–patron köprüsü (uzak_*).</summary>
public sealed class CanliServisi(SunucuBaglami b) : ServisTabani(b), ICanliServisi
{
    public Task Bildir(CanliSepet sepet)
    {
        // A null cart is replaced with an empty one; when no live channel exists nothing is sent,
        // but the task still completes.
        B.Canli?.Bildir(O, sepet ?? new(), OturumBaglami.IstemciSurumu);
        return Task.CompletedTask;
    }

    public async Task Olay(string tur, string metin)
    {
        var u = O;
        string islem, detay;
        // Only these three event types are logged; any other type returns without writing
        // anything.
        switch (tur)
        {
            case "cekmece": islem = "Satışsız çekmece açıldı"; detay = ""; break;
            case "satir_sil":
            case "sepet_iptal":
                JsonNode? veri = null;
                // Malformed or empty JSON leaves veri null, so the name falls back to "Ürün" and
                // every number reads as 0.
                try { veri = JsonNode.Parse(metin ?? ""); } catch (JsonException) { }

                // Product names are cut to 80 characters; for example, a 100-character name keeps
                // only its first 80.
                if (tur == "satir_sil") { var ad = (veri?["ad"]?.ToString() ?? "Ürün").Trim(); islem = "Sepetten ürün silindi"; detay = $"{(ad.Length > 80 ? ad[..80] : ad)} — {Metin.Miktar(OlaySayisi(veri, "miktar"))} — {Metin.ParaTl(OlaySayisi(veri, "tutar"))}"; }
                else { islem = "Sepet iptal edildi"; detay = $"{Metin.Miktar(OlaySayisi(veri, "adet"))} ürün — {Metin.ParaTl(OlaySayisi(veri, "tutar"))}"; }

                break;
            default:
                return;
        }
        // An empty detail is stored as null, and the live channel is woken only after the log
        // write finishes.
        await Vt.Yaz((c, t) => Logla(c, t, islem, detay.Length == 0 ? null : detay));
        B.Canli?.Uyandir();
    }

    private MerkezIstemcisi Merkez => B.Merkez ?? throw Hata("CYTAREX merkez bağlantısı kapalı; patron uygulaması kullanılamaz.");

    private async Task<JsonNode> Istek(string islem, Dictionary<string, string> alanlar)
    {
        // Only HttpRequestException and TaskCanceledException, which includes timeouts, are turned
        // into the connection message; other exceptions propagate unchanged.
        try { return await Merkez.Istek(islem, alanlar, true); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { throw Hata("CYTAREX merkezine ulaşılamadı. İnternet bağlantısını kontrol edin."); }
    }

    private PatronIstekleri Patron => B.Patron ?? throw Hata("CYTAREX merkez bağlantısı kapalı; patron uygulaması kullanılamaz.");

    public async Task<TelefonEslesme> EslesmeKodu()
    {
        // The server's code is registered with Patron, and the value it returns goes into the QR
        // text. Expiry is set locally to ten minutes from now.
        var r = await Istek("tel_kod", []);
        var kod = r["kod"]!.GetValue<string>();
        var s = await Patron.YeniEslesme(kod);
        return new()
        { Kod = kod,
            Bitis = DateTime.Now.AddMinutes(10),
            QrMetni = $"ixrira-patron://eslestir?m={Uri.EscapeDataString(Merkez.Adres)}&k={kod}&s={s}",
        };
    }

    public async Task<List<TelefonCihazi>> Telefonlar()
    {
        var r = await Istek("tel_cihazlar", []);
        // A missing or non-array device list yields an empty list, and elements that are not
        // objects are skipped.
        var liste = (r["cihazlar"] as JsonArray ?? [])
            .OfType<JsonObject>().ToList();
        var sonuc = liste.Select(c => new TelefonCihazi
        {
            Id = c["id"]?.ToString() ?? "",
            Ad = c["ad"]?.ToString() ?? "Telefon",
            Platform = c["platform"]?.ToString(),
            Olusturma = Tarih(c["olusturma"]),
            SonGorulme = Tarih(c["son_gorulme"]),
            Bildirim = c["bildirim"]?.GetValue<bool>() ?? false,
        }).ToList();

        // The last argument is true only when every device carries "kod". For an empty list, All
        // returns true.
        await Patron.IzinleriEkle(sonuc, liste.ToDictionary(c => c["id"]?.ToString() ?? "", c => c["kod"]?.ToString()),
            liste.All(c => c.ContainsKey("kod")));
        return sonuc;
    }

    public async Task TelefonKaldir(string id) => await Istek("tel_cihaz_sil", new() { ["id"] = id });

    public async Task TelefonYetkileriKaydet(string id, TelefonYetkileri yetkiler)
    {
        var liste = await Istek("tel_cihazlar", []);
        // This re-reads the device list and fails when the id is absent or the device has no
        // "kod".
        var kod = (liste["cihazlar"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(c => c["id"]?.ToString() == id)?["kod"]?.ToString()
            ?? throw Hata("Telefon bulunamadı ya da eski sürümle eşleştirilmiş. Telefonu kaldırıp yeniden eşleştirin.");

        await Patron.IzinleriKaydet(kod, yetkiler ?? new());
        // The earlier lookup has already matched this id, so First finds the same device here.
        var ad = (liste["cihazlar"] as JsonArray).OfType<JsonObject>().First(c => c["id"]?.ToString() == id)["ad"]?.ToString();
        await Vt.Yaz((c, t) => Logla(c, t, "Patron telefonu izinleri değişti", $"{ad}: {(yetkiler ?? new()).Metin}"));
    }

    public async Task<string> OnayIste(Yetki yetki, string islem, string detay, decimal? tutar)
    {
        // On a network failure the user is told to approve with the authorized password instead.
        try { return await Patron.OnayIste(O, yetki, detay, tutar); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { throw Hata("CYTAREX merkezine ulaşılamadı; telefondan onay istenemiyor. Yetkili şifresiyle onaylayın."); }
    }

    public async Task<OnayDurumu> OnayDurum(string id)
    {
        // A network failure returns a waiting status rather than throwing, so a caller that polls
        // can simply retry.
        try { return await Patron.OnayDurumAsync(id, O); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { return new() { Mesaj = "İnternet bağlantısı bekleniyor…" }; }
    }

    public async Task OnayIptal(string id)
    {
        // Cancellation is best-effort: network errors and IslemHatasi are ignored.
        try { await Patron.OnayIptal(O, id); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IslemHatasi) { }
    }

    /// <summary>
    /// Without Patron this returns an empty list; otherwise it returns messages for the current
    /// session's KasaId.
    /// </summary>
    public Task<List<KasaMesaji>> Mesajlarim() => Task.FromResult(B.Patron?.Mesajlarim(O.KasaId) ?? []);

    /// <summary>Tek sayılık olay alanı; yoksa 0.</summary>
    private static decimal OlaySayisi(JsonNode? n, string ad) =>
        n?[ad] is JsonValue d && d.TryGetValue<decimal>(out var v) ? v : 0;

    /// <summary>Tarih alanı (yoksa boş).</summary>
    internal static DateTime? Tarih(JsonNode? n) =>
        DateTime.TryParse(n?.ToString(), out var t) ? t : null;
}
