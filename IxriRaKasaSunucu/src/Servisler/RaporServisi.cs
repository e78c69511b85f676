/*
 * Builds sales reports from a SQLite database through Dapper: a Z-report summary, a capped
 * movement list, per-product, per-group, per-user, per-day and per-hour breakdowns, and a home
 * dashboard. Every report starts with KosulOlustur, which turns a RaporFiltre into matching WHERE
 * fragments for the sale, purchase, account-movement and income/expense tables plus one shared
 * DynamicParameters set. The SQL then puts those fragments after the SatisKaynak or AlisKaynak
 * joins. In most breakdowns, sale rows with s.Tur=1 are added and every other Tur is subtracted.
 * Amounts pass through R before they are returned, and Pano hides amounts from users without
 * report permission.
 */
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;

namespace IxriRa.Kasa.Sunucu.Servisler;

/// <summary>
/// Raporlama: gün içi ödeme dağılımına göre Z raporu, hareket listesi (sonuç sınırlı),
/// ürün/grup/kullanıcı bazında satış, günlük ciro-kâr, saatlik yoğunluk ve pano özeti.
///
/// Hesap notu: satışlarda kâr/KDV/iskonto doğrudan satır tutarlarından, ödeme dağılımı ise satırı
/// belgenin ödeme oranıyla paylayan (Tutar * Nakit / Toplam) yöntemiyle hesaplanır.
/// </summary>
public sealed class RaporServisi : ServisTabani, IRaporServisi
{
    // ----- Ortak satış/alış kaynakları ve koşul kurucu -----

    // Satış satırı hesapları UrunId'ye INNER JOIN ile kilitlenmesin diye LEFT JOIN.
    private const string SatisKaynak = "FROM Satis s JOIN SatisSatir ss ON ss.SatisId = s.Id LEFT JOIN Urun u ON u.Id = ss.UrunId";
    /// <summary>
    /// Purchase lines are inner-joined to Urun, so a line whose product row is absent drops out of
    /// every purchase figure. The u alias is needed because the group, brand and product-name
    /// filters refer to it.
    /// </summary>
    private const string AlisKaynak = "FROM Alis a JOIN AlisSatir x ON x.AlisId = a.Id JOIN Urun u ON u.Id = x.UrunId";

    public RaporServisi(SunucuBaglami b) : base(b) { }

    /// <summary>
    /// Tüm raporların ortak filtre diline çevirim — her sorgu aynı WHERE/parametre setini kullanır.
    /// </summary>
    private static Kosullar KosulOlustur(RaporFiltre f)
    {
        // Baslangic and Bitis are always bound. Each optional filter binds its parameter only when
        // it is set, so every @name that appears in a fragment has a bound value.
        DynamicParameters p = new();
        p.Add("Baslangic", f.Baslangic);
        p.Add("Bitis", f.Bitis);
        // Only Durum=1 sales are counted. BETWEEN includes both ends, so callers pass an end such
        // as midnight plus one day minus one second to cover a whole day.
        StringBuilder satis = new("s.Durum=1 AND s.Tarih BETWEEN @Baslangic AND @Bitis");
        StringBuilder alis = new("a.Tarih BETWEEN @Baslangic AND @Bitis");
        // This fragment uses alias h for CariHareket and is returned in the Cari slot of Kosullar.
        StringBuilder hareket = new("h.Tarih BETWEEN @Baslangic AND @Bitis");
        StringBuilder gelirGider = new("g.Tarih BETWEEN @Baslangic AND @Bitis");

        if (f.KasaId is not null)
        {
            p.Add("KasaId", f.KasaId);
            satis.Append(" AND s.KasaId=@KasaId");
            alis.Append(" AND a.KasaId=@KasaId");
            hareket.Append(" AND h.KasaId=@KasaId");
            gelirGider.Append(" AND g.KasaId=@KasaId");
        }
        if (f.KullaniciId is not null)
        {
            p.Add("KullaniciId", f.KullaniciId);
            satis.Append(" AND s.KullaniciId=@KullaniciId");
            alis.Append(" AND a.KullaniciId=@KullaniciId");
            hareket.Append(" AND h.KullaniciId=@KullaniciId");
            gelirGider.Append(" AND g.KullaniciId=@KullaniciId"); // kullanıcı filtresi gelir/giderde de
        }
        // Group and brand are product columns, so they only reach the sale and purchase fragments,
        // which are the only ones joined to Urun. Account and income/expense sums ignore them,
        // which is why Ozet skips those queries when a product filter is set.
        if (f.GrupId is not null)
        {
            p.Add("GrupId", f.GrupId);
            satis.Append(" AND u.GrupId=@GrupId");
            alis.Append(" AND u.GrupId=@GrupId");
        }
        if (f.MarkaId is not null)
        {
            p.Add("MarkaId", f.MarkaId);
            satis.Append(" AND u.MarkaId=@MarkaId");
            alis.Append(" AND u.MarkaId=@MarkaId");
        }
        if (!string.IsNullOrWhiteSpace(f.UrunArama))
        {
            // Barkod için tam eşleşme, ürün adı için normalize edilmiş "içerir" araması.
            p.Add("UrunTam", f.UrunArama.Trim());
            // The pattern wraps the Metin.Normal form of the search in % for a "contains" match,
            // while UrunTam keeps the trimmed raw text for an exact barcode match.
            p.Add("Urun", "%" + Metin.Normal(f.UrunArama) + "%");
            // The sale filter checks the barcode and name stored on the sale line itself. The
            // purchase filter below reads the product's current barcode and name from Urun.
            satis.Append(" AND (ss.Barkod=@UrunTam OR tr_normal(ss.UrunAdi) LIKE @Urun)");
            alis.Append(" AND (u.Barkod=@UrunTam OR tr_normal(u.Ad) LIKE @Urun)");
        }
        return new(satis.ToString(), alis.ToString(), hareket.ToString(), gelirGider.ToString(), p);
    }

    /// <summary>
    /// P is a mutable parameter bag shared by every fragment. UrunBazindaSorgu adds "Adet" to it,
    /// so a Kosullar passed there should be a fresh one.
    /// </summary>
    private sealed record Kosullar(string Satis, string Alis, string Cari, string GelirGider, DynamicParameters P);

    // ========================================================================
    // Ödeme dağılımı / Z raporu
    // ========================================================================

    public Task<RaporOzet> Ozet(RaporFiltre f) => Vt.Oku(async c =>
    {
        Kosullar k = KosulOlustur(f);
        // The sale query returns one row per s.Tur, and each row carries both the payment split
        // and the line-based profit, VAT, discount, quantity and receipt count.
        RaporOzet o = new();

        // Satışlar / iadeler: belgenin ödeme dağılımı satır tutarına pay edilir; kâr, KDV ve iskonto
        // satır tutarlarından hesaplanır.
        foreach (SatisToplam r in await c.QueryAsync<SatisToplam>($@"SELECT s.Tur,
       COALESCE(SUM(ss.Tutar),0) AS Toplam,
       COALESCE(SUM(ss.Tutar * s.Nakit / NULLIF(s.Toplam,0)),0) AS Nakit,
       COALESCE(SUM(ss.Tutar * s.Kart / NULLIF(s.Toplam,0)),0) AS Kart,
       COALESCE(SUM(ss.Tutar * s.Veresiye / NULLIF(s.Toplam,0)),0) AS Veresiye,
       COALESCE(SUM(ss.Tutar * s.Havale / NULLIF(s.Toplam,0)),0) AS Havale,
       COALESCE(SUM(ss.Tutar * s.YemekKarti / NULLIF(s.Toplam,0)),0) AS YemekKarti,
       COALESCE(SUM(ss.Tutar - ss.MaliyetFiyati * ss.Miktar),0) AS Kar,
       COALESCE(SUM(ss.Tutar - ss.Tutar / (1 + ss.KdvOrani / 100.0)),0) AS Kdv,
       COALESCE(SUM(ss.IskontoTutari),0) AS Iskonto,
       COALESCE(SUM(ss.Miktar),0) AS Adet,
       COUNT(DISTINCT s.Id) AS Fis
{SatisKaynak} WHERE {k.Satis} GROUP BY s.Tur", k.P))
        {
            // Each line is split by its receipt's payment shares. For a receipt with Toplam 200,
            // Nakit 50 and Kart 150, a line of 80 adds 80*50/200 = 20 to Nakit and 60 to Kart. A
            // receipt with Toplam 0 becomes NULL through NULLIF, SUM skips it, and COALESCE turns
            // an all-NULL sum into 0. VAT is taken out of a gross amount: 118 at 18% gives 118 -
            // 118/1.18 = 18.
            OdemeDagilim d = new()
            {
                Toplam = R(r.Toplam), Nakit = R(r.Nakit), Kart = R(r.Kart), Veresiye = R(r.Veresiye),
                Havale = R(r.Havale), YemekKarti = R(r.YemekKarti)
            };
            // Only SatisTur.Satis is treated as a sale. Any other Tur is booked as a return.
            if (r.Tur == (int)SatisTur.Satis)
            {
                o.Satislar = d;
                o.ToplamKar += r.Kar;
                o.ToplamKdv += r.Kdv;
                o.ToplamIskonto += r.Iskonto;
                o.UrunAdedi += r.Adet;
                // The count is distinct receipt ids, not lines.
                o.SatisFisSayisi = r.Fis;
            }
            else
            {
                o.IadeAlinan = d;
                // Returns reduce profit, VAT and quantity but leave ToplamIskonto unchanged.
                o.ToplamKar -= r.Kar;
                o.ToplamKdv -= r.Kdv;
                o.UrunAdedi -= r.Adet; // iade alınan ürünler satılan adedi küçültür
                o.IadeFisSayisi = r.Fis;
            }
        }
        // Rounding happens once, after sales and returns have been netted, so the unrounded SQL
        // sums are combined first.
        o.ToplamKar = R(o.ToplamKar);
        o.ToplamKdv = R(o.ToplamKdv);

        // Alışlar: satır tutarı belgenin (KDV dâhil) toplamına, ara toplam oranıyla pay edilir.
        foreach (OdemeSatiri r in await c.QueryAsync<OdemeSatiri>($@"SELECT a.Iade AS Grup, a.OdemeTipi, COALESCE(SUM(x.Tutar * a.Toplam / NULLIF(a.AraToplam,0)),0) AS Tutar
{AlisKaynak} WHERE {k.Alis} GROUP BY a.Iade, a.OdemeTipi", k.P))
        {
            // Grup carries a.Iade here: 0 goes to UrunGirisi and any other value to IadeEdilen.
            // The SQL scales each line to the VAT-inclusive receipt total, so with AraToplam 100
            // and Toplam 118 a line of 40 contributes 40*118/100 = 47.2.
            Ekle(r.Grup == 0 ? o.UrunGirisi : o.IadeEdilen, r.OdemeTipi, r.Tutar);
        }

        // Account movements and income/expense are not tied to products. They are queried only
        // when no product, group or brand filter is set, and they stay at their defaults
        // otherwise.
        if (string.IsNullOrWhiteSpace(f.UrunArama) && f.GrupId is null && f.MarkaId is null)
        {
            // Cari tahsilat/ödeme (belgeye bağlı olmayan hareketler)
            foreach (OdemeSatiri r in await c.QueryAsync<OdemeSatiri>($@"SELECT ca.Tur AS Grup, h.OdemeTipi, COALESCE(SUM(CASE WHEN ca.Tur=1 THEN h.Alacak ELSE h.Borc END),0) AS Tutar
FROM CariHareket h JOIN Cari ca ON ca.Id = h.CariId
WHERE {k.Cari} AND h.BelgeId IS NULL AND ((ca.Tur=1 AND h.Tur=3) OR (ca.Tur=2 AND h.Tur=4))
GROUP BY ca.Tur, h.OdemeTipi", k.P))
            {
                // The query keeps customer (ca.Tur=1) movements of h.Tur=3 summed by Alacak and
                // supplier (ca.Tur=2) movements of h.Tur=4 summed by Borc, and only those with no
                // BelgeId. Grup equal to CariTur.Musteri goes to MusteriOdemesi, and any other
                // value goes to TedarikciOdemesi.
                Ekle(r.Grup == (int)CariTur.Musteri ? o.MusteriOdemesi : o.TedarikciOdemesi, r.OdemeTipi, r.Tutar);
            }

            // Gelir/gider müstakil akış — kâra katılmaz
            foreach (OdemeSatiri r in await c.QueryAsync<OdemeSatiri>($@"SELECT g.Tur AS Grup, 0 AS OdemeTipi, COALESCE(SUM(g.Tutar),0) AS Tutar FROM GelirGider g WHERE {k.GelirGider} GROUP BY g.Tur", k.P))
            {
                // OdemeTipi is selected as 0 only so the row maps onto OdemeSatiri. The Gelir type
                // is assigned, not added, to DigerGelirler, and every other Tur goes to
                // DigerGiderler.
                if (r.Grup == (int)GelirGiderTur.Gelir) o.DigerGelirler = r.Tutar; else o.DigerGiderler = r.Tutar;
            }
        }
        return o;
    });

    /// <summary>
    /// Every amount this service returns passes through Hesap.Yuvarla here.
    /// </summary>
    private static decimal R(decimal d) => Hesap.Yuvarla(d);

    /// <summary>
    /// Dapper fills properties by column alias. The dashboard query selects no Kdv, Iskonto or
    /// Adet, so those stay 0 there.
    /// </summary>
    private sealed class SatisToplam
    {
        public int Tur { get; set; }
        public decimal Toplam { get; set; }
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Havale { get; set; }
        public decimal YemekKarti { get; set; }
        public decimal Kar { get; set; }
        public decimal Kdv { get; set; }
        public decimal Iskonto { get; set; }
        public decimal Adet { get; set; }
        public int Fis { get; set; }
    }

    /// <summary>
    /// Grup holds a different column in each query: a.Iade for purchases, ca.Tur for account
    /// movements and g.Tur for income/expense.
    /// </summary>
    private sealed class OdemeSatiri
    {
        public int Grup { get; set; }
        public int OdemeTipi { get; set; }
        public decimal Tutar { get; set; }
    }

    /// <summary>
    /// The amount is rounded before it is added, and it goes both into Toplam and into exactly one
    /// bucket, so Toplam equals the sum of the buckets including Diger. The += matters because the
    /// purchase and account queries return one row per (group, payment type), which gives several
    /// calls on the same OdemeDagilim.
    /// </summary>
    private static void Ekle(OdemeDagilim d, int odemeTipi, decimal tutar)
    {
        tutar = R(tutar);
        d.Toplam += tutar;
        switch ((OdemeTipi)odemeTipi)
        {
            case OdemeTipi.Nakit: d.Nakit += tutar; break;
            case OdemeTipi.Kart: d.Kart += tutar; break;
            case OdemeTipi.Veresiye: d.Veresiye += tutar; break;
            case OdemeTipi.Havale: d.Havale += tutar; break;
            case OdemeTipi.YemekKarti: d.YemekKarti += tutar; break;
            // Payment codes outside the five named types land in Diger.
            default: d.Diger += tutar; break;
        }
    }

    // ========================================================================
    // Hareket listesi (büyük veri)
    // ========================================================================

    private sealed class RaporSatirHam
    {
        /// <summary>
        /// This class receives the rows of the UNION query by column name. The sale SELECT gives
        /// the names, and the purchase SELECT must list the same columns in the same order.
        /// </summary>
        public DateTime Tarih { get; set; }
        public string BelgeNo { get; set; } = "";
        public string? Barkod { get; set; }
        public string IslemTuru { get; set; } = "";
        public string? UrunAdi { get; set; }
        public decimal BirimFiyat { get; set; }
        public decimal Miktar { get; set; }
        public decimal Tutar { get; set; }
        public decimal Kar { get; set; }
        public decimal Kdv { get; set; }
        public int OdemeKodu { get; set; }
        public string? CariAdi { get; set; }
        public string? KullaniciAdi { get; set; }
        public string? KasaAdi { get; set; }
        public bool Eksi { get; set; }
    }

    public Task<List<RaporSatir>> Hareketler(RaporFiltre f) => Vt.Oku(async c =>
    {
        // The method builds one or two SELECTs, joins them with UNION ALL, and sorts and caps the
        // combined rows at the end.
        Kosullar k = KosulOlustur(f);
        List<string> parcalar = [];
        // Outside Satislar and IadeAlinanlar this stays empty, so Tumu returns both sales and returns. The
        // code is built from constants only and never from user input.
        string satisK = f.HareketTuru is RaporHareketTuru.Satislar or RaporHareketTuru.IadeAlinanlar
            ? " AND s.Tur=" + (f.HareketTuru == RaporHareketTuru.Satislar ? (int)SatisTur.Satis : (int)SatisTur.Iade) : "";
        // Alislar selects receipts (Iade=0), IadeEdilenler selects returns to the supplier
        // (Iade=1), and every other HareketTuru adds no purchase condition.
        string alisK = f.HareketTuru is RaporHareketTuru.Alislar or RaporHareketTuru.IadeEdilenler
            ? " AND a.Iade=" + (f.HareketTuru == RaporHareketTuru.IadeEdilenler ? 1 : 0) : "";
        // The sale part is included for Tumu, Satislar and IadeAlinanlar, and the purchase part
        // for Tumu, Alislar and IadeEdilenler.
        if (f.HareketTuru is RaporHareketTuru.Tumu or RaporHareketTuru.Satislar or RaporHareketTuru.IadeAlinanlar)
        {
#pragma warning disable format
            // Sale rows use the barcode and name stored on the line. Eksi is the SQL comparison
            // s.Tur=2, which yields 1 or 0 and maps to bool.
            parcalar.Add($"SELECT s.Tarih, s.FisNo AS BelgeNo, ss.Barkod, CASE WHEN s.Tur=1 THEN 'Satış' ELSE 'İade Alındı' END AS IslemTuru,\n"
                + "       ss.UrunAdi, ss.BirimFiyat, ss.Miktar, ss.Tutar, (ss.Tutar - ss.MaliyetFiyati * ss.Miktar) AS Kar,\n"
                + "       (ss.Tutar - ss.Tutar / (1 + ss.KdvOrani / 100.0)) AS Kdv, s.OdemeTipi AS OdemeKodu,\n"
                + "       ca.Ad AS CariAdi, k.AdSoyad AS KullaniciAdi, ka.Ad AS KasaAdi, (s.Tur=2) AS Eksi\n"
                + $"{SatisKaynak}\n"
                + "LEFT JOIN Cari ca ON ca.Id = s.CariId LEFT JOIN Kullanici k ON k.Id = s.KullaniciId LEFT JOIN Kasa ka ON ka.Id = s.KasaId\n"
                + "WHERE " + k.Satis + satisK);
#pragma warning restore format
        }
        if (f.HareketTuru is RaporHareketTuru.Tumu or RaporHareketTuru.Alislar or RaporHareketTuru.IadeEdilenler)
        {
#pragma warning disable format
            // Purchase rows take their barcode and name from Urun and have Kar fixed at 0. The
            // supplier comes from a.TedarikciId into the same CariAdi column, and Eksi is 1 for
            // receipts (Iade=0).
            parcalar.Add($"SELECT a.Tarih, a.BelgeNo, u.Barkod, CASE WHEN a.Iade=0 THEN 'Ürün Girişi' ELSE 'İade Edildi' END AS IslemTuru,\n"
                + "       u.Ad AS UrunAdi, x.BirimFiyat, x.Miktar, x.Tutar, 0 AS Kar,\n"
                + "       (x.Tutar - x.Tutar / (1 + x.KdvOrani / 100.0)) AS Kdv, a.OdemeTipi AS OdemeKodu,\n"
                + "       ca.Ad AS CariAdi, k.AdSoyad AS KullaniciAdi, ka.Ad AS KasaAdi, (a.Iade=0) AS Eksi\n"
                + $"{AlisKaynak}\n"
                + "LEFT JOIN Cari ca ON ca.Id = a.TedarikciId LEFT JOIN Kullanici k ON k.Id = a.KullaniciId LEFT JOIN Kasa ka ON ka.Id = a.KasaId\n"
                + "WHERE " + k.Alis + alisK);
#pragma warning restore format
        }
        // ORDER BY and LIMIT apply to the combined UNION result, so the 20000 cap keeps the newest
        // rows across sales and purchases together.
        string sql = string.Join("\nUNION ALL\n", parcalar) + "\nORDER BY Tarih DESC LIMIT 20000"; // memory guard
        IEnumerable<RaporSatirHam> ham = await c.QueryAsync<RaporSatirHam>(sql, k.P);
        // Only Kar and Kdv are rounded, because they are computed in SQL. OdemeKodu becomes a
        // display name through SabitMetinler.Ad.
        return ham.Select(x => new RaporSatir
        {
            Tarih = x.Tarih, BelgeNo = x.BelgeNo, Barkod = x.Barkod, IslemTuru = x.IslemTuru,
            UrunAdi = x.UrunAdi, BirimFiyat = x.BirimFiyat, Miktar = x.Miktar, Tutar = x.Tutar,
            Kar = R(x.Kar), Kdv = R(x.Kdv),
            OdemeAdi = SabitMetinler.Ad((OdemeTipi)x.OdemeKodu), CariAdi = x.CariAdi,
            KullaniciAdi = x.KullaniciAdi, KasaAdi = x.KasaAdi, Eksi = x.Eksi
        }).ToList();
    });

    // ========================================================================
    // Ürün / Grup / Kullanıcı bazında satış
    // ========================================================================

    public Task<List<UrunSatisOzet>> UrunBazinda(RaporFiltre f, int adet) => Vt.Oku(c =>
        UrunBazindaSorgu(c, KosulOlustur(f), adet));

    // Panodaki en çok satanlar listesi de bu sorguyu kullanır.
    private static async Task<List<UrunSatisOzet>> UrunBazindaSorgu(SqliteConnection c, Kosullar k, int adet)
    {
        // An adet of 0 or below becomes 100000, which in practice lists every product. Because
        // this writes into k.P, callers pass a freshly built Kosullar.
        k.P.Add("Adet", adet <= 0 ? 100000 : adet);
        // Lines are grouped by product id, with 0 for lines without UrunId, and by stored name, so
        // a product sold under two names gives two rows. MAX picks one barcode per group. Returns
        // subtract, so selling 5 for 50 and taking back 1 for 10 gives Miktar 4 and Tutar 40.
        return (await c.QueryAsync<UrunSatisOzet>($@"SELECT COALESCE(ss.UrunId, 0) AS UrunId, ss.UrunAdi, MAX(ss.Barkod) AS Barkod,
       SUM(CASE WHEN s.Tur=1 THEN ss.Miktar ELSE -ss.Miktar END) AS Miktar,
       SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Tutar,
       SUM(CASE WHEN s.Tur=1 THEN 1 ELSE -1 END * (ss.Tutar - ss.MaliyetFiyati * ss.Miktar)) AS Kar
{SatisKaynak} WHERE {k.Satis}
GROUP BY COALESCE(ss.UrunId, 0), ss.UrunAdi
ORDER BY Tutar DESC LIMIT @Adet", k.P)).ToList();
    }

    // ========================================================================
    // Günlük ciro-kâr
    // ========================================================================

    public Task<List<GunDeger>> Gunluk(RaporFiltre f) => Vt.Oku(async c =>
    {
        // The query returns net revenue, net profit and the count of sale receipts only, keyed by
        // SQLite date() text.
        Kosullar k = KosulOlustur(f);
        var gunlukSatis = (await c.QueryAsync<GunDegerHam>($@"SELECT date(s.Tarih) AS Gun,
       SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Ciro,
       SUM(CASE WHEN s.Tur=1 THEN 1 ELSE -1 END * (ss.Tutar - ss.MaliyetFiyati * ss.Miktar)) AS Kar,
       COUNT(DISTINCT CASE WHEN s.Tur=1 THEN s.Id END) AS FisSayisi
{SatisKaynak} WHERE {k.Satis} GROUP BY date(s.Tarih) ORDER BY Gun", k.P))
            .ToDictionary(x => x.Gun);
        // Ara günler sıfırla dolu — karşılaştırma grafiğinde boşluk olmasın diye
        List<GunDeger> sonuc = [];
        // Every calendar day from Baslangic to Bitis gets an entry, and days without sales get
        // zeros. A three-day range with sales on the middle day yields three entries, the first
        // and last zero. The list stops at 400 entries, however long the range.
        for (DateTime t = f.Baslangic.Date; t <= f.Bitis.Date && sonuc.Count < 400; t = t.AddDays(1))
        {
            // The key must be formatted as yyyy-MM-dd to match the text that date() returns.
            gunlukSatis.TryGetValue(t.ToString("yyyy-MM-dd"), out GunDegerHam? g);
            sonuc.Add(new()
            {
                Gun = t, Ciro = R(g?.Ciro ?? 0), Kar = R(g?.Kar ?? 0), FisSayisi = g?.FisSayisi ?? 0
            });
        }
        return sonuc;
    });

    private sealed class GunDegerHam
    {
        /// <summary>
        /// Gun stays a string because date() returns text. It is only used as the dictionary key
        /// before being replaced by a DateTime.
        /// </summary>
        public string Gun { get; set; } = "";
        public decimal Ciro { get; set; }
        public decimal Kar { get; set; }
        public int FisSayisi { get; set; }
    }

    // ========================================================================
    // Grup / kullanıcı bazında satış ve saatlik dağılım (yoğun saatler)
    // ========================================================================

    public Task<List<EtiketDeger>> GrupBazinda(RaporFiltre f) => Vt.Oku(async c =>
    {
        Kosullar k = KosulOlustur(f);
        // Lines without a product or a group are collected under 'GRUPSUZ'. Deger is net revenue
        // and Ek is net profit.
        return (await c.QueryAsync<EtiketDeger>($@"SELECT COALESCE(g.Ad, 'GRUPSUZ') AS Etiket,
       SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Deger,
       SUM(CASE WHEN s.Tur=1 THEN 1 ELSE -1 END * (ss.Tutar - ss.MaliyetFiyati * ss.Miktar)) AS Ek
{SatisKaynak} LEFT JOIN Tanim g ON g.Id = u.GrupId
WHERE {k.Satis} GROUP BY COALESCE(g.Ad, 'GRUPSUZ') ORDER BY Deger DESC", k.P)).ToList();
    });

    public Task<List<EtiketDeger>> KullaniciBazinda(RaporFiltre f) => Vt.Oku(async c =>
    {
        Kosullar k = KosulOlustur(f);
        // Here Ek is the number of sale receipts rather than profit, and sales without a matching
        // user are grouped under '?'.
        return (await c.QueryAsync<EtiketDeger>($@"SELECT COALESCE(kl.AdSoyad, '?') AS Etiket,
       SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Deger,
       COUNT(DISTINCT CASE WHEN s.Tur=1 THEN s.Id END) AS Ek
{SatisKaynak} LEFT JOIN Kullanici kl ON kl.Id = s.KullaniciId
WHERE {k.Satis} GROUP BY COALESCE(kl.AdSoyad, '?') ORDER BY Deger DESC", k.P)).ToList();
    });

    public Task<decimal[]> Saatlik(RaporFiltre f) => Vt.Oku(c => SaatlikSorgu(c, KosulOlustur(f)));

    private static async Task<decimal[]> SaatlikSorgu(SqliteConnection c, Kosullar k)
    {
        // There are 24 slots for hours 0 to 23, and hours with no rows stay 0. strftime('%H')
        // takes the hour from Tarih, and values outside 0 to 23 are skipped so they can never
        // index past the array.
        decimal[] dizi = new decimal[24];
        foreach (SaatHam r in await c.QueryAsync<SaatHam>($@"SELECT CAST(strftime('%H', s.Tarih) AS INTEGER) AS Saat, SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Tutar
{SatisKaynak} WHERE {k.Satis} GROUP BY Saat", k.P))
        {
            if (r.Saat is >= 0 and < 24) dizi[r.Saat] = R(r.Tutar);
        }
        return dizi;
    }

    private sealed class SaatHam
    {
        public int Saat { get; set; }
        public decimal Tutar { get; set; }
    }

    // ========================================================================
    // Pano (anasayfanın günün özeti ve uyarıları)
    // ========================================================================

    private sealed class KasaGunHam
    {
        /// <summary>
        /// KasaId is read as long because SQLite returns integers as 64-bit. A value of 0 collects
        /// sales with no KasaId.
        /// </summary>
        public long KasaId { get; set; }
        public int Fis { get; set; }
        public decimal Ciro { get; set; } // TOTAL → 0.0 (null değil)
    }

    public async Task<PanoVerisi> Pano(bool anaMenu = false)
    {
        // The same flag drives which sections PanoTam queries and whether amounts are stripped
        // below.
        bool finans = O.Yetkili(Yetki.Raporlar);
        PanoVerisi o = await PanoTam(anaMenu, finans);
        // The backup time is added in both paths and copied into the stripped result.
        o.SonYedek = await SonYedekZamani();
        if (finans) return o;
        // Finans yetkisi olmayan kullanıcıya tutarlar gönderilmez.
        return new()
        {
            BugunFis = o.BugunFis, KasadakiNakit = o.KasadakiNakit, UrunSayisi = o.UrunSayisi,
            KritikStokSayisi = o.KritikStokSayisi, KritikStoklar = o.KritikStoklar,
            Son30Gun = o.Son30Gun.Select(g => new GunDeger { Gun = g.Gun }).ToList(),
            Kasalar = o.Kasalar.Select(k => new KasaGunOzeti { Id = k.Id, Ad = k.Ad, Baglanti = k.Baglanti, Fis = k.Fis }).ToList(),
            SonYedek = o.SonYedek
        };
    }

    // Yerel yedek klasörü ile buluttaki yedeğin en yenisi.
    private async Task<DateTime?> SonYedekZamani()
    {
        // IO and access errors on the local folder leave yerel as null, and any other exception
        // propagates.
        DateTime? yerel = null;
        try { yerel = YedekServisi.SonYedekZamani(B.YedekKlasoru); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* erişilemeyen klasör — bulut yine de denenir */ }
        DateTime? bulut = await Merkez.BulutYedek.SonBulutYedegi(B);
        // Max over nullable values skips nulls, so it returns whichever time is present, and null
        // only when both are absent.
        return new[] { yerel, bulut }.Max();
    }

    /// <summary>
    /// Pano verisi; finans bölümleri yalnız yetkili kullanıcı için, grafikler ve listeler
    /// anasayfa menüsü dışında hesaplanır.
    /// </summary>
    private Task<PanoVerisi> PanoTam(bool anaMenu, bool finans) => Vt.Oku(async c =>
    {
        // Today's window runs from midnight to 23:59:59, because BETWEEN includes both ends.
        DateTime bugun = DateTime.Today;
        DateTime gunSonu = bugun.AddDays(1).AddSeconds(-1);
        PanoVerisi o = new();

        // Bugünün satış/iade toplamları ve ödeme dağılımı
        Kosullar bugunK = KosulOlustur(new RaporFiltre { Baslangic = bugun, Bitis = gunSonu });
        // This is the same payment-share split as in Ozet, restricted to today and without VAT,
        // discount or quantity.
        var toplamlar = (await c.QueryAsync<SatisToplam>($@"SELECT s.Tur, COALESCE(SUM(ss.Tutar),0) AS Toplam, COALESCE(SUM(ss.Tutar - ss.MaliyetFiyati * ss.Miktar),0) AS Kar, COUNT(DISTINCT s.Id) AS Fis,
       COALESCE(SUM(ss.Tutar * s.Nakit / NULLIF(s.Toplam,0)),0) AS Nakit, COALESCE(SUM(ss.Tutar * s.Kart / NULLIF(s.Toplam,0)),0) AS Kart,
       COALESCE(SUM(ss.Tutar * s.Veresiye / NULLIF(s.Toplam,0)),0) AS Veresiye, COALESCE(SUM(ss.Tutar * s.Havale / NULLIF(s.Toplam,0)),0) AS Havale,
       COALESCE(SUM(ss.Tutar * s.YemekKarti / NULLIF(s.Toplam,0)),0) AS YemekKarti
{SatisKaynak} WHERE {bugunK.Satis} GROUP BY s.Tur", bugunK.P)).ToList();
        decimal nakit = 0, kart = 0, veresiye = 0, havale = 0, yemek = 0;
        foreach (SatisToplam t in toplamlar)
        {
            // isaret makes returns subtract from every payment bucket, so a return paid in cash
            // lowers the cash slice.
            int isaret = t.Tur == (int)SatisTur.Satis ? 1 : -1;
            // BugunFis counts sale receipts only, and BugunIade keeps the return total as a
            // positive amount.
            if (t.Tur == (int)SatisTur.Satis) { o.BugunCiro += t.Toplam; o.BugunKar += t.Kar; o.BugunFis = t.Fis; }
            else { o.BugunCiro -= t.Toplam; o.BugunKar -= t.Kar; o.BugunIade = t.Toplam; }
            nakit += isaret * t.Nakit; kart += isaret * t.Kart; veresiye += isaret * t.Veresiye;
            havale += isaret * t.Havale; yemek += isaret * t.YemekKarti;
        }
        // The payment chart is only built when today has any sale or return row. Etiket clamps
        // buckets that returns pushed negative to 0.
        if (toplamlar.Count > 0)
            o.OdemeDagilimi = [Etiket("Nakit", nakit), Etiket("Kredi Kartı", kart), Etiket("Veresiye", veresiye), Etiket("Havale/EFT", havale), Etiket("Yemek Kartı", yemek)];
        o.BugunCiro = R(o.BugunCiro); o.BugunKar = R(o.BugunKar);
        // The hourly chart is only fetched for the full dashboard with finance permission.
        if (finans && !anaMenu) o.SaatlikCiro = await SaatlikSorgu(c, bugunK);

        // Kasa bazında bugünkü ciro/fiş ve bağlantı durumu
        var kasaGun = (await c.QueryAsync<KasaGunHam>($@"SELECT COALESCE(s.KasaId, 0) AS KasaId, COUNT(DISTINCT CASE WHEN s.Tur=1 THEN s.Id END) AS Fis,
       TOTAL(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Ciro
{SatisKaynak} WHERE {bugunK.Satis} GROUP BY COALESCE(s.KasaId, 0)", bugunK.P)).ToDictionary(g => g.KasaId);
        // simdi is captured once, so every register's connection state is judged against the same
        // moment.
        DateTime simdi = DateTime.Now;
        IReadOnlyCollection<Oturum> oturumlar = B.Oturumlar.Aktifler;
        foreach (var (id, ad, aktif) in await c.QueryAsync<(long Id, string Ad, long Aktif)>("SELECT Id, Ad, Aktif FROM Kasa ORDER BY Id"))
        {
            kasaGun.TryGetValue(id, out KasaGunHam? gun);
            // An inactive register is still listed if it has sales today.
            if (aktif == 0 && gun is null) continue; // pasifleştirilmiş + hiç satışı yok
            // B.Canli answers when it is present, and otherwise Merkez.CanliYayinci does. "bagli"
            // and "cevrimdisi" map to their states, and any other text maps to Kapali.
            string durum = B.Canli?.BaglantiDurumu((int)id, oturumlar, simdi) ?? Merkez.CanliYayinci.OturumDurumu((int)id, oturumlar, simdi);
            o.Kasalar.Add(new()
            {
                Id = (int)id, Ad = ad, Fis = gun?.Fis ?? 0, Ciro = R(gun?.Ciro ?? 0),
                Baglanti = durum switch { "bagli" => KasaBaglantisi.Bagli, "cevrimdisi" => KasaBaglantisi.Cevrimdisi, _ => KasaBaglantisi.Kapali }
            });
        }

        if (finans)
        {
            // Yesterday runs from its midnight to one second before today's midnight.
            Kosullar dun = KosulOlustur(new RaporFiltre { Baslangic = bugun.AddDays(-1), Bitis = bugun.AddSeconds(-1) });
            // The main menu needs only the total, and TOTAL returns 0.0 when there are no rows.
            // Otherwise the hourly array is fetched and summed, so DunCiro is the sum of the
            // rounded hourly values.
            if (anaMenu) o.DunCiro = R(await c.ExecuteScalarAsync<decimal>("SELECT TOTAL(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) FROM Satis s JOIN SatisSatir ss ON ss.SatisId = s.Id LEFT JOIN Urun u ON u.Id = ss.UrunId WHERE " + dun.Satis, dun.P));
            else
            {
                o.DunSaatlikCiro = await SaatlikSorgu(c, dun);
                o.DunCiro = o.DunSaatlikCiro.Sum();
            }
            DateTime ayBas = new(bugun.Year, bugun.Month, 1);
            // Month-to-date revenue uses receipt totals from Satis directly, from the 1st of the
            // month to the end of today, with only the Durum filter applied.
            o.AyCiro = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Toplam ELSE -Toplam END),0) FROM Satis WHERE Durum=1 AND Tarih BETWEEN @ayBas AND @gunSonu", new { ayBas, gunSonu });
            // The customer balance is Borc minus Alacak over non-deleted customers. The supplier
            // sum is negated, so Borc 100 and Alacak 300 give -200, shown as 200.
            o.MusteriAlacak = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(h.Borc-h.Alacak),0) FROM CariHareket h JOIN Cari c ON c.Id=h.CariId WHERE c.Tur=1 AND c.Silindi=0");
            o.TedarikciBorc = -await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(h.Borc-h.Alacak),0) FROM CariHareket h JOIN Cari c ON c.Id=h.CariId WHERE c.Tur=2 AND c.Silindi=0");
            // This counts customers whose balance is above 0.005 and whose last h.Tur=3
            // collection, or, if they have none, whose last debit, is older than 30 days before
            // today.
            o.GecikenVeresiye = (int)await c.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM (
    SELECT 1 FROM Cari c JOIN CariHareket h ON h.CariId=c.Id WHERE c.Tur=1 AND c.Silindi=0 GROUP BY c.Id
    HAVING SUM(h.Borc - h.Alacak) > 0.005
       AND COALESCE(MAX(CASE WHEN h.Tur=3 AND h.Alacak > 0 THEN h.Tarih END), MAX(CASE WHEN h.Borc > 0 THEN h.Tarih END)) < @sinir)", new { sinir = bugun.AddDays(-30) });
        }

        // Grafikler (anasayfa menüsünde hesaplanmaz)
        if (!anaMenu)
        {
            if (finans)
            {
                // Starting 29 days back and ending at the end of today gives 30 calendar days
                // including today.
                Kosullar g30 = KosulOlustur(new RaporFiltre { Baslangic = bugun.AddDays(-29), Bitis = gunSonu });
                var gunlukSatis = (await c.QueryAsync<GunDegerHam>($@"SELECT date(s.Tarih) AS Gun, SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Ciro,
       SUM(CASE WHEN s.Tur=1 THEN 1 ELSE -1 END * (ss.Tutar - ss.MaliyetFiyati * ss.Miktar)) AS Kar,
       COUNT(DISTINCT CASE WHEN s.Tur=1 THEN s.Id END) AS FisSayisi
{SatisKaynak} WHERE {g30.Satis} GROUP BY date(s.Tarih)", g30.P)).ToDictionary(x => x.Gun);
                // i counts down from 29 so the list runs oldest to newest, and days without sales
                // get zeros.
                for (int i = 29; i >= 0; i--)
                {
                    DateTime gun = bugun.AddDays(-i);
                    gunlukSatis.TryGetValue(gun.ToString("yyyy-MM-dd"), out GunDegerHam? g);
                    o.Son30Gun.Add(new() { Gun = gun, Ciro = R(g?.Ciro ?? 0), Kar = R(g?.Kar ?? 0), FisSayisi = g?.FisSayisi ?? 0 });
                }
                // Each 30-day query builds its own Kosullar, because UrunBazindaSorgu adds Adet to
                // the parameter set it is given.
                o.EnCokSatanlar = await UrunBazindaSorgu(c, KosulOlustur(new RaporFiltre { Baslangic = bugun.AddDays(-29), Bitis = gunSonu }), 8);
                Kosullar grupK = KosulOlustur(new RaporFiltre { Baslangic = bugun.AddDays(-29), Bitis = gunSonu });
                o.GrupDagilimi = [.. await c.QueryAsync<EtiketDeger>($@"SELECT COALESCE(g.Ad, 'GRUPSUZ') AS Etiket, SUM(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END) AS Deger
{SatisKaynak} LEFT JOIN Tanim g ON g.Id = u.GrupId WHERE {grupK.Satis}
GROUP BY COALESCE(g.Ad, 'GRUPSUZ') ORDER BY Deger DESC LIMIT 8", grupK.P)];
                // The last 8 receipts are taken by Id, whatever their date, status or filters.
                o.SonFisler = [.. await c.QueryAsync<SatisOzet>(
                    @"SELECT s.Id, s.FisNo, s.Tarih, s.Tur, s.Durum, s.Toplam, s.OdemeTipi, k.AdSoyad AS KullaniciAdi, ka.Ad AS KasaAdi, c.Ad AS CariAdi,
       (SELECT COUNT(*) FROM SatisSatir x WHERE x.SatisId=s.Id) AS SatirSayisi
FROM Satis s LEFT JOIN Kullanici k ON k.Id=s.KullaniciId LEFT JOIN Kasa ka ON ka.Id=s.KasaId LEFT JOIN Cari c ON c.Id=s.CariId
ORDER BY s.Id DESC LIMIT 8")];
            }
            else
                for (int i = 29; i >= 0; i--) o.Son30Gun.Add(new() { Gun = bugun.AddDays(-i) }); // tutarsız 30 günlük eksen
        }

        // Only non-deleted, active products are counted.
        o.UrunSayisi = (int)await c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM Urun WHERE Silindi=0 AND Aktif=1");
        // A product is critical when stock is tracked, its minimum is above zero and its stock is
        // at or below that minimum.
        o.KritikStokSayisi = (int)await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Urun WHERE Silindi=0 AND Aktif=1 AND StokTakibi=1 AND AsgariStok>0 AND Stok<=AsgariStok");
        // Sorting by Stok - AsgariStok ascending puts the products furthest below their minimum
        // first.
        if (!anaMenu)
            o.KritikStoklar = [.. await c.QueryAsync<Urun>("SELECT u.Id, u.Barkod, u.Ad, u.Stok, u.AsgariStok, u.StokTakibi, br.Ad AS BirimAdi FROM Urun u LEFT JOIN Tanim br ON br.Id=u.BirimId\n" +
                                           "WHERE u.Silindi=0 AND u.Aktif=1 AND u.StokTakibi=1 AND u.AsgariStok>0 AND u.Stok<=u.AsgariStok\n" +
                                           "ORDER BY (u.Stok - u.AsgariStok) LIMIT 8")];
        // Oturumun kasasında beklenen nakit
        Oturum? oturum = OturumBaglami.Mevcut;
        // Expected cash is taken only for the current session's register, and it stays at its
        // default when there is no session.
        if (oturum is not null) o.KasadakiNakit = (await KasaServisi.DurumHesapla(c, null, oturum.KasaId)).Beklenen;
        return o;
    });

    /// <summary>Ödeme dilimi; iadeler yüzünden eksiye düşen tutar 0'a çekilir.</summary>
    internal static EtiketDeger Etiket(string ad, decimal tutar) => new() { Etiket = ad, Deger = R(Math.Max(0, tutar)) };
}
