/*
 * Records supplier purchase and purchase-return documents, lists and fetches them, and deletes
 * them. Kaydet validates the input and computes line amounts, discount share and VAT in memory. It
 * then writes, inside one Vt.Yaz call, the header, the lines, stock movements through
 * UrunServisi.StokHareketiEkle, cost and price updates, supplier account rows and a log entry.
 * Liste and Getir read through Vt.Oku and extend the shared Secim query. Sil writes reversing
 * stock movements, then removes the account rows and the header.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class AlisServisi(SunucuBaglami b) : ServisTabani(b), IAlisServisi
{
    /// <summary>
    /// Shared header query that Liste and Getir extend with a WHERE clause. The LEFT JOINs keep
    /// documents with no supplier or user, leaving the names null. SatirSayisi counts the lines
    /// with a subquery.
    /// </summary>
    private const string Secim = """
        SELECT a.*, c.Ad AS TedarikciAdi, k.AdSoyad AS KullaniciAdi,
               (SELECT COUNT(*) FROM AlisSatir s WHERE s.AlisId = a.Id) AS SatirSayisi
        FROM Alis a
        LEFT JOIN Cari c ON c.Id = a.TedarikciId
        LEFT JOIN Kullanici k ON k.Id = a.KullaniciId
        """;

    /// <summary>Alış/iade belgesini kaydeder: stok artar (maliyet AVCO olur) veya düşer.</summary>
    public Task<int> Kaydet(AlisKayit k)
    {
        // A return needs the IadeEtme permission, and this is checked before any other validation.
        if (k.Iade) YetkiGerekli(Yetki.IadeEtme);
        if (k.Satirlar.Count == 0) throw Hata("Belgede ürün yok.");
        // A credit purchase needs a supplier because the unpaid amount is booked on the supplier's
        // account.
        if (k.OdemeTipi == OdemeTipi.Veresiye && k.TedarikciId is null)
            throw Hata("Açık hesap (borç) için tedarikçi seçmelisiniz.");
        foreach (var s in k.Satirlar)
        {
            if (s.Miktar <= 0) throw Hata("Miktarlar sıfırdan büyük olmalı.");
            if (s.BirimFiyat < 0) throw Hata("Fiyatlar negatif olamaz.");
        }

        // Each line amount is quantity × price × (1 − discount/100), rounded, with the rate
        // clamped to 0–100. For example, 10 × 5 at 20% gives 40.
        var tutarlar = k.Satirlar.Select(s => Hesap.Yuvarla(s.Miktar * s.BirimFiyat * (1 - Math.Clamp(s.IskontoOrani, 0, 100) / 100))).ToList();
        var araToplam = tutarlar.Sum();
        // The general discount is clamped between 0 and the subtotal, so toplam is never negative.
        // For example, a subtotal of 100 with a discount of 150 gives a discount of 100 and a
        // total of 0.
        var genel = Hesap.Yuvarla(Math.Clamp(k.GenelIskonto, 0, araToplam));
        var toplam = araToplam - genel;
        // Kalem KDV'leri ayırım yüzdelerine göre dağılır (fatura mantığı).
        var oran = araToplam == 0 ? 1 : toplam / araToplam;
        // oran is toplam/araToplam, which spreads the general discount over the lines. For
        // example, 200 with a 20 discount gives 0.9, and each line's VAT is taken from its
        // discounted share. When the subtotal is 0, oran is 1 so there is no division by zero.
        var kdv = k.Satirlar.Select((s, i) => Hesap.KdvTutari(tutarlar[i] * oran, s.KdvOrani)).Sum();
        // Read once outside the delegate, so the header and account rows share the same user and
        // register ids.
        var o = O;

        return Vt.Yaz(async (c, t) =>
        {
            string? tedarikciAdi = null;
            // A missing or soft-deleted supplier throws before anything is inserted. The name is
            // reused in the stock movements and the log.
            if (k.TedarikciId is { } tid)
                tedarikciAdi = await c.ExecuteScalarAsync<string>(
                    "SELECT Ad FROM Cari WHERE Id=@tid AND Silindi=0", new { tid }, t)
                    ?? throw Hata("Tedarikçi bulunamadı.");

            // A default date becomes the current time. last_insert_rowid returns the new header id
            // on this connection.
            var alisId = (int)await c.ExecuteScalarAsync<long>("""
                INSERT INTO Alis(BelgeNo,Tarih,Iade,TedarikciId,OdemeTipi,AraToplam,IskontoTutari,KdvToplam,Toplam,
                                 Aciklama,KullaniciId,KasaId,KayitTarihi)
                VALUES(@BelgeNo,@Tarih,@Iade,@TedarikciId,@ot,@araToplam,@genel,@kdv,@toplam,
                       @Aciklama,@KullaniciId,@KasaId,@T);
                SELECT last_insert_rowid();
                """, new { k.BelgeNo, Tarih = k.Tarih == default ? Vt.Simdi() : Vt.Saniye(k.Tarih),
                    k.Iade, k.TedarikciId, ot = (int)k.OdemeTipi, araToplam, genel,
                    kdv = Hesap.Yuvarla(kdv), toplam, k.Aciklama, o.KullaniciId, o.KasaId, T = Vt.Simdi() }, t);

            // The fallback number, such as A-57, is used only for movements, account rows and the
            // log. The header keeps the BelgeNo that was given.
            var belgeNo = string.IsNullOrWhiteSpace(k.BelgeNo) ? $"A-{alisId}" : k.BelgeNo;
            for (var i = 0; i < k.Satirlar.Count; i++)
            {
                var s = k.Satirlar[i];
                // A missing or soft-deleted product throws, and this aborts every row written so
                // far in this call.
                var u = await c.QuerySingleOrDefaultAsync<Urun>("""
                    SELECT Id, Ad, Stok, AlisFiyati, OrtalamaMaliyet, SatisFiyati1, StokTakibi FROM Urun WHERE Id=@UrunId AND Silindi=0
                    """, new { s.UrunId }, t) ?? throw Hata("Belgedeki bir ürün bulunamadı.");

                // Tutar stores the line amount before the general discount share.
                await c.ExecuteAsync("""
                    INSERT INTO AlisSatir(AlisId,UrunId,Miktar,BirimFiyat,IskontoOrani,KdvOrani,Tutar)
                    VALUES(@alisId,@UrunId,@Miktar,@BirimFiyat,@IskontoOrani,@KdvOrani,@tutar)
                    """, new { alisId, s.UrunId, s.Miktar, s.BirimFiyat, s.IskontoOrani, s.KdvOrani, tutar = tutarlar[i] }, t);

                // Genel iskontonun kaleme yayılmış net birim maliyeti (AVCO'ya da bu girer).
                var netBirim = Hesap.Yuvarla(tutarlar[i] * oran / s.Miktar);
                // netBirim is the line amount × oran / quantity. For example, 40 × 0.9 / 10 gives
                // 3.6. Returns skip all cost, price and supplier updates.
                if (!k.Iade)
                {
                    // AVCO: yeni ortalama = (eldeki×eski maliyet + gelen×net maliyet) / toplam
                    var eldeki = Math.Max(u.Stok, 0);
                    var eskiMaliyet = u.Maliyet;
                    // This is a weighted average. For example, 5 in stock at 4.00 plus 10 received
                    // at 3.60 gives (20 + 36) / 15 = 3.73. Negative stock counts as zero, so the
                    // incoming cost dominates.
                    var yeniMaliyet = eldeki + s.Miktar == 0 ? netBirim
                        : Hesap.Yuvarla((eldeki * eskiMaliyet + s.Miktar * netBirim) / (eldeki + s.Miktar));
                    await c.ExecuteAsync("UPDATE Urun SET OrtalamaMaliyet=@yeniMaliyet, GuncellemeTarihi=@T WHERE Id=@Id",
                        new { yeniMaliyet, T = Vt.Simdi(), u.Id }, t);
                    // İstenirse alış fiyatı net birim maliyetle güncellenir.
                    if (s.AlisFiyatiniGuncelle)
                        await c.ExecuteAsync("UPDATE Urun SET AlisFiyati=@netBirim WHERE Id=@Id", new { netBirim, u.Id }, t);
                    // The sale price changes only when it is positive and differs from the current
                    // price. A change also sets EtiketBekliyor and logs the old and new price.
                    if (s.YeniSatisFiyati is { } ysf && ysf > 0 && ysf != u.SatisFiyati1)
                    {
                        await c.ExecuteAsync("UPDATE Urun SET SatisFiyati1=@ysf, EtiketBekliyor=1 WHERE Id=@Id",
                            new { ysf, u.Id }, t);
                        await Logla(c, t, "Fiyat değişti", $"{u.Ad}: {Metin.Para(u.SatisFiyati1)} → {Metin.Para(ysf)} (mal kabul)");
                    }
                    // Boş kalan ürünün satın alındığı tedarikçi olarak kaydedilir.
                    if (k.TedarikciId is not null)
                        await c.ExecuteAsync("UPDATE Urun SET TedarikciId=@TedarikciId WHERE Id=@Id AND TedarikciId IS NULL",
                            new { k.TedarikciId, u.Id }, t);
                }

                // The quantity is signed: positive for a purchase and negative for a return. The
                // movement is booked at the net unit cost.
                await UrunServisi.StokHareketiEkle(c, t, u.Id,
                    k.Iade ? StokHareketTur.AlisIade : StokHareketTur.Alis, k.Iade ? -s.Miktar : s.Miktar, netBirim,
                    alisId, belgeNo, tedarikciAdi);
            }

            // Tedarikçi cari hareketi (ödeme yöntemine göre peşin/açık hesap)
            if (k.TedarikciId is { } tedarikciId)
            {
                // The document row credits the supplier (Alacak) for a purchase and debits them
                // (Borc) for a return.
                await c.ExecuteAsync("""
                    INSERT INTO CariHareket(CariId,Tarih,Tur,Borc,Alacak,OdemeTipi,BelgeId,BelgeNo,Aciklama,KullaniciId,KasaId)
                    VALUES(@TedarikciId,@T,@tur,@borc,@alacak,@ot,@alisId,@belgeNo,@aciklama,@KullaniciId,@KasaId)
                    """, new { TedarikciId = tedarikciId, T = Vt.Simdi(),
                        tur = k.Iade ? (int)CariHareketTur.AlisIade : (int)CariHareketTur.Alis,
                        borc = k.Iade ? toplam : 0, alacak = k.Iade ? 0 : toplam, ot = (int)k.OdemeTipi,
                        alisId, belgeNo, aciklama = k.Iade ? "Tedarikçiye iade" : "Ürün girişi",
                        o.KullaniciId, o.KasaId }, t);
                // For non-credit payments, an offsetting row records the payment or collection.
                // For example, a cash purchase of 90 writes Alacak 90 and then Borc 90, so the
                // balance does not change.
                if (k.OdemeTipi != OdemeTipi.Veresiye)
                    await c.ExecuteAsync("""
                        INSERT INTO CariHareket(CariId,Tarih,Tur,Borc,Alacak,OdemeTipi,BelgeId,BelgeNo,Aciklama,KullaniciId,KasaId)
                        VALUES(@TedarikciId,@T,@tur,@borc,@alacak,@ot,@alisId,@belgeNo,@aciklama,@KullaniciId,@KasaId)
                        """, new { TedarikciId = tedarikciId, T = Vt.Simdi(),
                            tur = k.Iade ? (int)CariHareketTur.Tahsilat : (int)CariHareketTur.Odeme,
                            borc = k.Iade ? 0 : toplam, alacak = k.Iade ? toplam : 0, ot = (int)k.OdemeTipi,
                            alisId, belgeNo, aciklama = k.Iade ? "İade bedeli tahsil edildi" : "Peşin ödeme",
                            o.KullaniciId, o.KasaId }, t);
            }
            // The log entry is written inside the same write call, before the new id is returned.
            await Logla(c, t, k.Iade ? "Tedarikçiye iade" : "Ürün girişi", $"{belgeNo} {tedarikciAdi} — {Metin.ParaTl(toplam)}");
            return alisId;
        });
    }

    public Task<List<AlisOzet>> Liste(AlisFiltre f) => Vt.Oku(async c =>
    {
        // The search text is normalized and wrapped in % for LIKE. It is matched against the
        // normalized document number and supplier name. Null disables the filter.
        string? arama = string.IsNullOrWhiteSpace(f.Arama) ? null : "%" + Metin.Normal(f.Arama) + "%";
        return (await c.QueryAsync<AlisOzet>(Secim + """

            WHERE a.Tarih BETWEEN @Baslangic AND @Bitis
              AND (@TedarikciId IS NULL OR a.TedarikciId = @TedarikciId)
              AND (@arama IS NULL OR tr_normal(COALESCE(a.BelgeNo,'') || ' ' || COALESCE(c.Ad,'')) LIKE @arama)
            ORDER BY a.Tarih DESC, a.Id DESC
            """, new { f.Baslangic, f.Bitis, f.TedarikciId, arama })).ToList();
    });

    public Task<AlisDetay?> Getir(int id) => Vt.Oku(async c =>
    {
        // Returns null when there is no header. The lines are loaded only when a header is found,
        // ordered by Id, with barcode and product name.
        var d = await c.QuerySingleOrDefaultAsync<AlisDetay>(Secim + " WHERE a.Id=@id", new { id });
        if (d is not null)
            d.Satirlar = (await c.QueryAsync<AlisSatir>("""
                SELECT s.*, u.Barkod, u.Ad AS UrunAdi FROM AlisSatir s JOIN Urun u ON u.Id = s.UrunId WHERE s.AlisId=@id ORDER BY s.Id
                """, new { id })).ToList();
        return d;
    });

    /// <summary>Belgeyi siler; stok geri alınır, cari hareketleri de silinir.</summary>
    public Task Sil(int id) => Vt.Yaz(async (c, t) =>
    {
        var a = await c.QuerySingleOrDefaultAsync<AlisOzet>("SELECT * FROM Alis WHERE Id=@id", new { id }, t)
                ?? throw Hata("Belge bulunamadı.");
        // All lines are read before the header is deleted.
        var satirlar = (await c.QueryAsync<AlisSatir>("SELECT * FROM AlisSatir WHERE AlisId=@id", new { id }, t)).ToList();
        // Each line is reversed with the opposite sign: a purchase takes stock out and a return
        // puts it back, at the stored BirimFiyat.
        foreach (var s in satirlar)
            await UrunServisi.StokHareketiEkle(c, t, s.UrunId, StokHareketTur.BelgeSilme, a.Iade ? s.Miktar : -s.Miktar,
                s.BirimFiyat, id, a.BelgeNo, "Alış belgesi silindi");

        // Only account rows for this document id with the listed type codes are removed.
        await c.ExecuteAsync("DELETE FROM CariHareket WHERE BelgeId=@id AND Tur IN (3,4,7,8)", new { id }, t);
        await c.ExecuteAsync("DELETE FROM Alis WHERE Id=@id", new { id }, t);
        await Logla(c, t, "Alış belgesi silindi", a.BelgeNo + " — " + Metin.ParaTl(a.Toplam));
    });
}
