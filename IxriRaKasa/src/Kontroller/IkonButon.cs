/*
 * A button that exposes dependency properties for its template to bind: an icon, main and
 * secondary text, shortcut text, icon size, vertical layout and corner radius. The class itself
 * only keeps IkonVar and the automation name in step with the icon and the text; everything visual
 * comes from the implicit style chosen in the static constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using MaterialDesignThemes.Wpf;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// İkon, metin, alt metin ve kısayol gösterebilen buton. İkon atandığında
/// <see cref="IkonVar"/> true olur.
/// </summary>
public class IkonButon : Button
{
    /// <summary>
    /// Any change of Ikon sets IkonVar to true, and nothing here sets it back. The callback runs
    /// only on an actual value change, so assigning the default kind to a new button leaves IkonVar
    /// false. The lambda reads IkonVarPropertyKey only when it runs, so declaring the key below is
    /// fine.
    /// </summary>
    public static readonly DependencyProperty IkonProperty =
        DependencyProperty.Register(nameof(Ikon), typeof(PackIconKind), typeof(IkonButon),
            new PropertyMetadata(default(PackIconKind),
                (d, _) => { d.SetValue(IkonVarPropertyKey, true); }));

    /// <summary>
    /// IkonVar is read-only, so only code holding this private key can set it.
    /// </summary>
    private static readonly DependencyPropertyKey IkonVarPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IkonVar), typeof(bool), typeof(IkonButon),
            new PropertyMetadata(false));
    /// <summary>
    /// Must stay below the key's declaration. Static fields initialize in text order, so above it
    /// the key would still be null.
    /// </summary>
    public static readonly DependencyProperty IkonVarProperty = IkonVarPropertyKey.DependencyProperty;

    /// <summary>
    /// Copies Metin into AutomationProperties.Name, using an empty string when Metin is null, so
    /// assistive tools announce the button text.
    /// </summary>
    public static readonly DependencyProperty
        MetinProperty = DependencyProperty.Register(nameof(Metin), typeof(string), typeof(IkonButon),
            new PropertyMetadata(null, (d, e) => AutomationProperties.SetName(d, (e.NewValue as string) ?? "")));

    public static readonly DependencyProperty
        AltMetinProperty = DependencyProperty.Register(nameof(AltMetin), typeof(string), typeof(IkonButon));

    public static readonly DependencyProperty
        KisayolProperty = DependencyProperty.Register(nameof(Kisayol), typeof(string), typeof(IkonButon));

    public static readonly DependencyProperty
        IkonBoyutuProperty = DependencyProperty.Register(nameof(IkonBoyutu), typeof(double), typeof(IkonButon),
            new PropertyMetadata(18.0));

    public static readonly DependencyProperty
        DikeyProperty = DependencyProperty.Register(nameof(Dikey), typeof(bool), typeof(IkonButon),
            new PropertyMetadata(false));

    public static readonly DependencyProperty
        KoseYaricapiProperty = DependencyProperty.Register(nameof(KoseYaricapi), typeof(CornerRadius), typeof(IkonButon),
            new PropertyMetadata(new CornerRadius(10)));

    static IkonButon()
    {
        // Makes WPF look up an implicit style keyed by IkonButon instead of reusing the one for
        // Button.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IkonButon),
            new FrameworkPropertyMetadata(typeof(IkonButon)));
    }

    public PackIconKind Ikon { get => (PackIconKind)GetValue(IkonProperty); set => SetValue(IkonProperty, value); }
    public bool IkonVar => (bool)GetValue(IkonVarProperty);
    public string? Metin { get => (string?)GetValue(MetinProperty); set => SetValue(MetinProperty, value); }
    public string? AltMetin { get => (string?)GetValue(AltMetinProperty); set => SetValue(AltMetinProperty, value); }
    public string? Kisayol { get => (string?)GetValue(KisayolProperty); set => SetValue(KisayolProperty, value); }
    public double IkonBoyutu { get => (double)GetValue(IkonBoyutuProperty); set => SetValue(IkonBoyutuProperty, value); }
    public bool Dikey { get => (bool)GetValue(DikeyProperty); set => SetValue(DikeyProperty, value); }
    public CornerRadius KoseYaricapi { get => (CornerRadius)GetValue(KoseYaricapiProperty); set => SetValue(KoseYaricapiProperty, value); }

}
