/*
 * Serves requests from the owner's phone for goods receipt, stock count, waste, a reorder list and
 * a per-cashier activity report. Each write handler first passes the phone's permission flag to
 * the izin callback, then validates and normalizes the JSON payload. It then runs a service call
 * inside TelefonAdina, which receives the device, the required Yetki and a till id (0 unless a
 * cash purchase names one). Read handlers query through _baglam.Vt.Oku and return anonymous
 * objects for the phone. Aralik turns the optional day fields into the inclusive window used by
 * the cashier report.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Servisler;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>Patron istekleri: iş mantığı ana sunucunun servisleriyle AYNI.</summary>
public sealed partial class PatronIstekleri : IDisposable
{
    // ========================================================================
    //  MAL KABUL
    // ========================================================================
    private async Task<object> MalKabul(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        // The permission check comes before any payload parsing, so a phone without the stock flag
        // is stopped before any database reads.
        izin(tel.Yetkiler.Stok, "mal kabulü");
        var satirlar = v["satirlar"] as JsonArray;
        // The 1..500 bound counts raw array entries; entries that are not JSON objects are dropped
        // later by OfType.
        if (satirlar == null || satirlar.Count == 0) throw new IslemHatasi("Belgede ürün yok.");
        if (satirlar.Count > 500) throw new IslemHatasi("Bir belgede en fazla 500 kalem olabilir.");

        // A missing or unreadable flag defaults to true, so purchase prices are updated unless the
        // phone explicitly sends false.
        bool alisGuncelle = Mantik(v["alis_guncelle"]) ?? true;
        var kalemler = new List<AlisSatirKayit>();
        foreach (var r in satirlar.OfType<JsonObject>())
        {
            int urunId = (int)Sayi(r["urun_id"]);
            decimal miktar = Para(r["miktar"]) ?? 0;
            if (urunId <= 0) throw new IslemHatasi("Belgedeki bir ürün seçilmemiş.");
            // Quantity must fall in (0, 1,000,000]; a missing quantity becomes 0 and is rejected
            // here.
            if (miktar <= 0 || miktar > 1_000_000) throw new IslemHatasi("Miktarlar sıfırdan büyük olmalı.");
            // KDV her zaman ürün kartındaki orandır — telefon değiştiremez (patronun hesabı!).
            var kdvOran = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<decimal?>(
                "SELECT KdvOrani FROM Urun WHERE Id=@urunId AND Silindi=0", new { urunId }));
            // A null rate means no undeleted product row matched, which covers both unknown and
            // soft-deleted ids.
            if (kdvOran == null) throw new IslemHatasi("Belgedeki bir ürün bulunamadı (silinmiş olabilir).");
            decimal? satis = Fiyat(r["satis"], "Satış fiyatı");
            // Only a positive new sale price needs the price permission; 0 or a missing value
            // leaves the sale price untouched (YeniSatisFiyati stays null).
            if (satis is > 0) izin(tel.Yetkiler.Fiyat, "fiyat değiştirme");
            // A missing purchase price is stored as 0 rather than rejected.
            decimal alis = Fiyat(r["alis"], "Alış fiyatı") ?? 0;
            kalemler.Add(new AlisSatirKayit
            {
                UrunId = urunId, Miktar = miktar,
                BirimFiyat = alis, KdvOrani = kdvOran.Value,
                YeniSatisFiyati = satis is > 0 ? Hesap.Yuvarla(satis.Value) : null,
                AlisFiyatiniGuncelle = alisGuncelle,
            });
        }
        // Ödeme yöntemi sayı olarak değil adıyla gelir.
        OdemeTipi odeme = v["odeme"]?.ToString() switch
        {
            "kart" => OdemeTipi.Kart, "havale" => OdemeTipi.Havale,
            "veresiye" => OdemeTipi.Veresiye, _ => OdemeTipi.Nakit,
        };
        // kasaId stays 0 for card, transfer and credit purchases; only cash needs a till to pay
        // from.
        int kasaId = 0;
        if (odeme == OdemeTipi.Nakit)
        {
            kasaId = (int)Sayi(v["kasa_id"]);
            if (kasaId <= 0) throw new IslemHatasi("Nakit ödendiyse hangi kasadan ödendiğini seçin.");
            // The till id is confirmed to exist before saving, so a cash purchase cannot point at
            // a missing till.
            if (await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Kasa WHERE Id=@kasaId", new { kasaId })) == 0)
                throw new IslemHatasi("Kasa bulunamadı.");
        }
        // Zero or negative supplier ids are treated as no supplier.
        int? tedarikciId = Sayi(v["tedarikci_id"]) is > 0 and var td ? (int)td : null;
        string? aciklama = Kisalt(v["aciklama"]?.ToString(), 200);
        var kayit = new AlisKayit
        {
            TedarikciId = tedarikciId,
            BelgeNo = Kisalt(v["belge_no"]?.ToString(), 40) is { Length: > 0 } bn ? bn : null,
            OdemeTipi = odeme,
            // Patronun kaydı olduğu açıklama sütunundan belli.
            Aciklama = "Patron telefonundan (" + cihaz + ")" + (aciklama.Length > 0 ? " · " + aciklama : ""),
            Satirlar = kalemler,
        };
        // KASİYER İÇİN BÖYLE GİRMEK YASAK — cihaz kaydında yetkisi yoksa red.
        int id = await TelefonAdina(cihaz, Yetki.UrunGirisi,
            () => new AlisServisi(_baglam).Kaydet(kayit), kasaId);
        // The total is read back from the saved row, so the reply shows the value the purchase
        // service computed rather than a sum made here.
        decimal toplam = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<decimal>(
            "SELECT Toplam FROM Alis WHERE Id=@id", new { id }));
        return new
        {
            mal_kabul_id = id,
            toplam,
            ozet = $"{kalemler.Count} kalem, toplam {Metin.ParaTl(toplam)} mal kabulü kaydedildi; stoklar güncellendi.",
        };
    }

    // ========================================================================
    //  SAYIM
    // ========================================================================
    /// <summary>
    /// Telefonda sayım yapıldı: satırları mevcut sayım sihirbazının AYNI metoduna (SayimUygula) veriyoruz.
    /// </summary>
    private async Task<object> Sayim(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        // Uses the same stock flag as goods receipt, with a different label for the refusal.
        izin(tel.Yetkiler.Stok, "stok sayımı");
        var satirlar = v["satirlar"] as JsonArray;
        if (satirlar == null || satirlar.Count == 0) throw new IslemHatasi("Sayılan ürün yok.");
        if (satirlar.Count > 3000) throw new IslemHatasi("Bir seferde en fazla 3000 ürün gönderilebilir.");
        // A missing count becomes -1 so the check below rejects it; an explicit 0 is a valid count
        // meaning none on the shelf.
        var liste = satirlar.OfType<JsonObject>().Select(r => new SayimSatir
        {
            UrunId = (int)Sayi(r["urun_id"]),
            Sayilan = Para(r["sayilan"]) ?? -1,
        }).ToList();
        if (liste.Any(x => x.UrunId <= 0 || x.Sayilan < 0)) throw new IslemHatasi("Sayılan miktarlar sıfır ya da daha büyük olmalı.");
        // Note text is cut to 100 characters before being appended to the device label.
        string? aciklama = Kisalt(v["aciklama"]?.ToString(), 100);
        // KASİYER İÇİN YASAK — cihaz kaydında yetkisi yoksa red.
        int duzeltilen = await TelefonAdina(cihaz, Yetki.StokSayim,
            () => new UrunServisi(_baglam).SayimUygula(liste,
                "Telefonla sayım (" + cihaz + ")" + (aciklama.Length > 0 ? " · " + aciklama : "")), 0);
        // duzeltilen is the number of products SayimUygula changed; 0 means every counted quantity
        // already matched stock.
        return new
        {
            duzeltilen,
            ozet = duzeltilen == 0 ? "Sayım uygulandı; hiçbir üründe fark yoktu." : $"Sayım uygulandı: {duzeltilen} ürünün stoğu düzeltildi.",
        };
    }

    // ========================================================================
    //  FİRE
    // ========================================================================
    /// <summary>
    /// Fire: çöpe giden mal stoktan düşülür; hareket türü "Fire".
    /// </summary>
    private async Task<object> Fire(JsonObject v, string cihaz, TelefonKaydi tel, Action<bool, string> izin)
    {
        izin(tel.Yetkiler.Stok, "fire girme");
        // The product id is passed on as sent; existence is not checked in this method.
        int id = (int)Sayi(v["urun_id"]);
        decimal miktar = Para(v["miktar"]) ?? 0;
        // Same (0, 1,000,000] range as goods receipt; a missing quantity becomes 0 and fails.
        if (miktar <= 0 || miktar > 1_000_000) throw new IslemHatasi("Fire miktarını girin.");
        string neden = Kisalt(v["aciklama"]?.ToString(), 100);
        // One service instance is used for both the deduction and the reload, so the reply
        // reflects stock after the waste was written.
        var us = new UrunServisi(_baglam);
        // KASİYER İÇİN YASAK — cihaz kaydında yetkisi yoksa red.
        await TelefonAdina(cihaz, Yetki.StokSayim, async () => { await us.StokDuzelt(id, miktar,
            StokHareketTur.Fire, "Fire (" + cihaz + ")" + (neden.Length > 0 ? " · " + neden : "")); return true; }, 0);
        // The product is reloaded to report its new stock; if it is not found, stock and name come
        // back null and the unit falls back to "adet".
        var u = await us.Getir(id);
        return new
        {
            stok = u?.Stok,
            ozet = $"{u?.Ad}: {Metin.Miktar(miktar)} {u?.BirimAdi?.ToLower(Metin.Tr) ?? "adet"} fire düşüldü.",
        };
    }

    // ========================================================================
    //  EKSİK / SİPARİŞ LİSTESİ — tedarikçiye göre gruplu.
    // ========================================================================
    private Task<object> Siparis() => _baglam.Vt.Oku<object>(async c =>
    {
        // The 30-day window starts at midnight, 30 days before today.
        var bas30 = DateTime.Today.AddDays(-30);
        // Lists active, stock-tracked, undeleted products that are out of stock or at/below a
        // positive minimum. For example, stock 2 with minimum 5 is listed, while stock 3 with
        // minimum 0 is not. Satis30 is net sales in the window, completed receipts only: Tur=1
        // adds, any other Tur subtracts. The phone number uses Telefon1 unless it is empty, then
        // Telefon2.
        var satirlar = (await c.QueryAsync<SiparisSatiri>(
            "SELECT u.Id, u.Ad, u.Barkod, br.Ad AS Birim, u.Stok, u.AsgariStok, u.AlisFiyati, u.TedarikciId, ca.Ad AS Tedarikci,\n" +
            "       COALESCE(NULLIF(ca.Telefon1,''), ca.Telefon2) AS Telefon,\n" +
            "       (SELECT COALESCE(SUM(CASE WHEN s.Tur=1 THEN ss.Miktar ELSE -ss.Miktar END),0) FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId\n" +
            "        WHERE ss.UrunId=u.Id AND s.Durum=1 AND s.Tarih>=@otuz) AS Satis30\n" +
            "FROM Urun u LEFT JOIN Tanim br ON br.Id=u.BirimId LEFT JOIN Cari ca ON ca.Id=u.TedarikciId\n" +
            "WHERE u.Silindi=0 AND u.Aktif=1 AND u.StokTakibi=1 AND (u.Stok<=0 OR (u.AsgariStok>0 AND u.Stok<=u.AsgariStok))\n" +
            "ORDER BY ca.Ad, u.Ad LIMIT 1000", new { otuz = bas30 })).ToList();
        // Products with no supplier fall into group 0. Net sales are clamped at 0 so returns
        // cannot show negative demand. OrderBy is stable, so group 0 moves to the end while named
        // suppliers keep the SQL name order.
        var gruplar = satirlar.GroupBy(u => u.TedarikciId ?? 0)
            .Select(g => new
            {
                id = g.Key, ad = g.First().Tedarikci ?? "Tedarikçisi belirtilmemiş",
                telefon = g.First().Telefon,
                urunler = g.Select(u => new
                {
                    urun_id = u.Id, ad = u.Ad, barkod = u.Barkod, birim = u.Birim,
                    stok = u.Stok, asgari = u.AsgariStok, alis = u.AlisFiyati,
                    satis_30gun = Math.Max(0, u.Satis30),
                    onerilen = SiparisMiktari(u),
                }),
            })
            .OrderBy(g => g.id == 0 ? 1 : 0);
        // urun_sayisi counts product rows before grouping, at most 1000 because of the LIMIT.
        return new { urun_sayisi = satirlar.Count, gruplar };
    });

    // ========================================================================
    //  KASİYER NE YAPTI? — patron telefonundan: gün aralığı + kasiyer seçimi →
    //  vardiya çizelgesi (giriş→çıkış), fiş özeti, iptal/iade, dikkat çeken anlar.
    // ========================================================================
    /// <summary>Tarih aralığı; bitiş başlangıçtan önceyse yer değiştirir; bir yıl üstü red.</summary>
    private static (DateTime bas, DateTime son) Aralik(JsonObject v, int varsayilanGun = 0)
    {
        // With varsayilanGun 0, both ends default to today, giving a single-day window.
        var bas = Gun(v["bas"]) ?? DateTime.Today.AddDays(-varsayilanGun);
        var bit = Gun(v["bit"]) ?? DateTime.Today;
        // Reversed inputs are swapped instead of rejected.
        if (bit < bas) (bas, bit) = (bit, bas);
        // The limit is checked before the end is extended, so a difference of exactly 366 days
        // still passes.
        if ((bit - bas).TotalDays > 366) throw new IslemHatasi("En fazla bir yıllık dönem seçilebilir.");
        // The end moves to the last second of its day. For example, if bas is day D and bit is day
        // D+3, both at midnight, the window runs from D 00:00:00 to D+3 23:59:59, so BETWEEN
        // includes the whole final day.
        return (bas, bit.AddDays(1).AddSeconds(-1));
    }

    /// <summary>
    /// Patron ekranı için kasiyer listesi (id, ad, aktif) ya da bir kasiyerin dönem özeti.
    /// </summary>
    private async Task<object> Kasiyer(JsonObject v, TelefonKaydi tel, Action<bool, string> izin)
    {
        izin(tel.Yetkiler.Personel, "personel bilgilerini görme");
        // An id of 0 or less (including a missing id) switches the request to listing users
        // instead of a report.
        long id = Sayi(v["id"]);
        // Lists undeleted users, active ones first, each group sorted by name.
        if (id <= 0) return new
        {
            kasiyerler = (await _baglam.Vt.Oku(async c => (await c.QueryAsync<(long Id, string AdSoyad, bool Aktif)>(
                "SELECT Id, AdSoyad, Aktif FROM Kullanici WHERE Silindi=0 ORDER BY Aktif DESC, AdSoyad")).ToList()))
                .Select(k => new { id = k.Id, ad = k.AdSoyad, aktif = k.Aktif }),
        };
        var (bas, son) = Aralik(v);
        return await _baglam.Vt.Oku<object>(async c =>
        {
            // An unknown id is rejected before any totals are computed.
            string ad = await c.ExecuteScalarAsync<string>("SELECT AdSoyad FROM Kullanici WHERE Id=@id", new { id })
                ?? throw new IslemHatasi("Kullanıcı bulunamadı.");
            // Only completed receipts (Durum=1) by this user count: Tur=1 gives receipt count,
            // turnover and discounts, and Tur=2 gives returns.
            var fisler = await c.QuerySingleAsync<KisiToplami>(
                "SELECT COUNT(CASE WHEN Tur=1 THEN 1 END) AS Fis, COALESCE(SUM(CASE WHEN Tur=1 THEN Toplam END),0) AS Ciro,\n" +
                "       COALESCE(SUM(CASE WHEN Tur=2 THEN Toplam END),0) AS Iade, COUNT(CASE WHEN Tur=2 THEN 1 END) AS IadeFis,\n" +
                "       COALESCE(SUM(CASE WHEN Tur=1 THEN IskontoTutari END),0) AS Iskonto, COUNT(CASE WHEN Tur=1 AND IskontoTutari>0 THEN 1 END) AS IndirimliFis\n" +
                "FROM Satis WHERE Durum=1 AND KullaniciId=@id AND Tarih BETWEEN @bas AND @son", new { id, bas, son });
            // Cancellations are attributed to the user who cancelled, by cancel time, not to the
            // original seller.
            var iptal = await c.QuerySingleAsync<KisiToplami>(
                "SELECT COUNT(*) AS IptalAdet, COALESCE(SUM(Toplam),0) AS IptalTutar FROM Satis WHERE Durum=2 AND IptalEdenId=@id AND IptalTarihi BETWEEN @bas AND @son", new { id, bas, son });
            // Logs are ordered by Id, which the shift pairing below relies on to walk events in
            // insertion order.
            var loglar = (await c.QueryAsync<LogKaydi>(
                "SELECT l.Id, l.Tarih, l.Islem, l.Detay, l.KasaId, ka.Ad AS Kasa FROM IslemLogu l LEFT JOIN Kasa ka ON ka.Id=l.KasaId\n" +
                "WHERE l.KullaniciId=@id AND l.Tarih BETWEEN @bas AND @son ORDER BY l.Id", new { id, bas, son })).ToList();

            // VARDİYALAR: oturum açıp kapatma kayıt düzeninden çift satır üretilir.
            var vardiyalar = new List<object>();
            // Shifts are paired separately per till, so logins on different tills do not close
            // each other.
            foreach (var g in loglar.Where(x => x.Islem is "Giriş" or "Çıkış").GroupBy(x => x.KasaId))
            {
                DateTime? acik = null;
                foreach (var o in g)
                {
                    // A second login while one is open closes the earlier shift with no exit, and
                    // an exit with no open login is ignored. For example, logins at 9:00 and 13:00
                    // followed by an exit at 17:00 give (9:00, none) and (13:00, 17:00).
                    if (o.Islem == "Giriş") { if (acik != null) vardiyalar.Add(new { kasa = o.Kasa, giris = Z(acik.Value), cikis = (string?)null }); acik = o.Tarih; }
                    else if (acik != null) { vardiyalar.Add(new { kasa = o.Kasa, giris = Z(acik.Value), cikis = Z(o.Tarih) }); acik = null; }
                }
                // A login with no later exit is reported as a shift with no exit time.
                if (acik != null) vardiyalar.Add(new { kasa = g.First().Kasa, giris = Z(acik.Value), cikis = (string?)null }); // hâlâ açık
            }
            // DİKKAT ÇEKENLER: satışsız çekmece / silinen ürün / iptal / yönetici onayı.
            var dikkat = new HashSet<string> { "Satışsız çekmece açıldı", "Sepetten ürün silindi", "Sepet iptal edildi",
                "Fiş iptal edildi", "İade alındı", "Yönetici onayı" };
            var silinen = loglar.Where(x => x.Islem == "Sepetten ürün silindi").ToList();
            // Returns the user's returns or discounted receipts in the window, plus receipts this
            // user cancelled, newest 100 by Id.
            var fisBasliklari = (await c.QueryAsync<FisBasligi>(
                "SELECT s.Id, s.FisNo, s.Tarih, s.Tur, s.Durum, ka.Ad AS Kasa, k.AdSoyad AS Kullanici, ca.Ad AS Cari, s.AraToplam, s.IskontoTutari, s.Toplam,\n" +
                "       s.MaliyetToplam, s.Nakit, s.Kart, s.Veresiye, s.Havale, s.YemekKarti, s.AlinanPara, s.ParaUstu, s.IptalNedeni, s.IptalTarihi, ie.AdSoyad AS IptalEden,\n" +
                "       (SELECT COUNT(*) FROM SatisSatir x WHERE x.SatisId=s.Id) AS SatirSayisi\n" +
                "FROM Satis s LEFT JOIN Kasa ka ON ka.Id=s.KasaId LEFT JOIN Kullanici k ON k.Id=s.KullaniciId\n" +
                "     LEFT JOIN Cari ca ON ca.Id=s.CariId LEFT JOIN Kullanici ie ON ie.Id=s.IptalEdenId WHERE ((s.KullaniciId=@id AND s.Tarih BETWEEN @bas AND @son AND (s.Tur=2 OR s.IskontoTutari>0))\n" +
                "    OR (s.IptalEdenId=@id AND s.Durum=2 AND s.IptalTarihi BETWEEN @bas AND @son))\nORDER BY s.Id DESC LIMIT 100", new { id, bas, son })).ToList();
            // The average receipt is turnover divided by receipt count, rounded (for example 1000
            // over 8 receipts gives 125); it is 0 when there are no receipts, which avoids
            // dividing by zero. Shifts are listed till by till, so TakeLast(60) keeps the last 60
            // of that per-till order. Notable events are capped at the newest 300.
            return new
            {
                id, ad, bas = bas.ToString("yyyy-MM-dd"), son = son.ToString("yyyy-MM-dd"),
                fis_adedi = fisler.Fis, ciro = fisler.Ciro,
                ortalama_fis = fisler.Fis > 0 ? Hesap.Yuvarla(fisler.Ciro / fisler.Fis) : 0m,
                iade_tutari = fisler.Iade, iade_fisi = fisler.IadeFis,
                iskonto = fisler.Iskonto, indirimli_fis = fisler.IndirimliFis,
                iptal_adet = iptal.IptalAdet, iptal_tutar = iptal.IptalTutar,
                cekmece = loglar.Count(x => x.Islem == "Satışsız çekmece açıldı"),
                silinen_urun = silinen.Count, silinen_tutar = silinen.Sum(LogTutari),
                sepet_iptal = loglar.Count(x => x.Islem == "Sepet iptal edildi"),
                vardiyalar = vardiyalar.TakeLast(60),
                ani = loglar.Where(x => dikkat.Contains(x.Islem)).OrderByDescending(x => x.Id).Take(300)
                    .Select(x => new { zaman = Z(x.Tarih), islem = x.Islem, detay = x.Detay, kasa = x.Kasa }),
                fisler = fisBasliklari.Select(FisOzeti),
            };
        });
    }
}
