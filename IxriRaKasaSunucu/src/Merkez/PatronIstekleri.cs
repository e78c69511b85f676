/*
 * Polls a central relay for requests from paired owner phones, checks each one, runs it and sends
 * back a signed answer through the same relay. Paired phones are kept as one DPAPI-encrypted JSON
 * list in the Ayar table. Every change to that list goes through Degistir under a single-slot
 * semaphore, so read-modify-write cycles cannot interleave. Each request is matched to its phone
 * record, refused if the relay reports its age above EnFazlaYas, and verified by HMAC-SHA256 with
 * a used-nonce check. It is then dispatched by type, and the reply is cached for ten minutes under
 * its nonce so a repeated delivery gets the same answer without running again. Polling starts only
 * after Baslat is called.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;
using Veri = IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// Patron uygulamasından gelen istekleri aynı iç mantıklara iletip sonucu geri yollayan parça.
/// Eşleştirilmiş telefonların kayıtları Ayar tablosunda şifreli tutulur; doğrulama burada yapılır.
/// </summary>
public sealed partial class PatronIstekleri : IDisposable
{
    /// <summary>
    /// Supplies the database (Vt), the relay client (Merkez) and the server log used throughout.
    /// </summary>
    private readonly SunucuBaglami _baglam;
    public PatronIstekleri(SunucuBaglami b) { _baglam = b; }

    private const string AyarAnahtari = "patron_telefonlar";
    /// <summary>
    /// Marks a stored value as encrypted; a value without this prefix is read as plain JSON.
    /// </summary>
    private const string SifreliOnek = "DPAPI1:";
    /// <summary>
    /// LEFT JOINs keep a receipt even when its register, cashier, customer or canceller row is
    /// missing; those names then come back null. SatirSayisi counts the receipt's lines.
    /// </summary>
    private const string FisSecimi = "SELECT s.Id, s.FisNo, s.Tarih, s.Tur, s.Durum, ka.Ad AS Kasa, k.AdSoyad AS Kullanici, ca.Ad AS Cari, s.AraToplam, s.IskontoTutari, s.Toplam,\n       s.MaliyetToplam, s.Nakit, s.Kart, s.Veresiye, s.Havale, s.YemekKarti, s.AlinanPara, s.ParaUstu, s.IptalNedeni, s.IptalTarihi, ie.AdSoyad AS IptalEden,\n       (SELECT COUNT(*) FROM SatisSatir x WHERE x.SatisId=s.Id) AS SatirSayisi\nFROM Satis s LEFT JOIN Kasa ka ON ka.Id=s.KasaId LEFT JOIN Kullanici k ON k.Id=s.KullaniciId\n     LEFT JOIN Cari ca ON ca.Id=s.CariId LEFT JOIN Kullanici ie ON ie.Id=s.IptalEdenId";
    private const string UrunSecimi = "SELECT u.Id, u.Barkod, u.Ad, u.Stok, u.AsgariStok, u.StokTakibi, br.Ad AS Birim, u.SatisFiyati1,\n       (SELECT COALESCE(SUM(CASE WHEN s.Tur=1 THEN ss.Miktar ELSE -ss.Miktar END),0) FROM SatisSatir ss JOIN Satis s ON s.Id=ss.SatisId\n        WHERE ss.UrunId=u.Id AND s.Durum=1 AND s.Tarih>=@otuz) AS Satis30\nFROM Urun u LEFT JOIN Tanim br ON br.Id=u.BirimId";
    /// <summary>
    /// Compared with the "yas" field the relay attaches; larger values are refused before the
    /// signature is checked.
    /// </summary>
    private const int EnFazlaYas = 50;

    /// <summary>
    /// Maps each accepted nonce to the Unix second it was accepted. It stays null until the first
    /// Dogrula loads it, and it is only touched under _nonceKilidi.
    /// </summary>
    private Dictionary<string, long> _nonce;
    private readonly ConcurrentDictionary<string, OnayKaydi> _onaylar = new();
    /// <summary>
    /// Keyed by nonce: the reply fields that were sent, plus "_imza" holding the request's
    /// signature, so Isle can resend an identical answer.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _yanitlar = new();
    /// <summary>
    /// Time each cached reply was stored; entries older than ten minutes are dropped from both
    /// dictionaries when the next signed reply is cached.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _yanitZamani = new();
    private readonly List<BekleyenMesaj> _mesajlar = new();
    private Timer _zaman;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked so that a timer tick arriving while a pass is still
    /// running returns instead of overlapping it.
    /// </summary>
    private int _calisiyor;
    private DateTime _sonHataLog = DateTime.MinValue;

    public void Baslat()
    {
        // First pass after 6 s, then every 2 s. The callback discards Tur's task, so Tur catches
        // its own failures.
        _zaman = new Timer(_ => Tur(), null, TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Serialises Degistir so two changes cannot read the same list and overwrite each other's
    /// edits.
    /// </summary>
    private readonly SemaphoreSlim _kayitKilidi = new(1, 1);

    private readonly SemaphoreSlim _nonceKilidi = new(1, 1);

    /// <summary>
    /// Kayıtlar DPAPI ile şifreli saklanır: kasa veri dosyası açılsa bile telefon sırları okunmasın.
    /// </summary>
    private static string Sifrele(string json)
    {
        // LocalMachine scope ties decryption to this machine rather than one account; Unprotect
        // must be given the same Entropi.
        byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropi, DataProtectionScope.LocalMachine);
        return SifreliOnek + Convert.ToBase64String(b);
    }
    private async Task<List<TelefonKaydi>> KayitlariOku()
    {
        string ham = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>("SELECT Deger FROM Ayar WHERE Anahtar=@AyarAnahtari", new { AyarAnahtari }));
        // No row means no phone has been paired yet, which is a normal empty list.
        if (ham == null) return new List<TelefonKaydi>();
        try
        {
            // Strips the prefix, base64-decodes and decrypts; a legacy plain value is used as is.
            string json = ham.StartsWith(SifreliOnek)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ham.Substring(SifreliOnek.Length)), Entropi, DataProtectionScope.LocalMachine))
                : ham;
            // A stored JSON "null" also becomes an empty list.
            return JsonSerializer.Deserialize<List<TelefonKaydi>>(json, (JsonSerializerOptions)null) ?? new List<TelefonKaydi>();
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException)
        {
            // Returning null instead of an empty list lets Degistir tell unreadable data apart
            // from no data.
            return null; // bozuk veya başka hesaptan bakıyoruz; sessizce boş sayma
        }
    }
    private async Task<List<TelefonKaydi>> Kayitlar()
    {
        // Read-only callers treat unreadable records as no phones, so lookups simply find nothing.
        return await KayitlariOku() ?? new List<TelefonKaydi>();
    }

    private Task KayitlariYaz(List<TelefonKaydi> l)
    {
        // The whole list is re-serialised, re-encrypted and written as a single Ayar value.
        return _baglam.Vt.Yaz((c, t) => c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES(@AyarAnahtari,@d)", new
        {
            AyarAnahtari,
            d = Sifrele(JsonSerializer.Serialize(l, (JsonSerializerOptions)null))
        }, t));
    }

    private async Task Degistir(Action<List<TelefonKaydi>> islem)
    {
        await _kayitKilidi.WaitAsync();
        try
        {
            // Starting from an empty list here would overwrite the unreadable records and unpair
            // every phone, so the change is refused.
            List<TelefonKaydi> l = await KayitlariOku() ?? throw new IslemHatasi("Telefon kayıtları okunamadı. CYTAREX ile iletişime geçin.");
            islem(l);
            await KayitlariYaz(l);
        }
        finally { _kayitKilidi.Release(); }
    }

    /// <summary>Yeni bir telefonu tanır ve sırrını döndürür. Eski kaydı varsa onun yerine geçer.</summary>
    public async Task<string> YeniEslesme(string kod)
    {
        // 32 random bytes become 64 lowercase hex characters; Dogrula and YanitImzasi decode them
        // back into the 32-byte HMAC key.
        string sir = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        await Degistir(l =>
        {
            // Re-pairing a code drops its old record, so the old secret stops verifying and its
            // Yetkiler are lost.
            l.RemoveAll(x => x.Kod == kod);
            l.Add(new TelefonKaydi { Kod = kod, Sir = sir, Olusturma = DateTime.Now });
        });
        return sir;
    }

    private async Task<TelefonKaydi> Telefon(string kod)
    {
        // An empty code yields null, which Isle reports as a phone paired by an old version.
        if (string.IsNullOrEmpty(kod)) return null;
        return (await Kayitlar()).FirstOrDefault(x => x.Kod == kod);
    }

    /// <summary>
    /// Listelenen telefonlara kayıtlı izinlerini ekler. Kodlar güvenilirse listede karşılığı
    /// olmayan kayıtlar silinir.
    /// </summary>
    public async Task IzinleriEkle(List<TelefonCihazi> telefonlar, IReadOnlyDictionary<string, string> kodlar, bool kodlarGuvenilir)
    {
        List<TelefonKaydi> l = await Kayitlar();
        foreach (TelefonCihazi t in telefonlar)
        {
            // A device with no entry in kodlar gets null permissions.
            string kod = kodlar.GetValueOrDefault(t.Id);
            t.Yetkiler = kod == null ? null : l.FirstOrDefault(x => x.Kod == kod)?.Yetkiler;
        }
        // Kodlar güvenilir değilse ya da liste boşsa kayıtlara dokunulmaz.
        if (!kodlarGuvenilir || telefonlar.Count == 0) return;
        // Example: records A, B and C with kodlar {1:A, 2:B} leave {A, B}, so C is deleted.
        HashSet<string> gecerli = kodlar.Values.Where(k => k != null).ToHashSet();
        // The Any check skips the write when nothing would be removed; the removal itself runs on
        // the fresh list Degistir reads under the lock.
        if (l.Any(x => !gecerli.Contains(x.Kod))) await Degistir(x => x.RemoveAll(t => !gecerli.Contains(t.Kod)));
    }

    public Task IzinleriKaydet(string kod, TelefonYetkileri y)
    {
        // Runs inside Degistir; an unknown code throws before anything is written.
        return Degistir(l => (l.FirstOrDefault(x => x.Kod == kod) ?? throw new IslemHatasi("Bu telefon eski sürümle eşleştirilmiş; izin verilemez. Telefonu kaldırıp yeniden eşleştirin.")).Yetkiler = y);
    }

    /// <summary>
    /// Aynı imzalı bir istek bir kez kabul edilir. Telefonun saati en çok 15 dakika sapabilir;
    /// kullanılmış tek kullanımlık numaralar 30 dakika saklanır.
    /// </summary>
    private async Task<string> Dogrula(TelefonKaydi tel, System.Text.Json.Nodes.JsonNode imza, string ileti)
    {
        long zaman = 0L;
        // A missing or non-numeric "t" leaves 0, which then fails the clock check below.
        try { zaman = imza?["t"]?.GetValue<long>() ?? 0; } catch { }
        string n = imza?["n"]?.ToString() ?? "";
        string belirtilen = imza?["imza"]?.ToString() ?? "";

        long simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A 900 s window in either direction; a zero timestamp is decades away and is rejected
        // here.
        if (Math.Abs(simdi - zaman) > 900) throw new IslemHatasi("Telefonun saati kasanın saatinden çok farklı. Telefonda tarih ve saati \"otomatik\" yapın.");

        byte[] gelenImza;
        // Malformed hex is rejected before any HMAC work is done.
        try { gelenImza = Convert.FromHexString(belirtilen); } catch { throw new IslemHatasi("İstek imzası okunamadı."); }

        using var hmac = new HMACSHA256(Convert.FromHexString(tel.Sir));
        // The signed text is timestamp, nonce and ileti joined by newlines. Isle passes
        // tur+"\n"+veri, so the phone must sign exactly "t\nn\ntur\nveri".
        byte[] beklenenImza = hmac.ComputeHash(Encoding.UTF8.GetBytes($"{zaman}\n{n}\n{ileti}"));
        // FixedTimeEquals also fails on a length mismatch, so a truncated signature never matches.
        if (!CryptographicOperations.FixedTimeEquals(beklenenImza, gelenImza)) throw new IslemHatasi("İstek imzası doğrulanamadı. Telefonu kasadan yeniden eşleştirin.");

        // The nonce length is only checked after the signature has matched.
        if (n.Length < 8 || n.Length > 40) throw new IslemHatasi("İstek geçersiz.");
        await _nonceKilidi.WaitAsync();
        try
        {
            // Loaded once from Ayar and then kept in memory; the stored copy keeps used nonces
            // across restarts.
            if (_nonce == null)
            {
                string sonNonce = await _baglam.Vt.Oku(c => c.ExecuteScalarAsync<string>("SELECT Deger FROM Ayar WHERE Anahtar='patron_nonce'"));
                try { _nonce = sonNonce == null ? new() : JsonSerializer.Deserialize<Dictionary<string, long>>(sonNonce) ?? new(); }
                catch (JsonException) { _nonce = new(); }
            }
            // Entries older than 1800 s are pruned. A request accepted at time s had |s−t| ≤ 900,
            // so a replay after s+1800 has now−t > 900 and already fails the clock check.
            foreach (string k in _nonce.Where(x => x.Value < simdi - 1800).Select(x => x.Key).ToList()) _nonce.Remove(k);
            // TryAdd fails when the nonce is already present, which rejects the replay.
            if (!_nonce.TryAdd(n, simdi)) throw new IslemHatasi("Bu istek daha önce işlenmiş.");
            string yeni = JsonSerializer.Serialize(_nonce);
            // The pruned map is rewritten on every accepted request, while the lock is still held.
            await _baglam.Vt.Yaz((c, tr) => c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('patron_nonce',@yeni)", new { yeni }, tr));
        }
        finally { _nonceKilidi.Release(); }
        // The nonce is returned so the reply's signature and cache entry can be tied to it.
        return n;
    }

    /// <summary>
    /// Sonuç da imzalanır: uygulama gelen sonucu doğrulayabilsin diye.
    /// </summary>
    private static string YanitImzasi(TelefonKaydi tel, string n, string durum, string sonuc)
    {
        using var h = new HMACSHA256(Convert.FromHexString(tel.Sir));
        // The leading "yanit" line keeps the reply's signed text from ever equalling a request's
        // signed text.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes($"yanit\n{n}\n{durum}\n{sonuc}"))).ToLowerInvariant();
    }

    private async Task Tur()
    {
        MerkezIstemcisi m = _baglam.Merkez;
        // Exchange sets the flag and returns its old value; 1 means another pass is still running.
        if (m == null || m.TelefonSayisi == 0 || !m.Izleniyor || Interlocked.Exchange(ref _calisiyor, 1) == 1) return;
        try
        {
            // Asks the relay for pending phone requests; the whole response is also handed to
            // TelefonDurumu.
            System.Text.Json.Nodes.JsonNode yanit = await m.Istek("tel_istekler", new Dictionary<string, string>(), true);
            m.TelefonDurumu(yanit);
            // A response without an "istekler" array means there is nothing to do.
            if (yanit["istekler"] is not System.Text.Json.Nodes.JsonArray dizi) return;
            // Requests are handled one at a time in order; non-object entries are skipped.
            foreach (System.Text.Json.Nodes.JsonObject x in dizi.OfType<System.Text.Json.Nodes.JsonObject>()) await Isle(m, x);
        }
        catch (Exception ex)
        {
            // Her iki saniyede bir denenir; günlüğe en fazla yarım saatte bir yazılır.
            if (DateTime.Now - _sonHataLog > TimeSpan.FromMinutes(30))
            {
                _sonHataLog = DateTime.Now;
                _baglam.Logla("Patron uygulaması istekleri alınamadı: " + ex.Message);
            }
        }
        finally { Interlocked.Exchange(ref _calisiyor, 0); }
    }

    private async Task Isle(MerkezIstemcisi m, System.Text.Json.Nodes.JsonObject x)
    {
        // The relay's id is echoed back so it can match the reply to the request.
        string id = x["id"].ToString();
        string tur = x["tur"]?.ToString() ?? "";
        // The "{}" default is also what goes into the signed text.
        string veri = x["veri"]?.ToString() ?? "{}";
        string cihaz = x["cihaz_ad"]?.ToString() ?? "Telefon";
        // Merkez iletimde yineleyebilir; aynı istek için önceki sonuç yeniden gönderilir.
        string onceki = x["imza"]?["n"]?.ToString();
        // A cache hit needs the same nonce and the same signature. A different request reusing a
        // nonce falls through to Dogrula, which rejects it as a duplicate.
        if (onceki != null && _yanitlar.TryGetValue(onceki, out var eski))
        {
            string imza = eski.GetValueOrDefault("_imza");
            if (imza != null && imza == x["imza"]?["imza"]?.ToString())
            {
                // Reuses the cached fields but takes the id of the current delivery, and strips
                // the private "_imza" entry.
                var gonder = new Dictionary<string, string>(eski.Where(a => a.Key != "_imza")) { ["id"] = id };
                // A send failure is ignored; a later redelivery hits this cache again.
                try { await m.Istek("tel_yanit", gonder, true); } catch { }
                return;
            }
        }
        string durum = "tamam";
        object sonuc;
        TelefonKaydi tel = null;
        string n = null;
        try
        {
            tel = await Telefon(x["cihaz_kod"]?.ToString()) ?? throw new IslemHatasi("Bu telefon eski sürümle eşleştirilmiş. Kasadan yeni kod alıp yeniden eşleştirin.");
            // A missing "yas" counts as 0.
            if ((x["yas"]?.GetValue<long>() ?? 0) > EnFazlaYas) throw new IslemHatasi("İstek kasaya geç ulaştı; işlem yapılmadı. Yeniden deneyin.");
            n = await Dogrula(tel, x["imza"], tur + "\n" + veri);
            // A non-object body such as an array becomes an empty object; invalid JSON throws and
            // ends in the general catch.
            var v = (System.Text.Json.Nodes.JsonNode.Parse(veri) as System.Text.Json.Nodes.JsonObject) ?? new System.Text.Json.Nodes.JsonObject();
            // Only "izinler" is answered from the phone record itself. Handlers that change data
            // receive IzinKontrol, and unknown types end in an IslemHatasi.
            sonuc = tur switch
            {
                "izinler" => new { izinler = tel.Yetkiler },
                "rapor" => await Rapor(v),
                "fis" => await Fis(v),
                "fisler" => await Fisler(v),
                "stok" => await Stok(),
                "urun_ara" => await UrunAra(v["ara"]?.ToString() ?? ""),
                "urun" => await Urun(Sayi(v["id"])),
                "fiyat" => await Fiyat(v, cihaz, tel, IzinKontrol),
                "veresiye" => await Veresiye(),
                "mesaj" => await MesajAsync(IzinKontrol, tel, v, cihaz),
                "masraf_bilgi" => await GelirGiderTanimlarAsync(),
                "masraf" => await Masraf(v, cihaz, tel, IzinKontrol),
                "urun_bilgi" => await UrunBilgi(),
                "urun_getir" => await UrunGetir(v),
                "urun_kaydet" => await UrunKaydet(v, cihaz, tel, IzinKontrol),
                "urun_toplu" => await UrunToplu(v, cihaz, tel, IzinKontrol),
                "urun_liste" => await UrunListe(v),
                "mal_kabul" => await MalKabul(v, cihaz, tel, IzinKontrol),
                "sayim" => await Sayim(v, cihaz, tel, IzinKontrol),
                "fire" => await Fire(v, cihaz, tel, IzinKontrol),
                "siparis" => await Siparis(),
                "kasiyer" => await Kasiyer(v, tel, IzinKontrol),
                "islem_kaydi" => await IslemKaydi(v, tel, IzinKontrol),
                "gunsonlari" => await GunSonlari(v),
                "uyari_ayar" => await UyariAyar(v, cihaz, tel, IzinKontrol),
                "aylik" => await Aylik(),
                "olu_stok" => await OluStok(v),
                "dusuk_kar" => await DusukKar(v),
                "sube_rapor" => await SubeRapor(v),
                _ => throw new IslemHatasi("Kasa programı bu isteği tanımıyor; kasa programını güncelleyin.")
            };
        }
        catch (IslemHatasi ex) { durum = "hata"; sonuc = new { hata = ex.Message }; }
        catch (Exception ex)
        {
            // Unexpected exceptions go to the phone prefixed with "Kasada hata" and are logged in
            // full; IslemHatasi messages are sent unchanged and are not logged.
            durum = "hata"; sonuc = new { hata = "Kasada hata: " + ex.Message };
            _baglam.Logla($"Patron uygulaması isteği ({tur}) işlenemedi: {ex}");
        }
        string metin = JsonSerializer.Serialize(sonuc, Json);
        var gittiSonuc = new Dictionary<string, string> { ["id"] = id, ["durum"] = durum, ["sonuc"] = metin };
        // n is set only after Dogrula succeeds. Failures before that (unknown phone, too old, bad
        // signature) are sent unsigned and uncached, while handler errors after it are signed.
        if (tel != null && n != null)
        {
            gittiSonuc["mac"] = YanitImzasi(tel, n, durum, metin);
            // Iterates over a snapshot so entries can be removed safely while looping.
            foreach (var (ad, t) in _yanitZamani.ToList())
                if (t < DateTime.Now.AddMinutes(-10)) { _yanitZamani.TryRemove(ad, out _); _yanitlar.TryRemove(ad, out _); }
            // A copy is stored, together with the request's signature, for the match done at the
            // top of Isle.
            _yanitlar[n] = new Dictionary<string, string>(gittiSonuc) { ["_imza"] = x["imza"]?["imza"]?.ToString() };
            _yanitZamani[n] = DateTime.Now;
        }
        // A failed send is only logged; the cached copy answers the relay's next attempt.
        try { await m.Istek("tel_yanit", gittiSonuc, true); }
        catch (Exception ex) { _baglam.Logla("Patron uygulamasına yanıt gönderilemedi (" + tur + "): " + ex.Message); }
    }
    private static long Sayi(System.Text.Json.Nodes.JsonNode n)
    {
        // Accepts a JSON integer or a numeric string, so 42 and "42" both give 42, while 4.5 or
        // "abc" give 0.
        if (n is not System.Text.Json.Nodes.JsonValue v || (!v.TryGetValue<long>(out long x) && !long.TryParse(v.ToString(), out x))) return 0;
        return x;
    }

    /// <summary>
    /// Gives null for a missing or non-value node; numeric strings are parsed with Metin.SayiCoz.
    /// </summary>
    private static decimal? Para(System.Text.Json.Nodes.JsonNode n)
    {
        if (n is not System.Text.Json.Nodes.JsonValue v) return null;
        if (v.TryGetValue<decimal>(out decimal a)) return a;
        return Metin.SayiCoz(v.ToString(), out decimal s) ? s : null;
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; anything else, including a null node, gives
    /// null.
    /// </summary>
    private static DateTime? Gun(System.Text.Json.Nodes.JsonNode n) => DateTime.TryParseExact(n?.ToString(), "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime d) ? d : null;

    /// <summary>
    /// Both Z overloads give 24-hour "yyyy-MM-dd HH:mm:ss" text; the nullable one passes null
    /// through.
    /// </summary>
    private static string Z(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");
    private static string Z(DateTime? d) => d?.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Writes an IslemLogu row stamped with Vt.Simdi(); this is separate from the server log in
    /// _baglam.Logla.
    /// </summary>
    private Task Logla(string islem, string detay) => _baglam.Vt.Yaz((c, t) => c.ExecuteAsync("INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,@I,@D)", new { T = Veri.Vt.Simdi(), I = islem, D = detay }, t));

    private Task<Toplam> Toplamlar(DateTime bas, DateTime son) => _baglam.Vt.Oku(async c =>
    {
        // Only completed sales (Durum=1) are counted, with Tur=1 as sales and Tur=2 as returns.
        // BETWEEN includes both ends, and COALESCE turns empty sums into 0.
        Toplam t = await c.QuerySingleAsync<Toplam>(@"SELECT COUNT(CASE WHEN Tur=1 THEN 1 END) AS Fis,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Toplam END),0) AS Ciro,
       COALESCE(SUM(CASE WHEN Tur=2 THEN Toplam END),0) AS Iade,
       COUNT(CASE WHEN Tur=2 THEN 1 END) AS IadeFis,
       COALESCE(SUM(CASE WHEN Tur=1 THEN IskontoTutari END),0) AS Iskonto,
       COUNT(CASE WHEN Tur=1 AND IskontoTutari>0 THEN 1 END) AS IndirimliFis,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Nakit END),0) AS Nakit,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Kart END),0) AS Kart,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Veresiye END),0) AS Veresiye,
       COALESCE(SUM(CASE WHEN Tur=1 THEN Havale END),0) AS Havale,
       COALESCE(SUM(CASE WHEN Tur=1 THEN YemekKarti END),0) AS YemekKarti
FROM Satis WHERE Durum=1 AND Tarih BETWEEN @bas AND @son", new { bas, son });
        // İptaller ayrı dönemde sayılır: Tarih iptal anı değil satışın ilk anı olduğu için iç içe kullanmak kırılırdı.
        Toplam iptal = await c.QuerySingleAsync<Toplam>("SELECT COUNT(*) AS IptalAdet, COALESCE(SUM(Toplam),0) AS IptalTutar FROM Satis WHERE Durum=2 AND IptalTarihi BETWEEN @bas AND @son", new { bas, son });
        // Only the two cancellation fields are copied onto the main totals.
        t.IptalAdet = iptal.IptalAdet;
        t.IptalTutar = iptal.IptalTutar;
        return t;
    });
}
