/*
 * Stores income and expense records in SQLite through Dapper, lets callers list, save and delete
 * them, returns any attached photo, and manages their categories. Reads go through Vt.Oku and
 * writes through Vt.Yaz, which gives each write a connection and a transaction. Before a cash
 * record is inserted, changed or deleted, KasaServisi.GunSonuOncesiOlamaz is called inside the
 * same transaction with the register, date and a label. Photos are files under the Belgeler folder
 * of VeriKlasoru, and the row keeps only the file name.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class GelirGiderServisi(SunucuBaglami b) : ServisTabani(b), IGelirGiderServisi
{
    public Task<List<GelirGider>> Liste(GelirGiderFiltre f) => Vt.Oku(async c => (await c.QueryAsync<GelirGider>(@"
SELECT g.*, k.Ad AS KategoriAdi, u.AdSoyad AS KullaniciAdi, ka.Ad AS KasaAdi
FROM GelirGider g
LEFT JOIN GelirGiderKategori k ON k.Id = g.KategoriId
LEFT JOIN Kullanici u ON u.Id = g.KullaniciId
LEFT JOIN Kasa ka ON ka.Id = g.KasaId
WHERE g.Tarih BETWEEN @Baslangic AND @Bitis
  AND (@Tur IS NULL OR g.Tur = @Tur)
  AND (@KategoriId IS NULL OR g.KategoriId = @KategoriId)
  AND (@KullaniciId IS NULL OR g.KullaniciId = @KullaniciId)
ORDER BY g.Tarih DESC, g.Id DESC",
        new { f.Baslangic, f.Bitis, Tur = f.Tur == null ? (int?)null : (int)f.Tur, f.KategoriId, f.KullaniciId })).ToList());

    public Task<int> Kaydet(GelirGider g)
    {
        // This check runs before any transaction is opened, so zero or negative amounts are
        // rejected without touching the database.
        if (g.Tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        return Vt.Yaz(async (c, t) =>
        {
            var p = new
            {
                g.Id,
                Tarih = g.Tarih == default ? Vt.Simdi() : Vt.Saniye(g.Tarih),
                Tur = (int)g.Tur,
                g.KategoriId,
                g.Tutar,
                ot = (int)g.OdemeTipi,
                g.BelgeNo,
                g.Aciklama,
                K = O.KullaniciId,
                Ka = O.KasaId
            };

            // Nakit gelir/gider değiştiyse: o kasanın gün sonu kapanmış mı? (yeni kayıt + düzenleme)
            if (g.OdemeTipi == OdemeTipi.Nakit)
            {
                // A new record is checked against the register in O.KasaId. An edit is checked
                // against the register stored on the row, read as 0 when it is null.
                var kasaId = O.KasaId;
                bool degisim = true;
                if (g.Id != 0)
                {
                    var eski = await c.QuerySingleOrDefaultAsync<GelirGider>(
                        "SELECT Id, Tarih, Tur, Tutar, OdemeTipi FROM GelirGider WHERE Id=@Id", new { g.Id }, t)
                        ?? throw Hata("Kayıt bulunamadı.");
                    kasaId = await c.ExecuteScalarAsync<int>("SELECT COALESCE(KasaId,0) FROM GelirGider WHERE Id=@Id", new { g.Id }, t);
                    // Only date, amount, type or payment changes trigger the day-end check. For
                    // example, editing only Aciklama leaves degisim false, and the check is
                    // skipped.
                    degisim = eski.Tarih != p.Tarih || eski.Tutar != g.Tutar || eski.Tur != g.Tur || eski.OdemeTipi != g.OdemeTipi;
                }
                if (degisim)
                    await KasaServisi.GunSonuOncesiOlamaz(c, t, kasaId, p.Tarih, g.Tur == GelirGiderTur.Gelir ? "Nakit gelir" : "Nakit gider");
            }

            if (g.Id == 0)
            {
                var yeni = await c.ExecuteScalarAsync<long>(@"INSERT INTO GelirGider(Tarih,Tur,KategoriId,Tutar,OdemeTipi,BelgeNo,Aciklama,KullaniciId,KasaId)
VALUES(@Tarih,@Tur,@KategoriId,@Tutar,@ot,@BelgeNo,@Aciklama,@K,@Ka);
SELECT last_insert_rowid();", p, t);
                await Logla(c, t, g.Tur == GelirGiderTur.Gelir ? "Gelir eklendi" : "Gider eklendi", $"{Metin.ParaTl(g.Tutar)} {g.Aciklama}");
                // last_insert_rowid() comes back as a long and is narrowed to int.
                return (int)yeni;
            }
            // The update does not write KullaniciId or KasaId, so the user and register set at
            // insert time are kept.
            await c.ExecuteAsync(@"UPDATE GelirGider SET Tarih=@Tarih, Tur=@Tur, KategoriId=@KategoriId, Tutar=@Tutar, OdemeTipi=@ot, BelgeNo=@BelgeNo, Aciklama=@Aciklama WHERE Id=@Id", p, t);
            return g.Id;
        });
    }

    public Task Sil(int id) => Vt.Yaz(async (c, t) =>
    {
        var eski = await c.QuerySingleOrDefaultAsync<GelirGider>("SELECT * FROM GelirGider WHERE Id=@id", new { id }, t)
                   ?? throw Hata("Kayıt bulunamadı.");
        // For a cash record, the check uses the row's own date and register.
        if (eski.OdemeTipi == OdemeTipi.Nakit)
            await KasaServisi.GunSonuOncesiOlamaz(c, t, await c.ExecuteScalarAsync<int>("SELECT COALESCE(KasaId,0) FROM GelirGider WHERE Id=@id", new { id }, t),
                eski.Tarih, eski.Tur == GelirGiderTur.Gelir ? "Nakit gelir" : "Nakit gider");
        await c.ExecuteAsync("DELETE FROM GelirGider WHERE Id=@id", new { id }, t);
        await Logla(c, t, "Gelir/gider silindi", $"{eski.TurAdi} {Metin.ParaTl(eski.Tutar)} {eski.Aciklama}");
        // Fotoğrafı da temizle.
        if (!string.IsNullOrEmpty(eski.Belge))
        {
            // The file is removed after the row is deleted, and any error is swallowed so the
            // delete still completes. Path.GetFileName removes any directory part of the stored
            // name.
            try { File.Delete(Path.Combine(BelgeKlasoru(B), Path.GetFileName(eski.Belge))); } catch { }
        }
    });

    /// <summary>İşlem fotoğrafı (yoksa null).</summary>
    public async Task<byte[]?> Belge(int id)
    {
        var dosya = await Vt.Oku(c => c.ExecuteScalarAsync<string?>("SELECT Belge FROM GelirGider WHERE Id=@id", new { id }));
        if (string.IsNullOrEmpty(dosya)) return null;
        var yol = Path.Combine(BelgeKlasoru(B), Path.GetFileName(dosya));
        // No photo gives null, but a stored name with no file on disk throws.
        return File.Exists(yol) ? await File.ReadAllBytesAsync(yol) : throw Hata("Fotoğraf dosyası bulunamadı (silinmiş olabilir).");
    }

    /// <summary>Fotoğraflar burada tutulur.</summary>
    public static string BelgeKlasoru(SunucuBaglami b) => Path.Combine(b.VeriKlasoru, "Belgeler");

    public Task<List<GelirGiderKategori>> Kategoriler() =>
        Vt.Oku(async c => (await c.QueryAsync<GelirGiderKategori>("SELECT * FROM GelirGiderKategori ORDER BY Tur, Ad")).ToList());

    public Task<int> KategoriKaydet(GelirGiderKategori k)
    {
        // A null name is treated as empty, and the name is trimmed before the empty check.
        var ad = (k.Ad ?? "").Trim();
        if (ad.Length == 0) throw Hata("Kategori adı boş olamaz.");
        return Vt.Yaz(async (c, t) =>
        {
            if (k.Id == 0)
                return (int)await c.ExecuteScalarAsync<long>("INSERT INTO GelirGiderKategori(Tur,Ad) VALUES(@Tur,@ad); SELECT last_insert_rowid();", new { Tur = (int)k.Tur, ad }, t);
            await c.ExecuteAsync("UPDATE GelirGiderKategori SET Ad=@ad, Tur=@Tur WHERE Id=@Id", new { ad, Tur = (int)k.Tur, k.Id }, t);
            return k.Id;
        });
    }

    public Task KategoriSil(int id) => Vt.Yaz(async (c, t) =>
    {
        // Records using this category are set to no category first, in the same transaction, so
        // they remain after the category is deleted.
        await c.ExecuteAsync("UPDATE GelirGider SET KategoriId=NULL WHERE KategoriId=@id", new { id }, t);
        await c.ExecuteAsync("DELETE FROM GelirGiderKategori WHERE Id=@id", new { id }, t);
    });
}
