/*
 * Handles the owner phone's requests to look up, create, edit, bulk-import and list till products.
 * A lookup turns an id or barcode into a product id, UrunServisi loads the product, and UrunFormu
 * shapes it for the reply. Both save paths use UrunAlanlari, which copies only the request fields
 * that are present onto a loaded or new Urun. They check the price permission against a snapshot
 * of the sale prices, then run the service write inside TelefonAdina. Listing queries the database
 * directly with a filtered, paged query.
 */
using System.Text.Json.Nodes;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Sunucu.Merkez;

public sealed partial class PatronIstekleri
{
    // Patron telefonunun kasa ürünlerine erişimi: ürün getirme, ekleme/düzenleme, toplu aktarma ve ürün listesi.

    static object UrunFormu(Urun u) => new
    {
        id = u.Id, barkod = u.Barkod, ad = u.Ad, grup = u.GrupAdi, marka = u.MarkaAdi, birim = u.BirimAdi,
        tedarikciId = u.TedarikciId, tedarikci = u.TedarikciAdi,
        alis = u.AlisFiyati, maliyet = u.Maliyet, satis1 = u.SatisFiyati1, satis2 = u.SatisFiyati2, satis3 = u.SatisFiyati3,
        kdv = u.KdvOrani, stok = u.Stok, asgari = u.AsgariStok, takip = u.StokTakibi, aktif = u.Aktif, raf = u.RafNo,
        fotoVar = u.ResimVar, tartili = u.Tartili,
        brut_kar = u.Maliyet > 0 && u.SatisFiyati1 > 0 ? (decimal?)Math.Round((u.SatisFiyati1 - u.Maliyet) / u.Maliyet * 100m, 1) : null
    };

    // Ürünün kendi barkoduna veya ek barkodlarına göre ürün kimliğini bulur.
    async Task<int?> UrunBul(string? barkod)
    {
        // A blank barcode returns null without a query.
        if (string.IsNullOrWhiteSpace(barkod)) return null;
        // Deleted products are excluded on both sides of the union, and LIMIT 1 keeps a single id
        // even when the main barcode and an extra barcode both match.
        return await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<int?>(
            "SELECT Id FROM Urun WHERE Barkod=@barkod AND Silindi=0\nUNION ALL SELECT u.Id FROM UrunBarkod x JOIN Urun u ON u.Id=x.UrunId WHERE x.Barkod=@barkod AND u.Silindi=0\nLIMIT 1",
            new { barkod = barkod.Trim() }));
    }

    async Task<object?> UrunGetir(JsonObject v)
    {
        int id = (int)Sayi(v["id"]);
        string? barkod = v["barkod"]?.ToString()?.Trim();
        // A missing or non-positive id falls back to a barcode lookup.
        if (id <= 0) id = await UrunBul(barkod) ?? 0;
        // If nothing is found, the reply sends the scanned barcode back as a new-product form.
        if (id <= 0) return new { yeni = true, barkod };
        var u = await new IxriRa.Kasa.Sunucu.Servisler.UrunServisi(_baglam).Getir(id);
        // A product that is missing or flagged Silindi=1 gets the same new-product reply as an
        // unknown barcode.
        if (u is null || (await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<long>("SELECT Silindi FROM Urun WHERE Id=@id", new { id }))) == 1)
            return new { yeni = true, barkod };
        // In UrunFormu, brut_kar is markup over cost, not margin. For example, cost 80 and price
        // 100 give (100-80)/80*100 = 25.0, and it is null when either value is zero or below.
        return new { urun = UrunFormu(u) };
    }

    // Grup/marka/birim adıyla gelir; tanım yoksa eklenir. Ad boşsa null döner.
    async Task<int?> TanimId(TanimTur tur, string? ad)
    {
        // The name is cut to 60 characters and uppercased before matching, so stored definitions
        // stay uppercase.
        ad = Metin.BuyukHarf(Kisalt(ad, 60));
        // An empty name returns null, which clears the product's link to that group, brand or
        // unit.
        if (ad.Length == 0) return null;
        return await _baglam.Vt.Yaz(async (c, t) =>
        {
            // The lookup and the insert share transaction t inside one Yaz call. The match ignores
            // case, so an existing definition is reused.
            int? mevcut = await c.ExecuteScalarAsync<int?>("SELECT Id FROM Tanim WHERE Tur=@tur AND Ad=@ad COLLATE NOCASE",
                new { tur = (int)tur, ad }, t);
            return mevcut ?? (int)await c.ExecuteScalarAsync<long>("INSERT INTO Tanim(Tur,Ad) VALUES(@tur,@ad); SELECT last_insert_rowid();",
                new { tur = (int)tur, ad }, t);
        });
    }

    /// <summary>
    /// Only keys present in v are applied and absent ones leave the field unchanged. A key sent
    /// with a null value still overwrites the text fields through Kisalt.
    /// </summary>
    async Task UrunAlanlari(Urun u, JsonObject v)
    {
        if (v.ContainsKey("barkod")) u.Barkod = Kisalt(v["barkod"]?.ToString(), 40);
        if (v.ContainsKey("ad")) u.Ad = Kisalt(v["ad"]?.ToString(), 120);
        if (v.ContainsKey("grup")) u.GrupId = await TanimId(TanimTur.Grup, v["grup"]?.ToString());
        if (v.ContainsKey("marka")) u.MarkaId = await TanimId(TanimTur.Marka, v["marka"]?.ToString());
        if (v.ContainsKey("birim")) u.BirimId = await TanimId(TanimTur.Birim, v["birim"]?.ToString());
        if (v.ContainsKey("tedarikci_id"))
        {
            long t = Sayi(v["tedarikci_id"]);
            u.TedarikciId = t > 0 ? (int)t : null;
        }
        // Fiyat returns null for an absent value, which keeps the old price. Any price that is
        // sent is rounded with Hesap.Yuvarla before it is stored.
        decimal? p = Fiyat(v["alis"], "Alış fiyatı"); if (p is not null) u.AlisFiyati = Hesap.Yuvarla(p.Value);
        p = Fiyat(v["satis1"], "Satış fiyatı"); if (p is not null) u.SatisFiyati1 = Hesap.Yuvarla(p.Value);
        p = Fiyat(v["satis2"], "Satış fiyatı 2"); if (p is not null) u.SatisFiyati2 = Hesap.Yuvarla(p.Value);
        p = Fiyat(v["satis3"], "Satış fiyatı 3"); if (p is not null) u.SatisFiyati3 = Hesap.Yuvarla(p.Value);
        p = Para(v["kdv"]); if (p is not null) u.KdvOrani = p.Value;
        // A negative minimum stock is stored as 0.
        p = Para(v["asgari"]); if (p is not null) u.AsgariStok = Math.Max(0, p.Value);
        // Stock can be set only on a new product (Id 0). Sending stok for an existing product has
        // no effect here.
        if (u.Id == 0)
        {
            p = Para(v["stok"]);
            if (p is not null) u.Stok = p.Value;
        }
        // A null from Mantik leaves the flag as it is.
        if (Mantik(v["takip"]) is { } takip) u.StokTakibi = takip;
        if (Mantik(v["aktif"]) is { } aktif) u.Aktif = aktif;
        if (v.ContainsKey("raf")) u.RafNo = Kisalt(v["raf"]?.ToString(), 30);
    }

    async Task<object> UrunKaydet(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        // The product permission is checked before anything is loaded or changed.
        izin(tel.Yetkiler.Urun, "ürün ekleme / düzenleme");
        var us = new IxriRa.Kasa.Sunucu.Servisler.UrunServisi(_baglam);
        int id = (int)Sayi(v["id"]);
        // New products start with the default VAT from settings, which a kdv value in the request
        // can override.
        Urun u = id > 0
            ? await us.Getir(id) ?? throw new IslemHatasi("Ürün bulunamadı (silinmiş olabilir).")
            : new Urun { KdvOrani = (await _baglam.Ayarlar()).Satis.VarsayilanKdv };
        // The sale prices are snapshotted so a change can be detected. Only edits to existing
        // products need the price permission.
        var eski = (u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3);
        await UrunAlanlari(u, v);
        if (id > 0 && eski != (u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3))
            izin(tel.Yetkiler.Fiyat, "fiyat değiştirme");
        // An empty barcode is replaced by a generated one before saving.
        if (u.Barkod.Length == 0) u.Barkod = await us.YeniBarkod(false);
        byte[]? foto = null;
        string? fotoMetni = v["foto"]?.ToString();
        if (fotoMetni is { Length: > 0 })
        {
            // Invalid base64 is reported as an IslemHatasi rather than a format exception.
            try { foto = Convert.FromBase64String(fotoMetni); }
            catch { throw new IslemHatasi("Fotoğraf okunamadı."); }
            // Accepts 4 to 2,097,152 bytes that start with the JPEG marker FF D8.
            if (foto.Length is > 2 * 1024 * 1024 or < 4 || foto[0] != 0xFF || foto[1] != 0xD8)
                throw new IslemHatasi("Fotoğraf JPG olmalı ve en fazla 2 MB olabilir.");
        }
        // A supplied photo replaces the stored one. Without one, the photo is removed only when
        // foto_sil is true.
        int yeniId = await TelefonAdina(cihaz, Yetki.UrunGirisi | Yetki.FiyatDegistirme, async () =>
        {
            int x = await us.Kaydet(u);
            if (foto is not null) await us.ResimKaydet(x, foto);
            else if (Mantik(v["foto_sil"]) == true) await us.ResimKaydet(x, null);
            return x;
        });
        await Logla(id > 0 ? "Ürün düzenlendi (patron telefonu)" : "Ürün eklendi (patron telefonu)", u.Barkod + " " + u.Ad + " — " + cihaz);
        // The product is read back so the reply shows stored values, falling back to the in-memory
        // copy.
        var kaydedilen = await us.Getir(yeniId) ?? u;
        return new { mesaj = id > 0 ? kaydedilen.Ad + " kaydedildi." : kaydedilen.Ad + " eklendi (barkod " + kaydedilen.Barkod + ").",
                     urun = UrunFormu(kaydedilen) };
    }

    // Toplu aktarma: her satır id, barkod ya da adla eşleşirse güncellenir, eşleşmezse yeni ürün olarak açılır.
    async Task<object> UrunToplu(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        izin(tel.Yetkiler.Urun, "toplu ürün aktarma");
        // A missing, non-array or empty urunler rejects the whole request.
        if (v["urunler"] is not JsonArray dizi || dizi.Count == 0)
            throw new IslemHatasi("Aktarılacak ürün yok.");
        // More than 300 rows rejects the whole batch before any row is saved.
        if (dizi.Count > 300) throw new IslemHatasi("Bir seferde en fazla 300 ürün gönderilebilir.");
        var us = new IxriRa.Kasa.Sunucu.Servisler.UrunServisi(_baglam);
        decimal kdv = (await _baglam.Ayarlar()).Satis.VarsayilanKdv;
        int eklenen = 0, guncellenen = 0;
        var hatalar = new List<object>(); var sonuclar = new List<object>();
        // Barkodsuz satırlar adla eşleşsin diye ad anahtarına göre bellekte tutulan harita.
        Dictionary<string, int>? adlar = null;
        for (int i = 0; i < dizi.Count; i++)
        {
            // Rows that are not objects are skipped with no error entry and no count.
            if (dizi[i] is not JsonObject r) continue;
            // Only IslemHatasi is caught per row. Any other exception ends the loop and the whole
            // request.
            try
            {
                int id = (int)Sayi(r["id"]);
                if (id <= 0) id = await UrunBul(r["barkod"]?.ToString()) ?? 0;
                // Name matching is tried only when neither id nor barcode matched and the row's
                // barcode is blank.
                if (id <= 0 && string.IsNullOrWhiteSpace(r["barkod"]?.ToString()) && r["ad"]?.ToString() is { Length: > 0 } satirAdi)
                {
                    // The name map is loaded once per batch, on first need. When names share a
                    // key, ORDER BY Id with First keeps the lowest id.
                    adlar ??= await _baglam.Vt.Oku(async c => (await c.QueryAsync<(long Id, string Ad)>(
                        "SELECT Id, Ad FROM Urun WHERE Silindi=0 ORDER BY Id")).GroupBy(x => IxriRa.Kasa.Sunucu.Servisler.UrunServisi.AdAnahtari(x.Ad)).ToDictionary(g => g.Key, g => (int)g.First().Id));
                    // GetValueOrDefault gives 0 on a miss, so the row stays new.
                    if (adlar.GetValueOrDefault(IxriRa.Kasa.Sunucu.Servisler.UrunServisi.AdAnahtari(satirAdi)) is var adlaBulunanId && adlaBulunanId > 0) id = adlaBulunanId;
                }
                Urun u = id > 0
                    ? await us.Getir(id) ?? throw new IslemHatasi("Ürün bulunamadı (silinmiş olabilir).")
                    : new Urun { KdvOrani = kdv };
                var eski = (u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3);
                await UrunAlanlari(u, r);
                // Unlike UrunKaydet, a missing price permission fails only this row, which is
                // recorded in hatalar.
                if (id > 0 && eski != (u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3) && !tel.Yetkiler.Fiyat)
                    throw new IslemHatasi("Bu telefonun fiyat değiştirme izni yok.");
                if (u.Barkod.Length == 0) u.Barkod = await us.YeniBarkod(false);
                int yeniId = await TelefonAdina(cihaz, Yetki.UrunGirisi, () => us.Kaydet(u));
                // The saved name is added to the map, so a later row with the same name updates
                // this product instead of creating another.
                if (adlar is not null) adlar[IxriRa.Kasa.Sunucu.Servisler.UrunServisi.AdAnahtari(u.Ad)] = yeniId;
                if (id > 0) guncellenen++; else eklenen++;
                sonuclar.Add(new { sira = i, id = yeniId, barkod = u.Barkod, yeni = id <= 0 });
            }
            catch (IslemHatasi h) { hatalar.Add(new { sira = i, hata = h.Message }); }
        }
        // The counts cover only rows that saved or raised IslemHatasi.
        await Logla("Toplu ürün aktarımı (patron telefonu)", $"{eklenen} eklendi, {guncellenen} güncellendi, {hatalar.Count} hatalı — {cihaz}");
        return new { eklenen, guncellenen, hataSayisi = hatalar.Count, hatalar, sonuclar };
    }

    Task<object> UrunListe(JsonObject v)
    {
        // A negative page becomes 0.
        int sayfa = Math.Max(0, (int)Sayi(v["sayfa"]));
        // The page size is clamped to 1..1000. For example, sayfa 2 with adet 50 gives atla 100.
        int adet = Math.Clamp((int)Sayi(v["adet"]), 1, 1000);
        string? grup = Kisalt(v["grup"]?.ToString(), 60);
        string? ara = Kisalt(v["ara"]?.ToString(), 60);
        return _baglam.Vt.Oku(async c =>
        {
            var p = new DynamicParameters(new { grup, adet, atla = sayfa * adet });
            // The group filter is added only for a non-empty group and ignores case.
            string kosul = "u.Silindi=0" + (grup.Length > 0 ? " AND g.Ad=@grup COLLATE NOCASE" : "");
            // The normalized search text is split into at most six words, and every word must
            // appear in AramaMetni.
            var parcalar = Metin.Normal(ara!).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6).ToArray();
            for (int i = 0; i < parcalar.Length; i++)
            {
                // Each word is bound as its own parameter k0..k5 with % wildcards on both sides.
                kosul += $" AND u.AramaMetni LIKE @k{i}"; p.Add($"k{i}", $"%{parcalar[i]}%");
            }
            // The total uses the same condition without LIMIT, so it counts every matching row
            // across all pages.
            long toplam = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Urun u LEFT JOIN Tanim g ON g.Id=u.GrupId WHERE " + kosul, p);
            var sat = await c.QueryAsync<ListeSatiri>(
                "SELECT u.Id, u.Barkod, u.Ad, g.Ad AS Grup, m.Ad AS Marka, br.Ad AS Birim, u.AlisFiyati, u.OrtalamaMaliyet,\n       u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3, u.KdvOrani, u.Stok, u.AsgariStok, u.Aktif\nFROM Urun u LEFT JOIN Tanim g ON g.Id=u.GrupId LEFT JOIN Tanim m ON m.Id=u.MarkaId LEFT JOIN Tanim br ON br.Id=u.BirimId\nWHERE " + kosul + " ORDER BY u.Ad LIMIT @adet OFFSET @atla", p);
            // The reported cost is OrtalamaMaliyet when positive, otherwise the purchase price.
            return (object)new { toplam, sayfa, urunler = sat.Select(u => new { u.Id, u.Barkod, u.Ad, u.Grup, u.Marka, u.Birim, u.AlisFiyati, maliyet = u.OrtalamaMaliyet > 0 ? u.OrtalamaMaliyet : u.AlisFiyati,
                u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3, u.KdvOrani, u.Stok, u.AsgariStok, u.Aktif }) };
        });
    }
}
