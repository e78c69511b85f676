/*
 * Handles remote support sessions, where answering and ending are tagged Ayarlar, and ticket
 * threads with optional byte attachments. HataBildir, the only member tagged Anonim, sends error
 * records in bulk.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

public interface IDestekServisi
{
    Task<DestekDurumu> Durum();
    [Yetki(Yetki.Ayarlar)] Task OturumYanitla(string istekId, bool izin);
    [Yetki(Yetki.Ayarlar)] Task OturumuBitir();
    Task MesajOkundu(string id);
    Task<List<DestekTalebi>> Talepler();
    Task<DestekTalebi?> Talep(int id);
    Task<int> TalepAc(YeniDestekTalebi talep);
    Task Yanitla(int talepId, string metin, byte[]? ek, string? ekAdi);
    Task TalepKapat(int talepId);
    Task<byte[]?> Ek(int mesajId);
    [Anonim] Task HataBildir(List<HataKaydi> hatalar);
}
