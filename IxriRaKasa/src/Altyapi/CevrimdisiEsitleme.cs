using System.Text.Json;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Altyapi;

public static partial class Cevrimdisi
{
    /// <summary>
    /// Kuyruktaki çevrimdışı satışları sırayla ana kasaya gönderir. Gönderilen dosya Gonderilen'e,
    /// ana kasanın reddettiği Hatali'ya taşınır; bağlantı ya da oturum yoksa kalanlar sonraki
    /// denemeye bekler. Aynı satış iki kez gönderilse de ana kasa IstemciNo ile bir kez kaydeder.
    /// </summary>
    public static async Task Esitle()
    {
        // Nothing is sent while offline; the poll starts a sync when the main till answers again.
        if (!Etkin || _istemci is not { Cevrimdisi: false }) return;
        // Only one sync runs at a time; a call made meanwhile returns at once, the running one
        // already reads the queue in order.
        if (!await EsitlemeKilidi.WaitAsync(0)) return;
        var gonderilen = 0;
        try
        {
            foreach (var dosya in Dosyalar(BekleyenKlasoru))
            {
                BekleyenSatis b;
                try { b = JsonSerializer.Deserialize<BekleyenSatis>(File.ReadAllText(dosya), Json) ?? throw new InvalidDataException("Boş kayıt"); }
                catch (Exception ex)
                {
                    Gunluk.Yaz($"Çevrimdışı satış dosyası okunamadı ({Path.GetFileName(dosya)}): {ex.Message}");
                    lock (Kilit) Tasi(dosya, HataliKlasoru);
                    continue;
                }
                try
                {
                    // If the link drops meanwhile, the local answer refuses an already queued
                    // sale with a connection error, which ends this round below.
                    await Api.Satis.Kaydet(b.Kayit);
                    lock (Kilit) Tasi(dosya, GonderilenKlasoru);
                    gonderilen++;
                }
                catch (IslemHatasi ex)
                {
                    // A refusal by the main till does not change on a retry.
                    Gunluk.Yaz($"Çevrimdışı satış ana kasaca reddedildi ({b.Detay.FisNo}): {ex.Message}");
                    lock (Kilit) Tasi(dosya, HataliKlasoru);
                }
                catch (Exception ex)
                {
                    Gunluk.Yaz($"Çevrimdışı satış aktarımı durdu ({b.Detay.FisNo}): {ex.Message}");
                    break;
                }
            }
        }
        finally
        {
            EsitlemeKilidi.Release();
        }
        if (gonderilen > 0) Gunluk.Yaz($"{gonderilen} çevrimdışı satış ana kasaya aktarıldı.");
        Bildir();
    }
}
