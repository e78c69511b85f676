using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Kasalar, kasa durumu, kasa hareketleri ve gün sonu.
/// </summary>
public interface IKasaServisi
{
    /// <summary>
    /// Has no Yetki attribute; only KasaKaydet needs Ayarlar here.
    /// </summary>
    Task<List<KasaBilgi>> Kasalar();

    /// <summary>Kasa ekle/güncelle.</summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task KasaKaydet(KasaBilgi kasa);

    /// <summary>
    /// Belirtilen kasanın anlık durumu.
    /// </summary>
    Task<KasaDurum> Durum(int? kasaId);

    /// <summary>
    /// Takes no till id, unlike Durum and Hareketler, so the movement is not tied to a till named
    /// by the caller.
    /// </summary>
    [Yetki(Modeller.Yetki.KasaIslemleri)]
    Task<int> Hareket(KasaHareketTur tur, decimal tutar, string aciklama);

    Task<List<KasaHareket>> Hareketler(int? kasaId, DateTime baslangic, DateTime bitis);

    /// <summary>
    /// Counted cash and the carried-over amount are passed separately.
    /// </summary>
    [Yetki(Modeller.Yetki.KasaIslemleri)]
    Task<GunSonu> GunSonuYap(decimal sayilanNakit, decimal devreden, string aciklama);

    Task<List<GunSonu>> GunSonlari(DateTime baslangic, DateTime bitis);
}
