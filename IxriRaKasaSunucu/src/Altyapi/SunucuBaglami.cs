/*
 * Holds the objects built once at server start and shared by all services: the database, the data
 * folders, the session manager, optional links to the central and live services, and a license
 * checker and error reports that are created lazily. It also caches the general settings read from
 * the Ayar table and appends lines to monthly log files.
 */
using System.Text.Json;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Lisans;
using IxriRa.Kasa.Sunucu.Merkez;
using IxriRa.Kasa.Sunucu.Veri;
using IxriRa.Kasa.Sunucu.Zincir;

namespace IxriRa.Kasa.Sunucu.Altyapi;

/// <summary>Sunucu açılırken bir kez kurulan, tüm servislerin paylaştığı nesneler.</summary>
public sealed class SunucuBaglami
{
    public required Vt Vt { get; init; }
    public required string VeriKlasoru { get; init; }
    public string YedekKlasoru => Path.Combine(VeriKlasoru, "Yedekler");
    public string EBelgeKlasoru => Path.Combine(VeriKlasoru, "EBelgeler");

    public OturumYoneticisi Oturumlar { get; } = new();
    public string Surum { get; init; } = "1.0.0";
    public string LisansKayitYolu { get; init; } = @"Software\IxriRa\Kasa";

    private LisansDenetleyici? _lisans;
    /// <summary>
    /// Created on first access with the current Vt and LisansKayitYolu, so both must be set before
    /// anything reads Lisans.
    /// </summary>
    public LisansDenetleyici Lisans => _lisans ??= new LisansDenetleyici(Vt, LisansKayitYolu);

    public MerkezIstemcisi? Merkez { get; set; }
    public CanliYayinci? Canli { get; set; }
    public PatronIstekleri? Patron { get; set; }
    public ZincirYoneticisi? Zincir { get; set; }

    private HataRaporlari? _hatalar;
    public HataRaporlari Hatalar => LazyInitializer.EnsureInitialized(ref _hatalar, () => new HataRaporlari(VeriKlasoru));

    public void HataBildir(string yer, Exception ex)
    {
        Logla($"HATA {yer}: {ex}");
        // Every error is written to the log file, but only errors that HataRaporlari.Onemsiz does
        // not flag are added to the reports.
        if (HataRaporlari.Onemsiz(ex)) return;
        Hatalar.Ekle(HataRaporlari.Olustur("Sunucu · " + yer, ex, Surum));
    }

    private GenelAyarlar? _ayarlar;

    public async Task<GenelAyarlar> Ayarlar()
    {
        if (_ayarlar is not null) return _ayarlar;
        // A missing or empty 'genel' row yields default settings. The result stays cached until
        // AyarlariYenile clears it, so changes written to the table are seen only after that call.
        var json = await Vt.Oku(c => c.ExecuteScalarAsync<string?>("SELECT Deger FROM Ayar WHERE Anahtar='genel'"));
        _ayarlar = !string.IsNullOrEmpty(json)
            ? JsonSerializer.Deserialize<GenelAyarlar>(json, RpcSabitleri.Json) ?? new GenelAyarlar()
            : new GenelAyarlar();
        return _ayarlar;
    }

    public void AyarlariYenile() => _ayarlar = null;

    public void Logla(string mesaj)
    {
        try
        {
            var klasor = Path.Combine(VeriKlasoru, "Loglar");
            Directory.CreateDirectory(klasor);
            // The file name carries the year and month, so a new log file starts each month.
            File.AppendAllText(Path.Combine(klasor, $"sunucu-{DateTime.Now:yyyy-MM}.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {mesaj}{Environment.NewLine}");
        }
        catch { /* günlük hatası işlemi durdurmasın */ }
    }
}
