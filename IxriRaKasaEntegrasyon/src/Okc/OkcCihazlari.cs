/*
 * Models a receipt for a fiscal register (OkcFis made of OkcSatir lines), its result and its
 * connection settings, and keeps a static registry of drivers. Bul resolves a configured code to
 * one of the shared instances in Tumu and falls back to the first entry, OkcYok, which succeeds
 * without doing anything. OkcSimulator keeps its receipt and Z counters in static fields shared by
 * all callers and logs to GunlukDosyasi. OkcHazirlik entries report Hazir false and fail every
 * operation with an explanatory message. Departman maps a line's VAT rate to a register department
 * through a settings string.
 */
using System.Threading;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Entegrasyon.Okc;

/// <summary>Fiş satırı (ÖKC'ye gidecek). KDV dahil birim fiyat + KDV oranı.</summary>
public sealed class OkcSatir
{
    public string Ad { get; init; } = "";
    public string? Barkod { get; init; }
    public decimal Miktar { get; init; }
    public string Birim { get; init; } = "ADET";
    public decimal BirimFiyat { get; init; }
    public decimal Indirim { get; init; }
    public decimal KdvOrani { get; init; }
    /// <summary>
    /// Only the gross Miktar × BirimFiyat goes through Hesap.Yuvarla. Indirim is subtracted
    /// afterwards as given, so a line discount is a currency amount, not a rate.
    /// </summary>
    public decimal Tutar => Hesap.Yuvarla(Miktar * BirimFiyat) - Indirim;
}

public sealed class OkcFis
{
    public bool Iade { get; init; }
    public decimal GenelIndirim { get; init; }
    public decimal Nakit { get; init; }
    public decimal Kart { get; init; }
    public decimal Diger { get; init; }
    public string? MusteriVkn { get; init; }
    public List<OkcSatir> Satirlar { get; init; } = [];
    /// <summary>
    /// Adds up the line Tutar values and then takes off the receipt-wide discount, so an empty
    /// Satirlar list yields minus GenelIndirim. For lines of 30 and 12.50 with a GenelIndirim of
    /// 2.50, the total is 40.
    /// </summary>
    public decimal Toplam => Satirlar.Sum(s => s.Tutar) - GenelIndirim;
}

public sealed class OkcSonuc
{
    public bool Basarili { get; init; }
    public string? FisNo { get; init; }
    public string? ZNo { get; init; }
    public string? EkuNo { get; init; }
    public string? Mesaj { get; init; }
    public string? OnayKodu { get; init; }
}

/// <summary>ÖKC bağlantı ayarları.</summary>
public sealed class OkcAyarlari
{
    public string Saglayici { get; set; } = "YOK";      // YOK | SIMULATOR | HUGIN | BEKO | ...
    public string? Baglanti { get; set; }               // TCP://192.168.1.10:portno
    public string? TerminalNo { get; set; }
    public string? SicilNo { get; set; }
    public int BaudRate { get; set; } = 115200;
    /// <summary>
    /// Comma-separated "rate:department" pairs read by Departman. With this default, rate 0 goes to
    /// department 4, 1 to 1, 10 to 2 and 20 to 3.
    /// </summary>
    public string DepartmanEslemesi { get; set; } = "0:4,1:1,10:2,20:3";

    /// <summary>KDV oranı → ÖKC departmanı.</summary>
    public int Departman(decimal kdv)
    {
        // Empty segments, such as one left by a trailing comma, are dropped. The first pair whose
        // rate equals kdv wins, so a duplicate rate later in the string is ignored.
        foreach (var p in DepartmanEslemesi.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = p.Split(':');
            // Decimal equality ignores scale, so a kdv of 20.00 matches "20". TryParse uses the
            // current culture, so how a pair with a decimal separator is read depends on that
            // culture. A pair without exactly one colon, or with a part that does not parse, is
            // skipped.
            if (kv.Length == 2 && decimal.TryParse(kv[0], out var k) && k == kdv && int.TryParse(kv[1], out var d))
                return d;
        }
        // Unmatched rates fall back to department 1, as do settings with no usable pair. With the
        // default mapping, 1 is also the department for the 1 rate, so the result alone cannot
        // tell the two cases apart.
        return 1;
    }
}

/// <summary>ÖKC cihaz kayıt sistemi.</summary>
public static class OkcCihazlari
{
    /// <summary>
    /// Compares exactly and case-sensitively with Kod. An unknown code resolves to Tumu[0], the
    /// OkcYok pass-through, rather than to null.
    /// </summary>
    public static IOkcCihazi Bul(string kod) =>
        Tumu.FirstOrDefault(c => c.Kod == kod) ?? Tumu[0];

    /// <summary>
    /// Built once when the type is initialised. Every caller of Bul gets these same instances, and
    /// the simulator's counters are static as well.
    /// </summary>
    public static IReadOnlyList<IOkcCihazi> Tumu { get; } =
    [
        new OkcYok(),
        new OkcSimulator(),
        new OkcHazirlik("HUGIN", "Hugin (Tiger / VIP / Compact)", "Hugin GMP3 Harici Uygulama SDK'sı"),
        new OkcHazirlik("BEKO", "Beko (300TR / 400TR / X30TR)", "Beko ECR Interface SDK"),
        new OkcHazirlik("INGENICO", "Ingenico (Move 5000F / iWE280)", "Ingenico GMP3 SDK (GmpSmartDLL)"),
        new OkcHazirlik("PROFILO", "Profilo (ARMOR / ARTEMA)", "Profilo FP3 SDK"),
        new OkcHazirlik("VERIFONE", "Verifone (VX675 / Mobil)", "Verifone ÖKC entegrasyon SDK'sı"),
        new OkcHazirlik("PAVO", "Pavo / Paygo (Android ÖKC)", "Pavo Pay / Paygo HTTP-REST entegrasyonu"),
        new OkcHazirlik("INPOS", "Inpos M530 (GMP3 — Ethernet)", "Inpos GMP3 entegrasyon kiti",
            "Inpos M530 kablolu GMP3 ile ağ üzerinden çalışır. Etkinleşmesi için: (1) Inpos'un CYTAREX'a vereceği uygulama numarası ve GMP3 entegrasyon kiti, (2) cihaz için Inpos entegrasyon lisansı, (3) eşleştirmenin Inpos yetkili servisince inposgmp3 programıyla yapılması (bilgisayar sabit IP, varsayılan port 59000). Bağlantı kutusuna cihazın sicil numarasını ve bilgisayar portunu yazabilirsiniz; kit eklendiğinde bu seçenek çalışır."),
        new OkcHazirlik("TOKEN", "Token (Android ÖKC)", "Token ÖKC entegrasyon API'si")
    ];
}

/// <summary>Bağlantısız / kullanılmıyor: satışlar ÖKC'ye gönderilmez.</summary>
public sealed class OkcYok : IOkcCihazi
{
    public string Kod => "YOK";
    public string Ad => "Kullanılmıyor (bilgi fişi)";
    /// <summary>
    /// Reports ready so that choosing it never blocks a sale. Every operation returns a success
    /// result with no receipt or Z number.
    /// </summary>
    public bool Hazir => true;
    public string Aciklama => "Satışlar yazarkasaya gönderilmez. Mali fiş ayrı olarak yazarkasadan kesilir.";
    private static Task<OkcSonuc> Tamam() => Task.FromResult(new OkcSonuc { Basarili = true });
    public Task<OkcSonuc> Baglan(OkcAyarlari ayar) => Tamam();
    public Task<OkcSonuc> FisKes(OkcFis fis, OkcAyarlari ayar) => Tamam();
    public Task<OkcSonuc> XRaporu(OkcAyarlari ayar) => Tamam();
    public Task<OkcSonuc> ZRaporu(OkcAyarlari ayar) => Tamam();
    public Task<OkcSonuc> CekmeceAc(OkcAyarlari ayar) => Tamam();
}

/// <summary>
/// Test için sahte ÖKC: fiş kesme isteklerini günlük dosyasına yazar, sıralı fiş no üretir.
/// Çıktı dosyası OkcSimulator.GunlukDosyasi'ndan ayarlanır.
/// </summary>
public sealed class OkcSimulator : IOkcCihazi
{
    /// <summary>
    /// Receipt counter for the current Z period. It is incremented before use, so the first receipt
    /// after start-up or after a Z report is number 1.
    /// </summary>
    private static int _fisNo;
    /// <summary>
    /// Z period number; it starts at 1 and ZRaporu advances it.
    /// </summary>
    private static int _zNo = 1;
    public static string? GunlukDosyasi { get; set; }

    public string Kod => "SIMULATOR";
    public string Ad => "Simülatör (test)";
    public bool Hazir => true;
    public string Aciklama => "Gerçek cihaz olmadan ÖKC akışını dener. Fişler Veri\\Loglar\\okc-simulator.log dosyasına yazılır.";

    private static void Yaz(string metin)
    {
        // Logging stays off while GunlukDosyasi is null.
        if (GunlukDosyasi == null) return;
        try
        {
            // Creates the target folder on each write. Any IO error here or during the append is
            // swallowed so the simulated flow can go on.
            Directory.CreateDirectory(Path.GetDirectoryName(GunlukDosyasi)!);
            File.AppendAllText(GunlukDosyasi, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {metin}{Environment.NewLine}");
        }
        catch { /* test izi yazılamazsa akışı bozma */ }
    }

    public Task<OkcSonuc> Baglan(OkcAyarlari ayar) => Task.FromResult(new OkcSonuc { Basarili = true, Mesaj = "Simülatör bağlı." });
    public async Task<OkcSonuc> FisKes(OkcFis fis, OkcAyarlari ayar)
    {
        // A short delay mimics device latency before the receipt gets its number.
        await Task.Delay(400);
        var no = Interlocked.Increment(ref _fisNo);
        // Each line is logged with the department Departman picks for its VAT rate, so the mapping
        // setting can be checked in the log.
        var satirlar = string.Join(" | ", fis.Satirlar.Select(s => $"{s.Ad} {s.Miktar}x{s.BirimFiyat:N2} KDV%{s.KdvOrani} D{ayar.Departman(s.KdvOrani)}"));
        Yaz($"{(fis.Iade ? "İADE" : "SATIŞ")} FİŞ #{no} Z{_zNo} Toplam {fis.Toplam:N2} (Nakit {fis.Nakit:N2}, Kart {fis.Kart:N2}) :: {satirlar}");
        // Numbers are zero-padded to four digits: receipt 7 in Z period 2 returns FisNo "0007" and
        // ZNo "0002". Past 9999 the text just gets longer.
        return new OkcSonuc { Basarili = true, FisNo = no.ToString("0000"), ZNo = _zNo.ToString("0000"), Mesaj = "Simülatör fişi kesildi." };
    }
    /// <summary>
    /// Logs how many receipts have been numbered in the current Z period without resetting
    /// anything.
    /// </summary>
    public Task<OkcSonuc> XRaporu(OkcAyarlari ayar) { Yaz($"X RAPORU (Z{_zNo}, {_fisNo} fiş)"); return Task.FromResult(new OkcSonuc { Basarili = true, Mesaj = "Simülatör X raporu alındı." }); }
    /// <summary>
    /// Logs the period being closed, then starts a new one: after Z 1, the next receipt is #1 under
    /// Z 2.
    /// </summary>
    public Task<OkcSonuc> ZRaporu(OkcAyarlari ayar) { Yaz($"Z RAPORU #{_zNo}"); _zNo++; _fisNo = 0; return Task.FromResult(new OkcSonuc { Basarili = true, Mesaj = "Simülatör Z raporu alındı." }); }
    public Task<OkcSonuc> CekmeceAc(OkcAyarlari ayar) => Task.FromResult(new OkcSonuc { Basarili = true });
}

/// <summary>Henüz bağlanmamış hazır ÖKC (etkinleştirmek için üretici SDK'sı gerekir).</summary>
public sealed class OkcHazirlik(string kod, string ad, string sdk, string? aciklama = null) : IOkcCihazi
{
    public string Kod => kod;
    public string Ad => ad;
    public bool Hazir => false;
    /// <summary>
    /// A custom aciklama replaces the default text that names the required SDK.
    /// </summary>
    public string Aciklama => aciklama ?? $"Gereken: {sdk}. Cihaz ve SDK temin edildiğinde etkinleştirilecek.";

    /// <summary>
    /// Every operation returns Basarili false with this message, so callers can show it and carry
    /// on. No device is contacted.
    /// </summary>
    private Task<OkcSonuc> Yok() => Task.FromResult(new OkcSonuc { Basarili = false, Mesaj = $"{ad} bağlantısı henüz etkin değil. Üretici SDK'sı ({sdk}) eklendiğinde çalışacaktır. Ayarlar > Cihazlar bölümünden Simülatör veya \"Kullanılmıyor\" seçebilirsiniz." });
    public Task<OkcSonuc> Baglan(OkcAyarlari ayar) => Yok();
    public Task<OkcSonuc> FisKes(OkcFis fis, OkcAyarlari ayar) => Yok();
    public Task<OkcSonuc> XRaporu(OkcAyarlari ayar) => Yok();
    public Task<OkcSonuc> ZRaporu(OkcAyarlari ayar) => Yok();
    public Task<OkcSonuc> CekmeceAc(OkcAyarlari ayar) => Yok();
}
