/*
 * Handles requests from the owner's paired phone by running them against the local SQLite database
 * and also carries the till side of phone approvals. Product search and detail, the
 * credit-customer list and the product form lists only read through _baglam.Vt.Oku. Price changes
 * and expense entries write inside a _baglam.Vt.Yaz transaction and then log. Approval requests go
 * to the central connection, which assigns the id. That id keys _onaylar, so OnayIptal only finds
 * what OnayIste has already stored. Pending till messages live in _mesajlar and are read and
 * pruned under a lock.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Servisler;
using IxriRa.Kasa.Sunucu.Veri;
using static IxriRa.Kasa.Core.Yardimcilar.Metin;
namespace IxriRa.Kasa.Sunucu.Merkez;
/// <summary>
/// Patron telefonu isteklerini gerçek yerel işlemlere bağlayan servis.
/// </summary>
public sealed partial class PatronIstekleri : IDisposable
{
    /// <summary>
    /// Tries an exact barcode, stock code or extra-barcode match first, capped at 5 rows. Only if
    /// nothing matches does it fall back to a word search. otuz is passed to both queries for the
    /// shared UrunSecimi text.
    /// </summary>
    private Task<object?> UrunAra(string ara) => _baglam.Vt.Oku<object?>(async c =>
    {
        ara = ara.Trim();
        DateTime otuz = DateTime.Today.AddDays(-30);
        // A blank or whitespace-only search returns an empty list without touching the database.
        if (ara.Length == 0) return new { urunler = Array.Empty<object>() };
        var urunler = (await c.QueryAsync<UrunSatiri>(UrunSecimi + " WHERE u.Silindi=0 AND (u.Barkod=@ara OR u.StokKodu=@ara OR u.Id IN (SELECT UrunId FROM UrunBarkod WHERE Barkod=@ara)) LIMIT 5", new { ara, otuz })).ToList(); // tam barkod/stok kodu eşleşmesi
        if (urunler.Count == 0)
        {
            var p = new DynamicParameters(new { otuz }); var wh = new System.Text.StringBuilder();
            // Takes at most six normalised words. Each word adds its own AND clause, so every word
            // must appear in AramaMetni or Barkod. For example, "cay 1 kg" yields parameters
            // k0..k2 as "%cay%", "%1%" and "%kg%".
            string[] parcalar = Normal(ara).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6).ToArray();
            for (int i = 0; i < parcalar.Length; i++) { wh.Append($" AND (u.AramaMetni LIKE @k{i} OR u.Barkod LIKE @k{i})"); p.Add($"k{i}", "%" + parcalar[i] + "%"); }
            // Active products sort first, then by name, with at most 40 rows.
            urunler = (await c.QueryAsync<UrunSatiri>(UrunSecimi + $" WHERE u.Silindi=0{wh} ORDER BY u.Aktif DESC, u.Ad LIMIT 40", p)).ToList();
        }
        return new { urunler = urunler.Select(UrunListeOzeti) };
    });
    private Task<object?> Urun(long id) => _baglam.Vt.Oku<object?>(async c =>
    {
        // Deleted or missing ids throw here, so callers such as Fiyat never receive a null detail.
        var u = await c.QuerySingleOrDefaultAsync<UrunDetay>(
            "SELECT u.Id, u.Barkod, u.Ad, u.StokKodu, u.RafNo, g.Ad AS Grup, m.Ad AS Marka, br.Ad AS Birim, u.AlisFiyati, u.SatisFiyati1, u.SatisFiyati2,\n" +
            "       u.SatisFiyati3, u.KdvOrani, u.Stok, u.AsgariStok, u.OrtalamaMaliyet, u.StokTakibi, u.Aktif, (u.Resim IS NOT NULL) AS ResimVar,\n" +
            "       COALESCE(u.GuncellemeTarihi, u.OlusturmaTarihi) AS GuncellemeTarihi\n" +
            "FROM Urun u LEFT JOIN Tanim g ON g.Id=u.GrupId LEFT JOIN Tanim m ON m.Id=u.MarkaId LEFT JOIN Tanim br ON br.Id=u.BirimId\n" +
            "WHERE u.Id=@id AND u.Silindi=0", new { id }) ?? throw new IslemHatasi("Ürün bulunamadı (silinmiş olabilir).");
        // Son 30 günün satışı.
        var satis = await c.QuerySingleAsync<SatisOzetSatiri>(SatisOzetSecimi + "WHERE ss.UrunId=@id AND s.Durum=1 AND s.Tarih>=@otuz", new { id, otuz = DateTime.Today.AddDays(-30) });
        // maliyet falls back to the purchase price while OrtalamaMaliyet is zero or negative.
        return new
        {
            id = u.Id, barkod = u.Barkod, ad = u.Ad, stokKodu = u.StokKodu, raf = u.RafNo, grup = u.Grup, marka = u.Marka, birim = u.Birim,
            alis = u.AlisFiyati, maliyet = u.OrtalamaMaliyet > 0 ? u.OrtalamaMaliyet : u.AlisFiyati,
            satis1 = u.SatisFiyati1, satis2 = u.SatisFiyati2, satis3 = u.SatisFiyati3, kdv = u.KdvOrani,
            stok = u.Stok, asgari = u.AsgariStok, takip = u.StokTakibi, aktif = u.Aktif, fotoVar = u.ResimVar,
            guncelleme = Z(u.GuncellemeTarihi), son30 = OzetSatiri(satis)
        };
    });
    private async Task<object?> Fiyat(System.Text.Json.Nodes.JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        // The izin callback receives the phone's price permission together with the action name
        // before any input is read.
        izin(tel.Yetkiler.Fiyat, "fiyat değiştirme");
        // A missing or null price field stays null in yeni, and that slot's column is left
        // unchanged.
        long id = Sayi(v["id"]); decimal?[] yeni = { Para(v["satis1"]), Para(v["satis2"]), Para(v["satis3"]) };
        if (yeni.All(x => x == null)) throw new IslemHatasi("Yeni fiyatı yazın.");
        // The range pattern does not match null, so only supplied prices are checked against
        // 0..10,000,000.
        if (yeni.Any(x => x is < 0 or > 10000000)) throw new IslemHatasi("Fiyat geçersiz.");
        string? ad = await _baglam.Vt.Yaz(async (c, t) =>
        {
            // Only the given prices change; as on the till, a sale price change marks the shelf
            // label as waiting to be printed.
            for (int i = 0; i < 3; i++) if (yeni[i] != null) await c.ExecuteAsync($"UPDATE Urun SET SatisFiyati{i + 1}=@f, EtiketBekliyor=1, GuncellemeTarihi=@T WHERE Id=@id", new { f = yeni[i], T = Vt.Simdi(), id }, t);
            // The name is read in the same transaction as the updates so the log line can show it.
            return await c.ExecuteScalarAsync<string?>("SELECT Ad FROM Urun WHERE Id=@id", new { id }, t);
        });
        // Unchanged slots appear as "—" in the log, keeping the three positions aligned.
        await Logla("Fiyat değişti (patron telefonu)", $"{ad}: {string.Join(" / ", yeni.Select(x => x?.ParaTl() ?? "—"))} — {cihaz}");
        // Returns the freshly read detail rather than echoing the input.
        return await Urun(id);
    }
    /// <summary>
    /// Lists only Tur=1 accounts whose summed Borc minus Alacak exceeds 0.005, largest first,
    /// capped at 500. toplam therefore sums just these rows.
    /// </summary>
    private Task<object?> Veresiye() => _baglam.Vt.Oku<object?>(async c =>
    {
        var satirlar = (await c.QueryAsync<VeresiyeSatiri>("""
        SELECT c.Id, c.Ad, c.Telefon1, c.Telefon2, c.KrediLimiti, SUM(h.Borc - h.Alacak) AS Bakiye,
               MAX(CASE WHEN h.Tur=3 AND h.Alacak > 0 THEN h.Tarih END) AS SonOdeme, MAX(CASE WHEN h.Borc > 0 THEN h.Tarih END) AS SonAlisveris
        FROM Cari c JOIN CariHareket h ON h.CariId=c.Id
        WHERE c.Tur=1 AND c.Silindi=0 GROUP BY c.Id HAVING SUM(h.Borc - h.Alacak) > 0.005
        ORDER BY Bakiye DESC LIMIT 500
        """)).ToList();
        // astiMi is true only when a positive limit is set. gecenGun counts days since the last
        // payment, or since the last purchase if there was none. For example, a payment ten days
        // ago gives 10.
        return new
        {
            firma = (await _baglam.Ayarlar()).Firma.FirmaAdi,
            toplam = satirlar.Sum(x => x.Bakiye),
            toplamKayit = satirlar.Count,
            kayitlar = satirlar.Select(x => new
            {
                id = x.Id,
                ad = x.Ad,
                tel = string.IsNullOrWhiteSpace(x.Telefon1) ? x.Telefon2 : x.Telefon1,
                bakiye = Hesap.Yuvarla(x.Bakiye),
                limit = x.KrediLimiti,
                astiMi = x.KrediLimiti > 0 && x.Bakiye > x.KrediLimiti,
                sonOdeme = Z(x.SonOdeme),
                sonAlisveris = Z(x.SonAlisveris),
                gecenGun = (x.SonOdeme ?? x.SonAlisveris) is { } d ? (int?)(int)(DateTime.Today - d.Date).TotalDays : null
            })
        };
    });
    /// <summary>Kasanın bekleyen mesajlarını verir; 12 saatten eski mesajlar verilmez.</summary>
    public List<KasaMesaji> Mesajlarim(int kasaId)
    {
        // _mesajlar is a plain list shared between callers, so both the filtering and the removal
        // happen under this lock.
        lock (_mesajlar)
        {
            // Iletilen.Add runs after the kasa check and before the age check. A message passes
            // only when Add returns true, and the kasa is recorded even for messages older than 12
            // hours that are not returned.
            var liste = _mesajlar.Where(m => (m.KasaId == null || m.KasaId == kasaId) && m.Iletilen.Add(kasaId) && m.Mesaj.Tarih > DateTime.Now.AddHours(-12)).Select(m => m.Mesaj).ToList();
            // Messages addressed to one kasa are dropped once recorded for any kasa. Broadcast
            // messages (KasaId null) stay in the list.
            _mesajlar.RemoveAll(m => m.KasaId != null && m.Iletilen.Count > 0);
            return liste;
        }
    }
    private async Task<object?> Masraf(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        izin(tel.Yetkiler.Masraf, "masraf girme");
        // A missing amount becomes 0 and is rejected by the next check.
        decimal tutar = Para(v["tutar"]) ?? 0;
        if (tutar <= 0 || tutar > 10000000) throw new IslemHatasi("Tutarı girin.");
        string kategori = (v["kategori"]?.ToString() ?? "").Trim();
        if (kategori.Length > 60) kategori = kategori[..60];
        string aciklama = (v["aciklama"]?.ToString() ?? "").Trim();
        if (aciklama.Length > 300) aciklama = aciklama[..300];
        // Any value other than "nakit" or "havale", including a missing one, is treated as card.
        OdemeTipi odeme = v["odeme"]?.ToString() == "nakit" ? OdemeTipi.Nakit : v["odeme"]?.ToString() == "havale" ? OdemeTipi.Havale : OdemeTipi.Kart;
        int? kasaId = null;
        // Only cash expenses are tied to a kasa, and that kasa must exist.
        if (odeme == OdemeTipi.Nakit)
        {
            int kid = (int)Sayi(v["kasa_id"]);
            if (kid <= 0) throw new IslemHatasi("Kasadan ödendiyse hangi kasadan ödendiğini seçin.");
            if (await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Kasa WHERE Id=@kid", new { kid })) == 0) throw new IslemHatasi("Kasa bulunamadı.");
            kasaId = kid;
        }
        byte[]? foto = null;
        if (v["foto"]?.ToString() is { Length: > 0 } b64)
        {
            try { foto = Convert.FromBase64String(b64); } catch { throw new IslemHatasi("Fotoğraf okunamadı."); }
            // Requires 4 to 2,097,152 bytes starting with the JPEG start marker 0xFF 0xD8.
            if (foto.Length > 2 * 1024 * 1024 || foto.Length < 4 || foto[0] != 255 || foto[1] != 216) throw new IslemHatasi("Fotoğraf JPG olmalı ve en fazla 2 MB olabilir.");
        }
        string? belge = null, belgeYolu = null;
        if (foto != null)
        {
            string klasor = GelirGiderServisi.BelgeKlasoru(_baglam); Directory.CreateDirectory(klasor);
            // The timestamp plus six random hex characters keep file names distinct when several
            // expenses arrive within the same second.
            belge = $"masraf-{DateTime.Now:yyyyMMdd-HHmmss}-{RandomNumberGenerator.GetHexString(6, true)}.jpg";
            belgeYolu = Path.Combine(klasor, belge);
            await File.WriteAllBytesAsync(belgeYolu, foto);
        }
        // The photo is written before the transaction, so a failed write below deletes the file
        // and rethrows.
        int yeniId;
        try
        {
            yeniId = await _baglam.Vt.Yaz(async (c, t) =>
            {
            int? kat = null;
            // The category is matched case-insensitively among expense categories and inserted if
            // absent. An empty category leaves KategoriId null.
            if (kategori.Length > 0)
                kat = await c.ExecuteScalarAsync<int?>("SELECT Id FROM GelirGiderKategori WHERE Tur=@tur AND Ad=@kategori COLLATE NOCASE", new { tur = (int)GelirGiderTur.Gider, kategori }, t)
                      ?? (int)await c.ExecuteScalarAsync<long>("INSERT INTO GelirGiderKategori(Tur,Ad) VALUES(@tur,@kategori); SELECT last_insert_rowid();", new { tur = (int)GelirGiderTur.Gider, kategori }, t);
            int yeniId = (int)await c.ExecuteScalarAsync<long>("INSERT INTO GelirGider(Tarih,Tur,KategoriId,Tutar,OdemeTipi,BelgeNo,Aciklama,KullaniciId,KasaId,Belge)\nVALUES(@T,@tur,@kategoriId,@tutar,@odeme,NULL,@aciklama,NULL,@kasaId,@belge);\nSELECT last_insert_rowid();", new { T = Vt.Simdi(), tur = (int)GelirGiderTur.Gider, kategoriId = kat, tutar, odeme = (int)odeme, aciklama = aciklama.Length > 0 ? aciklama : null, kasaId, belge }, t);
            // The log row shares the transaction, so the expense and its log line commit or fail
            // together.
            await c.ExecuteAsync("INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Gider eklendi (patron telefonu)',@D)", new { T = Vt.Simdi(), D = $"{tutar.ParaTl()} {kategori} {aciklama} — {cihaz}".Trim() }, t);
            return yeniId;
            });
        }
        catch { if (belgeYolu != null) try { File.Delete(belgeYolu); } catch { } throw; }
        return new { id = yeniId, mesaj = tutar.ParaTl() + " gider kaydedildi" + (foto != null ? " (fotoğrafıyla)." : ".") };
    }
    /// <summary>
    /// Only these five permissions can be approved from the phone; any other value throws with
    /// guidance to use the supervisor password.
    /// </summary>
    static string OnayIslemi(Yetki y) => y switch
    {
        Yetki.FisIptal => "Fiş iptali",
        Yetki.IadeAlma => "İade alma",
        Yetki.VeresiyeSatis => "Veresiye satış",
        Yetki.SatisIndirim => "Satışta indirim",
        Yetki.FiyatDegistirme => "Satışta fiyat değiştirme",
        _ => throw new IslemHatasi("Bu işlem için telefondan onay istenemez; yetkili şifresiyle onaylayın.")
    };
    /// <summary>Kasanın yönetici onayını patron telefonundan istemesi; onay isteğinin kimliğini döndürür.</summary>
    public async Task<string> OnayIste(Oturum o, Yetki yetki, string? detay, decimal? tutar)
    {
        // Calls OnayIslemi with Yetki.Yok purely for its throw when the permission is not
        // approvable.
        if (!Oturum.OnaylanabilirYetkiler.Contains(yetki)) OnayIslemi(Yetki.Yok);
        string islem = OnayIslemi(yetki);
        var m = _baglam.Merkez ?? throw new IslemHatasi("CYTAREX merkez bağlantısı kapalı; telefondan onay istenemez.");
        if (m.TelefonSayisi == 0) throw new IslemHatasi("Eşleşmiş patron telefonu yok. Ana Menü › Patron Uygulaması'ndan telefon ekleyin.");
        // Trims the detail and cuts it to 120 characters, turning blank text into null.
        detay = string.IsNullOrWhiteSpace(detay) ? null : detay.Trim()[..Math.Min(detay.Trim().Length, 120)];
        string ozet = $"{o.KasaAdi} · {o.AdSoyad}: {islem}" + (detay != null ? " · " + detay : "") + (tutar is { } t ? " · " + t.ParaTl() : "");
        // 12 random bytes give a 24-character lowercase hex value, stored both in the request and
        // in the local record.
        string rastgele = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var veri = new JsonObject { ["kasa"] = o.KasaAdi, ["kullanici"] = o.AdSoyad, ["islem"] = islem, ["detay"] = detay, ["tutar"] = tutar is { } tutarDegeri ? (double)Math.Round(tutarDegeri, 2) : null, ["yetki"] = SabitMetinler.Ad(yetki), ["ozet"] = ozet, ["r"] = rastgele };
        var yanit = await m.Istek("onay_iste", new() { ["veri"] = veri.ToJsonString() }, true);
        string id = yanit["id"]!.ToString();
        // Before adding, drops records whose Tarih is more than an hour old.
        foreach (var (eskiId, eski) in _onaylar) if (eski.Tarih < DateTime.Now.AddHours(-1)) _onaylar.TryRemove(eskiId, out _);
        // TryAdd fails only if the id returned by the centre is already present.
        if (!_onaylar.TryAdd(id, new OnayKaydi { Token = o.Token, Yetki = yetki, Islem = islem, Kasa = o.KasaAdi, Kullanici = o.AdSoyad, Ozet = ozet, Rastgele = rastgele })) throw new IslemHatasi("Onay isteği oluşturulamadı; yeniden deneyin.");
        return id;
    }
    /// <summary>
    /// Ignores unknown ids, other sessions' requests and requests that already have a result. Marks
    /// the request locally before notifying the centre, which is skipped when there is no
    /// connection.
    /// </summary>
    public async Task OnayIptal(Oturum o, string id)
    {
        if (!_onaylar.TryGetValue(id, out var k) || k.Token != o.Token || k.Son != null) return;
        k.Son = new OnayDurumu { Durum = "iptal" };
        if (_baglam.Merkez is { } m) await m.Istek("onay_iptal", new() { ["id"] = id }, true);
    }
    /// <summary>
    /// Disposes _zaman only if it was created.
    /// </summary>
    public void Dispose() => _zaman?.Dispose();
    // Telefondan gelen işlem, telefon adına açılmış geçici bir oturumla çalıştırılır.
    static async Task<T> TelefonAdina<T>(string cihaz, Yetki yetkiler, Func<Task<T>> islem, int kasaId = 0)
    {
        // The temporary session is set for the call and cleared to null afterwards, not restored
        // to any earlier value.
        OturumBaglami.Mevcut = new Oturum { AdSoyad = "Patron telefonu (" + cihaz + ")", Yetkiler = yetkiler, KasaAdi = "Patron telefonu", KasaId = kasaId };
        try { return await islem(); }
        finally { OturumBaglami.Mevcut = null; }
    }
    /// <summary>
    /// Trims first, then cuts to at most en characters.
    /// </summary>
    static string Kisalt(string? s, int en) => (s ?? "").Trim().Length <= en ? (s ?? "").Trim() : (s ?? "").Trim()[..en];
    /// <summary>
    /// Returns null for anything other than a JSON boolean.
    /// </summary>
    static bool? Mantik(JsonNode? n) => n is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : null;
    /// <summary>
    /// Like the price checks in Fiyat, null passes and only supplied values are range-checked.
    /// </summary>
    static decimal? Fiyat(JsonNode? n, string ad)
    {
        var f = Para(n);
        if (f is < 0 or > 10000000) throw new IslemHatasi(ad + " geçersiz.");
        return f;
    }
    /// <summary>
    /// Loads all Tanim rows once and splits them by Tur through the local Ad function. kategoriler
    /// holds group names, uretici brand names and etiketler unit names, while kasalar holds active
    /// suppliers.
    /// </summary>
    private Task<object?> UrunBilgi() => _baglam.Vt.Oku<object?>(async c =>
    {
        var ayar = await _baglam.Ayarlar();
        var tanimlar = (await c.QueryAsync<(long Tur, string Ad)>("SELECT Tur, Ad FROM Tanim ORDER BY Sira, Ad")).ToList();
        // A supplier's phone falls back to Telefon2 when Telefon1 is empty.
        var tedarikciler = await c.QueryAsync<(long Id, string Ad, string Tel)>("SELECT Id, Ad, COALESCE(NULLIF(Telefon1,''), Telefon2) FROM Cari WHERE Tur=@tur AND Silindi=0 AND Aktif=1 ORDER BY Ad", new { tur = (int)CariTur.Tedarikci });
        return new
        {
            kategoriler = Ad(TanimTur.Grup), uretici = Ad(TanimTur.Marka), etiketler = Ad(TanimTur.Birim),
            kasalar = tedarikciler.Select(t => new { id = t.Id, ad = t.Ad, tel = t.Tel }),
            kdvOranlari = new[] { 0, 1, 10, 20 }, kdv = ayar.Satis.VarsayilanKdv, buyukHarf = ayar.Satis.AdlariBuyukHarfYap
        };
        List<string> Ad(TanimTur t) => tanimlar.Where(x => x.Tur == (long)t).Select(x => x.Ad).ToList();
    });
}
