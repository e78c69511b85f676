/*
 * Declares the product catalogue service: search and lookup by id or barcode, an offline list,
 * product edits and bulk deletes, bulk price changes, images, new barcodes and stock codes, stock
 * movements and counts, import, label printing and definitions.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Ürün kartları, barkodlar, stok hareketleri ve tanımlar.
/// </summary>
public interface IUrunServisi
{
    /// <summary>
    /// Ara, Getir, BarkodCoz and the other reads carry no Yetki attribute; product edits are marked
    /// UrunGirisi, while prices, images and stock counts use separate permissions.
    /// </summary>
    Task<List<Urun>> Ara(UrunFiltre filtre);

    Task<Urun> Getir(int id);

    Task<BarkodSonuc> BarkodCoz(string barkod);

    /// <summary>
    /// Çevrimdışı çalışma için ürün listesi.
    /// </summary>
    Task<List<Urun>> CevrimdisiListe();

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<int> Kaydet(Urun urun);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task Sil(int id);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<int> TopluSil(List<int> idler);

    /// <summary>
    /// Bulk price change is marked Stoklar, not UrunGirisi like Kaydet and Sil.
    /// </summary>
    [Yetki(Modeller.Yetki.Stoklar)]
    Task<int> TopluFiyatDegistir(TopluFiyatIstek istek);

    /// <summary>Yoksa null.</summary>
    Task<byte[]?> Resim(int id);

    /// <summary>
    /// resim may be null; this call needs the UrunResmi permission.
    /// </summary>
    [Yetki(Modeller.Yetki.UrunResmi)]
    Task ResimKaydet(int id, byte[]? resim);

    Task<string> YeniBarkod(bool tartili);

    /// <summary>
    /// YeniStokKodu can return null and has no Yetki attribute; StokKoduVer, which takes onEk and
    /// hane, needs UrunGirisi.
    /// </summary>
    Task<string?> YeniStokKodu();

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<int> StokKoduVer(string onEk, int hane);

    Task<bool> BarkodKullaniliyor(string barkod, int haricUrunId);

    Task<StokOzet> Ozet(UrunFiltre filtre);

    Task<List<StokHareketSatir>> Hareketler(int urunId, DateTime baslangic, DateTime bitis);

    /// <summary>
    /// Elle stok düzeltir — yeni stok değeri verilir.
    /// </summary>
    [Yetki(Modeller.Yetki.StokSayim)]
    Task StokDuzelt(int urunId, decimal yeniStok, StokHareketTur tur, string aciklama);

    /// <summary>
    /// Sayım sonucunu stoka işler.
    /// </summary>
    [Yetki(Modeller.Yetki.StokSayim)]
    Task<int> SayimUygula(List<SayimSatir> satirlar, string? aciklama);

    /// <summary>
    /// Toplu ürün alma.
    /// </summary>
    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<IceAktarSonuc> IceAktar(List<Urun> urunler, bool varolanlariGuncelle);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task EtiketBasildi(List<int> idler);

    Task<List<Tanim>> Tanimlar(TanimTur tur);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<int> TanimKaydet(Tanim tanim);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task TanimSil(TanimTur tur, int id);

    [Yetki(Modeller.Yetki.UrunGirisi)]
    Task<int> TanimBirlestir(TanimTur tur, int id, int hedefId);
}
