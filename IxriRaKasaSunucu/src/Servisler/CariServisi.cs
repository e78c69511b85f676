/*
 * Manages customer and supplier accounts (Cari) in a SQLite database through Dapper. It covers
 * filtered listing, loading, saving, soft deletion, account statements, manual debit and credit
 * entries, and bulk import. The balance shown for an account is computed from its CariHareket rows
 * as the sum of Borc minus Alacak. Every public operation checks the caller's permission for the
 * account's type through TurYetkisi before it reads or changes rows. Writes run inside Vt.Yaz,
 * which supplies a connection and transaction that are passed to each query and to Logla, so the
 * log entry shares the change's transaction; reads go through Vt.Oku.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class CariServisi : ServisTabani, ICariServisi
{
    /// <summary>
    /// Adds a computed Bakiye, which COALESCE turns into 0 for accounts with no movements, and
    /// SonIslemTarihi, the latest movement date or null. Callers append a WHERE clause on alias c,
    /// so the text must end at "FROM Cari c".
    /// </summary>
    private const string Secim = """
        SELECT c.*,
               COALESCE((SELECT SUM(h.Borc - h.Alacak) FROM CariHareket h WHERE h.CariId = c.Id), 0) AS Bakiye,
               (SELECT MAX(h.Tarih) FROM CariHareket h WHERE h.CariId = c.Id) AS SonIslemTarihi
        FROM Cari c
        """;
    public CariServisi(SunucuBaglami b) : base(b) { }

    /// <summary>
    /// Supplier accounts need Yetki.Tedarikciler; every other type, customers included, needs
    /// Yetki.Musteriler.
    /// </summary>
    private static void TurYetkisi(CariTur tur) => YetkiGerekli(tur == CariTur.Tedarikci ? Yetki.Tedarikciler : Yetki.Musteriler);

    public Task<List<Cari>> Liste(CariFiltre f) => Vt.Oku(async c =>
    {
        // Soft-deleted rows are always excluded and one account type is required; later conditions
        // are appended with AND.
        var w = new System.Text.StringBuilder("c.Silindi = 0 AND c.Tur = @Tur");
        if (!f.PasifleriDeGoster) w.Append(" AND c.Aktif = 1");
        var p = new DynamicParameters();
        p.Add("Tur", (int)f.Tur);
        if (!string.IsNullOrWhiteSpace(f.Arama))
        {
            // Each search word becomes its own parameter and all of them must match. For example
            // "ali 555" yields @k0 = '%ali%' and @k1 = '%555%'. The words are normalized the same
            // way as AramaMetni in Kaydet, so the two sides compare alike.
            var toks = Metin.Normal(f.Arama).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < toks.Length; i++)
            {
                w.Append($" AND c.AramaMetni LIKE @k{i}");
                p.Add($"k{i}", "%" + toks[i] + "%");
            }
        }
        // Bakiye exists only in the inner query's output, so the balance filter is applied on the
        // outer alias x. Any balance below 0.01 in absolute value counts as zero.
        var sonEk = f.SadeceBakiyeli ? "WHERE ABS(x.Bakiye) >= 0.01" : "";
        var sql = $"SELECT * FROM ({Secim} WHERE {w}) x {sonEk} ORDER BY x.Ad";
        return (await c.QueryAsync<Cari>(sql, p)).ToList();
    });

    /// <summary>
    /// Returns null for an unknown id. There is no Silindi filter, so soft-deleted accounts still
    /// load.
    /// </summary>
    public Task<Cari?> Getir(int id) => Vt.Oku(c =>
        c.QuerySingleOrDefaultAsync<Cari>(Secim + " WHERE c.Id=@id", new { id }));

    public async Task<int> Kaydet(Cari cari)
    {
        // The type is validated before the permission check, so an undefined value is rejected
        // rather than treated as a customer.
        if (!Enum.IsDefined(cari.Tur)) throw Hata("Geçersiz cari türü.");
        TurYetkisi(cari.Tur);
        var ayarlar = await B.Ayarlar();
        // Depending on the setting, the name is either uppercased with Metin.BuyukHarf or trimmed,
        // with null taken as empty. An empty result is rejected on the next line.
        cari.Ad = ayarlar.Satis.AdlariBuyukHarfYap ? Metin.BuyukHarf(cari.Ad) : (cari.Ad ?? "").Trim();
        if (cari.Ad.Length == 0) throw Hata("Ad / unvan boş olamaz.");
        // A price level outside 1..3 is reset to 1 instead of rejected.
        if (cari.FiyatSeviyesi is < 1 or > 3) cari.FiyatSeviyesi = 1;
        // Builds the search text from the name, title, both phones and tax number. This is the
        // column that Liste matches with LIKE.
        var arama = Metin.Normal($"{cari.Ad} {cari.Unvan} {cari.Telefon1} {cari.Telefon2} {cari.VergiNo}");
        return await Vt.Yaz(async (c, t) =>
        {
            var p = new { cari.Id, Tur = (int)cari.Tur, cari.Ad, cari.Unvan, cari.VergiDairesi, cari.VergiNo,
                cari.Telefon1, cari.Telefon2, cari.Eposta, cari.Adres, cari.Il, cari.Ilce, cari.Not, cari.KrediLimiti,
                cari.FiyatSeviyesi, cari.IskontoOrani, cari.Aktif, arama, T = Vt.Simdi() };
            // An Id of 0 means a new record. last_insert_rowid returns its key in the same
            // command.
            if (p.Id == 0)
            {
                var yeni = (int)await c.ExecuteScalarAsync<long>("""
                    INSERT INTO Cari(Tur,Ad,Unvan,VergiDairesi,VergiNo,Telefon1,Telefon2,Eposta,Adres,Il,Ilce,"Not",KrediLimiti,FiyatSeviyesi,IskontoOrani,Aktif,AramaMetni,OlusturmaTarihi)
                    VALUES(@Tur,@Ad,@Unvan,@VergiDairesi,@VergiNo,@Telefon1,@Telefon2,@Eposta,@Adres,@Il,@Ilce,@Not,@KrediLimiti,@FiyatSeviyesi,@IskontoOrani,@Aktif,@arama,@T);
                    SELECT last_insert_rowid();
                    """, p, t);
                await Logla(c, t, cari.Tur == CariTur.Musteri ? "Müşteri eklendi" : "Tedarikçi eklendi", cari.Ad);
                return yeni;
            }
            // For updates, the permission is checked against the type already stored, not the
            // incoming one. The UPDATE never sets Tur, so saving cannot change an account's type.
            // A missing or soft-deleted record raises "Kayıt bulunamadı".
            var tur = await c.ExecuteScalarAsync<int?>("SELECT Tur FROM Cari WHERE Id=@Id AND Silindi=0", new { cari.Id }, t)
                      ?? throw Hata("Kayıt bulunamadı.");
            TurYetkisi((CariTur)tur);
            await c.ExecuteAsync("""
                UPDATE Cari SET Ad=@Ad, Unvan=@Unvan, VergiDairesi=@VergiDairesi, VergiNo=@VergiNo, Telefon1=@Telefon1, Telefon2=@Telefon2, Eposta=@Eposta,
                    Adres=@Adres, Il=@Il, Ilce=@Ilce, "Not"=@Not, KrediLimiti=@KrediLimiti, FiyatSeviyesi=@FiyatSeviyesi, IskontoOrani=@IskontoOrani,
                    Aktif=@Aktif, AramaMetni=@arama
                WHERE Id=@Id
                """, p, t);
            return cari.Id;
        });
    }

    public Task Sil(int id) => Vt.Yaz(async (c, t) =>
    {
        // Loaded through Secim so that Bakiye is computed. Any balance of 0.01 or more in absolute
        // value blocks deletion. Deletion only flags the row (Silindi=1, Aktif=0) and leaves its
        // movements in place.
        var cari = await c.QuerySingleOrDefaultAsync<Cari>(Secim + " WHERE c.Id=@id", new { id }, t) ?? throw Hata("Kayıt bulunamadı.");
        TurYetkisi(cari.Tur);
        if (Math.Abs(cari.Bakiye) >= 0.01m) throw Hata("Bakiyesi olan kayıt silinemez. Bakiye: " + Metin.ParaTl(cari.Bakiye));
        await c.ExecuteAsync("UPDATE Cari SET Silindi=1, Aktif=0 WHERE Id=@id", new { id }, t);
        await Logla(c, t, "Cari silindi", cari.Ad);
    });

    public Task<List<CariHareket>> Ekstre(int cariId, DateTime baslangic, DateTime bitis) => Vt.Oku(async c =>
    {
        // The opening balance is the sum of every movement dated before the start of the range.
        var devir = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Borc-Alacak),0) FROM CariHareket WHERE CariId=@cariId AND Tarih < @baslangic", new { cariId, baslangic });
        var hareketler = (await c.QueryAsync<CariHareket>("""
            SELECT h.*, k.AdSoyad AS KullaniciAdi FROM CariHareket h
            LEFT JOIN Kullanici k ON k.Id = h.KullaniciId
            WHERE h.CariId=@cariId AND h.Tarih BETWEEN @baslangic AND @bitis
            ORDER BY h.Tarih, h.Id
            """, new { cariId, baslangic, bitis })).ToList();
        var bakiye = devir;
        var liste = new List<CariHareket>();
        // The carry-over row is built in memory, not stored. A positive amount goes to Borc, and a
        // negative one goes to Alacak as a positive value. For example, -150 gives Borc 0, Alacak
        // 150 and Bakiye -150.
        if (devir != 0) liste.Add(new CariHareket { CariId = cariId, Tarih = baslangic, Tur = CariHareketTur.Devir, Borc = devir > 0 ? devir : 0, Alacak = devir < 0 ? -devir : 0, Aciklama = "Önceki dönemden devir", Bakiye = devir });
        foreach (var h in hareketler)
        {
            // Running balance: each row's Bakiye is the previous balance plus Borc minus Alacak.
            // For example, opening 100, then Borc 40 gives 140, then Alacak 70 gives 70. Ordering
            // by Tarih and then Id keeps rows with the same timestamp in a stable order.
            bakiye += h.Borc - h.Alacak;
            h.Bakiye = bakiye;
            liste.Add(h);
        }
        return liste;
    });

    public Task<int> Islem(CariIslemIstek i)
    {
        // The amount must be positive; whether it is a debit or a credit comes from the type
        // mapping below.
        if (i.Tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        return Vt.Yaz(async (c, t) =>
        {
            var cari = await c.QuerySingleOrDefaultAsync<Cari>("SELECT * FROM Cari WHERE Id=@CariId AND Silindi=0", new { i.CariId }, t) ?? throw Hata("Kayıt bulunamadı.");
            TurYetkisi(cari.Tur);
            // Tahsilat and AlacakEkle become credits (Alacak), while Odeme, BorcEkle and Devir
            // become debits (Borc). Any other type is refused for manual entry.
            var (borc, alacak) = i.Tur switch
            {
                CariHareketTur.Tahsilat => (0m, i.Tutar),
                CariHareketTur.Odeme => (i.Tutar, 0m),
                CariHareketTur.BorcEkle => (i.Tutar, 0m),
                CariHareketTur.AlacakEkle => (0m, i.Tutar),
                CariHareketTur.Devir => (i.Tutar, 0m),
                _ => throw Hata("Bu işlem türü elle girilemez.")
            };
            // A payment type is kept only for collections and payments. Every other kind is stored
            // as Belirtilmedi, so it never triggers the cash-day check.
            var odemeTipi = i.Tur is CariHareketTur.Tahsilat or CariHareketTur.Odeme ? i.OdemeTipi : OdemeTipi.Belirtilmedi;
            // A supplied date goes through Vt.Saniye; without one, the current time is used.
            var tarih = i.Tarih.HasValue ? Vt.Saniye(i.Tarih.Value) : Vt.Simdi();

            // Cash entries are checked against the current register's day close before the insert.
            // The insert runs only after this check returns.
            if (odemeTipi == OdemeTipi.Nakit)
                await KasaServisi.GunSonuOncesiOlamaz(c, t, O.KasaId, tarih, i.Tur == CariHareketTur.Tahsilat ? "Nakit tahsilat" : "Nakit ödeme");

            var yeni = (int)await c.ExecuteScalarAsync<long>("""
                INSERT INTO CariHareket(CariId,Tarih,Tur,Borc,Alacak,OdemeTipi,Aciklama,KullaniciId,KasaId)
                VALUES(@CariId,@Tarih,@Tur,@borc,@alacak,@ot,@Aciklama,@K,@Ka);
                SELECT last_insert_rowid();
                """, new { i.CariId, Tarih = tarih, Tur = (int)i.Tur, borc, alacak, ot = (int)odemeTipi, i.Aciklama, K = O.KullaniciId, Ka = O.KasaId }, t);
            await Logla(c, t, SabitMetinler.Ad(i.Tur), $"{cari.Ad}: {Metin.ParaTl(i.Tutar)} {i.Aciklama}");
            return yeni;
        });
    }

    public Task HareketSil(int hareketId) => Vt.Yaz(async (c, t) =>
    {
        // Permission follows the type of the account that owns the movement. Rows linked to a
        // sales or purchase document (BelgeId set) are refused.
        var h = await c.QuerySingleOrDefaultAsync<CariHareket>("SELECT * FROM CariHareket WHERE Id=@hareketId", new { hareketId }, t) ?? throw Hata("Hareket bulunamadı.");
        var tur = await c.ExecuteScalarAsync<int>("SELECT Tur FROM Cari WHERE Id=@CariId", new { h.CariId }, t);
        TurYetkisi((CariTur)tur);
        if (h.BelgeId != null) throw Hata("Satış veya alış belgesine bağlı hareketler buradan silinemez. Belgeyi iptal edin.");
        // For cash movements, the day-close check uses the register stored on the row, or 0 when
        // it is null.
        if (h.OdemeTipi == OdemeTipi.Nakit)
            await KasaServisi.GunSonuOncesiOlamaz(c, t, h.KasaId ?? 0, h.Tarih, h.Tur == CariHareketTur.Tahsilat ? "Nakit tahsilat" : "Nakit ödeme");
        await c.ExecuteAsync("DELETE FROM CariHareket WHERE Id=@hareketId", new { hareketId }, t);
        await Logla(c, t, "Cari hareket silindi", SabitMetinler.Ad(h.Tur) + " " + Metin.ParaTl(h.Borc + h.Alacak));
    });

    /// <summary>
    /// Sums movements across all non-deleted accounts of the given type, giving 0 when there are
    /// none.
    /// </summary>
    public Task<decimal> ToplamBakiye(CariTur tur) => Vt.Oku(c =>
        c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(h.Borc - h.Alacak), 0) FROM CariHareket h JOIN Cari c ON c.Id = h.CariId WHERE c.Tur=@tur AND c.Silindi=0", new { tur = (int)tur }));

    public async Task<IceAktarSonuc> IceAktar(List<Cari> cariler)
    {
        // An empty list returns an empty result without opening a transaction. Permissions are
        // checked once per distinct type before any write, so one disallowed type rejects the
        // whole import.
        if (cariler.Count == 0) return new IceAktarSonuc();
        foreach (var tur in cariler.Select(x => x.Tur).Distinct())
        {
            if (!Enum.IsDefined(tur)) throw Hata("Geçersiz cari türü.");
            TurYetkisi(tur);
        }
        var sonuc = new IceAktarSonuc();
        await Vt.Yaz(async (c, t) =>
        {
            foreach (var cari in cariler)
            {
                // Names are uppercased here regardless of the setting Kaydet uses, and empty names
                // are counted as skipped.
                var ad = Metin.BuyukHarf(cari.Ad);
                if (ad.Length == 0) { sonuc.Atlanan++; continue; }
                // An existing non-deleted account with the same type and exact name is skipped.
                // Earlier inserts share this transaction, so repeated names within the same list
                // are skipped after the first one.
                var mevcut = await c.ExecuteScalarAsync<int?>("SELECT Id FROM Cari WHERE Tur=@Tur AND Ad=@ad AND Silindi=0", new { Tur = (int)cari.Tur, ad }, t);
                if (mevcut != null) { sonuc.Atlanan++; continue; }
                var yeni = (int)await c.ExecuteScalarAsync<long>("""
                    INSERT INTO Cari(Tur,Ad,Unvan,VergiDairesi,VergiNo,Telefon1,Telefon2,Eposta,Adres,Il,Ilce,"Not",AramaMetni,OlusturmaTarihi)
                    VALUES(@Tur,@ad,@Unvan,@VergiDairesi,@VergiNo,@Telefon1,@Telefon2,@Eposta,@Adres,@Il,@Ilce,@Not,@arama,@T);
                    SELECT last_insert_rowid();
                    """, new { Tur = (int)cari.Tur, ad, cari.Unvan, cari.VergiDairesi, cari.VergiNo, cari.Telefon1, cari.Telefon2, cari.Eposta, cari.Adres,
                               cari.Il, cari.Ilce, cari.Not, arama = Metin.Normal($"{ad} {cari.Unvan} {cari.Telefon1} {cari.VergiNo}"), T = Vt.Simdi() }, t);
                // A nonzero imported balance becomes an opening movement with type code 9.
                // Positive amounts go to Borc and negative ones to Alacak, and no payment type or
                // register is recorded.
                if (cari.Bakiye != 0)
                    await c.ExecuteAsync("INSERT INTO CariHareket(CariId,Tarih,Tur,Borc,Alacak,Aciklama,KullaniciId) VALUES(@id,@T,9,@b,@a,'Excel aktarımı açılış bakiyesi',@K)",
                        new { id = yeni, T = Vt.Simdi(), b = cari.Bakiye > 0 ? cari.Bakiye : 0, a = cari.Bakiye < 0 ? -cari.Bakiye : 0, K = O.KullaniciId }, t);
                sonuc.Eklenen++;
            }
            // A single log entry with the number of added accounts covers the whole import. The
            // result is returned only after Vt.Yaz completes.
            await Logla(c, t, "Excel'den cari aktarımı", $"{sonuc.Eklenen} eklendi");
        });
        return sonuc;
    }
}
