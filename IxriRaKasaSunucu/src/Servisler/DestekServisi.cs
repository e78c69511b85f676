/*
 * Forwards support-session, message and ticket calls from the server to the central client held on
 * the shared context, passing the current operator's full name where the call needs it. Text and
 * attachment size are checked before forwarding. Durum can answer without a central client, while
 * the other forwarding calls go through M and fail when it is absent. Error reports from clients
 * are stored locally.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Merkez;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class DestekServisi(SunucuBaglami b) : ServisTabani(b), IDestekServisi
{
    /// <summary>
    /// Throws instead of returning null, so every call routed through M fails with a user-facing
    /// message when this installation has no central connection.
    /// </summary>
    private MerkezIstemcisi M => B.Merkez ?? throw Hata("CYTAREX destek bağlantısı bu kurulumda kapalı.");

    /// <summary>
    /// Returns an empty status rather than throwing when no central client exists.
    /// </summary>
    public Task<DestekDurumu> Durum() => B.Merkez?.Durum() ?? Task.FromResult(new DestekDurumu());

    public Task OturumYanitla(string istekId, bool izin) => M.OturumYanitla(istekId, izin, O.AdSoyad);
    public Task OturumuBitir()
    {
        return M.OturumuBitir(O.AdSoyad);
    }
    public Task MesajOkundu(string id) => M.MesajOkundu(id);

    public Task<List<DestekTalebi>> Talepler() => M.Talepler();
    public Task<DestekTalebi> Talep(int id) => M.Talep(id);
    public Task<int> TalepAc(YeniDestekTalebi talep)
    {
        if (string.IsNullOrWhiteSpace(talep.Konu) || string.IsNullOrWhiteSpace(talep.Metin)) throw Hata("Konu ve açıklama yazın.");
        // 3_145_728 is 3 × 1024 × 1024 bytes; a null attachment does not match the pattern and
        // passes.
        return talep.Ek is { Length: > 3_145_728 } ? throw Hata("Eklenen resim en fazla 3 MB olabilir.") : M.TalepAc(talep, O.AdSoyad);
    }

    public Task Yanitla(int talepId, string metin, byte[]? ek, string? ekAdi)
    {
        if (string.IsNullOrWhiteSpace(metin)) throw Hata("Mesaj yazın.");
        return ek is { Length: > 3_145_728 } ? throw Hata("Eklenen resim en fazla 3 MB olabilir.") : M.Yanitla(talepId, metin, ek, ekAdi, O.AdSoyad);
    }
    public Task TalepKapat(int talepId) => M.TalepKapat(talepId);
    public Task<byte[]?> Ek(int mesajId) => M.Ek(mesajId);

    public Task HataBildir(List<HataKaydi> hatalar)
    {
        // A null list counts as empty, null entries are dropped, and at most 20 records are stored
        // per call.
        foreach (var h in (hatalar ?? []).Take(20).OfType<HataKaydi>()) B.Hatalar.Ekle(h);
        return Task.CompletedTask;
    }
}
