/*
 * Serves the boss phone app's reports on cash desk activity, day-end closings, monthly totals,
 * stale stock and low-margin products, and reads or changes the suspicious-activity alert
 * settings. The private row classes are filled by Dapper from SQLite queries, each run inside a
 * `_baglam.Vt.Oku` callback. Each result is reshaped into an anonymous object with dates formatted
 * by `Z`, and `Json` then serializes it for the phone. Some handlers receive an `izin` callback
 * shaped like `IzinKontrol` and call it before reading or changing data. When the phone lacks the
 * permission, that callback throws `IslemHatasi` and the request stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>Patron telefonu uygulamasının istekleri.</summary>
public sealed partial class PatronIstekleri : IDisposable
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly byte[] Entropi = "IxriRa.Kasa.PatronTelefonlari.v1"u8.ToArray();

    /// <summary>
    /// Stores one paired phone. `IslemKaydi` and `UyariAyar` read the `Personel` flag in `Yetkiler`
    /// to decide whether that phone may see the log or change the alert settings.
    /// </summary>
    private sealed class TelefonKaydi
    {
        public string Kod { get; set; } = "";
        public string Sir { get; set; } = "";
        public TelefonYetkileri Yetkiler { get; set; } = new();
        public DateTime Olusturma { get; set; }
    }

    /// <summary>
    /// `Tarih` is fixed from the local clock when the object is built and cannot be set. `Son` is
    /// the only property that can change after construction.
    /// </summary>
    private sealed class OnayKaydi
    {
        public required string Token { get; init; }
        public Yetki Yetki { get; init; }
        public string Islem { get; init; } = "";
        public string Kasa { get; init; } = "";
        public string Kullanici { get; init; } = "";
        public string Ozet { get; init; } = "";
        public string Rastgele { get; init; } = "";
        public DateTime Tarih { get; } = DateTime.Now;
        public OnayDurumu Son { get; set; }
    }
    /// <summary>
    /// `Iletilen` is a set, so recording the same id twice has no effect.
    /// </summary>
    private sealed class BekleyenMesaj
    {
        public required KasaMesaji Mesaj { get; init; }
        public int? KasaId { get; init; }
        public HashSet<int> Iletilen { get; } = [];

    }

    /// <summary>
    /// Running totals filled by `Toplamlar`. Counts are `long` because SQLite integers map to
    /// `long`, and money values are `decimal`.
    /// </summary>
    private sealed class Toplam
    {
        public long Fis { get; set; }
        public decimal Ciro { get; set; }
        public decimal Iade { get; set; }
        public long IadeFis { get; set; }
        public decimal Iskonto { get; set; }
        public long IndirimliFis { get; set; }
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Havale { get; set; }
        public decimal YemekKarti { get; set; }
        public long IptalAdet { get; set; }
        public decimal IptalTutar { get; set; }
    }

    private sealed class KasiyerSatiri
    {
        public long Id { get; set; }
        public string Ad { get; set; } = "";
        public long Fis { get; set; }
        public decimal Ciro { get; set; }
        public decimal Iade { get; set; }
        public decimal Iskonto { get; set; }
        public long IndirimliFis { get; set; }
        public long IptalAdet { get; set; }
        public decimal IptalTutar { get; set; }
    }

    /// <summary>
    /// `Tur` and `Durum` are raw SQLite integers. In the queries here, `Tur=1` counts as a sale and
    /// `Durum=1` marks a completed receipt.
    /// </summary>
    private sealed class FisBasligi
    {
        public long Id { get; set; }
        public string FisNo { get; set; } = "";
        public DateTime Tarih { get; set; }
        public long Tur { get; set; }
        public long Durum { get; set; }
        public string? Kasa { get; set; }
        public string? Kullanici { get; set; }
        public string? Cari { get; set; }
        public decimal AraToplam { get; set; }
        public decimal IskontoTutari { get; set; }
        public decimal Toplam { get; set; }
        public decimal MaliyetToplam { get; set; }
        public decimal Nakit { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Havale { get; set; }
        public decimal YemekKarti { get; set; }
        public decimal AlinanPara { get; set; }
        public decimal ParaUstu { get; set; }
        public string? IptalNedeni { get; set; }
        public DateTime? IptalTarihi { get; set; }
        public string? IptalEden { get; set; }
        public long SatirSayisi { get; set; }
    }

    private sealed class FisKalemi
    {
        public string Ad { get; set; } = "";
        public string? Barkod { get; set; }
        public string? Birim { get; set; }
        public decimal Miktar { get; set; }
        public decimal BirimFiyat { get; set; }
        public decimal IskontoTutari { get; set; }
        public decimal Tutar { get; set; }
    }

    private sealed class UrunSatiri
    {
        public long Id { get; set; }
        public string Barkod { get; set; } = "";
        public string Ad { get; set; } = "";
        public decimal Stok { get; set; }
        public decimal AsgariStok { get; set; }
        public bool StokTakibi { get; set; }
        public string? Birim { get; set; }
        public decimal SatisFiyati1 { get; set; }
        public decimal Satis30 { get; set; }
    }

    private sealed class UrunDetay
    {
        public long Id { get; set; }
        public string Barkod { get; set; } = "";
        public string Ad { get; set; } = "";
        public string? StokKodu { get; set; }
        public string? RafNo { get; set; }
        public string? Grup { get; set; }
        public string? Marka { get; set; }
        public string? Birim { get; set; }
        public decimal AlisFiyati { get; set; }
        public decimal SatisFiyati1 { get; set; }
        public decimal SatisFiyati2 { get; set; }
        public decimal SatisFiyati3 { get; set; }
        public decimal KdvOrani { get; set; }
        public decimal Stok { get; set; }
        public decimal AsgariStok { get; set; }
        public decimal OrtalamaMaliyet { get; set; }
        public bool StokTakibi { get; set; }
        public bool Aktif { get; set; }
        public bool ResimVar { get; set; }
        public DateTime GuncellemeTarihi { get; set; }
    }

    /// <summary>
    /// `OzetSatiri` rounds `Tutar` and `Kar` from this row but passes `Miktar` through unrounded.
    /// </summary>
    private sealed class SatisOzetSatiri
    {
        public decimal Miktar { get; set; }
        public decimal Tutar { get; set; }
        public decimal Kar { get; set; }
    }

    private sealed class VeresiyeSatiri
    {
        public long Id { get; set; }
        public string Ad { get; set; } = "";
        public string? Telefon1 { get; set; }
        public string? Telefon2 { get; set; }
        public decimal Bakiye { get; set; }
        public decimal KrediLimiti { get; set; }
        public DateTime? SonOdeme { get; set; }
        public DateTime? SonAlisveris { get; set; }
    }

    private sealed class ListeSatiri
    {
        public long Id { get; set; }
        public string Barkod { get; set; } = "";
        public string Ad { get; set; } = "";
        public string? Grup { get; set; }
        public string? Marka { get; set; }
        public string? Birim { get; set; }
        public decimal AlisFiyati { get; set; }
        public decimal OrtalamaMaliyet { get; set; }
        public decimal SatisFiyati1 { get; set; }
        public decimal SatisFiyati2 { get; set; }
        public decimal SatisFiyati3 { get; set; }
        public decimal KdvOrani { get; set; }
        public decimal Stok { get; set; }
        public decimal AsgariStok { get; set; }
        public bool Aktif { get; set; }
    }

    /// <summary>
    /// Input to `SiparisMiktari`, which uses only `Stok`, `AsgariStok` and `Satis30` from this row.
    /// </summary>
    private sealed class SiparisSatiri
    {
        public long Id { get; set; }
        public string Ad { get; set; } = "";
        public string Barkod { get; set; } = "";
        public string? Birim { get; set; }
        public decimal Stok { get; set; }
        public decimal AsgariStok { get; set; }
        public decimal AlisFiyati { get; set; }
        public decimal Satis30 { get; set; }
        public long? TedarikciId { get; set; }
        public string? Tedarikci { get; set; }
        public string? Telefon { get; set; }
    }

    private sealed class KisiToplami
    {
        public long Fis { get; set; }
        public decimal Ciro { get; set; }
        public decimal Iade { get; set; }
        public long IadeFis { get; set; }
        public decimal Iskonto { get; set; }
        public long IndirimliFis { get; set; }
        public long IptalAdet { get; set; }
        public decimal IptalTutar { get; set; }
    }

    /// <summary>
    /// `Kasa` and `Kullanici` are names brought in by LEFT JOINs, so they are null when the log row
    /// has no matching desk or user. `LogTutari` takes an amount from the end of `Detay`.
    /// </summary>
    private sealed class LogKaydi
    {
        public long Id { get; set; }
        public DateTime Tarih { get; set; }
        public string Islem { get; set; } = "";
        public string? Detay { get; set; }
        public string? Kasa { get; set; }
        public string? Kullanici { get; set; }
        public long? KasaId { get; set; }
    }

    /// <summary>
    /// `GunSonlari` treats `Sayilan - Beklenen` as the cash difference: a negative value is a
    /// shortfall and a positive value is a surplus.
    /// </summary>
    private sealed class GunSonuKaydi
    {
        public long Id { get; set; }
        public DateTime Tarih { get; set; }
        public DateTime Baslangic { get; set; }
        public string? Kasa { get; set; }
        public string? Kullanici { get; set; }
        public decimal ToplamSatis { get; set; }
        public decimal ToplamIade { get; set; }
        public decimal Kart { get; set; }
        public decimal Veresiye { get; set; }
        public decimal Beklenen { get; set; }
        public decimal Sayilan { get; set; }
        public decimal Devreden { get; set; }
        public long FisSayisi { get; set; }
        public string? Aciklama { get; set; }
    }

    /// <summary>
    /// `Maliyet` is the average cost when it is positive; otherwise it falls back to the purchase
    /// price.
    /// </summary>
    private sealed class OluStokSatiri
    {
        public long Id { get; set; }
        public string Ad { get; set; } = "";
        public string Barkod { get; set; } = "";
        public string? Birim { get; set; }
        public decimal Stok { get; set; }
        public decimal Maliyet { get; set; }
        public decimal SatisFiyati1 { get; set; }
        public DateTime? SonSatis { get; set; }
    }

    /// <summary>
    /// `Maliyet` uses the same average-cost-or-purchase-price fallback. `Satis30` is the summed
    /// quantity from completed sales over the last 30 days.
    /// </summary>
    private sealed class KarSatiri
    {
        public long Id { get; set; }
        public string Ad { get; set; } = "";
        public string Barkod { get; set; } = "";
        public decimal Maliyet { get; set; }
        public decimal SatisFiyati1 { get; set; }
        public decimal Satis30 { get; set; }
    }

    /// <summary>
    /// Its signature matches `Action&lt;bool, string&gt;`, so it can be passed as the `izin`
    /// callback. `ne` names the missing permission inside the message the phone shows.
    /// </summary>
    internal static void IzinKontrol(bool var, string ne)
    {
        if (!var) throw new IslemHatasi($"Bu telefonun {ne} izni yok. Kasada Ana Menü › Patron Uygulaması'ndan izin verin.");
    }

    /// <summary>
    /// Copies the branch report row into an anonymous object. `SonVeri` is formatted to seconds,
    /// and a null value stays null because of `?.`.
    /// </summary>
    internal static object SubeSatiri(SubeRaporSatiri x) => new
    {
        x.Kod,
        x.Ad,
        x.Merkez,
        x.Ciro,
        x.Iade,
        x.NetCiro,
        x.Kar,
        x.FisSayisi,
        x.OrtalamaSepet,
        x.Iskonto,
        x.IptalAdet,
        x.IptalTutar,
        x.Nakit,
        x.Kart,
        x.Veresiye,
        x.Diger,
        x.Gider,
        x.OncekiCiro,
        x.OncekiKar,
        x.Pay,
        SonVeri = x.SonVeri?.ToString("yyyy-MM-dd HH:mm:ss"),
        x.VeriEski,
    };

    /// <summary>
    /// Orders enough to reach the larger of twice the minimum stock or 14 days of average sales,
    /// where the daily average is `Satis30`/30. Example: AsgariStok 5, Satis30 60, Stok 8 gives
    /// hedef = max(10, 28) = 28 and an order of ceil(28 − 8) = 20. Negative stock or sales count as
    /// 0. If stock already exceeds the target, the result is still 1; for instance, Stok 40 gives
    /// ceil(−12), which becomes 1.
    /// </summary>
    private static decimal SiparisMiktari(SiparisSatiri u)
    {
        var hedef = Math.Max(u.AsgariStok * 2, Math.Max(0, u.Satis30) / 30 * 14);
        return Math.Max(1, Math.Ceiling(hedef - Math.Max(0, u.Stok)));
    }

    /// <summary>
    /// Splits `Detay` on " — " and parses the last piece as the amount. For example, "x — y — 45"
    /// yields 45 if `SayiCoz` accepts "45". A null `Detay`, text without the separator, or an
    /// unparsable tail gives 0.
    /// </summary>
    private static decimal LogTutari(LogKaydi x)
    {
        var parcalar = (x.Detay ?? "").Split(" — ");
        return parcalar.Length > 1 && Metin.SayiCoz(parcalar[^1], out var tutar) ? tutar : 0;
    }

    /// <summary>
    /// The log is visible only to phones with the `Personel` permission. The day defaults to today,
    /// and the search text is cut to 60 characters.
    /// </summary>
    private async Task<object> IslemKaydi(JsonObject v, TelefonKaydi tel, Action<bool, string> izin)
    {
        izin(tel.Yetkiler.Personel, "işlem kaydını görme");
        var gun = Gun(v["gun"]) ?? DateTime.Today;
        var ara = Kisalt(v["ara"]?.ToString(), 60);
        return await _baglam.Vt.Oku(async c =>
        {
            // The window runs from `gun` to one second before the next day. An empty `ara` turns
            // the text filter off. Otherwise the action, detail and user name are joined, passed
            // through the SQLite function `tr_normal`, and matched against the pattern normalized
            // by `Metin.Normal`, so both sides compare in the same form. `tr_normal` is not built
            // into SQLite, so the connection must provide it. Only the newest 500 entries by Id
            // are returned.
            var kayitlar = (await c.QueryAsync<LogKaydi>("SELECT l.Id, l.Tarih, l.Islem, l.Detay, ka.Ad AS Kasa, k.AdSoyad AS Kullanici\n" + "FROM IslemLogu l LEFT JOIN Kasa ka ON ka.Id=l.KasaId LEFT JOIN Kullanici k ON k.Id=l.KullaniciId\n" + "WHERE l.Tarih BETWEEN @bas AND @son AND (@ara='' OR tr_normal(l.Islem || ' ' || COALESCE(l.Detay,'') || ' ' || COALESCE(k.AdSoyad,'')) LIKE @desen)\n" + "ORDER BY l.Id DESC LIMIT 500", new { bas = gun, son = gun.AddDays(1).AddSeconds(-1), ara, desen = "%" + Metin.Normal(ara) + "%" })).ToList();
            return new
            {
                gun = gun.ToString("yyyy-MM-dd"),
                kayitlar = kayitlar.Select(x => new { x.Id, Tarih = Z(x.Tarih), x.Islem, x.Detay, x.Kasa, x.Kullanici })
            };
        });
    }

    private Task<object> GunSonlari(JsonObject v)
    {
        // `Aralik` turns the request into a start and end date, with 30 passed as its day count.
        var (bas, son) = Aralik(v, 30);
        return _baglam.Vt.Oku<object>(async c =>
        {
            var liste = (await c.QueryAsync<GunSonuKaydi>("SELECT g.Id, g.Tarih, g.Baslangic, ka.Ad AS Kasa, k.AdSoyad AS Kullanici, g.ToplamSatis, g.ToplamIade, g.Kart, g.Veresiye,\n" + "       g.Beklenen, g.Sayilan, g.Devreden, g.FisSayisi, g.Aciklama\n" + "FROM GunSonu g LEFT JOIN Kasa ka ON ka.Id=g.KasaId LEFT JOIN Kullanici k ON k.Id=g.KullaniciId\n" + "WHERE g.Tarih BETWEEN @bas AND @son ORDER BY g.Id DESC LIMIT 400", new
            {
                bas,
                son
            })).ToList();
            // Computes the difference once per record, then reuses it for all three totals. `acik`
            // is the sum of shortfalls shown as a positive number, and `fazla` is the sum of
            // surpluses. `farkli` counts only records short by at least 1. Example: differences
            // −0.5, −3 and 2 give acik 3.5, fazla 2 and farkli 1. The totals cover only the 400
            // newest rows the query returns.
            var fark = liste.Select(x => x.Sayilan - x.Beklenen).ToList();
            return new
            {
                bas = bas.ToString("yyyy-MM-dd"),
                son = son.ToString("yyyy-MM-dd"),
                acik = -fark.Where(f => f < 0).Sum(),
                fazla = fark.Where(f => f > 0).Sum(),
                farkli = fark.Count(f => f <= -1),
                kayitlar = liste.Select(x => new
                {
                    x.Id,
                    Tarih = Z(x.Tarih),
                    Baslangic = Z(x.Baslangic),
                    x.Kasa,
                    x.Kullanici,
                    x.ToplamSatis,
                    x.ToplamIade,
                    x.Kart,
                    x.Veresiye,
                    x.Beklenen,
                    x.Sayilan,
                    Fark = x.Sayilan - x.Beklenen,
                    x.Devreden,
                    x.FisSayisi,
                    x.Aciklama
                })
            };
        });
    }

    private async Task<object> UyariAyar(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        // Fails when live monitoring is off, whether the request reads or saves.
        var uyari = _baglam.Canli ?? throw new IslemHatasi("Canlı izleme kapalı.");
        // Saving happens only when the request carries a `kaydet` object. Only saving checks the
        // `Personel` permission; reading the settings is allowed to any phone.
        if (v["kaydet"] is JsonObject k)
        {
            izin(tel.Yetkiler.Personel, "uyarı ayarlarını değiştirme");
            // A missing amount becomes 0, and any amount is clamped to 0–1,000,000. A missing
            // on/off flag defaults to true. The drawer threshold is clamped to 0–50 and the
            // discount percentage to 0–100, so values like −5 or 250 are stored as 0 or 100.
            decimal Tutar(string ad) => Math.Clamp(Para(k[ad]) ?? 0, 0, 1000000);
            var yeni = new CanliYayinci.UyariAyari
            {
                SatirSil = Mantik(k["satir_sil"]) ?? true,
                SatirSilEnAz = Tutar("satir_sil_en_az"),
                SepetIptal = Mantik(k["sepet_iptal"]) ?? true,
                SepetIptalEnAz = Tutar("sepet_iptal_en_az"),
                CekmeceEsik = (int)Math.Clamp(Sayi(k["cekmece_esik"]), 0, 50),
                IndirimYuzde = (int)Math.Clamp(Sayi(k["indirim_yuzde"]), 0, 100),
                IadeEnAz = Tutar("iade_en_az")
            };
            await uyari.UyariAyarlariKaydet(yeni);
            await Logla("Şüpheli hareket uyarıları değişti (patron telefonu)", cihaz);
        }
        // The settings are read back after any save, so the reply shows what was actually stored.
        var u = await uyari.UyariAyarlari();
        return new
        {
            u.SatirSil,
            u.SatirSilEnAz,
            u.SepetIptal,
            u.SepetIptalEnAz,
            u.CekmeceEsik,
            u.IndirimYuzde,
            u.IadeEnAz
        };
    }

    /// <summary>
    /// Compares with the same date one week earlier. For a past day, the whole of that earlier day
    /// is counted. For today, the window ends at the current time minus seven days, so both days
    /// cover the same hours; at 14:30 this means last week's date up to about 14:30.
    /// </summary>
    private async Task<object> GecenHafta(DateTime gun)
    {
        var once = gun.AddDays(-7);
        bool bugun = gun == DateTime.Today;
        var bitis = bugun ? Vt.Saniye(DateTime.Now.AddDays(-7)) : once.AddDays(1).AddSeconds(-1);
        var t = await Toplamlar(once, bitis);
        return new
        {
            tarih = once.ToString("yyyy-MM-dd"),
            t.Ciro,
            t.Fis,
            bugun
        };
    }

    private Task<object> Aylik()
    {
        return _baglam.Vt.Oku<object>(async c =>
        {
            var bugun = DateTime.Today;
            // Starts on the first day of the month eleven months back, so the window holds 12
            // months including the current one.
            var bas = new DateTime(bugun.Year, bugun.Month, 1).AddMonths(-11);
            // Returns per month a net revenue where `Tur=1` rows add and all other types subtract.
            // Profit is `Toplam − MaliyetToplam` signed the same way. The count includes only
            // `Tur=1` receipts. `TOTAL` gives 0.0 rather than null and returns a float, which is
            // why the tuple uses `double`.
            var satirlar = await c.QueryAsync<(string Ay, double Ciro, double Kar, long Fis)>("SELECT strftime('%Y-%m', Tarih), TOTAL(CASE WHEN Tur=1 THEN Toplam ELSE -Toplam END),\n       TOTAL(CASE WHEN Tur=1 THEN 1 ELSE -1 END * (Toplam - MaliyetToplam)), COUNT(CASE WHEN Tur=1 THEN 1 END)\nFROM Satis WHERE Durum=1 AND Tarih>=@bas GROUP BY 1", new { bas });
            var dict = satirlar.ToDictionary(x => x.Ay);
            // Walks all 12 months from oldest to newest using the same "yyyy-MM" key that
            // `strftime` produces. A month with no receipts is filled with zeros instead of being
            // dropped.
            return new
            {
                aylar = Enumerable.Range(0, 12).Select(i => bas.AddMonths(i).ToString("yyyy-MM")).Select(ay => dict.TryGetValue(ay, out var x) ? new { ay, ciro = Math.Round(x.Ciro, 2), kar = Math.Round(x.Kar, 2), fis = x.Fis } : new { ay, ciro = 0d, kar = 0d, fis = 0L })
            };
        });
    }

    private static object OzetSatiri(SatisOzetSatiri s) => new
    {
        s.Miktar,
        Tutar = Hesap.Yuvarla(s.Tutar),
        Kar = Hesap.Yuvarla(s.Kar)
    };
    private Task<object> OluStok(JsonObject v)
    {
        // A missing or non-positive day count becomes 30, and any value is then clamped to 7–365.
        // For example, 0 gives 30, 3 gives 7 and 1000 gives 365.
        var gun = (int)Math.Clamp(Sayi(v["gun"]) is > 0 and var g ? g : 30, 7, 365);
        var sinir = DateTime.Today.AddDays(-gun);
        return _baglam.Vt.Oku<object>(async c =>
        {
            // Lists active, stock-tracked products with positive stock and no completed sale since
            // `sinir`. A product must also have been created before `sinir`, so new items are not
            // flagged. `SonSatis` is the latest completed sale at any time, or null if the product
            // never sold. Rows are ordered by tied-up value (stock × cost) from highest down, and
            // only the top 300 are kept.
            var satirlar = (await c.QueryAsync<OluStokSatiri>("SELECT u.Id, u.Ad, u.Barkod, br.Ad AS Birim, u.Stok, CASE WHEN u.OrtalamaMaliyet>0 THEN u.OrtalamaMaliyet ELSE u.AlisFiyati END AS Maliyet,\n       u.SatisFiyati1,\n       (SELECT MAX(s.Tarih) FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId WHERE ss.UrunId=u.Id AND s.Durum=1 AND s.Tur=1) AS SonSatis\nFROM Urun u LEFT JOIN Tanim br ON br.Id=u.BirimId\nWHERE u.Silindi=0 AND u.Aktif=1 AND u.StokTakibi=1 AND u.Stok>0\n  AND NOT EXISTS (SELECT 1 FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId WHERE ss.UrunId=u.Id AND s.Durum=1 AND s.Tur=1 AND s.Tarih>=@sinir)\n  AND u.OlusturmaTarihi < @sinir\nORDER BY u.Stok * (CASE WHEN u.OrtalamaMaliyet>0 THEN u.OrtalamaMaliyet ELSE u.AlisFiyati END) DESC LIMIT 300", new { sinir })).ToList();
            return new
            {
                gun,
                sayi = satirlar.Count,
                bagliToplam = satirlar.Sum(x => x.Stok * x.Maliyet),
                sonuclar = satirlar.Select(x => new
                {
                    x.Id,
                    x.Ad,
                    x.Barkod,
                    x.Birim,
                    x.Stok,
                    x.Maliyet,
                    Bedel = Hesap.Yuvarla(x.Stok * x.Maliyet),
                    x.SatisFiyati1,
                    SonSatis = Z(x.SonSatis)
                })
            };
        });
    }

    private Task<object> DusukKar(JsonObject v)
    {
        // The margin threshold is a percentage that defaults to 10 and is clamped to 0–100.
        var esik = Math.Clamp(Para(v["esik"]) ?? 10, 0, 100);
        var otuz = DateTime.Today.AddDays(-30);
        return _baglam.Vt.Oku<object>(async c => new
        {
            esik,
            sonuclar = (await c.QueryAsync<KarSatiri>("SELECT u.Id, u.Ad, u.Barkod, CASE WHEN u.OrtalamaMaliyet>0 THEN u.OrtalamaMaliyet ELSE u.AlisFiyati END AS Maliyet,\n       u.SatisFiyati1, COALESCE((SELECT SUM(ss.Miktar) FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId\n         WHERE ss.UrunId=u.Id AND s.Durum=1 AND s.Tur=1 AND s.Tarih>=@otuz),0) AS Satis30\nFROM Urun u WHERE u.Silindi=0 AND u.Aktif=1 AND u.SatisFiyati1 > 0", new { otuz })).Select(u => new
            {
                id = u.Id,
                ad = u.Ad,
                barkod = u.Barkod,
                maliyet = u.Maliyet,
                fiyat = u.SatisFiyati1,
                karOran = Math.Round(((u.SatisFiyati1 - u.Maliyet) / u.SatisFiyati1) * 100m, 1),
                karTutar = Hesap.Yuvarla(u.SatisFiyati1 - u.Maliyet),
                satis30 = u.Satis30
            }).Where(x => x.karOran < esik).OrderBy(x => x.karOran)
        });
    }
}
