using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Win32;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Lisans;

/// <summary>
/// Lisans anahtarlarını gömülü açık anahtarla doğrular; deneme süresini, lisans bitişini ve
/// iptal listesini denetler.
/// </summary>
public sealed class LisansDenetleyici(Vt vt, string kayitYolu = @"Software\IxriRa\Kasa")
{
    private readonly Vt vt = vt;
    private readonly string _kayitYolu = kayitYolu;
    /// <summary>Deneme süresi (gün).</summary>
    public const int DemoGun = 15;

    /// <summary>Bu programa ait ürün kodu; farklı ürünlere üretilmiş anahtarlar reddedilir.</summary>
    public const string UrunKodu = "KASA";

    /// <summary>Lisans anahtarı öneki.</summary>
    private const string Onek = "SZL1";

    /// <summary>İmzaları doğrulamak için gömülü açık anahtar (PEM).</summary>
    private const string AcikAnahtar = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGyzlKR62QWZPfcBUbuXYQ4HTzkX4
ihTrnphKDPCHMtWqT4Aw6jqUDdG1EyZ5KmKdutEdNddOTViyErG/dWUJzQ==
-----END PUBLIC KEY-----
""";

    /// <summary>Lisans denetimi her satışta çağrıldığından sonucu kısa süre önbellekte tut.</summary>
    private LisansDurum? _onbellek;
    private DateTime _onbellekZamani;
    private readonly SemaphoreSlim _kilit = new(1, 1);

    /// <summary>
    /// Bilgisayara özgü, sabit makine kodu (bir kez hesaplanır).
    /// </summary>
    private static string? _makineKodu;

    /// <summary>
    /// Computed once per process and cached in a static field. The result depends only on the
    /// machine identity, so two threads racing on the first call produce the same string.
    /// </summary>
    public static string MakineKodu()
    {
        if (_makineKodu is not null)
        {
            return _makineKodu;
        }

        string? hamKimlik = null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            hamKimlik = key?.GetValue("MachineGuid") as string;
        }
        catch
        {
        }
        // Kimlik okunamazsa (sınırlı yetki … ) bilgisayar adı yedek kaynak olur.
        hamKimlik ??= Environment.MachineName;

        // The identity is trimmed and lower-cased before hashing, so case or whitespace
        // differences in the stored value give the same code. A fixed text prefix keeps this hash
        // distinct from a plain hash of the identity.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("IXRIRA-KASA|" + hamKimlik.Trim().ToLowerInvariant()));
        var sb = new StringBuilder();

        // Okunaklı olması için her 4 karakterde "-" karakteri koy
        for (var i = 0;i < 16; i++)
        {
            // A dash goes before characters 4, 8 and 12, giving XXXX-XXXX-XXXX-XXXX: 16 symbols
            // and 19 characters in all.
            if (i > 0 && (i % 4) == 0)
            {
                sb.Append('-');
            }
            sb.Append("23456789ABCDEFGHJKLMNPQRSTUVWXYZ"[hash[i] % 32]);
        }
        return _makineKodu = sb.ToString();
    }

    /// <summary>
    /// Güncel lisans durumunu döndürür; sonuç bir dakika önbellekte tutulur.
    /// </summary>
    public async Task<LisansDurum> Durum(bool tazele = false)
    {
        // The cache is checked without taking the lock. A stale read here at worst recomputes. The
        // tazele flag always skips the cache.
        if (!tazele && _onbellek is not null && (DateTime.Now - _onbellekZamani) < TimeSpan.FromMinutes(1))
        {
            return _onbellek;
        }

        // Only one computation runs at a time, because Hesapla also writes settings and the
        // registry.
        await _kilit.WaitAsync();
        try
        {
            var durum = await Hesapla();

            _onbellek = durum;
            _onbellekZamani = DateTime.Now;
            return durum;
        }
        finally
        {
            _kilit.Release();
        }
    }

    /// <summary>
    /// Lisans anahtarını doğrular ve kalıcı olarak kaydeder. Geçersiz, başka makine için üretilmiş,
    /// iptal edilmiş ya da süresi dolmuş anahtarlarda hata fırlatır.
    /// </summary>
    public async Task<LisansDurum> Etkinlestir(string anahtar)
    {
        // Bir şey yapmadan önce yazılan anahtardaki boşluklar temizlenir
        anahtar = new string((anahtar ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

        // Anahtarı çözümleme işlemi
        var veri = Coz(anahtar, out var neden);

        // Çözümlenen veri boş olursa hata fırlat
        if (veri is null) throw new IslemHatasi(neden!);

        // Anahtar bu ürün için üretilmemişse hata fırlat
        if (veri.Urun != UrunKodu) throw new IslemHatasi("Bu anahtar başka bir program için üretilmiş.");

        // Anahtarın bu makineye ait olup olmadığını denetle
        if (!string.Equals(veri.MakineKodu, MakineKodu(), StringComparison.OrdinalIgnoreCase))
            throw new IslemHatasi("Bu anahtar başka bir bilgisayar için üretilmiş.\n" + "Bu bilgisayarın makine kodu: " + MakineKodu());

        // Anahtar iptal listesindeyse hata fırlat
        if ((await IptalEdilenler()).Contains(veri.Id))
            throw new IslemHatasi("Bu lisans anahtarı CYTAREX tarafından iptal edilmiş. Lütfen CYTAREX ile iletişime geçin.");

        // Anahtarın süresi dolmuşsa hata fırlat
        if (veri.Bitis is { } bit && bit < DateTime.Today)
            throw new IslemHatasi($"Bu anahtarın süresi {bit:dd.MM.yyyy} tarihinde dolmuş.");

        // Anahtarı ayarlara kaydet ve işlem loguna yaz
        await vt.Yaz(async (c, t) =>
        {
            // Replaces any previously stored key, so only one licence key is kept at a time.
            await c.ExecuteAsync(
                "INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('lisans',@anahtar)",
                new { anahtar }, t);
            await c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Lisans etkinleştirildi',@D)",
                new { T = Vt.Simdi(), D = veri.Musteri + " — " + veri.Id }, t);
        });

        // İşlem tamam
        return await Durum(tazele: true);
    }

    /// <summary>
    /// Program güncellemesi için yetki bilgisini döndürür; yalnızca lisanslı kurulumlar güncelleme alabilir.
    /// </summary>
    public async Task<GuncellemeYetkisi> GuncellemeYetkisi()
    {
        // Lisans durumunun denetlenmesi
        var bu = await Durum(tazele: true);

        // Makine kodu her durumda verilir
        var yetki = new GuncellemeYetkisi { MakineKodu = bu.MakineKodu };

        // Yalnızca lisanslı kurulumlar bu özelliği alabilir
        if (bu.Tur != LisansTuru.Lisansli)
        {
            yetki.Mesaj = bu.Tur == LisansTuru.SuresiDoldu
                ? "Lisans süreniz dolduğu için güncelleme alınamıyor. Lisansınızı yenileyin."
                : "Program güncellemeleri yalnızca lisanslı (satın alınmış) kurulumlar içindir.";
            return yetki;
        }

        // Güncelleme isteği için kayıtlı lisans anahtarı verilir
        yetki.Lisansli = true;
        // The stored key is handed out only once the state is confirmed as licensed.
        yetki.Anahtar = await vt.Oku(c => c.ExecuteScalarAsync<string?>(
            "SELECT Deger FROM Ayar WHERE Anahtar='lisans'"));
        return yetki;
    }

    private async Task<LisansDurum> Hesapla()
    {
        // Şu anki tarih
        var simdi = DateTime.Now;

        // Anahtar ve kurulum bilgisi ayarlardan okunuyor. Burada _onbellek kullanılmıyor.
        var (anahtar, k, s) = await vt.Oku(async c =>
            (await c.ExecuteScalarAsync<string?>(
                 "SELECT Deger FROM Ayar WHERE Anahtar='lisans'"),
             await c.ExecuteScalarAsync<string?>(
                 "SELECT Deger FROM Ayar WHERE Anahtar='lisans_k'"),
             await c.ExecuteScalarAsync<string?>(
                 "SELECT Deger FROM Ayar WHERE Anahtar='lisans_s'")));

        // Kurulum tarihi: veritabanı ve kayıt defterindeki değerlerin en eskisi
        var KurulumTarihi = new[] { TarihCoz(k), TarihCoz(KayittanOku("K")) }
            .Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty(simdi).Min();

        // Son görülen tarih: saat geri alınmışsa buradan fark edilir
        var son = TarihCoz(s) ?? simdi;
        // A 36-hour tolerance allows for time-zone or small clock corrections. For example, if the
        // clock was last seen at 10:00 on day 5, it counts as rolled back only if it now reads
        // before 22:00 on day 3.
        var saatGeriAlindi = simdi < son.AddHours(-36);
        // The last-seen time only moves forward, so a rolled-back clock cannot lower the stored
        // value.
        var yeniSon = simdi > son ? simdi : son;

        // Kurulum ve son görülen tarihleri veritabanına kaydetme
        await vt.Yaz(async (c, t) =>
        {
            // Both dates are written back on every computation, so a missing copy is restored and
            // the last-seen mark keeps advancing.
            await c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('lisans_k',@k)",
                new { k = TarihYaz(KurulumTarihi) }, t);
            await c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('lisans_s',@s)",
                new { s = TarihYaz(yeniSon) }, t);
        });

        // Kurulum tarihi kayıt defterine de yazılır
        KayidaYaz("K", TarihYaz(KurulumTarihi));
        var d = new LisansDurum { MakineKodu = MakineKodu(), KurulumTarihi = KurulumTarihi };

        // Kayıtlı bir anahtar varsa
        if (!string.IsNullOrEmpty(anahtar))
        {
            // The stored key is re-verified on every computation. A key that no longer verifies,
            // or one that belongs to another product or machine, falls through to the trial rules.
            var veri = Coz(anahtar, out _);
            
            // Eğer lisans şu anki makineye ait ve geçerliyse
            if (veri is { Urun: UrunKodu } && string.Equals(veri.MakineKodu, d.MakineKodu, StringComparison.OrdinalIgnoreCase))
            {
                d.Musteri = veri.Musteri;
                d.KasaSiniri = veri.KasaSayisi;
                d.SubeSiniri = veri.SubeSayisi;
                d.Bitis = veri.Bitis;
                d.AnahtarNo = veri.Id;

                // Lisans iptal listesindeyse satış kapatılır
                if ((await IptalEdilenler()).Contains(veri.Id))
                {
                    // A revoked licence is reported as expired, with Iptal set, so that sales
                    // close. This check runs before the expiry check.
                    d.Tur = LisansTuru.SuresiDoldu;
                    d.Iptal = true;
                    d.Mesaj = "Bu lisans CYTAREX tarafından iptal edildi. Satış yapmak için CYTAREX ile iletişime geçin.";
                    return d;
                }

                // Bitiş tarihi geçmişse ya da saat geri alınmışsa lisansın süresi dolmuştur; bitiş tarihi yoksa anahtar süresizdir
                if (veri.Bitis is { } bit && (bit < simdi.Date || saatGeriAlindi))
                {
                    d.Tur = LisansTuru.SuresiDoldu;
                    d.Mesaj = $"Lisans süreniz {bit:dd.MM.yyyy} tarihinde doldu. Satış yapmak için lisansınızı yenileyin.";
                    return d;
                }

                // Kalan gün sayısı hesaplanıyor ve durum belirleniyor
                d.Tur = LisansTuru.Lisansli;
                d.SatisAcik = true;
                // A key with no end date reports int.MaxValue remaining days.
                d.KalanGun = veri.Bitis is { } b ? (int)(b - simdi.Date).TotalDays : int.MaxValue;
                d.Mesaj = veri.Bitis is null
                    ? "Lisanslı — " + veri.Musteri
                    : $"Lisanslı — {veri.Musteri} ({veri.Bitis:dd.MM.yyyy} tarihine kadar)";
                return d;
            }
        }

        // Lisans yoksa deneme süresi hesaplanır
        var kalan = DemoGun - (int)Math.Floor((simdi.Date - KurulumTarihi.Date).TotalDays);
        // The displayed value never goes below zero, but the unclamped kalan still decides whether
        // the trial has ended.
        d.KalanGun = Math.Max(0, kalan);
        if (kalan <= 0 || saatGeriAlindi)
        {
            d.Tur = LisansTuru.DemoBitti;
            d.Mesaj = saatGeriAlindi
                ? "Bilgisayarın tarihi geri alınmış görünüyor. Tarih ve saati düzeltin ya da lisans alın."
                : $"{DemoGun} günlük deneme süresi doldu. Kayıtlarınızı ve raporlarınızı görebilirsiniz; " +
                  $"satış yapmak için lisans alın.";
            return d;
        }

        d.Tur = LisansTuru.Demo;
        d.SatisAcik = true;
        d.Mesaj = $"Deneme sürümü — {d.KalanGun} gün kaldı";
        return d;
    }

    /// <summary>
    /// Kayıtlı, imzalı iptal listesindeki lisans numaralarını döndürür.
    /// </summary>
    private async Task<HashSet<string>> IptalEdilenler()
    {
        var belge = await vt.Oku(c => c.ExecuteScalarAsync<string?>(
            "SELECT Deger FROM Ayar WHERE Anahtar='lisans_iptal'"));
        // Only a list whose signature verifies counts. Non-string ids become empty strings and are
        // dropped. A missing or invalid list means nothing is revoked.
        return belge is not null && ImzaliOku(belge, IptalOneki) is { } e && e.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? [.. ids.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != "")] : [];
    }

    /// <summary>
    /// İmzalı iptal listesini alır ve kayıtlı listeden eski değilse kaydeder. Lisansın iptal durumu
    /// değiştiyse true döner.
    /// </summary>
    public async Task<bool> IptalListesiAl(string belge)
    {
        // A document that fails verification or has no "t" field is ignored.
        if (string.IsNullOrEmpty(belge) || ImzaliOku(belge, IptalOneki) is not { } yeni || !yeni.TryGetProperty("t", out var yt)) return false;

        var eski = await vt.Oku(c => c.ExecuteScalarAsync<string?>(
            "SELECT Deger FROM Ayar WHERE Anahtar='lisans_iptal'"));
        if (eski == belge) return false;

        // A list with an older "t" than the stored one is rejected. A list with an equal "t" but
        // different content still replaces the stored one.
        if (eski is not null && ImzaliOku(eski, IptalOneki) is { } e1 && e1.TryGetProperty("t", out var e2) && e2.GetInt64() > yt.GetInt64()) return false;

        // The revocation state is read before and after the write, both bypassing the cache, to
        // detect a change and log it only once.
        var once = (await Durum(tazele: true)).Iptal;
        await vt.Yaz((c, t) => c.ExecuteAsync(
            "INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('lisans_iptal',@belge)",
            new { belge }, t));
        var sonra = await Durum(tazele: true);
        if (once != sonra.Iptal)
            await vt.Yaz((c, t) => c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,@I,@D)",
                new
                {
                    T = Vt.Simdi(),
                    I = sonra.Iptal ? "Lisans CYTAREX tarafından iptal edildi"
                        : "Lisans iptali kaldırıldı",
                    D = sonra.AnahtarNo
                }, t));
        return once != sonra.Iptal;
    }

    /// <summary>
    /// Anahtarı doğrulayıp içeriğini çözen fonksiyon
    /// </summary>
    private static AnahtarVerisi? Coz(string anahtar, out string? hata)
    {
        hata = null;
        if (!anahtar.StartsWith(Onek + "-", StringComparison.Ordinal))
        {
            hata = "Anahtar \"" + Onek + "-\" ile başlamalı. Eksik kopyalanmış olabilir.";
            return null;
        }
        var parcalar = anahtar[(Onek.Length + 1)..].Split('.');
        if (parcalar.Length != 2) { hata = "Anahtar biçimi bozuk."; return null; }

        try
        {
            // İmza gömülü açık anahtarla doğrulanır
            using var genel = ECDsa.Create();
            genel.ImportFromPem(AcikAnahtar);
            var imza = B64(parcalar[1]);
            // The signature must be a 64-byte raw r||s pair. The signed data includes the prefix,
            // so a payload signed under one prefix does not verify under another.
            if (imza.Length != 64
                || !genel.VerifyData(Encoding.ASCII.GetBytes(Onek + "." + parcalar[0]), imza, HashAlgorithmName.SHA256))
            { hata = "Lisans anahtarı geçersiz (imza doğrulanamadı)."; return null; }

            using var json = JsonDocument.Parse(B64(parcalar[0]));
            var k = json.RootElement;
            // A missing field makes GetProperty throw. The catch below turns that into a generic
            // "could not read" message.
            if (k.GetProperty("v").GetInt32() != 1) { hata = "Desteklenmeyen anahtar sürümü."; return null; }
            return new AnahtarVerisi
            {
                Urun = k.GetProperty("p").GetString() ?? "",
                Id = k.GetProperty("id").GetString() ?? "",
                Musteri = k.GetProperty("c").GetString() ?? "",
                MakineKodu = k.GetProperty("m").GetString() ?? "",
                KasaSayisi = k.GetProperty("k").GetInt32(),
                SubeSayisi = k.TryGetProperty("z", out var z) && z.ValueKind == JsonValueKind.Number
                             && z.TryGetInt32(out var zSayi) && zSayi >= 0
                    ? zSayi : null,
                Bitis = k.GetProperty("e").ValueKind == JsonValueKind.Null ? null
                    : DateTime.ParseExact(k.GetProperty("e").GetString()!, "yyyy-MM-dd", null)
            };
        }
        catch (Exception) { hata = "Lisans anahtarı okunamadı (eksik veya hatalı kopyalanmış)."; return null; }
    }

    /// <summary>
    /// Önekli, imzalı bir belgeyi doğrular ve içindeki JSON'u döndürür; geçersizse null döner.
    /// </summary>
    public static JsonElement? ImzaliOku(string belge, string onek)
    {
        try
        {
            if (string.IsNullOrEmpty(belge) || !belge.StartsWith(onek + "-", StringComparison.Ordinal)) return null;
            var parcalar = belge[(onek.Length + 1)..].Split('.');
            if (parcalar.Length != 2) return null;

            using var genel = ECDsa.Create();
            genel.ImportFromPem(AcikAnahtar);
            var imza = B64(parcalar[1]);
            if (imza.Length != 64
                || !genel.VerifyData(Encoding.ASCII.GetBytes(onek + "." + parcalar[0]), imza,
                                     HashAlgorithmName.SHA256))
                return null;

            using var json = JsonDocument.Parse(B64(parcalar[0]));
            return json.RootElement.Clone();
        }
        catch { return null; }
    }

    private static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the base64url padding. A length with remainder 1 is invalid and makes
        // FromBase64String throw, which the callers catch.
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    // XOR maskeyle karıştırılmış tarih damgası
    private const long Karistir = 6491724006659633295L;

    /// <summary>
    /// Stored as the hex of the ticks XORed with a mask. TarihCoz reverses this with the same mask.
    /// </summary>
    private static string TarihYaz(DateTime d) => (d.Ticks ^ Karistir).ToString("X");

    private static DateTime? TarihCoz(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || !long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)) return null;
        var t = v ^ Karistir;
        // Values outside the DateTime range, such as garbage or edited text, are treated as absent
        // rather than throwing.
        return t > DateTime.MinValue.Ticks && t < DateTime.MaxValue.Ticks ? new DateTime(t) : null;
    }

    private string? KayittanOku(string ad)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(_kayitYolu);
            // Registry failures return null, which the caller treats as "no stored value".
            return k?.GetValue(ad) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Write failures are ignored. The database copy of the install date still exists.
    /// </summary>
    private void KayidaYaz(string ad, string deger)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(_kayitYolu);
            k.SetValue(ad, deger);
        }
        catch
        {
        }
    }

    private const string IptalOneki = "SZR1";

    private sealed class AnahtarVerisi
    {
        public string Urun = "", Id = "", Musteri = "", MakineKodu = "";
        public int KasaSayisi;
        public int? SubeSayisi;
        public DateTime? Bitis;
    }

}
