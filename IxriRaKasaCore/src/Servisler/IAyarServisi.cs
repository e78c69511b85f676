/*
 * Reads and saves general settings, logo bytes and label templates. The reads carry no Yetki tag,
 * and the saves are tagged Ayarlar or UrunGirisi.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

public interface IAyarServisi
{
    Task<GenelAyarlar> Getir();
    [Yetki(Yetki.Ayarlar)]
    Task Kaydet(GenelAyarlar ayarlar);
    Task<byte[]?> Logo();
    [Yetki(Yetki.Ayarlar)]
    Task LogoKaydet(byte[]? logo);
    Task<List<EtiketSablonu>> EtiketSablonlari();
    [Yetki(Yetki.UrunGirisi)]
    Task EtiketSablonlariKaydet(List<EtiketSablonu> sablonlar);
}
