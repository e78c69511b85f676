using System.Windows;
using System.Windows.Controls;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Satis;
using IxriRa.Kasa.Yazdirma;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Etiket listesindeki bir ürün (<see cref="Urun"/>) + istenen adet, fiyat seviyesi ve isteğe bağlı eski fiyat.
/// </summary>
public sealed class EtiketOgesi : Gozlemlenebilir
{
    /// <summary>
    /// Price, barcode and name are all read from this product, so it is fixed at creation through
    /// init.
    /// </summary>
    public Urun Urun { get; init; } = new();      // <-- init: dışarıdan SONRADAN atanamaz
    public string Barkod => Urun.Barkod;
    public string Ad => Urun.Ad;
    /// <summary>
    /// The price depends on the selected level; a level change also raises a change notice for
    /// Fiyat.
    /// </summary>
    public decimal Fiyat => Urun.Fiyat(_seviye);

    private int _adet = 1;
    private int _seviye = 1;
    private decimal? _eskiFiyat;

    /// <summary>
    /// The quantity is always kept between 1 and 500; for example 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public int Adet { get => _adet; set => Ata(ref _adet, Math.Clamp(value, 1, 500), nameof(Adet)); }

    /// <summary>Fiyatın hangi fiyat seviyesinden basılacağı.</summary>
    public int Seviye
    {
        get => _seviye;
        // Ata returns true only on a real change, so Fiyat is notified only when the level
        // actually moves.
        set { if (Ata(ref _seviye, value, nameof(Seviye))) Bildir(nameof(Fiyat)); }
    }

    /// <summary>Eski fiyat; yoksa null.</summary>
    public decimal? EskiFiyat => _eskiFiyat;

    /// <summary>Eski fiyatın yazı hali; boş, sıfır veya negatif yazı null sayılır.</summary>
    public string EskiFiyatYazi
    {
        get => _eskiFiyat is { } d ? Metin.Para(d) : "";
        // Text that cannot be parsed, and zero or negative values, clear the old price; both
        // properties are notified either way.
        set { _eskiFiyat = Metin.SayiCoz(value, out var d) && d > 0 ? d : null; Bildir(nameof(EskiFiyatYazi)); Bildir(nameof(EskiFiyat)); }
    }

    /// <summary>Eski fiyatı atar; boş/0/negatif → null.</summary>
    public void EskiFiyatAta(decimal? d) { _eskiFiyat = d is > 0 ? d : null; Bildir(nameof(EskiFiyatYazi)); Bildir(nameof(EskiFiyat)); }

    /// <summary>Basım için etiket verisi.</summary>
    public EtiketVerisi Veri => new() { Urun = Urun, Fiyat = Fiyat, EskiFiyat = _eskiFiyat };
}
