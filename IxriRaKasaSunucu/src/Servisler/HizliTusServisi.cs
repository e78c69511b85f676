/*
 * Manages quick-key groups and the product buttons placed in numbered slots within them. Gruplar
 * loads all groups and all buttons in two queries, then attaches the buttons to their groups in
 * memory by GrupId. GrupKaydet inserts a group at the end of the order or updates an existing one.
 * GrupSil removes a group with its buttons. TusAta replaces the button in one (group, slot)
 * position inside a single write transaction and rejects a product that is already present in that
 * group.
 */
using System.Data;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using Metin = IxriRa.Kasa.Core.Yardimcilar.Metin;
using IxriRa.Kasa.Sunucu.Altyapi;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class HizliTusServisi(SunucuBaglami b) : ServisTabani(b), IHizliTusServisi
{
    public Task<List<HizliTusGrup>> Gruplar() => Vt.Oku(async c =>
    {
        var gruplar = (await c.QueryAsync<HizliTusGrup>("SELECT * FROM HizliTusGrup ORDER BY Sira, Id")).ToList();
        // The join filter drops buttons whose product is deleted or inactive, so those slots come
        // back empty. ResimVar only tests Resim for null and never loads the image.
        var tuslar = (await c.QueryAsync<HizliTus>(@"SELECT h.Id, h.GrupId, h.Sira, h.UrunId, h.Renk, u.Ad AS UrunAdi, u.Barkod, u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3,
       (u.Resim IS NOT NULL) AS ResimVar, u.Tartili
FROM HizliTus h JOIN Urun u ON u.Id = h.UrunId
WHERE u.Silindi = 0 AND u.Aktif = 1
ORDER BY h.Sira")).ToList();
        // A group with no matching buttons gets an empty list.
        foreach (var g in gruplar) g.Tuslar = tuslar.Where(x => x.GrupId == g.Id).ToList();
        return gruplar;
    });

    public Task<int> GrupKaydet(HizliTusGrup g)
    {
        // The emptiness check and the stored name both use the value returned by Metin.BuyukHarf.
        var ad = Metin.BuyukHarf(g.Ad);
        if (ad.Length == 0) throw Hata("Grup adı boş olamaz.");
        return Vt.Yaz(async (c, t) =>
        {
            if (g.Id == 0)
            {
                // A new group goes last. With Sira values 0, 1 and 4 it gets 5, and with no groups
                // COALESCE gives -1+1 = 0.
                var sira = await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(Sira),-1)+1 FROM HizliTusGrup", transaction: t);
                return (int)await c.ExecuteScalarAsync<long>(
                    "INSERT INTO HizliTusGrup(Ad,Renk,Sira) VALUES(@ad,@Renk,@sira); SELECT last_insert_rowid();",
                    new { ad, g.Renk, sira }, t);
            }
            await c.ExecuteAsync("UPDATE HizliTusGrup SET Ad=@ad, Renk=@Renk, Sira=@Sira WHERE Id=@Id",
                new { ad, g.Renk, g.Sira, g.Id }, t);
            return g.Id;
        });
    }

    public Task GrupSil(int id) => Vt.Yaz(async (c, t) =>
    {
        // Buttons are deleted first, in the same transaction, so no HizliTus rows are left
        // pointing at the removed group.
        await c.ExecuteAsync("DELETE FROM HizliTus WHERE GrupId=@id", new { id }, t);
        await c.ExecuteAsync("DELETE FROM HizliTusGrup WHERE Id=@id", new { id }, t);
    });

    public Task TusAta(int grupId, int sira, int? urunId) => Vt.Yaz(async (c, t) =>
    {
        if (urunId is int uid)
        {
            // Tuş grubunda aynı ürün olmasın.
            var eski = await c.ExecuteScalarAsync<long?>(
                "SELECT Sira FROM HizliTus WHERE GrupId=@grupId AND UrunId=@urunId AND Sira<>@sira LIMIT 1",
                new { grupId, urunId, sira }, t);
            // The Sira<>@sira condition ignores the slot being overwritten, so putting a product
            // back in its own slot passes. The message shows slots counted from one, so Sira 2
            // appears as "3. tuş".
            if (eski is not null) throw Hata($"Bu ürün bu tuş grubunda zaten var ({eski + 1}. tuş). Başka bir gruba ekleyebilirsiniz.");
            // Farklı kart, aynı ürün: adı aynıysa ad anahtarı kontrolü onu da yakalar.
            var ad = UrunServisi.AdAnahtari(await c.ExecuteScalarAsync<string>("SELECT Ad FROM Urun WHERE Id=@urunId", new { urunId }, t));
            // Every other slot in the group is compared by UrunServisi.AdAnahtari of its product
            // name. This catches separate product records whose names give the same key.
            foreach (var (s, uad) in await c.QueryAsync<(long Sira, string Ad)>(
                         "SELECT h.Sira, u.Ad FROM HizliTus h JOIN Urun u ON u.Id=h.UrunId WHERE h.GrupId=@grupId AND h.Sira<>@sira",
                         new { grupId, sira }, t))
                if (UrunServisi.AdAnahtari(uad) == ad)
                    throw Hata($"\"{uad}\" adlı ürün bu tuş grubunda zaten var ({s + 1}. tuş).");
        }
        // The slot is always cleared first. A null urunId leaves it empty, and otherwise one new
        // row is inserted, so after this call the slot holds at most the row written here.
        await c.ExecuteAsync("DELETE FROM HizliTus WHERE GrupId=@grupId AND Sira=@sira", new { grupId, sira }, t);
        if (urunId is not null)
            await c.ExecuteAsync("INSERT INTO HizliTus(GrupId,Sira,UrunId) VALUES(@grupId,@sira,@urunId)",
                new { grupId, sira, urunId }, t);
    });
}
