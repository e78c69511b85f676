/*
 * Defines card terminal settings and results, plus a static registry of terminal drivers that Bul
 * resolves by code, falling back to the first entry, PosYok. PosYok approves at once and reports
 * Otomatik false, so the card amount is keyed into the terminal by hand. PosSimulator approves
 * after a cancellable delay and returns a random approval code. PosHazirlik entries fail with a
 * message that points to the manual option.
 */
using System.Threading;

namespace IxriRa.Kasa.Entegrasyon.Pos;

/// <summary>Ayarlarda seçilebilen POS ayarları (kullanıcı seçimi).</summary>
public sealed class PosAyarlari
{
    public string Saglayici { get; set; } = "YOK";   // YOK | SIMULATOR | <terminal kodu>
    public string? Baglanti { get; set; }            // COM1 / 192.168.1.50:1461
    public string? TerminalId { get; set; }
    public bool TaksitSor { get; set; }
}

public sealed class PosSonuc
{
    public bool Onaylandi { get; init; }
    public string? OnayKodu { get; init; }
    public string? KartNo { get; init; }
    public string? Banka { get; init; }
    public string? Mesaj { get; init; }
    /// <summary>
    /// Defaults to 1, so results that leave it unset, such as refunds and manual approvals, read as
    /// a single payment.
    /// </summary>
    public int Taksit { get; init; } = 1;
}

/// <summary>Kayıtlı POS terminalleri.</summary>
public static class PosTerminalleri
{
    /// <summary>
    /// Compares exactly and case-sensitively with Kod. Unknown codes get the shared PosYok
    /// instance.
    /// </summary>
    public static IPosTerminali Bul(string kod) =>
        Tumu.FirstOrDefault(c => c.Kod == kod) ?? Tumu[0];

    public static IReadOnlyList<IPosTerminali> Tumu { get; } =
    [
        new PosYok(),
        new PosSimulator(),
        new PosHazirlik("INGENICO", "Ingenico (bankalı POS — ECR bağlantısı)", "Ingenico ECR protokolü (seri/ethernet)"),
        new PosHazirlik("VERIFONE", "Verifone (ECR bağlantısı)", "Verifone ECR entegrasyonu"),
        new PosHazirlik("PAVO", "Pavo / Paygo", "HTTP-REST entegrasyonu"),
        new PosHazirlik("BEKO", "Beko POS", "Beko ECR SDK")
    ];
}

/// <summary>Bağlantısız: kart tutarı POS cihazına elle girilir, programda onay istenir.</summary>
public sealed class PosYok : IPosTerminali
{
    public string Kod => "YOK";
    public string Ad => "Bağlantısız (elle onay)";
    public bool Hazir => true;
    public bool Otomatik => false;
    public string Aciklama => "Kart tutarı POS cihazına elle girilir; programda yalnızca onay istenir.";
    /// <summary>
    /// Approves without contacting any device and ignores the amount, instalment count and token,
    /// so the actual confirmation happens outside this method.
    /// </summary>
    public Task<PosSonuc> Odeme(decimal tutar, int taksit, PosAyarlari ayar, CancellationToken iptal) =>
        Task.FromResult(new PosSonuc { Onaylandi = true });
    public Task<PosSonuc> Iade(decimal tutar, string? onayKodu, PosAyarlari ayar, CancellationToken iptal) =>
        Task.FromResult(new PosSonuc { Onaylandi = true });
}

/// <summary>Test için sahte POS: her ödemeyi başarıyla onayla (gerçek bekleme süresiyle).</summary>
public sealed class PosSimulator : IPosTerminali
{
    public string Kod => "SIMULATOR";
    public string Ad => "Simülatör (test)";
    public bool Hazir => true;
    public bool Otomatik => true;
    public string Aciklama => "Gerçek terminal olmadan kart ödeme akışını dener; 2 saniye sonra onay verir.";
    public async Task<PosSonuc> Odeme(decimal tutar, int taksit, PosAyarlari ayar, CancellationToken iptal)
    {
        // Cancelling the token ends the wait with a TaskCanceledException instead of a result.
        await Task.Delay(2000, iptal);
        return new PosSonuc
        {
            Onaylandi = true, OnayKodu = Random.Shared.Next(100000, 999999).ToString(),
            KartNo = "4543 **** **** 1234", Banka = "SİMÜLATÖR BANK", Taksit = taksit
        };
    }
    public async Task<PosSonuc> Iade(decimal tutar, string? onayKodu, PosAyarlari ayar, CancellationToken iptal)
    {
        await Task.Delay(1500, iptal);
        // A refund returns only an approval code. The original sale's onayKodu is not checked, and
        // Taksit keeps its default of 1.
        return new PosSonuc { Onaylandi = true, OnayKodu = Random.Shared.Next(100000, 999999).ToString() };
    }
}

/// <summary>Henüz bağlanmamış hazır POS (gereken: banka entegrasyonu = ECR protokolü).</summary>
public sealed class PosHazirlik(string kod, string ad, string teknoloji) : IPosTerminali
{
    public string Kod => kod;
    public string Ad => ad;
    public bool Hazir => false;
    /// <summary>
    /// Hazir false marks it as not usable, and both operations return Onaylandi false with the Yok
    /// message without contacting a device.
    /// </summary>
    public bool Otomatik => true;
    public string Aciklama => $"Gereken: {teknoloji}. Banka/servis firmasından entegrasyon dokümanı alındığında etkinleştirilecek.";
    private PosSonuc Yok() => new() { Onaylandi = false, Mesaj = $"{ad} bağlantısı henüz etkin değil. Ayarlar > Cihazlar bölümünden \"Bağlantısız\" seçerek elle onay ile devam edebilirsiniz." };
    public Task<PosSonuc> Odeme(decimal tutar, int taksit, PosAyarlari ayar, CancellationToken iptal) => Task.FromResult(Yok());
    public Task<PosSonuc> Iade(decimal tutar, string? onayKodu, PosAyarlari ayar, CancellationToken iptal) => Task.FromResult(Yok());
}
