/*
 * One observable goods-receipt line. Its quantity, unit price, discount, VAT rate and new sale
 * price are editable, while its net unit, total and profit percentage are derived from them.
 * Setters that feed a derived value also raise a notification for it when Ata reports a change, so
 * bound views refresh that value too.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Satis;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Tek gözlemlenebilir mal kabul satırı — sayısal düzenleme + anlık kâr/fark hesabı.</summary>
public sealed class MalKabulSatiri : Gozlemlenebilir
{
    public int UrunId { get; init; }
    public string Barkod { get; init; } = "";
    public string Ad { get; init; } = "";
    public decimal EskiAlis { get; init; }
    public decimal EskiSatis { get; init; }

    private decimal _miktar = 1, _fiyat, _iskonto, _kdv;
    private decimal? _yeniSatis;
    public decimal Miktar { get => _miktar; set { if (Ata(ref _miktar, value)) Bildir(nameof(Tutar)); } }
    public decimal BirimFiyat { get => _fiyat; set { if (Ata(ref _fiyat, value)) { Bildir(nameof(Tutar)); Bildir(nameof(KarYuzdesi)); } } }
    /// <summary>
    /// The discount is clamped to 0–100 before it is stored, so 120 becomes 100.
    /// </summary>
    public decimal IskontoOrani { get => _iskonto; set { if (Ata(ref _iskonto, Math.Clamp(value, 0, 100))) { Bildir(nameof(Tutar)); Bildir(nameof(KarYuzdesi)); } } }
    public decimal KdvOrani { get => _kdv; set => Ata(ref _kdv, value); }
    public decimal? YeniSatisFiyati { get => _yeniSatis; set { if (Ata(ref _yeniSatis, value)) Bildir(nameof(KarYuzdesi)); } }

    /// <summary>
    /// For example, a price of 50 with a 10 discount gives 50 × 0.9 = 45 per unit.
    /// </summary>
    public decimal NetBirim => BirimFiyat * (1 - IskontoOrani / 100);
    public decimal Tutar => Hesap.Yuvarla(Miktar * NetBirim);
    /// <summary>
    /// Empty when the net unit is 0 or less. Otherwise it compares the net unit against the new
    /// sale price, falling back to the old one when no new price is set.
    /// </summary>
    public string KarYuzdesi => NetBirim > 0 ? $"%{Hesap.KarYuzdesi(NetBirim, YeniSatisFiyati ?? EskiSatis):0.#}" : "";
}
