/*
 * A card-like clickable button whose whole look comes from the KutucukStili resource. The class
 * only declares the dependency properties that style binds to and keeps the title in the
 * automation name. By default it shows the colourful kind with a 28 icon, an 18.5 title and 34 for
 * the large info text; setting any property overrides these.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using MaterialDesignThemes.Wpf;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// Kart tarzı, tıklanabilir kutu — başlık, ikon, bilgi satırları, kısayol ve uyarı
/// gösterir; görünümü <c>KutucukStili</c> kaynağından gelir.
/// </summary>
public class Kutucuk : Button
{
    /// <summary>
    /// Copies Baslik into AutomationProperties.Name, using an empty string for null, so assistive
    /// tools read the title. Unlike the other text properties, Baslik starts as an empty string
    /// rather than null.
    /// </summary>
    public static readonly DependencyProperty BaslikProperty =
        DependencyProperty.Register(nameof(Baslik), typeof(string), typeof(Kutucuk),
            new PropertyMetadata(string.Empty,
                (d, e) => AutomationProperties.SetName(d, (e.NewValue as string) ?? "")));
    /// <summary>
    /// The default icon is a fixed enum value given by its number; set Ikon explicitly to show a
    /// different one.
    /// </summary>
    public static readonly DependencyProperty IkonProperty =
        DependencyProperty.Register(nameof(Ikon), typeof(PackIconKind), typeof(Kutucuk),
            new PropertyMetadata((PackIconKind)423));
    /// <summary>
    /// Plain text slots with no metadata: they default to null and raise no callbacks, so they only
    /// change what the style's bindings display.
    /// </summary>
    public static readonly DependencyProperty BilgiProperty =
        DependencyProperty.Register(nameof(Bilgi), typeof(string), typeof(Kutucuk));
    public static readonly DependencyProperty BuyukBilgiProperty =
        DependencyProperty.Register(nameof(BuyukBilgi), typeof(string), typeof(Kutucuk));
    public static readonly DependencyProperty KisayolProperty =
        DependencyProperty.Register(nameof(Kisayol), typeof(string), typeof(Kutucuk));
    public static readonly DependencyProperty UstBilgiProperty =
        DependencyProperty.Register(nameof(UstBilgi), typeof(string), typeof(Kutucuk));
    public static readonly DependencyProperty UyariProperty =
        DependencyProperty.Register(nameof(Uyari), typeof(string), typeof(Kutucuk));
    public static readonly DependencyProperty DegerProperty =
        DependencyProperty.Register(nameof(Deger), typeof(string), typeof(Kutucuk));
    /// <summary>
    /// An optional brush with a null default, passed as-is to whatever the style binds it to.
    /// </summary>
    public static readonly DependencyProperty BilgiRengiProperty =
        DependencyProperty.Register(nameof(BilgiRengi), typeof(Brush), typeof(Kutucuk));
    /// <summary>
    /// New tiles start as KutucukTuru.Renkli unless the style or the caller chooses another kind.
    /// </summary>
    public static readonly DependencyProperty TurProperty =
        DependencyProperty.Register(nameof(Tur), typeof(KutucukTuru), typeof(Kutucuk),
            new PropertyMetadata(KutucukTuru.Renkli));
    public static readonly DependencyProperty IkonBoyutuProperty =
        DependencyProperty.Register(nameof(IkonBoyutu), typeof(double), typeof(Kutucuk),
            new PropertyMetadata(28.0));
    public static readonly DependencyProperty BaslikBoyutuProperty =
        DependencyProperty.Register(nameof(BaslikBoyutu), typeof(double), typeof(Kutucuk),
            new PropertyMetadata(18.5));
    public static readonly DependencyProperty BuyukBoyutuProperty =
        DependencyProperty.Register(nameof(BuyukBoyutu), typeof(double), typeof(Kutucuk),
            new PropertyMetadata(34.0));

    /// <summary>
    /// Baslik is declared non-nullable, but SetValue still accepts null. Because of the callback, a
    /// null title also becomes an empty automation name.
    /// </summary>
    public string Baslik { get => (string)GetValue(BaslikProperty); set => SetValue(BaslikProperty, value); }
    public PackIconKind Ikon { get => (PackIconKind)GetValue(IkonProperty); set => SetValue(IkonProperty, value); }
    public string? Bilgi { get => (string?)GetValue(BilgiProperty); set => SetValue(BilgiProperty, value); }
    public string? BuyukBilgi { get => (string?)GetValue(BuyukBilgiProperty); set => SetValue(BuyukBilgiProperty, value); }
    public string? Kisayol { get => (string?)GetValue(KisayolProperty); set => SetValue(KisayolProperty, value); }
    public string? UstBilgi { get => (string?)GetValue(UstBilgiProperty); set => SetValue(UstBilgiProperty, value); }
    public string? Uyari { get => (string?)GetValue(UyariProperty); set => SetValue(UyariProperty, value); }
    public string? Deger { get => (string?)GetValue(DegerProperty); set => SetValue(DegerProperty, value); }
    public Brush? BilgiRengi { get => (Brush?)GetValue(BilgiRengiProperty); set => SetValue(BilgiRengiProperty, value); }
    public KutucukTuru Tur { get => (KutucukTuru)GetValue(TurProperty); set => SetValue(TurProperty, value); }
    public double IkonBoyutu { get => (double)GetValue(IkonBoyutuProperty); set => SetValue(IkonBoyutuProperty, value); }
    public double BaslikBoyutu { get => (double)GetValue(BaslikBoyutuProperty); set => SetValue(BaslikBoyutuProperty, value); }
    public double BuyukBoyutu { get => (double)GetValue(BuyukBoyutuProperty); set => SetValue(BuyukBoyutuProperty, value); }

    public Kutucuk()
    {
        // A resource reference rather than FindResource: the tile picks up KutucukStili once it is
        // in a tree that has that key, and it follows later replacements of the resource. A Style
        // set locally afterwards replaces this reference.
        SetResourceReference(StyleProperty, "KutucukStili");
    }
}
