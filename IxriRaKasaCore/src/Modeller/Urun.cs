/*
 * Describes products and the data built around them: extra barcodes, list filters, barcode scan
 * results, stock totals, bulk price requests, stock movement and count rows, and import results.
 * Several values are computed on read rather than stored. Fiyat picks a price level, Maliyet picks
 * a cost, Kritik flags low stock and Fark gives a count difference. The name fields such as
 * GrupAdi sit next to the Id fields and are filled separately, for listing.
 */
namespace IxriRa.Kasa.Core.Modeller;

public class Urun
{
    public int Id { get; set; }
    public string Barkod { get; set; } = "";
    public string? StokKodu { get; set; }
    public string? RafNo { get; set; }
    public string Ad { get; set; } = "";
    public int? GrupId { get; set; }
    public int? MarkaId { get; set; }
    public int? BirimId { get; set; }
    public int? TedarikciId { get; set; }
    /// <summary>
    /// KdvOrani is a percentage, because Hesap divides the rate by 100. The default of 20 applies
    /// to new products.
    /// </summary>
    public decimal KdvOrani { get; set; } = 20;
    public decimal AlisFiyati { get; set; }
    public decimal SatisFiyati1 { get; set; }
    public decimal SatisFiyati2 { get; set; }
    /// <summary>
    /// Fiyat uses SatisFiyati2 or SatisFiyati3 only when that field is above zero. Any other level,
    /// or a zero price, falls back to SatisFiyati1. For example, level 3 with SatisFiyati3 = 0 and
    /// SatisFiyati1 = 12.50 returns 12.50.
    /// </summary>
    public decimal SatisFiyati3 { get; set; }
    /// <summary>Fiyat seviyesi numarasına (1-3) göre satış fiyatı</summary>
    public decimal Fiyat(int seviye) => seviye switch
    {
        2 when SatisFiyati2 > 0 => SatisFiyati2,
        3 when SatisFiyati3 > 0 => SatisFiyati3,
        _ => SatisFiyati1,
    };
    public decimal AsgariStok { get; set; }
    /// <summary>
    /// Kritik is true only when StokTakibi is on, AsgariStok is above zero and Stok &lt;=
    /// AsgariStok. Stok 3 with AsgariStok 3 is critical. A product with AsgariStok 0 is never
    /// critical, whatever its stock.
    /// </summary>
    public decimal Stok { get; set; }
    /// <summary>Maliyet: ortalama maliyet; yoksa alış fiyatı</summary>
    public decimal OrtalamaMaliyet { get; set; }
    /// <summary>
    /// Maliyet falls back to AlisFiyati whenever OrtalamaMaliyet is zero or negative. With
    /// OrtalamaMaliyet 0 and AlisFiyati 8.40, Maliyet is 8.40.
    /// </summary>
    public decimal Maliyet => OrtalamaMaliyet > 0 ? OrtalamaMaliyet : AlisFiyati;
    public bool StokTakibi { get; set; } = true;
    public bool Tartili { get; set; }
    public int? TeraziKodu { get; set; }
    public bool ResimVar { get; set; }
    public bool EtiketBekliyor { get; set; }
    public string? Aciklama { get; set; }
    public bool Aktif { get; set; } = true;
    public DateTime OlusturmaTarihi { get; set; }
    public DateTime GuncellemeTarihi { get; set; }

    // listeleme için birleşik görünüm alanları
    public string? GrupAdi { get; set; }
    public string? MarkaAdi { get; set; }
    public string? BirimAdi { get; set; }
    public string? TedarikciAdi { get; set; }
    public bool BirimOndalikli { get; set; }

    /// <summary>Stok asgari seviyenin altında / eşit</summary>
    public bool Kritik => StokTakibi && Stok <= AsgariStok && AsgariStok > 0;

    public List<EkBarkod> EkBarkodlar { get; set; } = new();
}

public class EkBarkod
{
    public int Id { get; set; }
    public int UrunId { get; set; }
    public string Barkod { get; set; } = "";
    /// <summary>
    /// Carpan defaults to 1 for a new EkBarkod.
    /// </summary>
    public decimal Carpan { get; set; } = 1;
}

public class UrunFiltre
{
    public string? Arama { get; set; }
    public int? GrupId { get; set; }
    public int? MarkaId { get; set; }
    public int? TedarikciId { get; set; }
    public bool SadeceKritik { get; set; }
    public bool SadeceEtiketBekleyen { get; set; }
    public bool PasifleriDeGoster { get; set; }
    public string Siralama { get; set; } = "AD";
    /// <summary>
    /// A new filter sorts by "AD" and caps results at 5000 rows.
    /// </summary>
    public int Limit { get; set; } = 5000;
}

/// <summary>Satış ekranında barkod okutmanın sonucu</summary>
public class BarkodSonuc
{
    public Urun Urun { get; set; } = new();
    public string OkunanBarkod { get; set; } = "";
    /// <summary>
    /// A scan result starts with Miktar 1 and a null Tutar.
    /// </summary>
    public decimal Miktar { get; set; } = 1;
    /// <summary>Terazi barkodundan çözülen tutar</summary>
    public decimal? Tutar { get; set; }
    public bool TeraziBarkodu { get; set; }
}

public class StokOzet
{
    public decimal AlisDegeri { get; set; }
    public decimal SatisDegeri { get; set; }
    public decimal ToplamAdet { get; set; }
    public int KayitSayisi { get; set; }
    public int KritikSayisi { get; set; }
}

/// <summary>Ürünlerden toplu fiyat artırma/düşürme isteği</summary>
public class TopluFiyatIstek
{
    public List<int>? UrunIdler { get; set; }
    public int? GrupId { get; set; }
    public int? MarkaId { get; set; }
    /// <summary>Hangi satış fiyatı alanı güncellenecek (1-3)</summary>
    public int FiyatAlani { get; set; } = 1;
    public bool Yuzde { get; set; } = true;
    /// <summary>
    /// If Yuvarlama is given to Hesap.FiyatYuvarla, 1 rounds to whole units and 2 to halves. 3
    /// gives a .99 ending at 10 or above, for example 12.30 → 12.99, and a .x9 ending below 10, for
    /// example 7.42 → 7.49. Any other value, 0 included, rounds to two decimals.
    /// </summary>
    public decimal Deger { get; set; }
    /// <summary>FiyatYuvarla yöntemi (0: yok)</summary>
    public int Yuvarlama { get; set; }
    /// <summary>true: alış fiyatı üzerinden hesapla, false: mevcut satış üzerinden</summary>
    public bool AlistanKarla { get; set; }
}

/// <summary>Yalın stok hareket satırı (büyük listeler için)</summary>
public class StokHareketSatir
{
    public int Id { get; set; }
    public int UrunId { get; set; }
    public DateTime Tarih { get; set; }
    public StokHareketTur Tur { get; set; }
    public decimal Miktar { get; set; }
    public decimal StokSonrasi { get; set; }
    public decimal BirimFiyat { get; set; }
    public string? BelgeNo { get; set; }
    public string? Aciklama { get; set; }
    public string? KullaniciAdi { get; set; }
    public string? KasaAdi { get; set; }

    /// <summary>
    /// TurAdi is looked up on every read; it is not stored.
    /// </summary>
    public string TurAdi => SabitMetinler.Ad(Tur);
}

/// <summary>Stok sayım listesindeki bir satır</summary>
public class SayimSatir
{
    public int UrunId { get; set; }
    public string? Barkod { get; set; }
    public string? UrunAdi { get; set; }
    public decimal Beklenen { get; set; }
    public decimal Sayilan { get; set; }
    /// <summary>
    /// Fark is negative when fewer items are counted than expected. Beklenen 10 with Sayilan 8
    /// gives −2.
    /// </summary>
    public decimal Fark => Sayilan - Beklenen;
}

/// <summary>Ürün bazlı satış toplamı (ürün raporu)</summary>
public class UrunSatisOzet
{
    public int UrunId { get; set; }
    public string? Barkod { get; set; }
    public string UrunAdi { get; set; } = "";
    public decimal Miktar { get; set; }
    public decimal Tutar { get; set; }
    public decimal Kar { get; set; }
}

public class IceAktarSonuc
{
    public int Eklenen { get; set; }
    public int Guncellenen { get; set; }
    public int Atlanan { get; set; }
    /// <summary>
    /// Hatalar starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    public List<string> Hatalar { get; set; } = new();
}
