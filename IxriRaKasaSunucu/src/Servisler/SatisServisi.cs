/*
 * Records, reads, lists and cancels till sales in SQLite. Kaydet first checks the request without
 * touching the database: lines, licence, permissions, payment split and the discount ceiling. It
 * then runs one write transaction that returns an earlier sale with the same IstemciNo if one
 * exists, checks the customer's credit limit, price and discount rights and stock, assigns a
 * receipt number and time, and inserts the header, lines, stock movements, customer ledger entry
 * and log entries. Offline sales relax several checks, turning missing rights into logged
 * warnings, and keep their own receipt number and time. DetayGetir serves both lookups and the
 * cancellation, which reverses stock and ledger effects and marks the sale cancelled.
 */
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;

using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

/// <summary>
/// Reads run through Vt.Oku. Writes run their body inside Vt.Yaz, which hands a connection and
/// transaction to the body, and every query below passes that pair on.
/// </summary>
public sealed class SatisServisi(SunucuBaglami b) : ServisTabani(b), ISatisServisi
{
    /// <summary>
    /// Shared column list with no WHERE clause, so callers append their own condition. Kar is
    /// Toplam minus MaliyetToplam, SatirSayisi counts the sale's lines, and EBelgeDurum takes the
    /// status of the e-document row with the highest Id. The LEFT JOINs keep a sale even when its
    /// till, user or customer row is gone; the name column is then null. DetayGetir finds the text
    /// "c.Ad AS CariAdi" and replaces it, so that fragment must stay exactly as written.
    /// </summary>
    private const string OzetSecim = @"SELECT s.Id, s.FisNo, s.Tarih, s.Tur, s.Durum, s.KasaId, ka.Ad AS KasaAdi, s.KullaniciId, k.AdSoyad AS KullaniciAdi,
       s.CariId, c.Ad AS CariAdi, s.AraToplam, s.IskontoTutari, s.Toplam, s.KdvToplam, (s.Toplam - s.MaliyetToplam) AS Kar,
       s.Nakit, s.Kart, s.Veresiye, s.Havale, s.YemekKarti, s.AlinanPara, s.ParaUstu, s.OdemeTipi, s.UrunAdedi, s.""Not"",
       s.PosOnayKodu, s.OkcFisNo, s.IptalNedeni,
       (SELECT COUNT(*) FROM SatisSatir x WHERE x.SatisId = s.Id) AS SatirSayisi,
       (SELECT e.Durum FROM EBelge e WHERE e.SatisId = s.Id ORDER BY e.Id DESC LIMIT 1) AS EBelgeDurum
FROM Satis s
LEFT JOIN Kasa ka ON ka.Id = s.KasaId
LEFT JOIN Kullanici k ON k.Id = s.KullaniciId
LEFT JOIN Cari c ON c.Id = s.CariId";

    public Task<SatisSonuc> Kaydet(SatisKayit k) => IzinIadeli(() => KaydetIc(k));

    /// <summary>Çevrimdışı satışın aktarılabilmesi için son tarih (lisans süresinin bittiği an).</summary>
    private static DateTime? LisansBitisi(LisansDurum l) => l switch
    {
        { Iptal: false, Tur: LisansTuru.SuresiDoldu, Bitis: { } b } => b.Date.AddDays(1),
        { Iptal: false, Tur: LisansTuru.DemoBitti } => l.KurulumTarihi.Date.AddDays(15),
        _ => null
    };

    private async Task<SatisSonuc> KaydetIc(SatisKayit k)
    {
        // The session is read once here and captured by the transaction lambda and YetkiDenetle.
        var o = O;
        var ayar = await B.Ayarlar();
        // A null or empty line list is rejected before any other check.
        if (k.Satirlar is not { Count: > 0 }) throw Hata("Satışta ürün yok.");
        // A sale counts as offline only when the client sends CevrimdisiTarih.
        var cevrimdisi = k.CevrimdisiTarih is not null;
        var lisans = await B.Lisans.Durum();
        // Offline dates may be up to 10 minutes ahead of the server clock. When the licence is
        // closed, an offline sale passes only if LisansBitisi yields a cutoff and the sale time is
        // strictly before it. An online sale with a closed licence is always refused.
        if (cevrimdisi)
        {
            if (k.CevrimdisiTarih > DateTime.Now.AddMinutes(10))
                throw Hata($"Çevrimdışı satışın tarihi ({k.CevrimdisiTarih:dd.MM.yyyy HH:mm}) ana kasanın saatinden ileride. Kasanın tarih ve saatini düzeltin.");
            // lisans süresi içinde yapılmış olması koşuluyla eşitlenir
            if (!lisans.SatisAcik && (LisansBitisi(lisans) is not { } son || k.CevrimdisiTarih >= son))
                throw Hata(lisans.Mesaj + "\nBu çevrimdışı satış lisans / deneme süresi bittikten sonra yapılmış; aktarılamaz.");
        }
        else if (!lisans.SatisAcik) throw Hata(lisans.Mesaj);
        if (k.Tur == SatisTur.Iade) YetkiGerekli(Yetki.IadeAlma);
        // Any nonzero credit amount needs the credit-sale right and a customer. A negative amount
        // would still pass here and is rejected just below.
        if (k.Veresiye != 0)
        {
            YetkiGerekli(Yetki.VeresiyeSatis);
            if (k.CariId is null) throw Hata("Veresiye işlem için müşteri seçmelisiniz.");
        }
        if (k.Nakit < 0 || k.Kart < 0 || k.Veresiye < 0 || k.Havale < 0 || k.YemekKarti < 0) throw Hata("Ödeme tutarları negatif olamaz.");

        decimal iskonto = 0, araToplam = 0, toplam = 0, kdv = 0, paraUstu = 0;
        OdemeTipi odemeTipi;
        decimal adet = 0;
        foreach (var p in k.Satirlar)
        {
            // Each line's discount is clamped to between 0 and its gross amount, then written back
            // into the line, so the SatisSatir insert stores the clamped value. For example, 3 ×
            // 4.50 gives a gross of 13.50; a discount of 20 becomes 13.50 with a net of 0, and a
            // discount of -1 becomes 0.
            if (p.Miktar <= 0) throw Hata($"\"{p.UrunAdi}\" için miktar sıfırdan büyük olmalı.");
            if (p.BirimFiyat < 0) throw Hata($"\"{p.UrunAdi}\" için fiyat negatif olamaz.");
            var brut = Hesap.Yuvarla(p.Miktar * p.BirimFiyat);
            p.IskontoTutari = Hesap.Yuvarla(Math.Clamp(p.IskontoTutari, 0m, brut));
            var net = brut - p.IskontoTutari;
            araToplam += brut;
            toplam += net;
            // VAT is worked out from each line's net amount and summed. adet adds up raw
            // quantities, so weighed items add fractional amounts.
            kdv += Hesap.KdvTutari(net, p.KdvOrani);
            adet += p.Miktar;
        }
        // The total discount is gross minus net. Its percentage is checked only online, with 0.01
        // points of slack. For example, a gross of 200 and a net of 170 give 15%, which passes
        // against a 15% maximum because the limit is 15.01.
        iskonto = araToplam - toplam;
        if (!cevrimdisi && araToplam > 0 && iskonto / araToplam * 100m > ayar.Satis.MaksimumIndirimYuzdesi + 0.01m)
            throw Hata($"İndirim oranı izin verilen en yüksek değeri (%{ayar.Satis.MaksimumIndirimYuzdesi:N0}) aşıyor.");
        var odenen = k.Nakit + k.Kart + k.Veresiye + k.Havale + k.YemekKarti;
        // The payment parts must add up to the computed total within one cent. For example, 50
        // cash plus 20.005 card against a total of 70 passes.
        if (Math.Abs(odenen - toplam) > 0.01m)
            throw Hata($"Ödeme toplamı ({Metin.Para(odenen)}) satış tutarı ({Metin.Para(toplam)}) ile uyuşmuyor.");
        // Change comes only from cash. If 100 is received against 85.50 in cash, the change is
        // 14.50; if the amount received does not exceed the cash part, the change is 0.
        paraUstu = k.AlinanPara > k.Nakit ? Hesap.Yuvarla(k.AlinanPara - k.Nakit) : 0m;
        var tipler = new List<OdemeTipi>();
        if (k.Nakit > 0) tipler.Add(OdemeTipi.Nakit);
        if (k.Kart > 0) tipler.Add(OdemeTipi.Kart);
        if (k.Veresiye > 0) tipler.Add(OdemeTipi.Veresiye);
        if (k.Havale > 0) tipler.Add(OdemeTipi.Havale);
        if (k.YemekKarti > 0) tipler.Add(OdemeTipi.YemekKarti);
        // With no positive payment part, which only happens when the total is zero, the type is
        // Nakit. One positive part gives that part's type; for example, Nakit 50 plus Kart 20
        // gives Karma.
        odemeTipi = tipler.Count switch
        {
            0 => OdemeTipi.Nakit,
            1 => tipler[0],
            _ => OdemeTipi.Karma
        };

        return await Vt.Yaz(async (c, t) =>
        {
            // Offline, the rule uses the session user's stored flags: Yonetici, or every bit of y.
            // A missing right only adds a warning. Online, o.Yetkili decides, and a failure throws
            // YetkiHatasi, which ends the write.
            void YetkiDenetle(Core.Modeller.Yetki y, string ne, ref List<string> a)
            {
                if (cevrimdisi ? o.Yetkiler.HasFlag(Core.Modeller.Yetki.Yonetici) || (o.Yetkiler & y) == y : o.Yetkili(y)) return;
                if (cevrimdisi) a.Add($"{ne} (yetkisiz, çevrimdışı satış)");
                else throw new YetkiHatasi($"{ne}: bunun için \"{SabitMetinler.Ad(y)}\" yetkisi ya da yetkili onayı gerekir.");
            }
            // Warnings collected here are logged at the end under the final receipt number.
            var uyarilar = new List<string>();

            // 0) yeniden gönderim yinelenmesin: aynı IstemciNo'lu satış zaten varsa onu döndür
            if (await c.QuerySingleOrDefaultAsync<SatisSonuc>(
                    "SELECT Id, FisNo, Tarih, Toplam, ParaUstu FROM Satis WHERE IstemciNo=@IstemciNo",
                    new { k.IstemciNo }, t) is { } ayni) return ayni;

            // 1) cari + kredi limiti
            Cari? cari = null;
            // Any sale that names a customer fails if that customer does not exist or is deleted,
            // even when nothing is paid on credit.
            if (k.CariId is { } cid)
            {
                cari = await c.QuerySingleOrDefaultAsync<Cari>("SELECT * FROM Cari WHERE Id=@cariId AND Silindi=0", new { cariId = cid }, t)
                    ?? throw Hata("Seçilen müşteri bulunamadı.");
                // The limit applies only to credit sales (not returns), only when the setting is
                // on, and only when the limit is positive, so a limit of 0 means unlimited. With a
                // limit of 1000 and a balance of 900, a credit amount of 150 fails, while exactly
                // 100 passes.
                if (k.Veresiye > 0 && k.Tur == SatisTur.Satis && ayar.Satis.VeresiyeLimitKontrol && cari.KrediLimiti > 0)
                {
                    var bakiye = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Borc-Alacak),0) FROM CariHareket WHERE CariId=@cariId", new { cariId = cid }, t);
                    if (bakiye + k.Veresiye > cari.KrediLimiti)
                        throw Hata($"{cari.Ad} için kredi limiti aşılıyor.\nLimit: {Metin.ParaTl(cari.KrediLimiti)}  •  Mevcut borç: {Metin.ParaTl(bakiye)}");
                }
            }

            // 2) ürünleri al + indirim/fiyat yetki kontrolü
            var urunler = new Dictionary<int, Urun>();
            // Each distinct product is loaded once. Ids that no longer exist are simply left out
            // of the dictionary, and their lines later skip the price check, stock movement and
            // cost.
            foreach (var uid in k.Satirlar.Where(s => s.UrunId is not null).Select(s => s.UrunId!.Value).Distinct())
            {
                var u = await c.QuerySingleOrDefaultAsync<Urun>(
                    "SELECT Id, Ad, Barkod, Stok, StokTakibi, AlisFiyati, OrtalamaMaliyet, SatisFiyati1, SatisFiyati2, SatisFiyati3, Tartili, TeraziKodu, GuncellemeTarihi\nFROM Urun WHERE Id=@id",
                    new { id = uid }, t);
                if (u is not null) urunler[uid] = u;
            }

            if (k.Tur == SatisTur.Satis && iskonto > 0)
            {
                // Discount up to the customer's standing rate needs no right. azami is the gross
                // total times min(rate, 100)/100; a gross of 200 at 5% gives 10. Then 10.01 passes
                // because of the slack, and 10.02 needs SatisIndirim.
                var azami = cari is { IskontoOrani: > 0 } ? Hesap.Yuvarla(araToplam * Math.Min(cari.IskontoOrani, 100m) / 100m) : 0m;
                if (iskonto > azami + 0.01m)
                    YetkiDenetle(Yetki.SatisIndirim, $"Satışta {Metin.ParaTl(iskonto)} indirim yapılmış", ref uyarilar);
            }
            foreach (var p in k.Satirlar)
            {
                if (p.UrunId is not { } uid || !urunler.TryGetValue(uid, out var u)) continue;
                // A price that matches no rule only raises a warning when the sale is online and
                // the product changed at or after the session start (truncated to seconds).
                // Otherwise the price-change right is checked.
                if (FiyatUygun(u, p, k, ayar.Terazi)) continue;
                // ürün oturum açıldıktan sonra güncellenmişse → sadece uyar, yetki sorma
                if (!cevrimdisi && u.GuncellemeTarihi >= Vt.Saniye(o.Baslangic))
                    uyarilar.Add($"\"{u.Ad}\" {Metin.ParaTl(p.BirimFiyat)} fiyatla satıldı (liste {Metin.ParaTl(u.Fiyat(k.FiyatSeviyesi))}; ürün bu arada güncellenmiş)");
                else YetkiDenetle(Yetki.FiyatDegistirme, $"\"{u.Ad}\" liste fiyatından ({Metin.ParaTl(u.Fiyat(k.FiyatSeviyesi))}) farklı, {Metin.ParaTl(p.BirimFiyat)} fiyatla satılıyor", ref uyarilar);
            }

            // 3) stok denetimi (eksi stoka izin yoksa)
            if (k.Tur == SatisTur.Satis && !ayar.Satis.EksiStokIzin && !cevrimdisi)
                foreach (var g in k.Satirlar.Where(s => s.UrunId is not null).GroupBy(s => s.UrunId!.Value))
                    if (urunler.TryGetValue(g.Key, out var u) && u.StokTakibi)
                    {
                        // Quantities of the same product on several lines are added together
                        // before being compared with stock. The check runs only for online sales
                        // of stock-tracked products, and only when negative stock is not allowed.
                        if (u.Stok < g.Sum(x => x.Miktar)) throw Hata($"\"{u.Ad}\" için yeterli stok yok. Mevcut: {Metin.Miktar(u.Stok)}");
                    }

            // 4) fiş no + tarih (çevrimdışı satış: kasanın verdiği fiş no ve satış zamanıyla kaydedilir)
            var satisKullaniciId = o.KullaniciId;
            string fisNo;
            DateTime tarih;
            if (cevrimdisi)
            {
                // IstemciNo is padded on the right with zeros to at least 6 characters. The
                // default receipt is "C", the till as two digits, and the first 6 characters; a
                // supplied receipt number is used trimmed instead. For example, till 3 and "ab12"
                // give "C03-ab1200".
                var ss = (k.IstemciNo ?? "").PadRight(6, '0');
                fisNo = string.IsNullOrWhiteSpace(k.CevrimdisiFisNo) ? $"C{o.KasaId:00}-{ss[..6]}" : k.CevrimdisiFisNo.Trim();
                // If the receipt number is already taken, the first 4 characters are appended in
                // upper case, giving "C03-ab1200-AB12".
                if (await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Satis WHERE FisNo=@fisNo", new { fisNo }, t) > 0)
                    fisNo += "-" + ss[..4].ToUpperInvariant();
                // A sale time later than the server clock is replaced by the server time, then
                // truncated to seconds.
                tarih = Vt.Saniye(k.CevrimdisiTarih > DateTime.Now ? DateTime.Now : k.CevrimdisiTarih.Value);
                // satışı yapan kullanıcı tanımlı ve etkinse satış ona, değilse eşitleyen kullanıcıya kaydedilir
                if (!string.IsNullOrWhiteSpace(k.CevrimdisiKullanici))
                {
                    // An active, non-deleted user whose name matches without regard to case
                    // receives the sale. Otherwise it stays with the syncing session user and a
                    // warning is recorded.
                    if (await c.ExecuteScalarAsync<long?>("SELECT Id FROM Kullanici WHERE KullaniciAdi=@ad COLLATE NOCASE AND Silindi=0 AND Aktif=1", new { ad = k.CevrimdisiKullanici }, t) is { } kb)
                        satisKullaniciId = (int)kb;
                    else uyarilar.Add($"Satışı yapan kullanıcı ({Kisalt(k.CevrimdisiKullanici, 40)}) bulunamadı ya da pasif; satış eşitleyen kullanıcıya ({o.AdSoyad}) yazıldı");
                }
                // The note is changed on the request object itself, and that text is what the
                // header insert stores.
                k.Not = string.IsNullOrWhiteSpace(k.Not) ? "Ana kasa kapalıyken yapıldı (çevrimdışı satış)" : k.Not + " • çevrimdışı satış";
                // gün sonu alınmış döneme düşen satışın tarihini gün sonundan sonraya taşı
                if (await c.ExecuteScalarAsync<DateTime?>("SELECT MAX(Tarih) FROM GunSonu WHERE KasaId=@KasaId", new { o.KasaId }, t) is { } gunSonu && tarih <= gunSonu)
                {
                    // If the time falls on or before this till's latest day-end, the original time
                    // is kept in the note. The sale then moves to now, or to one second after the
                    // day-end when the clock is not yet past it.
                    k.Not += $" • asıl satış zamanı {tarih:dd.MM.yyyy HH:mm} (gün sonundan sonra aktarıldı)";
                    tarih = Vt.Simdi() > gunSonu ? Vt.Simdi() : gunSonu.AddSeconds(1);
                }
            }
            else
            {
                // The till's counter is incremented and read back inside the same transaction.
                // Till 3 with counter 42 gives "03-000042".
                var no = await c.ExecuteScalarAsync<long>("UPDATE Kasa SET SonFisNo = SonFisNo + 1 WHERE Id=@KasaId; SELECT SonFisNo FROM Kasa WHERE Id=@KasaId;", new { o.KasaId }, t);
                fisNo = $"{o.KasaId:00}-{no:000000}";
                tarih = Vt.Simdi();
            }
            decimal maliyetToplam = 0;
            // Cost is the product's Maliyet times quantity, rounded at insert. Lines without a
            // loaded product add nothing.
            foreach (var p in k.Satirlar) if (p.UrunId is { } uid && urunler.TryGetValue(uid, out var u)) maliyetToplam += u.Maliyet * p.Miktar;

            // A new sale is inserted with status 1. last_insert_rowid gives its Id on this
            // connection.
            var satisId = (int)await c.ExecuteScalarAsync<long>(@"INSERT INTO Satis(FisNo,IstemciNo,Tarih,Tur,Durum,KasaId,KullaniciId,CariId,FiyatSeviyesi,AraToplam,IskontoTutari,Toplam,KdvToplam,MaliyetToplam,
                  Nakit,Kart,Veresiye,Havale,YemekKarti,AlinanPara,ParaUstu,OdemeTipi,UrunAdedi,""Not"",PosOnayKodu,OkcFisNo)
VALUES(@fisNo,@IstemciNo,@tarih,@Tur,1,@KasaId,@KullaniciId,@CariId,@FiyatSeviyesi,@araToplam,@iskonto,@toplam,@kdv,@maliyetToplam,
       @Nakit,@Kart,@Veresiye,@Havale,@YemekKarti,@AlinanPara,@paraUstu,@odemeTipi,@adet,@Not,@PosOnayKodu,@OkcFisNo);
SELECT last_insert_rowid();",
                new
                {
                    fisNo, k.IstemciNo, tarih, Tur = (int)k.Tur, o.KasaId, KullaniciId = satisKullaniciId,
                    k.CariId, k.FiyatSeviyesi, araToplam, iskonto, toplam, kdv, maliyetToplam = Hesap.Yuvarla(maliyetToplam), k.Nakit, k.Kart, k.Veresiye, k.Havale, k.YemekKarti, k.AlinanPara,
                    paraUstu, odemeTipi = (int)odemeTipi, adet, k.Not, k.PosOnayKodu, k.OkcFisNo
                }, t);

            // 5) satırlar + stok
            foreach (var p in k.Satirlar)
            {
                // A line without a product looks up key 0 and leaves u null, so UrunId is stored
                // as null and the cost as 0.
                urunler.TryGetValue(p.UrunId ?? 0, out var u);
                // The amount is rebuilt the same way as in the totals loop, using the discount
                // that was clamped there.
                var satirTutar = Hesap.Yuvarla(p.Miktar * p.BirimFiyat) - p.IskontoTutari;
                await c.ExecuteAsync(@"INSERT INTO SatisSatir(SatisId,UrunId,Barkod,UrunAdi,Birim,Miktar,BirimFiyat,IskontoTutari,Tutar,KdvOrani,MaliyetFiyati)
VALUES(@satisId,@UrunId,@Barkod,@UrunAdi,@Birim,@Miktar,@BirimFiyat,@IskontoTutari,@tutar,@KdvOrani,@maliyet)",
                    new { satisId, UrunId = u?.Id, p.Barkod, p.UrunAdi, p.Birim, p.Miktar, p.BirimFiyat, p.IskontoTutari, tutar = satirTutar, p.KdvOrani, maliyet = u?.Maliyet ?? 0 }, t);
                if (u is not null && u.StokTakibi)
                {
                    // A sale takes stock out and a return puts it back. Each movement carries the
                    // sale Id and receipt number.
                    var delta = k.Tur == SatisTur.Satis ? -p.Miktar : p.Miktar;
                    await UrunServisi.StokHareketiEkle(c, t, u.Id, k.Tur == SatisTur.Satis ? StokHareketTur.Satis : StokHareketTur.SatisIade, delta, p.BirimFiyat, satisId, fisNo, null);
                }
            }
            // 6) veresiye cari hareketi
            if (cari is not null && k.Veresiye > 0)
            {
                // A sale puts the credit amount in Borc and a return puts it in Alacak. The entry
                // is recorded under the session user, not the resolved offline seller.
                var satis = k.Tur == SatisTur.Satis;
                await c.ExecuteAsync(@"INSERT INTO CariHareket(CariId,Tarih,Tur,Borc,Alacak,OdemeTipi,BelgeId,BelgeNo,Aciklama,KullaniciId,KasaId)
VALUES(@CariId,@tarih,@tur,@borc,@alacak,@ot,@satisId,@fisNo,@aciklama,@KullaniciId,@KasaId)",
                    new { k.CariId, tarih, tur = satis ? (int)CariHareketTur.Satis : (int)CariHareketTur.SatisIade, borc = satis ? k.Veresiye : 0, alacak = satis ? 0 : k.Veresiye, ot = (int)OdemeTipi.Veresiye, satisId, fisNo, aciklama = satis ? "Veresiye satış" : "İade (hesaptan düşüldü)", KullaniciId = o.KullaniciId, KasaId = o.KasaId }, t);
            }
            // 7) günlük kayıtları
            if (k.Tur == SatisTur.Iade) await Logla(c, t, "İade alındı", $"{fisNo} — {Metin.ParaTl(toplam)}");
            if (cevrimdisi) await Logla(c, t, "Çevrimdışı satış eşitlendi", $"{fisNo} — {tarih:dd.MM.yyyy HH:mm} — {Metin.ParaTl(toplam)}");
            // Each warning is logged separately, prefixed with the receipt number.
            foreach (var uyari in uyarilar) await Logla(c, t, "Satış denetim uyarısı", $"{fisNo} — {uyari}");
            // A repeated submission returns the stored row from the early IstemciNo query instead
            // of this object.
            return new SatisSonuc { Id = satisId, FisNo = fisNo, Tarih = tarih, Toplam = toplam, ParaUstu = paraUstu };
        });
    }

    /// <summary>
    /// Trims first, then cuts to at most en characters.
    /// </summary>
    private static string Kisalt(string s, int en) => s.Trim().Length <= en ? s.Trim() : s.Trim().Substring(0, en);

    /// <summary>Kasada girilen fiyat anlamlı mı? Liste fiyatlarından biriyle (kuruşa kadar) aynı, iadede liste fiyatını aşmıyor ya da terazi barkodundaki tutarla uyuşuyor.</summary>
    private static bool FiyatUygun(Urun u, SatisSatirKayit s, SatisKayit k, TeraziAyarlari tz)
    {
        // A product whose price at the chosen level is zero or below accepts any price.
        if (u.Fiyat(k.FiyatSeviyesi) <= 0) return true;
        var liste = new[] { u.SatisFiyati1, u.SatisFiyati2, u.SatisFiyati3 }.Where(x => x > 0).ToList();
        // Any positive level counts, not only the chosen one, within one cent.
        if (liste.Any(x => Math.Abs(x - s.BirimFiyat) <= 0.01m)) return true;
        // A return may be priced anywhere up to the highest positive list price.
        if (k.Tur == SatisTur.Iade && s.BirimFiyat <= liste.Max() + 0.01m) return true;
        // If the barcode carries a scale amount, the rounded line gross must equal it within a
        // cent. Otherwise the price is rejected.
        if (TeraziTutari(s.Barkod, u, tz) is { } ts) return Math.Abs(Hesap.Yuvarla(s.Miktar * s.BirimFiyat) - ts) <= 0.01m;
        return false;
    }

    private static decimal? TeraziTutari(string? barkod, Urun u, TeraziAyarlari tz)
    {
        barkod = (barkod ?? "").Trim();
        // Only 13-digit numeric barcodes are read, and only when the scale setting is on and not
        // in weight mode.
        if (!tz.Aktif || tz.DegerAgirlik || barkod.Length != 13 || !barkod.All(char.IsDigit)) return null;
        // The first prefix in the comma list that the barcode starts with is used.
        var onek = tz.Onekler.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault(x => barkod.StartsWith(x));
        if (onek is null) return null;
        var uzun = Math.Clamp(tz.UrunKoduUzunlugu, 4, 6);
        // Amount digits are what remains before the check digit. With prefix "27" and a code
        // length of 5, "2712345012509" gives code 12345 and amount digits "01250", which is 12.50.
        var hane = 12 - onek.Length - uzun;
        if (hane <= 0) return null;
        var kod = int.Parse(barkod.Substring(onek.Length, uzun));
        var urunBarkod = barkod[..(onek.Length + uzun)];
        // The barcode belongs to this product if its prefix plus code equals the product barcode,
        // or if the product is weighed and its scale code equals the code.
        if (u.Barkod != urunBarkod && !(u.Tartili && u.TeraziKodu == kod)) return null;
        return Hesap.Yuvarla(decimal.Parse(barkod.Substring(onek.Length + uzun, hane)) / 100);
    }

    public Task<SatisDetay?> Getir(int id) => Vt.Oku(c => DetayGetir(c, null, "s.Id = @id", new { id }));

    /// <summary>
    /// A null receipt number becomes an empty string, and surrounding spaces are removed before
    /// matching.
    /// </summary>
    public Task<SatisDetay?> FisNoIleGetir(string fisNo) => Vt.Oku(c => DetayGetir(c, null, "s.FisNo = @fisNo", new { fisNo = (fisNo ?? "").Trim() }));

    internal static async Task<SatisDetay?> DetayGetir(SqliteConnection c, SqliteTransaction? t, string kosul, object p)
    {
        // Customer contact and tax columns are added to the shared column list.
        var secim = OzetSecim.Replace("c.Ad AS CariAdi", "c.Ad AS CariAdi, c.Telefon1 AS CariTelefon, c.Adres AS CariAdres, c.VergiNo AS CariVergiNo, c.VergiDairesi AS CariVergiDairesi");
        // kosul is appended after WHERE and its values come from p. No matching row gives null.
        if (await c.QuerySingleOrDefaultAsync<SatisDetay>(secim + "\nWHERE " + kosul, p, t) is not { } d) return null;
        d.Satirlar = (await c.QueryAsync<SatisSatir>("SELECT * FROM SatisSatir WHERE SatisId=@Id ORDER BY Id", new { d.Id }, t)).ToList();
        // The balance covers all of the customer's ledger rows now, not the balance at the time of
        // the sale.
        if (d.CariId is { } cid)
            d.CariBakiye = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Borc-Alacak),0) FROM CariHareket WHERE CariId=@cariId", new { cariId = cid }, t);
        return d;
    }

    public Task<List<SatisOzet>> Liste(SatisFiltre f) => Vt.Oku(async c =>
    {
        // BETWEEN includes both ends of the date range. Only fixed SQL fragments are appended;
        // every value goes in as a parameter.
        var sb = new StringBuilder("s.Tarih BETWEEN @Baslangic AND @Bitis");
        if (f.KasaId != null) sb.Append(" AND s.KasaId=@KasaId");
        if (f.KullaniciId != null) sb.Append(" AND s.KullaniciId=@KullaniciId");
        if (f.CariId != null) sb.Append(" AND s.CariId=@CariId");
        if (f.Tur != null) sb.Append(" AND s.Tur=@Tur");
        // Unless cancelled sales are requested, only rows with status 1 are listed.
        if (!f.IptalleriGoster) sb.Append(" AND s.Durum=1");
        object? p = null;
        if (!string.IsNullOrWhiteSpace(f.Arama))
        {
            // The search matches part of the receipt number, part of a normalised product name, or
            // an exact barcode taken from the trimmed raw text.
            var arama = "%" + Metin.Normal(f.Arama) + "%";
            sb.Append(" AND (s.FisNo LIKE @arama OR EXISTS(SELECT 1 FROM SatisSatir x WHERE x.SatisId=s.Id AND (x.Barkod=@aramaTam OR tr_normal(x.UrunAdi) LIKE @arama)))");
            p = new { f.Baslangic, f.Bitis, f.KasaId, f.KullaniciId, f.CariId, Tur = f.Tur is { } tv ? (int?)tv : null, arama, aramaTam = f.Arama.Trim(), f.Limit };
        }
        // Used when there is no search text; it has the same parameter names as the object above,
        // with a null search pattern. Tur is passed as a nullable int.
        p ??= new { f.Baslangic, f.Bitis, f.KasaId, f.KullaniciId, f.CariId, Tur = f.Tur is { } tv2 ? (int?)tv2 : null, arama = (string?)null, aramaTam = f.Arama?.Trim(), f.Limit };
        return (await c.QueryAsync<SatisOzet>($"{OzetSecim} WHERE {sb} ORDER BY s.Tarih DESC, s.Id DESC LIMIT @Limit", p)).ToList();
    });

    public Task Iptal(int id, string neden) => IzinIadeli(async () => { await IptalIc(id, neden); return true; });

    private Task IptalIc(int id, string neden)
    {
        // A blank reason is rejected before the transaction opens.
        if (string.IsNullOrWhiteSpace(neden)) throw Hata("İptal nedeni yazmalısınız.");
        return Vt.Yaz(async (c, t) =>
        {
            // The detail is read inside the same transaction that reverses it.
            var d = await DetayGetir(c, t, "s.Id = @id", new { id }) ?? throw Hata("Fiş bulunamadı.");
            if (d.Durum == SatisDurum.Iptal) throw Hata("Bu fiş zaten iptal edilmiş.");
            // A sale whose latest e-document is approved or sent cannot be cancelled here.
            if (d.EBelgeDurum is EBelgeDurum.Onaylandi or EBelgeDurum.Gonderildi)
                throw Hata("Bu fiş için e-belge düzenlenmiş. Önce e-belgeyi entegratör panelinden iptal etmelisiniz.");
            foreach (var s in d.Satirlar.Where(k => k.UrunId.HasValue))
            {
                var stokTakibi = await c.ExecuteScalarAsync<bool>("SELECT StokTakibi FROM Urun WHERE Id=@UrunId", new { s.UrunId }, t);
                if (!stokTakibi) continue;
                // Reversing a sale puts the quantity back and reversing a return takes it out.
                // This applies only to products that are stock-tracked now.
                var adet = d.Tur == SatisTur.Satis ? s.Miktar : -s.Miktar;
                await UrunServisi.StokHareketiEkle(c, t, s.UrunId!.Value, StokHareketTur.SatisIptal, adet, s.BirimFiyat, d.Id, d.FisNo, "Fiş iptali: " + neden);
            }
            // Ledger rows whose BelgeId is this sale's Id and whose Tur is one of the two listed
            // codes are deleted, not offset.
            await c.ExecuteAsync("DELETE FROM CariHareket WHERE BelgeId=@Id AND Tur IN (1,2)", new { d.Id }, t);
            // The row is kept, with the cancel status, reason, time and cancelling user stamped on
            // it.
            await c.ExecuteAsync("UPDATE Satis SET Durum=2, IptalNedeni=@neden, IptalTarihi=@T, IptalEdenId=@K WHERE Id=@Id",
                new { neden, T = Vt.Simdi(), K = O.KullaniciId, d.Id }, t);
            await Logla(c, t, "Fiş iptal edildi", $"{d.FisNo} — {Metin.ParaTl(d.Toplam)} — {neden}");
        });
    }

    /// <summary>
    /// Shows the session till's newest sales by Id, cancelled ones included.
    /// </summary>
    public Task<List<SatisOzet>> SonFisler(int adet) => Vt.Oku(async c =>
        (await c.QueryAsync<SatisOzet>(OzetSecim + " WHERE s.KasaId=@KasaId ORDER BY s.Id DESC LIMIT @adet",
            new { KasaId = O.KasaId, adet })).ToList());
}
