using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IxriRa.Kasa.Sunucu.Zincir;

/// <summary>Zincir kriptosu: zincire özel rastgele anahtarla sıkıştırılıp şifrelenen paketler,
/// imza ve katılım (ECDH) anahtarları, kurtarma kodları, kurtarma emanetleri ve DPAPI koruması.</summary>
public static class ZincirKripto
{
    private static readonly byte[] PaketOneki = "SZP1"u8.ToArray();
    private static readonly byte[] EmanetOneki = "SZE1"u8.ToArray();
    private static readonly byte[] Entropi = "IxriRa.Kasa.Zincir.v1"u8.ToArray();
    private const string KorumaOneki = "DPAPI1:";

    /// <summary>Yeni zincir anahtarı (rastgele 32 bayt).</summary>
    public static byte[] RastgeleAnahtar() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Paket: sıkıştırılmış içerik zincir anahtarıyla şifrelenir. Sıkıştırma ŞİFRELEMEDEN ÖNCE
    /// (şifreli veri sıkışmaz). `zincirId` AEAD aad'ı olarak bağlanır — paket başka bir zincire taşınamaz.
    /// Çıktı: "SZP1" + nonce + tag + şifreli veri.</summary>
    public static byte[] PaketSifrele(byte[] anahtar, string zincirId, byte[] acik)
    {
        // aad, hem önekle hem zincir kimliğiyle kurulur; çözerken aynı metin birebir verilmezse
        // AES-GCM etiket doğrulaması başarısız olur.
        var sifreli = Sifrele(anahtar, Sikistir(acik), Encoding.UTF8.GetBytes($"SZP1|{zincirId}"));
        var paket = new byte[PaketOneki.Length + sifreli.Length];
        var i = 0;
        PaketOneki.CopyTo(paket, i); i += PaketOneki.Length;
        sifreli.CopyTo(paket, i);
        return paket;
    }

    /// <summary>Paketin açılmış içeriği; biçim/çözme başarısız olursa CryptographicException fırlar.</summary>
    public static byte[] PaketCoz(byte[] anahtar, string zincirId, byte[] paket)
    {
        // 28 = 12 bayt nonce + 16 bayt tag; en kısa geçerli paket 4 + 28 = 32 bayttır (boş şifreli
        // içerik).
        if (paket.Length < PaketOneki.Length + 28 || !paket.AsSpan(0, PaketOneki.Length).SequenceEqual(PaketOneki))
            throw new CryptographicException("Paket biçimi tanınmadı.");
        var icerik = paket.AsSpan(PaketOneki.Length);
        // Açma, GCM doğrulamasından sonra yapılır; böylece doğrulanmamış veri hiçbir zaman GZip'e
        // verilmez.
        return Ac(Coz(anahtar, icerik, Encoding.UTF8.GetBytes($"SZP1|{zincirId}")));
    }

    // --- ham AEAD: nonce(12) + tag(16) + şifreli ---
    private static byte[] Sifrele(byte[] anahtar, byte[] acik, byte[] ek)
    {
        // Her şifrelemede 12 baytlık rastgele nonce üretilir; aynı anahtarla nonce tekrarı GCM'de
        // gizliliği bozar.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var sifreli = new byte[acik.Length];
        using (var aead = new AesGcm(anahtar, 16)) aead.Encrypt(nonce, acik, sifreli, tag, ek);
        var cikis = new byte[12 + tag.Length + sifreli.Length];
        var i = 0;
        Span<byte> dst = cikis;
        nonce.CopyTo(dst[i..(i += 12)]);
        tag.CopyTo(dst[i..(i += 16)]);
        sifreli.CopyTo(dst[i..(i += sifreli.Length)]);
        return cikis;
    }

    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    // --- sıkıştırma (GZip) ve DPAPI ---
    private static byte[] Sikistir(byte[] v)
    {
        using var ms = new MemoryStream();
        // leaveOpen true olduğundan GZip akışı kapatılınca son blok yazılır ama MemoryStream açık
        // kalır; ToArray bu yüzden kapanış bloğundan sonra çağrılır.
        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, true)) gz.Write(v);
        return ms.ToArray();
    }
    private static byte[] Ac(byte[] v)
    {
        using var gz = new GZipStream(new MemoryStream(v), CompressionMode.Decompress);
        using var sonuc = new MemoryStream();
        gz.CopyTo(sonuc);
        return sonuc.ToArray();
    }
    /// <summary>DPAPI korumalı metin: "DPAPI1:" + base64(DPAPI LocalMachine).</summary>
    public static string Koru(byte[] v) => KorumaOneki + Convert.ToBase64String(
        ProtectedData.Protect(v, Entropi, DataProtectionScope.LocalMachine));
    public static byte[] KorumayiAc(string? v)
    {
        if (v is null || !v.StartsWith(KorumaOneki))
            throw new CryptographicException("Zincir anahtarı bulunamadı.");
        // Korumayı açmak, aynı makine ve aynı entropi ile korunmuş metin ister; başka makinede bu
        // çağrı CryptographicException fırlatır.
        return ProtectedData.Unprotect(Convert.FromBase64String(v[KorumaOneki.Length..]),
            Entropi, DataProtectionScope.LocalMachine);
    }

    // --- İmza anahtarları ---
    /// <summary>Yeni imza anahtarı (ECDSA P-256): özel PKCS#8, açık SPKI; ikisi de base64 metin.</summary>
    public static (string Ozel, string Acik) ImzaAnahtariUret()
    {
        using var a = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(a.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(a.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Özel anahtardan (PKCS#8 base64) açık anahtar (SPKI base64).</summary>
    public static string ImzaAcikAnahtari(string ozel)
    {
        using var a = ECDsa.Create();
        a.ImportPkcs8PrivateKey(Convert.FromBase64String(ozel), out _);
        return Convert.ToBase64String(a.ExportSubjectPublicKeyInfo());
    }

    // --- Katılım (ECDH): genel merkez bir şubeye içeriği gizli ve imzalı olarak iletir ---
    /// <summary>Yeni katılım anahtarı çifti (ECDH P-256): özel PKCS#8, açık SPKI; ikisi de base64 metin.</summary>
    public static (string Ozel, string Acik) KatilimAnahtariUret()
    {
        using var a = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(a.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(a.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>İki yanda da el ile okunup karşılaştırılan 6 haneli doğrulama numarası ("123 456").</summary>
    public static string DogrulamaNumarasi(string subeAcik, string gmAcik)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes($"SZD1\n{subeAcik}\n{gmAcik}"));
        // İlk 4 bayt büyük uçlu okunup 10^6'ya göre mod alınır; örneğin 0x075BCD15 = 123456789 →
        // 456789 → "456 789". Her iki yan aynı sırayla (şube, sonra genel merkez) hash'lemelidir,
        // yoksa numaralar uyuşmaz.
        var no = BinaryPrimitives.ReadUInt32BigEndian(h) % 1_000_000;
        return $"{no / 1_000:000} {no % 1_000:000}";
    }

    /// <summary>Katılım eki: anahtar türetmede ve AEAD aad'ında talep koduna bağlar.</summary>
    private static byte[] KatilimEki(string? kod) => Encoding.UTF8.GetBytes($"SZJ1|{kod ?? ""}");

    /// <summary>İmzalanan içerik: katılım eki + geçici açık anahtar + şifreli içerik + şubenin açık
    /// anahtarı; biri değiştirilince imza doğrulanmaz.</summary>
    private static byte[] Imzalanan(string kod, byte[] gecici, byte[] sifreli, string subeAcik)
    {
        var liste = new List<byte>();
        liste.AddRange(KatilimEki(kod));
        liste.AddRange(gecici);
        liste.AddRange(sifreli);
        liste.AddRange(Encoding.UTF8.GetBytes(subeAcik));
        return liste.ToArray();
    }

    /// <summary>Bir talebe genel merkezin cevabı: ECDH ile gizlenmiş içerik + imzası; JSON nesnesinin
    /// UTF-8 baytlarının base64'ü olarak tek satır döndürür.</summary>
    public static string KatilimCevabi(string gmImzaOzel, string subeAcik, string kod, byte[] icerik)
    {
        using var sube = ECDiffieHellman.Create();
        sube.ImportSubjectPublicKeyInfo(Convert.FromBase64String(subeAcik), out _);
        using var gec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Her cevap için yeni bir geçici anahtar üretilir; AES anahtarı bu geçici anahtar ile şube
        // anahtarının ECDH sırrından türetilir, talep kodu hem türetmeye hem aad'a bağlanır.
        var sifreli = Sifrele(gec.DeriveKeyFromHash(sube.PublicKey, HashAlgorithmName.SHA256,
            KatilimEki(kod), null), icerik, KatilimEki(kod));
        var acik = gec.ExportSubjectPublicKeyInfo();
        using var imzalayan = ECDsa.Create();
        imzalayan.ImportPkcs8PrivateKey(Convert.FromBase64String(gmImzaOzel), out _);
        // İmza şifreli veri üzerinde alınır ve şubenin açık anahtarını da kapsar; böylece cevap
        // başka bir şubeye ya da başka bir talep koduna yönlendirilemez.
        var imza = imzalayan.SignData(Imzalanan(kod, acik, sifreli, subeAcik), HashAlgorithmName.SHA256);
        var kap = new JsonObject { ["e"] = Convert.ToBase64String(acik), ["c"] = Convert.ToBase64String(sifreli),
            ["s"] = Convert.ToBase64String(imza) };
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(kap.ToJsonString()));
    }

    /// <summary>Şubenin katılım anahtarıyla, genel merkezin imzasını doğrulayıp ECDH ile açtığı içerik;
    /// imza geçersizse CryptographicException.</summary>
    public static byte[] KatilimCevabiAc(string cevap, string subeOzel, string subeAcik, string gmAcik, string kod)
    {
        JsonNode? j;
        try { j = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(cevap))); }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        { throw new CryptographicException("Katılım cevabı okunamadı."); }
        // Eksik alan ya da JSON null değer "eksik" hatası olarak fırlar; bozuk base64 ise burada
        // FormatException olarak dışarı çıkar.
        byte[] B(string ad) => Convert.FromBase64String(j?[ad]?.ToString()
            ?? throw new CryptographicException("Katılım cevabı eksik."));
        var acik = B("e");
        var sifreli = B("c");
        using (var imzaci = ECDsa.Create())
        {
            imzaci.ImportSubjectPublicKeyInfo(Convert.FromBase64String(gmAcik), out _);
            // İmza, ECDH çözmesinden önce doğrulanır; geçersiz cevapta şube özel anahtarı hiç
            // kullanılmaz.
            if (!imzaci.VerifyData(Imzalanan(kod, acik, sifreli, subeAcik), B("s"), HashAlgorithmName.SHA256))
                throw new CryptographicException("Katılım cevabının imzası genel merkezin anahtarıyla doğrulanamadı.");
        }
        using var sube = ECDiffieHellman.Create();
        sube.ImportPkcs8PrivateKey(Convert.FromBase64String(subeOzel), out _);
        using var gec = ECDiffieHellman.Create();
        gec.ImportSubjectPublicKeyInfo(acik, out _);
        return Coz(sube.DeriveKeyFromHash(gec.PublicKey, HashAlgorithmName.SHA256,
            KatilimEki(kod), null), sifreli, KatilimEki(kod));
    }

    // --- 15 baytlık rastgele "kurtarma kodu" (Base32, dörderli gruplar halinde yazılır) ---
    public static byte[] KurtarmaKoduUret() => RandomNumberGenerator.GetBytes(15);

    public static string KurtarmaKoduYaz(byte[] kod)
    {
        var sb = new System.Text.StringBuilder();
        int buf = 0, bit = 0;
        foreach (var b in kod)
        {
            buf = (buf << 8) | b; bit += 8;
            // Tamponda 5 veya daha fazla bit biriktikçe en üstteki 5 bit bir karaktere çevrilir;
            // 15 baytta bit sayacı her zaman 0'a iner, dolgu gerekmez.
            for (; bit >= 5; bit -= 5) sb.Append(Base32[(buf >> (bit - 5)) & 0x1F]);
        }
        var s = sb.ToString();
        // Kodun dördün katı uzunluğunda olduğu varsayılır: 15 bayt = 120 bit = 24 Base32
        // karakteri, yani 6 grup; artan karakter kalmaz.
        return string.Join("-", Enumerable.Range(0, s.Length / 4).Select(i => s.Substring(i * 4, 4)));
    }

    /// <summary>Yazılan kodu okur (harf/rakam dışı atılır, büyük harfe çevrilir, 0→O, 1→I, 8→B);
    /// geçersizse null.</summary>
    public static byte[]? KurtarmaKoduOku(string? yazilan)
    {
        if (yazilan is null) return null;
        var temiz = new string(yazilan.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray())
            .Replace('0', 'O').Replace('1', 'I').Replace('8', 'B');
        // 24 karakter olmayan ya da alfabe dışı karakter içeren girdi hata fırlatmaz, null döner.
        if (temiz.Length != 24 || temiz.Any(c => Base32.IndexOf(c) < 0)) return null;
        var bayt = new List<byte>(15);
        int buf = 0, bit = 0;
        foreach (var c in temiz)
        {
            // Kabul edilen en uzun girdi 24 karakterdir ve buf yalnızca birkaç okunmamış bit
            // taşır, ama üst bitler atılmadığı için sola kaydırma int sınırını aşabilir; bu sorun
            // çıkarmaz, çünkü okunan bayt & 0xFF ile alt bitlerden alınır.
            buf = (buf << 5) | Base32.IndexOf(c); bit += 5;
            // Her 8 bit bir bayt verir; 24 karakter × 5 bit = 120 bit, tam 15 bayt eder ve artık
            // bit kalmaz.
            if (bit >= 8) { bayt.Add((byte)((buf >> (bit - 8)) & 0xFF)); bit -= 8; }
        }
        return bayt.Count == 15 ? bayt.ToArray() : null;
    }

    /// <summary>Kurtarma kodundan PBKDF2-SHA256 (100000, tuz "SZR1|" + zincir kimliği) ile türetilen
    /// anahtar ve ondan HMAC-SHA256 ile türetilen doğrulama etiketi (küçük harf hex).</summary>
    public static (byte[] Anahtar, string Etiket) KurtarmaAnahtari(byte[] kod, string zincirId)
    {
        var tuz = Encoding.UTF8.GetBytes($"SZR1|{zincirId}");
        // Tuzda zincir kimliği bulunur; aynı kurtarma kodu farklı zincirlerde farklı anahtar
        // verir.
        var anahtar = Rfc2898DeriveBytes.Pbkdf2(kod, tuz, 100000, HashAlgorithmName.SHA256, 32);
        // Etiket anahtarın kendisi değil, HMAC'tan türetilen bir değerdir; bu sayede anahtarı
        // açığa çıkarmadan kodun doğru olup olmadığı denetlenebilir.
        var etiket = HMACSHA256.HashData(anahtar, "SZR1-dogrulama"u8);
        return (anahtar, Convert.ToHexString(etiket).ToLowerInvariant());
    }

    /// <summary>Kurtarma emaneti: "SZE1" + şifreli içerik (aad "SZE1"), base64 metin.</summary>
    public static string EmanetSifrele(byte[] anahtar, byte[] icerik)
    {
        var veri = Sifrele(anahtar, icerik, EmanetOneki);
        var emanet = new byte[EmanetOneki.Length + veri.Length];
        EmanetOneki.CopyTo(emanet, 0);
        veri.CopyTo(emanet, EmanetOneki.Length);
        return Convert.ToBase64String(emanet);
    }
    /// <summary>Kurtarma emanetini çöz; başka anahtar/başka emanet olunca CryptographicException.</summary>
    public static byte[] EmanetCoz(byte[] anahtar, string emanet)
    {
        byte[] veri;
        try { veri = Convert.FromBase64String(emanet); }
        catch (FormatException) { throw new CryptographicException("Kurtarma bilgisi okunamadı."); }
        if (veri.Length < EmanetOneki.Length + 28 || !veri.AsSpan(0, EmanetOneki.Length).SequenceEqual(EmanetOneki))
            throw new CryptographicException("Kurtarma bilgisi tanınmadı.");
        // aad, önekin kendisidir; emanet zincire bağlı değildir, bağlılık yalnızca zincire özel
        // türetilen anahtardan gelir.
        return Coz(anahtar, veri.AsSpan(EmanetOneki.Length), EmanetOneki);
    }

    private static byte[] Coz(byte[] anahtar, ReadOnlySpan<byte> veri, byte[] ek)
    {
        if (veri.Length < 28) throw new CryptographicException("Şifreli veri eksik.");
        var acik = new byte[veri.Length - 28];
        using var aead = new AesGcm(anahtar, 16);
        // Düzen nonce(0..12), tag(12..28), şifreli(28..) biçimindedir; Sifrele de aynı sırayla
        // yazar.
        aead.Decrypt(veri[..12], veri[28..], veri[12..28], acik, ek);
        return acik;
    }
}
