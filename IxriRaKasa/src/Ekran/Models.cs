/*
 * Carries what the customer display shows (the current product, totals and cart rows, plus
 * design-time sample values) and provides a WPF panel that places children by percentage
 * rectangles. The panel reads each child's attached Alan rectangle. It measures the child against
 * that share of the available size, then arranges it at the same share of the final size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxriRa.Kasa.Ekran;

/// <summary>Müşteri ekranındaki sepet özetinde tek satır olarak gösterilen alış satırı.</summary>
public sealed record MusteriSepetSatiri(
    string Ad,
    decimal Miktar,
    string Birim,
    decimal Fiyat,
    decimal Tutar);

/// <summary>
/// Müşteri ekranının görüntülemek üzere ihtiyaç duyduğu alanlar; bu sınıf yalnız bildirilecek verinin taşıyıcısıdır.
/// </summary>
public sealed class MusteriEkraniVerisi
{
    public string? Barkod { get; init; }
    public string? UrunAdi { get; init; }
    public decimal? Fiyat { get; init; }
    public decimal? Fiyat2 { get; init; }
    public decimal? Miktar { get; init; }
    public string? Birim { get; init; }
    public decimal? SatirTutari { get; init; }
    public decimal Toplam { get; init; }
    public decimal ToplamAdet { get; init; }
    public decimal Indirim { get; init; }
    public decimal? IndirimOrani { get; init; }
    public decimal? Stok { get; init; }
    public string? Aciklama { get; init; }
    public ImageSource? UrunResmi { get; init; }
    public string? Mesaj { get; init; }
    /// <summary>
    /// Starts as an empty list, so a display built without cart rows still has something to
    /// enumerate.
    /// </summary>
    public IReadOnlyList<MusteriSepetSatiri> Satirlar { get; init; } = [];

    /// <summary>Tasarım zamanında gösterilen örnek değerler; her çağrıda yeni bir örnek döner.</summary>
    public static MusteriEkraniVerisi Ornek => new()
    {
        Barkod = "86935890",
        UrunAdi = "ÖRNEK ÜRÜN 2",
        Fiyat = 21.60m,
        Fiyat2 = 24.30m,
        Miktar = 2m,
        Birim = "ADET",
        SatirTutari = 43.20m,
        Toplam = 156.80m,
        ToplamAdet = 5m,
        Indirim = 4.50m,
        IndirimOrani = 10m,
        Stok = 14m,
        Aciklama = "Ürün kartındaki açıklama burada gösterilir",
        Satirlar =
        [
            new MusteriSepetSatiri("EKMEK 250 GR", 1m, "ADET", 15m, 15m),
            new MusteriSepetSatiri("SÜT 1 LT", 2m, "ADET", 32.5m, 65m),
            new MusteriSepetSatiri("DOMATES", 0.85m, "KG", 39.90m, 33.92m),
            new MusteriSepetSatiri("ÖRNEK ÜRÜN 2", 2m, "ADET", 21.60m, 43.20m),
        ],
    };
}

/// <summary>
/// Çocuklarını <see cref="AlanProperty"/> ekli özelliğindeki yüzde koordinatlarına göre
/// kendi boyutuna ölçekleyerek yerleştiren panel.
/// </summary>
public sealed class YuzdePanel : Panel
{
    /// <summary>
    /// X, Y, Width and Height are percentages of the panel (0–100), not pixels; the default is a
    /// 10% by 10% box at the top-left. Changing the value makes the parent panel measure and
    /// arrange again.
    /// </summary>
    public static readonly DependencyProperty AlanProperty = DependencyProperty.RegisterAttached(
        "Alan", typeof(Rect), typeof(YuzdePanel),
        new FrameworkPropertyMetadata(new Rect(0, 0, 10, 10), FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static void SetAlan(UIElement e, Rect r) => e.SetValue(AlanProperty, r);
    public static Rect GetAlan(UIElement e) => (Rect)e.GetValue(AlanProperty);

    protected override Size MeasureOverride(Size alan)
    {
        // Under an unbounded axis, such as inside a ScrollViewer or StackPanel, a fixed 1000×600
        // reference size is used so the percentages still yield finite sizes.
        var g = double.IsInfinity(alan.Width) ? 1000 : alan.Width;
        var y = double.IsInfinity(alan.Height) ? 600 : alan.Height;
        foreach (UIElement c in InternalChildren)
        {
            var r = GetAlan(c);
            // For example, Width 25 with g = 1000 measures the child at 250 wide; Math.Max keeps
            // negative percentages from producing a negative size.
            c.Measure(new Size(Math.Max(0, r.Width * g / 100), Math.Max(0, r.Height * y / 100)));
        }
        // The panel claims the whole reference size regardless of its children's desired sizes.
        return new Size(g, y);
    }

    protected override Size ArrangeOverride(Size son)
    {
        foreach (UIElement c in InternalChildren)
        {
            var r = GetAlan(c);
            // For example, Alan (50, 20, 25, 10) in an 800×400 panel arranges the child at (400,
            // 80) with size 200×40.
            c.Arrange(new Rect(r.X * son.Width / 100, r.Y * son.Height / 100, Math.Max(0, r.Width * son.Width / 100), Math.Max(0, r.Height * son.Height / 100)));
        }
        return son;
    }
}
