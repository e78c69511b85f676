/*
 * Manages cash registers: listing and renaming them, recording cash movements, and closing the
 * day. DurumHesapla does the core work. It finds the register's latest day-end row and sums sales,
 * returns, account payments, purchases, income, expenses and cash movements dated strictly after
 * it. The carried-over amount seeds the opening. GunSonuYap runs the same calculation inside its
 * write transaction and stores the result as a new day-end row, which becomes the start of the
 * next period. GunSonuOncesiOlamaz lets other code refuse entries dated at or before that row.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

/// <summary>Kasa yönetimi + tam durum hesabı + hareketler + gün sonu.</summary>
public sealed class KasaServisi : ServisTabani, IKasaServisi
{
    public KasaServisi(SunucuBaglami b) : base(b) { }

    /// <summary>
    /// Returns every register, inactive ones included, since there is no filter on Aktif.
    /// </summary>
    public Task<List<KasaBilgi>> Kasalar() => Vt.Oku(async c =>
        (await c.QueryAsync<KasaBilgi>("SELECT * FROM Kasa ORDER BY Id")).ToList());

    public Task KasaKaydet(KasaBilgi kasa)
    {
        // Blank or whitespace names are rejected; valid names are trimmed before storing.
        if (string.IsNullOrWhiteSpace(kasa.Ad)) throw Hata("Kasa adı boş olamaz.");
        // Only updates an existing row; an Id matching nothing changes nothing and raises no
        // error, because the affected-row count is ignored.
        return Vt.Yaz(async (c, t) => await c.ExecuteAsync("UPDATE Kasa SET Ad=@Ad, Aktif=@Aktif WHERE Id=@Id",
            new { Ad = kasa.Ad.Trim(), kasa.Aktif, kasa.Id }, t));
    }

    // ===== Kasa durumu =====

    public Task<KasaDurum> Durum(int? kasaId) => Vt.Oku(c => DurumHesapla(c, null, kasaId ?? O.KasaId));

    /// <summary>Kasanın son gün sonundan bu yana tüm kapsamlı hesabı.</summary>
    internal static async Task<KasaDurum> DurumHesapla(System.Data.IDbConnection c, System.Data.IDbTransaction? t, int kasaId)
    {
        // Id DESC breaks ties between day-ends stamped with the same Tarih, so the newest row
        // wins.
        var son = await c.QuerySingleOrDefaultAsync<GunSonu>("SELECT * FROM GunSonu WHERE KasaId=@kasaId ORDER BY Tarih DESC, Id DESC LIMIT 1", new { kasaId }, t);
        // With no day-end yet, the start falls back to 2000-01-01, so the register's whole history
        // is counted.
        var baslangic = son?.Tarih ?? new DateTime(2000, 1, 1);
        var p = new { kasaId, bas = baslangic };
        var d = new KasaDurum
        {
            KasaId = kasaId,
            KasaAdi = await c.ExecuteScalarAsync<string>("SELECT Ad FROM Kasa WHERE Id=@kasaId", p, t),
            Baslangic = baslangic,
        };
        // One aggregate over completed sales (Durum=1): Tur=1 rows feed the sale columns and Tur=2
        // rows the return columns. COALESCE turns an empty period into zeros. Tarih is compared
        // strictly after the start, so rows stamped with the day-end's own second belong to the
        // closed period.
        dynamic v = await c.QuerySingleAsync(
            @"SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Nakit END),0) AS NS, COALESCE(SUM(CASE WHEN Tur=2 THEN Nakit END),0) AS NI,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Kart END),0) AS KS, COALESCE(SUM(CASE WHEN Tur=2 THEN Kart END),0) AS KI,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Veresiye END),0) AS VS, COALESCE(SUM(CASE WHEN Tur=1 THEN Havale END),0) AS HS,
       COALESCE(SUM(CASE WHEN Tur=1 THEN YemekKarti END),0) AS YS,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Toplam END),0) AS TS, COALESCE(SUM(CASE WHEN Tur=2 THEN Toplam END),0) AS TI,
       COALESCE(SUM(CASE WHEN Tur=1 THEN 1 ELSE 0 END),0) AS FS
FROM Satis WHERE KasaId=@kasaId AND Durum=1 AND Tarih > @bas", p, t);
        // The dynamic columns come back in provider-dependent numeric types, so each goes through
        // D.
        d.NakitSatis = D(v.NS); d.NakitIade = D(v.NI); d.KartSatis = D(v.KS); d.KartIade = D(v.KI);
        d.VeresiyeSatis = D(v.VS); d.HavaleSatis = D(v.HS); d.YemekKartiSatis = D(v.YS);
        // The count is unboxed as long first, because unboxing needs the exact boxed type.
        d.ToplamSatis = D(v.TS); d.ToplamIade = D(v.TI); d.FisSayisi = (int)(long)v.FS;
        // Only cash (OdemeTipi=1) customer collections not tied to a document count, summed from
        // Alacak.
        d.NakitTahsilat = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Alacak),0) FROM CariHareket WHERE KasaId=@kasaId AND Tur=3 AND OdemeTipi=1 AND BelgeId IS NULL AND Tarih > @bas", p, t);
        // Cash supplier payments, likewise not tied to a document, summed from Borc.
        d.NakitTedarikciOdeme = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Borc),0) FROM CariHareket WHERE KasaId=@kasaId AND Tur=4 AND OdemeTipi=1 AND BelgeId IS NULL AND Tarih > @bas", p, t);
        // Uses KayitTarihi rather than the document date; returns subtract, so a 500 purchase and
        // a 120 return give 380.
        d.NakitAlis = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(CASE WHEN Iade=0 THEN Toplam ELSE -Toplam END),0) FROM Alis WHERE KasaId=@kasaId AND OdemeTipi=1 AND KayitTarihi > @bas", p, t);
        d.NakitGelir = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Tutar),0) FROM GelirGider WHERE KasaId=@kasaId AND Tur=1 AND OdemeTipi=1 AND Tarih > @bas", p, t);
        d.NakitGider = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Tutar),0) FROM GelirGider WHERE KasaId=@kasaId AND Tur=2 AND OdemeTipi=1 AND Tarih > @bas", p, t);
        // A previous day-end's carried-over cash plus opening movements, e.g. 200 carried and 300
        // entered gives 500.
        var devreden = son?.Devreden ?? 0m;
        d.Acilis = devreden + await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Tutar),0) FROM KasaHareket WHERE KasaId=@kasaId AND Tur=1 AND Tarih > @bas", p, t);
        d.Giris = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Tutar),0) FROM KasaHareket WHERE KasaId=@kasaId AND Tur=2 AND Tarih > @bas", p, t);
        d.Cikis = await c.ExecuteScalarAsync<decimal>(
            "SELECT COALESCE(SUM(Tutar),0) FROM KasaHareket WHERE KasaId=@kasaId AND Tur=3 AND Tarih > @bas", p, t);
        return d;
    }

    /// <summary>
    /// Null becomes 0 and double is rounded to 6 decimals, so 10.1000000001 becomes 10.100000;
    /// other types go through Convert, which throws on non-numeric values.
    /// </summary>
    private static decimal D(object? v) => v switch
    {
        null => 0m,
        decimal m => m,
        double f => Math.Round((decimal)f, 6),
        long l => l,
        _ => Convert.ToDecimal(v),
    };

    public Task<int> Hareket(KasaHareketTur tur, decimal tutar, string aciklama)
    {
        // Amounts must be positive; the direction comes only from tur.
        if (tutar <= 0) throw Hata("Tutar sıfırdan büyük olmalı.");
        return Vt.Yaz(async (c, t) =>
        {
            // The insert and last_insert_rowid run in one command within the transaction, so the
            // id is the new row's.
            var id = (int)await c.ExecuteScalarAsync<long>(
                @"INSERT INTO KasaHareket(KasaId,Tarih,Tur,Tutar,Aciklama,KullaniciId) VALUES(@KasaId,@T,@tur,@tutar,@aciklama,@K);
SELECT last_insert_rowid();",
                new { O.KasaId, T = Vt.Simdi(), tur = (int)tur, tutar, aciklama, K = O.KullaniciId }, t);
            // Any tur other than Acilis or Giris is logged as an outflow.
            await Logla(c, t, tur == KasaHareketTur.Acilis ? "Kasa açılışı" : tur == KasaHareketTur.Giris ? "Kasaya para girişi" : "Kasadan para çıkışı",
                $"{IxriRa.Kasa.Core.Yardimcilar.Metin.ParaTl(tutar)} {aciklama}");
            return id;
        });
    }

    /// <summary>
    /// BETWEEN includes both ends; a bitis at midnight leaves out later entries on that day.
    /// </summary>
    public Task<List<KasaHareket>> Hareketler(int? kasaId, DateTime baslangic, DateTime bitis) => Vt.Oku(async c =>
        (await c.QueryAsync<KasaHareket>(
            @"SELECT h.*, k.AdSoyad AS KullaniciAdi FROM KasaHareket h LEFT JOIN Kullanici k ON k.Id = h.KullaniciId
WHERE h.KasaId=@kasaId AND h.Tarih BETWEEN @baslangic AND @bitis ORDER BY h.Tarih DESC",
            new { kasaId = kasaId ?? O.KasaId, baslangic, bitis })).ToList());

    public Task<GunSonu> GunSonuYap(decimal sayilanNakit, decimal devreden, string aciklama)
    {
        // Both checks run before any transaction opens, e.g. counted 1,000 with 1,200 carried over
        // is rejected.
        if (sayilanNakit < 0 || devreden < 0) throw Hata("Tutarlar negatif olamaz.");
        if (devreden > sayilanNakit) throw Hata("Devreden tutar sayılan nakitten büyük olamaz.");
        // O is read once into a local, and the transaction body uses that local.
        var o = O;
        return Vt.Yaz(async (c, t) =>
        {
            // Recomputed inside the same transaction that inserts the day-end, so the stored
            // totals match what this write sees.
            var d = await DurumHesapla(c, t, o.KasaId);
            // Kart is net card, e.g. 900 sold and 100 refunded gives 800; Veresiye counts sales
            // only.
            var g = new GunSonu
            {
                KasaId = o.KasaId, KasaAdi = d.KasaAdi, Tarih = Vt.Simdi(), Baslangic = d.Baslangic,
                ToplamSatis = d.ToplamSatis, ToplamIade = d.ToplamIade, Kart = d.KartSatis - d.KartIade, Veresiye = d.VeresiyeSatis,
                Beklenen = d.Beklenen, Sayilan = sayilanNakit, Devreden = devreden, FisSayisi = d.FisSayisi,
                KullaniciAdi = o.AdSoyad, Aciklama = aciklama,
            };
            g.Id = (int)await c.ExecuteScalarAsync<long>(
                @"INSERT INTO GunSonu(KasaId,Tarih,Baslangic,ToplamSatis,ToplamIade,Kart,Veresiye,Beklenen,Sayilan,Devreden,FisSayisi,KullaniciId,Aciklama)
VALUES(@KasaId,@Tarih,@Baslangic,@ToplamSatis,@ToplamIade,@Kart,@Veresiye,@Beklenen,@Sayilan,@Devreden,@FisSayisi,@K,@Aciklama);
SELECT last_insert_rowid();",
                new { g.KasaId, g.Tarih, g.Baslangic, g.ToplamSatis, g.ToplamIade, g.Kart, g.Veresiye, g.Beklenen, g.Sayilan, g.Devreden,
                    g.FisSayisi, K = o.KullaniciId, g.Aciklama }, t);
            // Fark is read from the built record, so the log shows the same difference that was
            // stored.
            await Logla(c, t, "Gün sonu", $"Beklenen {IxriRa.Kasa.Core.Yardimcilar.Metin.ParaTl(g.Beklenen)}, sayılan {IxriRa.Kasa.Core.Yardimcilar.Metin.ParaTl(g.Sayilan)}, fark {IxriRa.Kasa.Core.Yardimcilar.Metin.ParaTl(g.Fark)}");
            // Simdi() saniye hassasiyetli; sonraki işlemler gün sonuyla aynı saniyeye düşüp yeni dönemin dışında kalmasın diye
            // gün sonu tarihinden 1 sn sonrasına kadar (küçük bir payla) bekle.
            var bekl = g.Tarih.AddSeconds(1) - DateTime.Now;
            if (bekl > TimeSpan.Zero) await Task.Delay(bekl + TimeSpan.FromMilliseconds(20));
            return g;
        });
    }

    /// <summary>Kasanın son gün sonu tarihinde ya da öncesinde bir tarihe hareket yazılmasını engeller.</summary>
    internal static async Task GunSonuOncesiOlamaz(System.Data.IDbConnection c, System.Data.IDbTransaction t, int kasaId, DateTime tarih, string ne)
    {
        // MAX gives null when no day-end exists, and then any date is allowed.
        var son = await c.ExecuteScalarAsync<DateTime?>("SELECT MAX(Tarih) FROM GunSonu WHERE KasaId=@kasaId", new { kasaId }, t);
        // A date equal to the day-end is also refused, matching the strict "after" filter in
        // DurumHesapla.
        if (son is { } s && tarih <= s)
            throw new IxriRa.Kasa.Core.Rpc.IslemHatasi(
                $"Bu kasada {s:dd.MM.yyyy HH:mm} itibarıyla gün sonu alınmış. {ne} gün sonundan önceki bir tarihe yazılamaz; " +
                "tarihi bugün yapın (gerekirse açıklamaya asıl tarihi yazın) ya da ödeme türünü nakit dışında seçin.");
    }

    /// <summary>
    /// Lists day-ends of all registers in the range, not only the current one; the left joins keep
    /// rows whose register or user is missing, with null names.
    /// </summary>
    public Task<List<GunSonu>> GunSonlari(DateTime baslangic, DateTime bitis) => Vt.Oku(async c =>
        (await c.QueryAsync<GunSonu>(
            @"SELECT g.*, k.Ad AS KasaAdi, u.AdSoyad AS KullaniciAdi FROM GunSonu g
LEFT JOIN Kasa k ON k.Id = g.KasaId LEFT JOIN Kullanici u ON u.Id = g.KullaniciId
WHERE g.Tarih BETWEEN @baslangic AND @bitis ORDER BY g.Tarih DESC", new { baslangic, bitis })).ToList());
}
