/*
 * Builds the answers for the owner phone's reports: period summary, single receipt, receipt list,
 * low-stock list and branch report. Each handler reads its period or id from the request JSON and
 * runs Dapper queries inside _baglam.Vt.Oku. It returns an anonymous object whose snake_case
 * members become the JSON reply, with dates written as yyyy-MM-dd. FisOzeti and UrunListeOzeti
 * shape rows so that Fis, Fisler and Stok share one receipt or product format.
 */
using System.Text.Json.Nodes;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Sunucu.Merkez;

public sealed partial class PatronIstekleri
{
    // Patron telefonunun raporları: dönem özeti, fişler, stok durumu ve şube raporu.

    /// <summary>Satış satırlarının miktar, tutar ve kâr toplamı; iadeler düşülür, kâr satırdaki maliyetle.</summary>
    private const string SatisOzetSecimi =
        "SELECT TOTAL(CASE WHEN s.Tur=1 THEN ss.Miktar ELSE -ss.Miktar END) AS Miktar, TOTAL(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Tutar,\n" +
        "       TOTAL(CASE WHEN s.Tur=1 THEN 1 ELSE -1 END * (ss.Tutar - ss.MaliyetFiyati * ss.Miktar)) AS Kar\n" +
        "FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId ";

    /// <summary>Dönemin satış özeti, ödeme dağılımı ve kasiyerleri; tek gün için geçen haftanın aynı günü.</summary>
    private async Task<object> Rapor(JsonObject v)
    {
        // bas and son bound the BETWEEN filters below, which include both ends.
        var (bas, son) = Aralik(v);
        // Toplamlar supplies the headline counts, payment split and cancel totals; the queries
        // below add the line summary and the per-cashier rows.
        var t = await Toplamlar(bas, son);
        var (satis, kasiyerler) = await _baglam.Vt.Oku(async c =>
        {
            // Only completed receipts (Durum=1) count, and returns are subtracted through
            // SatisOzetSecimi. For example, a sale of 100 costing 60 gives Kar +40 and its return
            // gives -40. SQLite TOTAL gives 0.0, not NULL, when there are no rows.
            var s = await c.QuerySingleAsync<SatisOzetSatiri>(SatisOzetSecimi + "WHERE s.Durum=1 AND s.Tarih BETWEEN @bas AND @son", new { bas, son });
            // Per cashier, Fis, Ciro, Iskonto and IndirimliFis count sales only (Tur=1), and Iade
            // sums returns (Tur=2). COALESCE turns an empty sum into 0, and rows come highest Ciro
            // first.
            var k = (await c.QueryAsync<KasiyerSatiri>(
                "SELECT k.Id, k.AdSoyad AS Ad, COUNT(CASE WHEN s.Tur=1 THEN 1 END) AS Fis, COALESCE(SUM(CASE WHEN s.Tur=1 THEN s.Toplam END),0) AS Ciro,\n" +
                "       COALESCE(SUM(CASE WHEN s.Tur=2 THEN s.Toplam END),0) AS Iade, COALESCE(SUM(CASE WHEN s.Tur=1 THEN s.IskontoTutari END),0) AS Iskonto,\n" +
                "       COUNT(CASE WHEN s.Tur=1 AND s.IskontoTutari>0 THEN 1 END) AS IndirimliFis\n" +
                "FROM Satis s JOIN Kullanici k ON k.Id=s.KullaniciId WHERE s.Durum=1 AND s.Tarih BETWEEN @bas AND @son GROUP BY k.Id ORDER BY Ciro DESC", new { bas, son })).ToList();
            // Cancellations count against the person who cancelled, at the cancel time, as in the
            // Kasiyer request; someone who only cancelled still gets a row.
            foreach (var i in await c.QueryAsync<KasiyerSatiri>(
                "SELECT k.Id, k.AdSoyad AS Ad, COUNT(*) AS IptalAdet, COALESCE(SUM(s.Toplam),0) AS IptalTutar\n" +
                "FROM Satis s JOIN Kullanici k ON k.Id=s.IptalEdenId WHERE s.Durum=2 AND s.IptalTarihi BETWEEN @bas AND @son GROUP BY k.Id", new { bas, son }))
            {
                // Rows are matched by user id. A cashier who only cancelled is added after the
                // Ciro-sorted rows, with zero sales figures.
                var satir = k.FirstOrDefault(x => x.Id == i.Id);
                if (satir == null) k.Add(i);
                else { satir.IptalAdet = i.IptalAdet; satir.IptalTutar = i.IptalTutar; }
            }
            return (s, k);
        });
        // ortalama is Ciro per sale receipt passed through Hesap.Yuvarla, e.g. 1000 over 8
        // receipts gives 125; with no receipts it is 0 instead of a division by zero. net is Ciro
        // minus Iade. gecen_hafta is fetched only when bas and son fall on the same day and is
        // null otherwise.
        return new
        {
            bas = bas.ToString("yyyy-MM-dd"), son = son.ToString("yyyy-MM-dd"),
            fis = t.Fis, ciro = t.Ciro, ortalama = t.Fis > 0 ? Hesap.Yuvarla(t.Ciro / t.Fis) : 0m,
            iade = t.Iade, iade_fis = t.IadeFis, net = t.Ciro - t.Iade,
            iskonto = t.Iskonto, indirimli_fis = t.IndirimliFis, iptal_adet = t.IptalAdet, iptal_tutar = t.IptalTutar,
            odemeler = new { nakit = t.Nakit, kart = t.Kart, veresiye = t.Veresiye, havale = t.Havale, yemek_karti = t.YemekKarti },
            satis = OzetSatiri(satis),
            gecen_hafta = bas.Date == son.Date ? await GecenHafta(bas.Date) : null,
            kasiyerler = kasiyerler.Select(k => new
            {
                id = k.Id, ad = k.Ad, fis = k.Fis, ciro = k.Ciro, iade = k.Iade, iskonto = k.Iskonto,
                indirimli_fis = k.IndirimliFis, iptal_adet = k.IptalAdet, iptal_tutar = k.IptalTutar
            })
        };
    }

    /// <summary>Tek fiş: başlık, ödemeler ve kalemler. Fiş, kimliğiyle ya da fiş numarasıyla istenir.</summary>
    private Task<object> Fis(JsonObject v)
    {
        // An id above zero selects by Id; otherwise the receipt number is used. Both values are
        // bound, though the SQL names only one.
        long id = Sayi(v["id"]);
        string fisNo = Kisalt(v["fis"]?.ToString(), 40);
        return _baglam.Vt.Oku<object>(async c =>
        {
            // A missing receipt raises IslemHatasi instead of returning an empty reply.
            var f = await c.QueryFirstOrDefaultAsync<FisBasligi>(FisSecimi + (id > 0 ? " WHERE s.Id=@id" : " WHERE s.FisNo=@fisNo"), new { id, fisNo })
                ?? throw new IslemHatasi("Fiş bulunamadı.");
            // Lines come in Id order, the order in which they were stored.
            var kalemler = await c.QueryAsync<FisKalemi>(
                "SELECT UrunAdi AS Ad, Barkod, Birim, Miktar, BirimFiyat, IskontoTutari, Tutar FROM SatisSatir WHERE SatisId=@Id ORDER BY Id", new { f.Id });
            return new
            {
                fis = FisOzeti(f),
                ara_toplam = f.AraToplam, kar = f.Toplam - f.MaliyetToplam,
                nakit = f.Nakit, kart = f.Kart, veresiye = f.Veresiye, havale = f.Havale, yemek_karti = f.YemekKarti,
                alinan = f.AlinanPara, para_ustu = f.ParaUstu, iptal_tarihi = Z(f.IptalTarihi),
                kalemler = kalemler.Select(k => new
                {
                    ad = k.Ad, barkod = k.Barkod, birim = k.Birim, miktar = k.Miktar,
                    birim_fiyat = k.BirimFiyat, iskonto = k.IskontoTutari, tutar = k.Tutar
                })
            };
        });
    }

    /// <summary>Dönemin fişleri, en yenisi önce; iptal edilenler işaretli gelir.</summary>
    private Task<object> Fisler(JsonObject v)
    {
        var (bas, son) = Aralik(v);
        return _baglam.Vt.Oku<object>(async c =>
        {
            // Takes the newest 500 receipts in the period by Id, cancelled ones included, so sayi
            // and toplam cover at most these 500.
            var liste = (await c.QueryAsync<FisBasligi>(FisSecimi + " WHERE s.Tarih BETWEEN @bas AND @son ORDER BY s.Id DESC LIMIT 500", new { bas, son })).ToList();
            // For example, a sale of 100, a return of 30 and a cancelled sale of 50 give toplam
            // 70.
            return new
            {
                bas = bas.ToString("yyyy-MM-dd"), son = son.ToString("yyyy-MM-dd"), sayi = liste.Count,
                // Cancelled receipts are listed but not counted; returns are subtracted.
                toplam = liste.Where(f => f.Durum == (long)SatisDurum.Tamam).Sum(f => f.Tur == (long)SatisTur.Iade ? -f.Toplam : f.Toplam),
                fisler = liste.Select(FisOzeti)
            };
        });
    }

    /// <summary>
    /// odeme joins the names of the non-zero payment types, e.g. Nakit 50 and Kart 20 give "nakit +
    /// kart"; when every type is zero it is an empty string.
    /// </summary>
    private static object FisOzeti(FisBasligi f) => new
    {
        id = f.Id, fis_no = f.FisNo, tarih = Z(f.Tarih), iade = f.Tur == (long)SatisTur.Iade, iptal = f.Durum == (long)SatisDurum.Iptal,
        kasa = f.Kasa, kullanici = f.Kullanici, cari = f.Cari, toplam = f.Toplam, iskonto = f.IskontoTutari,
        satir = f.SatirSayisi, iptal_nedeni = f.IptalNedeni, iptal_eden = f.IptalEden,
        odeme = string.Join(" + ", new[] { (f.Nakit, "nakit"), (f.Kart, "kart"), (f.Veresiye, "veresiye"), (f.Havale, "havale"), (f.YemekKarti, "yemek kartı") }
            .Where(x => x.Item1 != 0).Select(x => x.Item2))
    };

    /// <summary>Bitmiş ya da asgari stoğun altına düşmüş ürünler; canlı özetteki kritik stok sayısıyla aynı koşul.</summary>
    private Task<object> Stok() => _baglam.Vt.Oku<object>(async c =>
    {
        // Selects active, undeleted, stock-tracked products whose stock is at or below zero, or at
        // or below a positive minimum. The sort on Stok - AsgariStok puts the largest shortfall
        // first, e.g. Stok 2 with AsgariStok 10 (-8) comes before Stok 0 with no minimum (0). otuz
        // binds the date thirty days before today.
        var liste = (await c.QueryAsync<UrunSatiri>(UrunSecimi +
            "\nWHERE u.Silindi=0 AND u.Aktif=1 AND u.StokTakibi=1 AND (u.Stok<=0 OR (u.AsgariStok>0 AND u.Stok<=u.AsgariStok))\nORDER BY u.Stok - u.AsgariStok, u.Ad LIMIT 500",
            new { otuz = DateTime.Today.AddDays(-30) })).ToList();
        // sayi is the number of rows returned, at most 500.
        return new { sayi = liste.Count, urunler = liste.Select(UrunListeOzeti) };
    });

    /// <summary>
    /// satis30 is floored at 0. kritik repeats the SQL stock condition in code, so every row that
    /// Stok returns reports true.
    /// </summary>
    private static object UrunListeOzeti(UrunSatiri u) => new
    {
        id = u.Id, barkod = u.Barkod, ad = u.Ad, birim = u.Birim, stok = u.Stok, asgari = u.AsgariStok, takip = u.StokTakibi,
        satis1 = u.SatisFiyati1, satis30 = Math.Max(0, u.Satis30),
        kritik = u.StokTakibi && (u.Stok <= 0 || (u.AsgariStok > 0 && u.Stok <= u.AsgariStok))
    };

    /// <summary>Genel merkezde şubelerin dönem raporu (Ayarlar › Şubeler raporunun aynısı).</summary>
    private async Task<object> SubeRapor(JsonObject v)
    {
        // Without a branch chain the request fails as IslemHatasi instead of returning empty
        // figures.
        var zincir = _baglam.Zincir ?? throw new IslemHatasi("Şube zinciri kapalı.");
        var (bas, son) = Aralik(v);
        // The chain report also carries the previous period's bounds, sent as onceki_bas and
        // onceki_son; toplam uses the same row shape as each branch.
        var r = await zincir.Rapor(bas, son);
        return new
        {
            bas = r.Baslangic.ToString("yyyy-MM-dd"), son = r.Bitis.ToString("yyyy-MM-dd"),
            onceki_bas = r.OncekiBaslangic.ToString("yyyy-MM-dd"), onceki_son = r.OncekiBitis.ToString("yyyy-MM-dd"),
            subeler = r.Satirlar.Select(SubeSatiri),
            toplam = SubeSatiri(r.Toplam),
            gunluk = r.Gunluk.Select(g => new { gun = g.Gun.ToString("yyyy-MM-dd"), kod = g.Kod, ciro = g.Ciro, kar = g.Kar, fis = g.FisSayisi })
        };
    }
}
