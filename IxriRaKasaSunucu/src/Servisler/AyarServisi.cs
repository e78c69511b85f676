/*
 * Reads and writes the general settings, the company logo and the label templates, each kept as
 * one row of the Ayar key-value table. Getir returns a copy of the cached settings from
 * B.Ayarlar() and blanks the e-document password and API key for users without the settings
 * permission. Kaydet validates the settings, stores them as JSON under 'genel' together with a log
 * entry, then refreshes the cache. The logo is stored as base64 text under 'logo', and user
 * templates as a JSON list under 'etiket_sablonlari'.
 */
using System.Text.Json;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class AyarServisi(SunucuBaglami b) : ServisTabani(b), IAyarServisi
{
    /// <summary>
    /// The JSON round-trip gives a separate object, so nulling the secret fields below leaves the
    /// cached settings that B.Ayarlar() returns untouched.
    /// </summary>
    public async Task<GenelAyarlar> Getir()
    {
        // Derin kopya.
        var ayarlar = JsonSerializer.Deserialize<GenelAyarlar>(
            JsonSerializer.Serialize(await B.Ayarlar(), RpcSabitleri.Json), RpcSabitleri.Json)!;
        // Yetki yoksa sır/anahtar istemciye gönderilmez.
        if (!O.Yetkili(Yetki.Ayarlar)) { ayarlar.EBelge.Sifre = null!; ayarlar.EBelge.ApiAnahtari = null!; }
        return ayarlar;
    }

    public async Task Kaydet(GenelAyarlar ayarlar)
    {
        if (string.IsNullOrWhiteSpace(ayarlar.Firma.FirmaAdi)) throw Hata("Firma adı boş olamaz.");
        // Only the lengths 4, 5 and 6 pass. A length of 3 or 7 throws before anything is written.
        if (ayarlar.Terazi.UrunKoduUzunlugu is < 4 or > 6) throw Hata("Terazi ürün kodu uzunluğu 4 ile 6 arasında olmalı.");
        await Vt.Yaz(async (c, t) =>
        {
            await c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('genel',@D)",
                new { D = JsonSerializer.Serialize(ayarlar, RpcSabitleri.Json) }, t);
            await Logla(c, t, "Ayarlar güncellendi");
        });
        // This runs only after the write transaction finishes, so the next Getir sees the saved
        // values. If validation throws, nothing is written or refreshed.
        B.AyarlariYenile();
    }

    /// <summary>Firma logosu, ham bayt; yoksa null.</summary>
    public Task<byte[]?> Logo() => Vt.Oku(async c =>
    {
        var b64 = await c.ExecuteScalarAsync<string?>("SELECT Deger FROM Ayar WHERE Anahtar='logo'");
        // A missing row and an empty value both yield null rather than an empty array.
        return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
    });

    public Task LogoKaydet(byte[]? logo)
    {
        // The limit applies to the raw bytes, and exactly 1,000,000 passes. A null logo skips this
        // check and deletes the row.
        if (logo is { Length: > 1000000 }) throw Hata("Logo en fazla 1 MB olabilir.");
        return Vt.Yaz(async (c, t) =>
        {
            if (logo is null) await c.ExecuteAsync("DELETE FROM Ayar WHERE Anahtar='logo'", transaction: t);
            else await c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('logo',@D)",
                new { D = Convert.ToBase64String(logo) }, t);
        });
    }

    public Task<List<EtiketSablonu>> EtiketSablonlari() => Vt.Oku(async c =>
    {
        var b64 = await c.ExecuteScalarAsync<string?>("SELECT Deger FROM Ayar WHERE Anahtar='etiket_sablonlari'");
        return string.IsNullOrEmpty(b64)
            ? new List<EtiketSablonu>()
            : JsonSerializer.Deserialize<List<EtiketSablonu>>(b64, RpcSabitleri.Json)
              ?? new List<EtiketSablonu>();
    });

    public async Task EtiketSablonlariKaydet(List<EtiketSablonu> sablonlar)
    {
        // Templates flagged Hazir are dropped before validation and saving. If every template is
        // Hazir, an empty JSON array is stored.
        sablonlar = sablonlar.Where(x => !x.Hazir).ToList();
        foreach (var sb in sablonlar)
        {
            if (string.IsNullOrWhiteSpace(sb.Ad)) throw Hata("Şablon adı boş olamaz.");
            // Both dimensions must lie within 10–300 inclusive. For example, 50×5 fails on its
            // height.
            if (sb.Genislik is < 10 or > 300 || sb.Yukseklik is < 10 or > 300)
                throw Hata($"\"{sb.Ad}\": etiket ölçüsü 10–300 mm arasında olmalı.");
            if (sb.Alanlar.Count > 100) throw Hata($"\"{sb.Ad}\": en fazla 100 öğe olabilir.");
        }
        await Vt.Yaz(async (c, t) =>
        {
            await c.ExecuteAsync(
                "INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('etiket_sablonlari',@D)",
                new { D = JsonSerializer.Serialize(sablonlar, RpcSabitleri.Json) }, t);
            await Logla(c, t, "Etiket şablonları güncellendi");
        });
    }
}
