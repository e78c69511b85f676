/*
 * Base window for dialogs: it takes the SsPencereStili style, picks an owner and calls
 * Mesgul.PencereAcildi and PencereKapandi on Loaded and Closed. Icon, subtitle, icon brush and
 * title visibility are dependency properties for that style's template to bind. OnApplyTemplate
 * wires whichever of PART_Kapat, PART_Buyut and PART_Kucult the template has. Escape and
 * PART_Kapat both go through the overridable Kapat, which cancels a modal dialog or closes a
 * modeless window. Tamam is the accepting counterpart for subclasses.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxriRa.Kasa.Altyapi;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// Kasa pencere tabanı. Diyaloglar bundan türer; "SsPencereStili" stili başlık çubuğu,
/// ikon, alt başlık ve Kapat/Büyüt/Küçült düğmelerini verir.
/// </summary>
public class SsPencere : Window
{
    public static readonly DependencyProperty IkonProperty =
        DependencyProperty.Register(nameof(Ikon), typeof(MaterialDesignThemes.Wpf.PackIconKind), typeof(SsPencere), new PropertyMetadata((MaterialDesignThemes.Wpf.PackIconKind)414));

    public static readonly DependencyProperty AltBaslikProperty =
        DependencyProperty.Register(nameof(AltBaslik), typeof(string), typeof(SsPencere), new PropertyMetadata(null));

    public static readonly DependencyProperty IkonRengiProperty =
        DependencyProperty.Register(nameof(IkonRengi), typeof(Brush), typeof(SsPencere), new PropertyMetadata(null));

    public static readonly DependencyProperty BaslikGosterProperty =
        DependencyProperty.Register(nameof(BaslikGoster), typeof(bool), typeof(SsPencere), new PropertyMetadata(true));

    public MaterialDesignThemes.Wpf.PackIconKind Ikon
    {
        get => (MaterialDesignThemes.Wpf.PackIconKind)GetValue(IkonProperty);
        set => SetValue(IkonProperty, value);
    }

    public string? AltBaslik
    {
        get => (string?)GetValue(AltBaslikProperty);
        set => SetValue(AltBaslikProperty, value);
    }

    public Brush? IkonRengi
    {
        get => (Brush?)GetValue(IkonRengiProperty);
        set => SetValue(IkonRengiProperty, value);
    }

    public bool BaslikGoster
    {
        get => (bool)GetValue(BaslikGosterProperty);
        set => SetValue(BaslikGosterProperty, value);
    }

    /// <summary>Esc basılınca pencere kapansın mı? Varsayılan açık.</summary>
    public bool EscIleKapat { get; set; } = true;

    public SsPencere()
    {
        // A resource reference rather than a fixed Style means the style is looked up at runtime
        // and follows changes to the resource.
        SetResourceReference(StyleProperty, "SsPencereStili");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        // Sahip: önce etkin pencere, yoksa yüklenmiş ana pencere.
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (sahip is not null && sahip != this) Owner = sahip;
        else if (Application.Current?.MainWindow is { IsLoaded: true } m && !ReferenceEquals(m, this)) Owner = m;
        // With no owner, CenterOwner has nothing to center on, so the window falls back to the
        // center of the screen.
        if (Owner is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Loaded += (_, _) => Mesgul.PencereAcildi(this);
        Closed += (_, _) => Mesgul.PencereKapandi(this);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Each part is optional. A template without one simply lacks that button's behaviour.
        if (GetTemplateChild("PART_Kapat") is Button kapat) kapat.Click += (_, _) => Kapat();
        // A maximized window returns to normal, and any other state maximizes.
        if (GetTemplateChild("PART_Buyut") is Button buyut) buyut.Click += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        if (GetTemplateChild("PART_Kucult") is Button kucult) kucult.Click += (_, _) => WindowState = WindowState.Minimized;
    }

    /// <summary>Esc / Kapat butonu. Modal diyalogta DialogResult=false (sonuçsuz reddet); değilse sıradan Close.</summary>
    protected virtual void Kapat()
    {
        // Setting DialogResult closes a window shown with ShowDialog. On a window opened with Show
        // it throws InvalidOperationException, which lands on a plain Close.
        try { DialogResult = false; }
        catch (InvalidOperationException) { Close(); }
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // This runs in the tunneling preview phase, before focused controls see the key. It is
        // skipped if an earlier handler already marked Escape handled or EscIleKapat is off.
        if (!e.Handled && e.Key == System.Windows.Input.Key.Escape && EscIleKapat)
        {
            e.Handled = true;
            Kapat();
        }
    }

    /// <summary>DialogResult=true ile kapatır; modal değilse sıradan Close'a döner.</summary>
    protected void Tamam()
    {
        // As in Kapat, a modeless window just closes and gives no result.
        try { DialogResult = true; }
        catch (InvalidOperationException) { Close(); }
    }
}
