/*
 * Publishes live data to the status panel through the central link. Each timer tick runs Tur,
 * which does these steps in order: it checks register connections, prepares the morning summary,
 * and applies the send interval. It then builds a payload from Ozet and from events, and posts it.
 * Events come from three places: in-memory snapshots that registers push through Bildir, new Satis
 * and IslemLogu rows read past the _sonSatis/_sonLog watermarks, and events queued by Olay or
 * SabahOzeti. Failed batches are kept for retry, up to 500 events. While no phone is attached, the
 * watermarks advance and the queues are discarded.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// Durum Paneli'ne canlı veri yayınlar — iki parçadan oluşan tek bir şerit.
///  1) Özet: ciro, fiş, ortalama, nakit/kart, kasa başına o an ne yaptığı, sepetleri dolu olanlar.
///  2) Olaylar: yalnızca YENİ olanlar — iptal, iade, uyarı alan fişler, bağlantı kopup gelmeleri.
///
/// Gönderim sıklığı seçime bağlı: izlenmiyorsa beş dakikada bir, izleniyorsa on saniyede bir.
/// Uyarı oluşursa beklemez — bir iptal panele en geç birkaç saniyede düşsün.
/// </summary>
public sealed class CanliYayinci : IDisposable
{
    // Kasadan bu süre boyunca haber gelmezse çevrimdışı sayılır.
    private static readonly TimeSpan BaglantiSuresi = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Minimum gap between sends while the panel is watched. Ticks come every 5 seconds, so the
    /// send interval can only be a multiple of that.
    /// </summary>
    private static readonly TimeSpan IzlenirkenAralik = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan NormalAralik = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every database read, setting, session list, central-link call and log write in this class
    /// goes through this context.
    /// </summary>
    private Altyapi.SunucuBaglami _baglam;
    public CanliYayinci(Altyapi.SunucuBaglami b) => _baglam = b;

    // Uyarı eşikleri Ayar tablosunda 'patron_uyari' anahtarında saklanır.
    public sealed class UyariAyari
    {
        /// <summary>
        /// Defaults apply when no row is stored or a key is absent. Row deletions and cart
        /// cancellations then warn at any amount, because the minimum is 0.
        /// </summary>
        public bool SatirSil { get; set; } = true;
        public decimal SatirSilEnAz { get; set; }
        public bool SepetIptal { get; set; } = true;
        public decimal SepetIptalEnAz { get; set; }
        /// <summary>
        /// With the default of 0, every return is a warning, because Toplam &gt;= 0 holds for any
        /// non-negative total.
        /// </summary>
        public decimal IadeEnAz { get; set; }
        /// <summary>
        /// Drawer openings warn from this daily count onward. A value of 0 turns drawer warnings
        /// off.
        /// </summary>
        public int CekmeceEsik { get; set; } = 1;
        /// <summary>
        /// A value of 0 or less turns discount warnings off. KayitOlaylari still labels discounted
        /// sales using a 10% threshold in that case.
        /// </summary>
        public int IndirimYuzde { get; set; } = 10;
    }

    /// <summary>
    /// These texts are compared exactly against IslemLogu.Islem, both in the KayitOlaylari switch
    /// and in the drawer-count SQL. A row with different wording produces no event.
    /// </summary>
    public const string CekmeceIslemi = "Satışsız çekmece açıldı";
    public const string SatirSilIslemi = "Sepetten ürün silindi";
    public const string SepetIptalIslemi = "Sepet iptal edildi";

    private UyariAyari _uyari;
    /// <summary>
    /// Lazy cache: only the first call reads the database, and later calls return the stored
    /// object. A missing row, an empty value, a null deserialization or malformed JSON all fall
    /// back to the defaults.
    /// </summary>
    public async Task<UyariAyari> UyariAyarlari()
    {
        if (_uyari != null) return _uyari;
        string j = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>("SELECT Deger FROM Ayar WHERE Anahtar='patron_uyari'"));
        try { _uyari = string.IsNullOrEmpty(j) ? new UyariAyari() : JsonSerializer.Deserialize<UyariAyari>(j) ?? new UyariAyari(); }
        catch (JsonException) { _uyari = new UyariAyari(); }
        return _uyari;
    }
    /// <summary>
    /// Stores the whole object as JSON and then replaces the cache. The next KayitOlaylari pass
    /// uses the new thresholds without reading the row again.
    /// </summary>
    public async Task UyariAyarlariKaydet(UyariAyari a)
    {
        string json = JsonSerializer.Serialize(a);
        await _baglam.Vt.Yaz((conn, tx) => conn.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('patron_uyari',@json)", new { json }, tx));
        _uyari = a;
    }

    /// <summary>
    /// In-memory snapshot of one register. Son is the local time of its last Bildir call. Bagli
    /// holds the state BaglantilariDenetle last reported, so events fire only on transitions. It
    /// starts true, so the first report raises no "connection came" event.
    /// </summary>
    private sealed class KasaAnlik
    {
        public DateTime Son;
        public string Ip, Surum;
        public CanliSepet Sepet = new CanliSepet();
        public bool Bagli = true;
    }
    /// <summary>
    /// Keyed by register id. Entries are added only by Bildir and removed only by Unut.
    /// </summary>
    private readonly ConcurrentDictionary<int, KasaAnlik> _kasalar = new ConcurrentDictionary<int, KasaAnlik>();
    /// <summary>
    /// Events raised between ticks wait here until Tur drains them into the next payload.
    /// </summary>
    private readonly ConcurrentQueue<JsonObject> _kuyruk = new ConcurrentQueue<JsonObject>();
    /// <summary>
    /// Events from a failed send, placed at the head of the next batch. Only Tur touches this list,
    /// and the _calisiyor flag lets only one Tur run at a time.
    /// </summary>
    private readonly List<JsonObject> _gonderilemeyen = new List<JsonObject>();

    /// <summary>
    /// Highest Satis and IslemLogu Id already turned into events. The value -1 means not yet set,
    /// so KayitOlaylari first calls Ilerlet instead of replaying the whole history.
    /// </summary>
    private long _sonSatis = -1, _sonLog = -1;
    private DateTime _sonGonderim = DateTime.MinValue;
    /// <summary>
    /// Forces a send on the next tick regardless of the interval. It is volatile because request
    /// threads set it and the timer callback reads and clears it.
    /// </summary>
    private volatile bool _acil;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so a tick that overlaps a running Tur returns
    /// at once.
    /// </summary>
    private int _calisiyor;
    private Timer _zaman;
    /// <summary>
    /// Time of the last error written to the log. Tur uses it to log failures at most once every 30
    /// minutes.
    /// </summary>
    private DateTime _sonHataLog = DateTime.MinValue;

    /// <summary>
    /// Lets outside code request an immediate send. The send happens at most one 5-second tick
    /// later.
    /// </summary>
    public void Uyandir() => _acil = true;
    /// <summary>
    /// Nothing is sent until this is called. The first tick comes after 10 seconds, then one every
    /// 5 seconds. The Task is discarded, so Tur must catch its own exceptions.
    /// </summary>
    public void Baslat() => _zaman = new Timer(_ => _ = Tur(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5));

    // Kasa ne yaptığını bu isteğin içinde getiriyor — ayrı kanal, ayrı kaza.
    public void Bildir(Altyapi.Oturum o, CanliSepet s, string surum)
    {
        // Creates the entry on the first report. The cart object is replaced, not merged. A null
        // version keeps the last known one.
        var k = _kasalar.GetOrAdd(o.KasaId, _ => new KasaAnlik());
        k.Sepet = s; k.Son = DateTime.Now; k.Ip = o.IpAdresi; k.Surum = surum ?? k.Surum;
    }
    /// <summary>
    /// After removal, BaglantiDurumu falls back to session-based status for this register, and
    /// BaglantilariDenetle no longer watches it.
    /// </summary>
    public void Unut(int kasaId) => _kasalar.TryRemove(kasaId, out _);

    /// <summary>Yazılımdan gelen tek satırlık olay (uygulama açıldı/kapandı, iletim hatası).</summary>
    public void Olay(string kasa, string kullanici, string tur, string metin, decimal? tutar = null, bool uyari = false)
    {
        // Ids start with "o" followed by 12 hex characters of a new GUID. Database-derived events
        // use "s", "l" and "g", so ids from different sources do not collide.
        _kuyruk.Enqueue(OlayNesnesi("o" + Guid.NewGuid().ToString("N")[..12], DateTime.Now, kasa, kullanici, tur, metin, tutar, uyari));
        // Warnings skip the interval check in Tur.
        if (uyari) _acil = true;
    }
    private static JsonObject OlayNesnesi(string id, DateTime zaman, string kasa, string kullanici, string tur, string metin, decimal? tutar, bool uyari)
    {
        // Every event has this shape. The time is local "yyyy-MM-dd HH:mm:ss". The amount is
        // rounded to 2 decimals and sent as a double, or as JSON null when absent.
        return new JsonObject { ["id"] = id, ["zaman"] = zaman.ToString("yyyy-MM-dd HH:mm:ss"),
            ["kasa"] = kasa, ["kullanici"] = kullanici, ["tur"] = tur, ["metin"] = metin,
            ["tutar"] = tutar.HasValue ? (JsonNode)(double)Math.Round(tutar.Value, 2) : null,
            ["uyari"] = uyari };
    }

    private async Task Tur()
    {
        // Exchange returns the old value, so only the tick that changes 0 to 1 continues. The
        // finally block sets it back to 0. A missing central link skips the tick entirely.
        var m = _baglam.Merkez; if (m == null || Interlocked.Exchange(ref _calisiyor, 1) == 1) return;
        try
        {
            // Runs before the phone check so Bagli flags stay current even while nothing is sent.
            // Events it queues during that time are then discarded below.
            await BaglantilariDenetle();
            if (m.TelefonSayisi == 0)
            {
                // Telefon ekleyince tüm geçmiş birden panele dökülmesin diye o ana kadar olanlar atlanıyor.
                await Ilerlet();
                // Drains the queue, clears the retry list and drops the urgent flag. When a phone
                // is added, it therefore starts with a clean slate.
                while (_kuyruk.TryDequeue(out _)) { }
                _gonderilemeyen.Clear(); _acil = false;
                return;
            }
            // Runs only while phones exist. If it queues a summary, it sets _acil, so the summary
            // goes out on this same tick.
            await SabahOzeti();
            // Example: the panel is not watched, the last send was 3 minutes ago and nothing is
            // urgent, so the tick returns. Once 5 minutes have passed, it sends.
            if (!_acil && DateTime.Now - _sonGonderim < (m.Izleniyor ? IzlenirkenAralik : NormalAralik)) return;

            var ozet = await Ozet();
            // Batch order is retried events first, then new database events, then queued events.
            var olaylar = new List<JsonObject>(_gonderilemeyen);
            olaylar.AddRange(await KayitOlaylari());
            while (_kuyruk.TryDequeue(out var o)) olaylar.Add(o);
            // The retry list is cleared after copying, so a failure refills it from olaylar alone
            // and nothing is duplicated.
            _gonderilemeyen.Clear();

            var veri = new JsonObject { ["ozet"] = ozet,
                ["olaylar"] = new JsonArray(olaylar.Select(o => o.DeepClone()).ToArray()) };
            try
            {
                // The whole payload travels as a single form field named "veri" holding the
                // serialized JSON.
                await m.Istek("canli", new Dictionary<string, string> { ["veri"] = veri.ToJsonString() }, kimlik: true);
                // The interval only restarts after the request returns without throwing.
                _sonGonderim = DateTime.Now; _acil = false;
            }
            catch
            {
                // Keeps only the newest 500 events. For example, with 620 pending the oldest 120
                // are dropped. The timestamp and flag still reset, so a failing link is retried at
                // the normal interval rather than every 5 seconds. The rethrow reaches the logging
                // catch.
                _gonderilemeyen.AddRange(olaylar.TakeLast(500));
                _sonGonderim = DateTime.Now; _acil = false;
                throw;
            }
        }
        catch (Exception ex)
        {
            // Hata günlüğe yarım saatte en çok bir kez yazılır.
            if (DateTime.Now - _sonHataLog > TimeSpan.FromMinutes(30)) { _sonHataLog = DateTime.Now; _baglam.Logla("Canlı veri gönderilemedi: " + ex.Message); }
        }
        finally { Interlocked.Exchange(ref _calisiyor, 0); }
    }

    /// <summary>Bağlantısı kopan ya da geri gelen kasalar için olay üretir.</summary>
    private async Task BaglantilariDenetle()
    {
        // If no register has reported since start there is nothing to compare, so the name query
        // is skipped.
        if (_kasalar.IsEmpty) return;
        // Register names are read on every pass. An id missing from the table is labelled "Kasa"
        // on the next line.
        var adlar = await _baglam.Vt.Oku(async c => (await c.QueryAsync<(long Id, string Ad)>("SELECT Id, Ad FROM Kasa")).ToDictionary(x => (int)x.Id, x => x.Ad));
        foreach (var (id, k) in _kasalar)
        {
            string ad = adlar.GetValueOrDefault(id, "Kasa");
            // Example: the last report was 50 seconds ago, which exceeds 45, so the register
            // counts as offline.
            bool canli = DateTime.Now - k.Son < BaglantiSuresi;
            // Going from online to offline raises a warning event, which also sets _acil. A
            // register connecting from a loopback address is still tracked, but it raises no
            // events.
            if (k.Bagli && !canli)
            {
                k.Bagli = false;
                if (!AnaKasaMi(k)) Olay(ad, null, "ag", "Bağlantı koptu — kasa çevrimdışı satışa geçti", null, true);
            }
            else if (!k.Bagli && canli)
            {
                k.Bagli = true;
                // Coming back online is not a warning. The text includes the pending offline sale
                // count from the last cart snapshot.
                if (!AnaKasaMi(k)) Olay(ad, null, "ag", k.Sepet.BekleyenCevrimdisi > 0 ? $"Bağlantı geldi — {k.Sepet.BekleyenCevrimdisi} çevrimdışı satış aktarılıyor" : "Bağlantı geldi", null, false);
            }
        }
    }

    /// <summary>Sabah, dünün cirosu, fiş sayısı, en çok satanı ve geçen haftaya göre farkı.</summary>
    private async Task SabahOzeti()
    {
        var bugun = DateTime.Today;
        // Nothing happens before 07:00. After that, the summary is built once per calendar day.
        if (DateTime.Now.Hour < 7) return;  // sabah değil
        if (await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>("SELECT Deger FROM Ayar WHERE Anahtar='patron_sabah'")) == bugun.ToString("yyyy-MM-dd")) return;
        // The date is stored before the figures are computed. A day with no sales, which returns
        // early below, is still marked as done.
        await _baglam.Vt.Yaz((conn, tx) => conn.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('patron_sabah',@d)", new { d = bugun.ToString("yyyy-MM-dd") }, tx));
        var dun = bugun.AddDays(-1);
        var s = await _baglam.Vt.Oku(async c =>
        {
            // Yesterday's range is half-open, [dun, bugun). The filter is Durum=1 and Tur=1, the
            // same one the live summary uses for sales.
            var ciro = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@dun AND Tarih<@bugun", new { dun, bugun });
            var adet = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@dun AND Tarih<@bugun", new { dun, bugun });
            // The best seller is chosen by summed line amount, not quantity. It is null when
            // yesterday had no lines, and the text then omits it.
            var enCok = await c.ExecuteScalarAsync<string>("SELECT ss.UrunAdi FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId WHERE s.Durum=1 AND s.Tur=1 AND s.Tarih>=@dun AND s.Tarih<@bugun\nGROUP BY ss.UrunAdi ORDER BY SUM(ss.Tutar) DESC LIMIT 1", new { dun, bugun });
            // The comparison day is the single day one week before yesterday, [dun-7, dun-6).
            var hafta = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@a AND Tarih<@b", new { a = dun.AddDays(-7), b = dun.AddDays(-6) });
            return (ciro, adet, enCok, hafta);
        });
        if (s.adet == 0) return;
        // Example: ciro 1200 and hafta 1000 give 20, shown as "%20 fazla". Ciro 800 gives "%20
        // az". The text is omitted when hafta is 0, so there is no division by zero.
        string yon = s.hafta > 0 ? $" · geçen haftaya göre %{Math.Abs(Math.Round((s.ciro - s.hafta) / s.hafta * 100)):0} {(s.ciro >= s.hafta ? "fazla" : "az")}" : "";
        // The id is "g" plus yesterday's date, so repeats share one id. The average divides by
        // s.adet, which the early return guarantees is non-zero.
        var o = OlayNesnesi("g" + dun.ToString("yyyyMMdd"), DateTime.Now, "Tüm kasalar", null, "ozet", $"Dün: {Metin.ParaTl(s.ciro)} ciro, {s.adet} fiş, ortalama {Metin.ParaTl(Hesap.Yuvarla(s.ciro / s.adet))}{yon}" + (s.enCok != null ? " · en çok satan: " + s.enCok : ""), null, false);
        // Extra fields set only here and on day-end events.
        o["bildir"] = true; o["baslik"] = "Günaydın · " + (await _baglam.Ayarlar()).Firma.FirmaAdi;
        _kuyruk.Enqueue(o); _acil = true;
    }

    // ──────────────────── son bakış ────────────────────
    private async Task Ilerlet()
    {
        // Son iki dakikadaki kayıtlar atlanmıyor — bir sonraki turda geliyorlar.
        var sinir = Veri.Vt.Saniye(DateTime.Now.AddMinutes(-2));
        // Takes the larger of the current watermark and the maximum Id among rows older than two
        // minutes. COALESCE yields 0 on an empty table, and Math.Max keeps the watermark from
        // moving backwards.
        var son = await _baglam.Vt.Oku(async c => (
            Math.Max(_sonSatis, await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(Id),0) FROM Satis WHERE Tarih < @sinir", new { sinir })),
            Math.Max(_sonLog, await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(Id),0) FROM IslemLogu WHERE Tarih < @sinir", new { sinir }))));
        _sonSatis = son.Item1; _sonLog = son.Item2;
    }

    /// <summary>Veritabanına düşen yeni satışlar ve işlem kayıtları olaya çevrilir.</summary>
    private async Task<List<JsonObject>> KayitOlaylari()
    {
        // The first call initializes the watermarks before reading anything new.
        if (_sonSatis < 0) await Ilerlet();
        var l = new List<JsonObject>();
        var (satislar, loglar) = await _baglam.Vt.Oku(async c =>
        {
            // At most 300 rows per table per call, in ascending Id order. The watermark advances
            // per row, so a larger backlog drains over later ticks; for example, 700 new sales
            // take three calls.
            var s = (await c.QueryAsync<SatisSatiri>(
                @"SELECT s.Id, s.Tarih, s.Tur, ka.Ad AS Kasa, k.AdSoyad AS Kullanici, s.AraToplam, s.IskontoTutari, s.Toplam, s.Nakit, s.Kart, s.Veresiye,
       (SELECT COUNT(*) FROM SatisSatir ss WHERE ss.SatisId=s.Id) AS SatirSayisi
FROM Satis s LEFT JOIN Kasa ka ON ka.Id=s.KasaId LEFT JOIN Kullanici k ON k.Id=s.KullaniciId
WHERE s.Id > @son ORDER BY s.Id LIMIT 300", new { son = _sonSatis })).ToList();
            var ll = (await c.QueryAsync<LogSatiri>(
                @"SELECT l.Id, l.Tarih, l.Islem, l.Detay, l.KasaId, ka.Ad AS Kasa, l.KullaniciId, k.AdSoyad AS Kullanici
FROM IslemLogu l LEFT JOIN Kasa ka ON ka.Id=l.KasaId LEFT JOIN Kullanici k ON k.Id=l.KullaniciId
WHERE l.Id > @son ORDER BY l.Id LIMIT 300", new { son = _sonLog })).ToList();
            return (s, ll);
        });

        // İndirim oranı eşiği aşan satışlar indirimli satış olarak yazılır ve uyarı sayılır.
        var ua = await UyariAyarlari();
        // Example: IndirimYuzde 15 gives 0.15. A value of 0 still labels sales at 0.10, but the
        // warning rule below then never fires.
        var indirimEsik = (ua.IndirimYuzde > 0 ? ua.IndirimYuzde : 10) / 100m;
        foreach (var i in satislar)
        {
            _sonSatis = Math.Max(_sonSatis, i.Id);
            bool iade = i.Tur == (long)SatisTur.Iade;
            // Example: AraToplam 200 and IskontoTutari 30 give 0.15, shown as "%15 indirimli
            // satış". A zero subtotal gives a ratio of 0.
            decimal iskOran = i.AraToplam > 0 ? i.IskontoTutari / i.AraToplam : 0;
            // Precedence: both card and cash, then card only, then veresiye. Anything else,
            // including all zeros, is labelled cash.
            var tip = i.Kart > 0 && i.Nakit > 0 ? "nakit + kart" : i.Kart > 0 ? "kart" : i.Veresiye > 0 ? "veresiye" : "nakit";
            bool indirimli = iskOran >= indirimEsik;
            var metin = iade ? $"İade · {i.SatirSayisi} ürün"
                             : indirimli ? $"%{Math.Round(iskOran * 100):0} indirimli satış · {i.SatirSayisi} ürün"
                                        : $"Satış · {i.SatirSayisi} ürün";
            // Returns warn when the total reaches IadeEnAz. Discounted sales warn only when
            // discount warnings are turned on.
            bool uyari = iade ? i.Toplam >= ua.IadeEnAz
                              : indirimli && ua.IndirimYuzde > 0;
            // The id "s" plus the sale Id ties the event to its row. satis_id also carries the Id
            // as a number.
            var o = OlayNesnesi("s" + i.Id, i.Tarih, i.Kasa ?? "Kasa", i.Kullanici,
                iade ? "iade" : "satis", metin + " · " + tip, i.Toplam, uyari);
            o["satis_id"] = i.Id;
            l.Add(o);
        }
        foreach (var g in loglar)
        {
            // The watermark advances for every log row, including Islem values the switch does not
            // match. Such rows produce no event and are not revisited.
            _sonLog = Math.Max(_sonLog, g.Id);
            // A log row without a register name is labelled "Ana Kasa", while sales fall back to
            // "Kasa".
            var kasa = g.Kasa ?? "Ana Kasa";
            switch (g.Islem)
            {
                case "Giriş":
                    l.Add(OlayNesnesi("l" + g.Id, g.Tarih, kasa, g.Kullanici, "giris", (g.Kullanici ?? "Kullanıcı") + " giriş yaptı", null, false));
                    break;
                case "Fiş iptal edildi":
                {
                    // Tutar, detaydaki fiş numarasıyla Satis tablosundan bulunur.
                    var p = (g.Detay ?? "").Split(" — ");
                    // Detail segments are split on " — ". The first segment is looked up as FisNo,
                    // and the amount is null when no sale matches. Example: "F12 — x — reason"
                    // gives fis "F12" and the text "Fiş iptali · reason". It is always a warning.
                    decimal? tutar = p.Length == 0 ? null : await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<decimal?>("SELECT Toplam FROM Satis WHERE FisNo=@f", new { f = p[0] }));
                    var o = OlayNesnesi("l" + g.Id, g.Tarih, kasa, g.Kullanici, "iptal", "Fiş iptali" + (p.Length > 2 && p[2].Trim() != "" ? " · " + p[2].Trim() : ""), tutar, true);
                    if (p.Length > 0) o["fis"] = p[0].Trim();
                    l.Add(o);
                    break;
                }
                case "Gün sonu":
                    // Day-end events are built from the GunSonu table, not from the log text
                    // alone.
                    l.Add(await GunSonuOlayi(g, kasa));
                    break;
                case CekmeceIslemi:
                {
                    // Kullanıcının o gün kaçıncı kez satışsız çekmece açtığı sayılır.
                    long sira = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM IslemLogu WHERE Islem=@CekmeceIslemi AND KullaniciId IS @k AND Tarih>=@bugun AND Id<=@Id",
                        new { CekmeceIslemi, k = g.KullaniciId, bugun = g.Tarih.Date, g.Id }));
                    l.Add(OlayNesnesi("l" + g.Id, g.Tarih, kasa, g.Kullanici, "cekmece",
                        sira <= 1 ? CekmeceIslemi : $"{CekmeceIslemi} · bugün {sira}. kez",
                        null, ua.CekmeceEsik > 0 && sira >= ua.CekmeceEsik));
                    break;
                }
                case SatirSilIslemi: case SepetIptalIslemi:
                {
                    // Tutar detayın son parçasından okunur; iki işlemin uyarı eşikleri ayrı ayarlanır.
                    var p = (g.Detay ?? "").Split(" — ");
                    // The amount is the last segment, parsed by Metin.SayiCoz. A single segment or
                    // a failed parse gives 0.
                    decimal para = p.Length > 1 && Metin.SayiCoz(p[^1], out var v) ? v : 0;
                    bool silme = g.Islem == SatirSilIslemi;
                    // Example: "Ekmek — 2 adet — 15,00" gives "Sepetten silindi: Ekmek (2 adet)"
                    // with amount 15. The parenthesized segment appears only when there are at
                    // least three segments.
                    string metin = silme ? "Sepetten silindi: " + p[0] + (p.Length > 2 ? " (" + p[1] + ")" : "") : "Sepet iptal edildi · " + p[0];
                    // Each of the two operations has its own on/off switch and minimum amount.
                    bool uyari = silme ? ua.SatirSil && para >= ua.SatirSilEnAz : ua.SepetIptal && para >= ua.SepetIptalEnAz;
                    l.Add(OlayNesnesi("l" + g.Id, g.Tarih, kasa, g.Kullanici, silme ? "satir_sil" : "sepet_iptal", metin, para, uyari));
                    break;
                }
            }
        }
        return l;
    }

    /// <summary>Gün sonu olayı: son gün sonu kaydından fiş sayısı, satış, sayılan nakit ve kasa farkı.
    /// Bir lira ve üzeri açık uyarı sayılır.</summary>
    private async Task<JsonObject> GunSonuOlayi(LogSatiri g, string kasa)
    {
        // The GunSonu lookup needs a register id. It takes the latest row for that register at or
        // before the log time. Without an id or a row, the event falls back to the log detail.
        GunSonuSatiri z = g.KasaId is long kid
            ? await _baglam.Vt.Oku(c => c.QueryFirstOrDefaultAsync<GunSonuSatiri>(
                    "SELECT ToplamSatis, ToplamIade, Beklenen, Sayilan, FisSayisi " +
                    "FROM GunSonu WHERE KasaId=@kid AND Tarih<=@t ORDER BY Id DESC LIMIT 1",
                    new { kid, t = g.Tarih }))
            : null;
        bool uyari = false;
        string metin;
        if (z == null)
            metin = "Gün sonu alındı" + (string.IsNullOrWhiteSpace(g.Detay) ? "" : " · " + g.Detay);
        else
        {
            // Positive means more cash was counted than expected. Under 0.01 either way counts as
            // "kasa tam".
            decimal fark = z.Sayilan - z.Beklenen;
            string kasaDurumu = Math.Abs(fark) < 0.01m ? "kasa tam"
                : fark < 0 ? "kasa " + Metin.ParaTl(-fark) + " AÇIK" : "kasa " + Metin.ParaTl(fark) + " fazla";
            // Example: a fark of -0.50 is shown as "AÇIK" but does not warn, while -1.00 warns. A
            // surplus never warns.
            uyari = fark <= -1;
            metin = $"Gün sonu · {z.FisSayisi} fiş, satış {Metin.ParaTl(z.ToplamSatis)} · sayılan nakit {Metin.ParaTl(z.Sayilan)} · {kasaDurumu}";
        }
        var o = OlayNesnesi("l" + g.Id, g.Tarih, kasa, g.Kullanici, "gunsonu", metin, null, uyari);
        // Flags the event and gives it a title made of the firm name and the register.
        o["bildir"] = true;
        o["baslik"] = (await _baglam.Ayarlar()).Firma.FirmaAdi + " · " + kasa + " gün sonu";
        return o;
    }

    /// <summary>
    /// Dapper fills these fields by column name or alias. SatirSayisi comes from the subquery
    /// alias.
    /// </summary>
    private sealed class SatisSatiri
    {
        public long Id, Tur, SatirSayisi;
        public DateTime Tarih;
        public string Kasa, Kullanici;
        public decimal AraToplam, IskontoTutari, Toplam, Nakit, Kart, Veresiye;
    }
    private sealed class LogSatiri
    {
        public long Id;
        public string Islem = "";
        public DateTime Tarih;
        public string Detay, Kasa, Kullanici;
        /// <summary>
        /// Nullable because the log ids may be null. A null KasaId skips the day-end lookup, and a
        /// null KullaniciId is matched with IS in the drawer count.
        /// </summary>
        public long? KasaId, KullaniciId;
    }
    private sealed class GunSonuSatiri
    {
        public decimal ToplamSatis, ToplamIade, Beklenen, Sayilan;
        public long FisSayisi;
    }

    /// <summary>
    /// One row per active register. The row drives both the cash total and the per-register array
    /// in Ozet.
    /// </summary>
    private sealed class KasaSatiri { public long Id; public string Ad = ""; public string MakineAdi; }
    /// <summary>
    /// One row per register from today's grouped sales query. Registers with no sales have no row
    /// and are shown as zeros.
    /// </summary>
    private sealed class Toplamlar { public long KasaId, Fis; public decimal Ciro, Nakit, Kart; }

    private async Task<JsonObject> Ozet()
    {
        // Now is captured once, so the "same hour" comparisons and the reported timestamp agree.
        var bugun = DateTime.Today; var simdi = DateTime.Now;
        var ayar = await _baglam.Ayarlar();
        var oturumlar = _baglam.Oturumlar.Aktifler;
        JsonObject zincir = null;
        // The chain information is optional. Any exception is swallowed and the field is sent as
        // null.
        try { var z = _baglam.Zincir; if (z != null) zincir = await z.CanliBilgi(); } catch { }
        return await _baglam.Vt.Oku(async c =>
        {
            var kayitli = (await c.QueryAsync<KasaSatiri>("SELECT Id, Ad, MakineAdi FROM Kasa WHERE Aktif=1 ORDER BY Id")).ToList();
            var bugunku = (await c.QueryAsync<Toplamlar>(
                @"SELECT KasaId, COUNT(*) AS Fis, COALESCE(SUM(Toplam),0) AS Ciro, COALESCE(SUM(Nakit),0) AS Nakit, COALESCE(SUM(Kart),0) AS Kart
FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@bugun GROUP BY KasaId", new { bugun })).ToDictionary(x => x.KasaId);
            // İptal tutarı satılan tutardan AYRI gösteriliyor.
            var iptaller = (await c.QueryAsync<(long KasaId, long Adet, double Tutar)>(
                @"SELECT KasaId, COUNT(*), TOTAL(Toplam) FROM Satis WHERE Durum=2 AND IptalTarihi>=@bugun GROUP BY KasaId", new { bugun })).ToDictionary(x => x.KasaId);
            decimal iade = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=2 AND Tarih>=@bugun", new { bugun });
            // Dünün ve geçen haftanın aynı saate kadarki cirosu.
            decimal dun = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@a AND Tarih<@b", new { a = bugun.AddDays(-1), b = Veri.Vt.Saniye(simdi.AddDays(-1)) });
            decimal gecenHafta = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Toplam),0) FROM Satis WHERE Durum=1 AND Tur=1 AND Tarih>=@a AND Tarih<@b", new { a = bugun.AddDays(-7), b = Veri.Vt.Saniye(simdi.AddDays(-7)) });

            // Kasadaki nakit, her kasanın beklenen nakdinin toplamı — ortak servisten geçiyor.
            decimal kasadaNakit = 0;
            // Sums the Beklenen value of KasaServisi.DurumHesapla for each active register, with
            // one call per register.
            foreach (var k in kayitli) kasadaNakit += (await Servisler.KasaServisi.DurumHesapla(c, null, (int)k.Id)).Beklenen;

            // One slot per hour 0–23. Tur=1 lines add and other lines subtract. Profit per line is
            // amount minus cost times quantity, with the same sign. Hours outside 0–23 are
            // skipped.
            var saatlik = new double[24];
            double kar = 0;
            foreach (var x in await c.QueryAsync<(long Saat, double Tutar, double Kar)>(
                @"SELECT CAST(strftime('%H', s.Tarih) AS INTEGER), TOTAL(CASE WHEN s.Tur=1 THEN ss.Tutar ELSE -ss.Tutar END),
       TOTAL(CASE WHEN s.Tur=1 THEN 1 ELSE -1 END * (ss.Tutar - ss.MaliyetFiyati * ss.Miktar))
FROM Satis s JOIN SatisSatir ss ON ss.SatisId=s.Id WHERE s.Durum=1 AND s.Tarih>=@bugun GROUP BY 1", new { bugun }))
            {
                if (x.Saat >= 0 && x.Saat < 24) saatlik[x.Saat] = Math.Round(x.Tutar, 2);
                kar += x.Kar;
            }
            // Stoğu bitmiş ya da asgari stoğun altına düşmüş ürün sayısı.
            long kritik = await c.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM Urun WHERE Silindi=0 AND Aktif=1 AND StokTakibi=1 AND (Stok<=0 OR (AsgariStok>0 AND Stok<=AsgariStok))");
            // Debit minus credit over customer accounts with Tur=1. A negative total is reported
            // as 0.
            decimal alacak = await c.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(h.Borc-h.Alacak),0) FROM CariHareket h JOIN Cari ca ON ca.Id=h.CariId WHERE ca.Tur=1 AND ca.Silindi=0");

            var kasalar = new JsonArray();
            foreach (var k in kayitli)
            {
                int id = (int)k.Id;
                // The most recent session for this register supplies the user, the login time and
                // the fallback IP.
                var oturum = oturumlar.Where(o => o.KasaId == id).OrderByDescending(o => o.SonErisim).FirstOrDefault();
                _kasalar.TryGetValue(id, out var a);
                // Kasadan canlı haber yoksa merkezdeki son oturumdan bakılıyor.
                string durum = BaglantiDurumu(id, oturumlar, simdi);
                var o = bugunku.GetValueOrDefault(k.Id);
                // The cart is sent only when the sales screen is open and the status is "bagli".
                var s = a?.Sepet;
                kasalar.Add(new JsonObject
                {
                    ["id"] = id, ["ad"] = k.Ad, ["ana"] = a != null && AnaKasaMi(a), ["makine"] = k.MakineAdi,
                    ["ip"] = a?.Ip ?? oturum?.IpAdresi, ["surum"] = a?.Surum,
                    ["durum"] = durum, ["son"] = a?.Son.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["kullanici"] = durum == "kapali" ? null : oturum?.AdSoyad,
                    ["giris"] = oturum?.Baslangic.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["bekleyen"] = s?.BekleyenCevrimdisi ?? 0,
                    ["sepet"] = s is { SatisEkraniAcik: true } && durum == "bagli" ? new JsonObject
                    {
                        ["iade"] = s.Iade, ["toplam"] = (double)s.Toplam, ["adet"] = (double)s.Adet,
                        // Sepetten en fazla 30 satır gönderilir.
                        ["satirlar"] = new JsonArray(s.Satirlar.Take(30).Select(x => (JsonNode)new JsonObject
                            { ["ad"] = x.Ad, ["miktar"] = (double)x.Miktar, ["birim"] = x.Birim, ["birim_fiyat"] = (double)x.BirimFiyat, ["tutar"] = (double)x.Tutar }).ToArray())
                    } : null,
                    ["bugun"] = new JsonObject { ["fis"] = o?.Fis ?? 0L, ["ciro"] = (double)(o?.Ciro ?? 0), ["nakit"] = (double)(o?.Nakit ?? 0), ["kart"] = (double)(o?.Kart ?? 0),
                        ["iptal"] = iptaller.TryGetValue(id, out var ip) ? ip.Adet : 0L }
                });
            }
            // Totals across all registers. The average is ciro divided by fis, rounded with
            // Hesap.Yuvarla, and 0 when there are no receipts.
            long fis = bugunku.Values.Sum(x => x.Fis);
            decimal ciro = bugunku.Values.Sum(x => x.Ciro);
            return new JsonObject
            {
                ["firma"] = ayar.Firma.FirmaAdi, ["zaman"] = simdi.ToString("yyyy-MM-dd HH:mm:ss"),
                ["surum"] = _baglam.Surum,
                ["bugun"] = new JsonObject
                {
                    ["ciro"] = (double)ciro, ["fis"] = fis, ["ortalama"] = fis > 0 ? (double)Hesap.Yuvarla(ciro / fis) : 0,
                    ["nakit"] = (double)bugunku.Values.Sum(x => x.Nakit), ["kart"] = (double)bugunku.Values.Sum(x => x.Kart),
                    ["iade"] = (double)iade, ["iptal_adet"] = iptaller.Values.Sum(x => x.Adet), ["iptal_tutar"] = Math.Round(iptaller.Values.Sum(x => x.Tutar), 2),
                    ["dun_ayni_saat"] = (double)dun, ["gecen_hafta_ayni_saat"] = (double)gecenHafta,
                    ["kar"] = Math.Round(kar, 2), ["saatlik"] = new JsonArray(saatlik.Select(x => (JsonNode)x).ToArray())
                },
                ["kasada_nakit"] = (double)kasadaNakit, ["kritik_stok"] = kritik, ["veresiye_alacak"] = (double)Math.Max(0, alacak),
                ["zincir"] = zincir,
                ["kasalar"] = kasalar
            };
        });
    }

    /// <summary>
    /// Panelin gösterdiği tek bağlantı durumu. Kasadan canlı haber geldiyse son haberin
    /// yaşına bakılır; gelmediyse merkezdeki oturumlardan karar verilir.
    /// </summary>
    public string BaglantiDurumu(int kasaId, IEnumerable<Altyapi.Oturum> oturumlar, DateTime simdi)
    {
        // A live snapshot takes priority even when stale. A register that reported once and went
        // silent shows "cevrimdisi", never "kapali", until Unut removes it.
        if (_kasalar.TryGetValue(kasaId, out var a))
            return simdi - a.Son < BaglantiSuresi ? "bagli" : "cevrimdisi";
        return OturumDurumu(kasaId, oturumlar, simdi);
    }

    // Son iki dakikada erişen bir oturumu olan kasa bağlı sayılır.
    public static string OturumDurumu(int kasaId, IEnumerable<Altyapi.Oturum> oturumlar, DateTime simdi)
        => oturumlar.Any(o => o.KasaId == kasaId && simdi - o.SonErisim < TimeSpan.FromMinutes(2)) ? "bagli" : "kapali";

    /// <summary>Sunucuyla aynı makinede çalışan kasa (yerel adresten bağlanan).</summary>
    private static bool AnaKasaMi(KasaAnlik k)
    {
        // Treats IPv4 loopback, IPv6 loopback and the IPv4-mapped loopback form as the register on
        // the server machine.
        return k.Ip is "127.0.0.1" or "::1" or "::ffff:127.0.0.1";
    }

    /// <summary>
    /// Stops future ticks. A Tur that is already running is not interrupted.
    /// </summary>
    public void Dispose() => _zaman?.Dispose();
}
