/*
 * Declares the report screen's aggregate queries; every one except Pano takes a RaporFiltre and is
 * marked with the Raporlar permission.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Raporlar ekranı toplulaştırmaları.
/// </summary>
public interface IRaporServisi
{
    [Yetki(Modeller.Yetki.Raporlar)]
    Task<RaporOzet> Ozet(RaporFiltre filtre);

    [Yetki(Modeller.Yetki.Raporlar)]
    Task<List<RaporSatir>> Hareketler(RaporFiltre filtre);

    /// <summary>
    /// UrunBazinda takes adet alongside the filter, unlike the other filtered queries.
    /// </summary>
    [Yetki(Modeller.Yetki.Raporlar)]
    Task<List<UrunSatisOzet>> UrunBazinda(RaporFiltre filtre, int adet);

    /// <summary>
    /// Gunluk returns a GunDeger list, whereas Saatlik returns a bare decimal array.
    /// </summary>
    [Yetki(Modeller.Yetki.Raporlar)]
    Task<List<GunDeger>> Gunluk(RaporFiltre filtre);

    /// <summary>
    /// GrupBazinda and KullaniciBazinda share the EtiketDeger result type.
    /// </summary>
    [Yetki(Modeller.Yetki.Raporlar)]
    Task<List<EtiketDeger>> GrupBazinda(RaporFiltre filtre);

    [Yetki(Modeller.Yetki.Raporlar)]
    Task<List<EtiketDeger>> KullaniciBazinda(RaporFiltre filtre);

    /// <summary>Saat başına toplam (0-23).</summary>
    [Yetki(Modeller.Yetki.Raporlar)]
    Task<decimal[]> Saatlik(RaporFiltre filtre);

    /// <summary>
    /// Pano verisi.
    /// </summary>
    Task<PanoVerisi> Pano(bool anaMenu = false);
}
