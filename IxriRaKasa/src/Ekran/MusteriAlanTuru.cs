/*
 * Customer-display field kinds; Baslik is first, so it is the default value.
 */
namespace IxriRa.Kasa.Ekran;

public enum MusteriAlanTuru
{
    Baslik,
    Barkod,
    UrunAdi,
    Fiyat,
    Fiyat2,
    Miktar,
    SatirTutari,
    Toplam,
    ToplamAdet,
    Indirim,
    Stok,
    Aciklama,
    Mesaj,
    Reklam,
    Altbilgi,
    Saat,
    SabitMetin,
    Logo,
    IndirimOrani,
    SepetListesi
}
