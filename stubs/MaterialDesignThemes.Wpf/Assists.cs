// Stand-in for the MaterialDesignThemes package (not served here), written from the client's calls:
// the attached properties the client sets on its fields. They hold the values for styles/templates
// to read, as in the real package; the stand-in ships no styles of its own, so the hint is drawn
// over its field by an adorner instead.
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null, HintDegisti));

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    private static void HintDegisti(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control alan) return;
        // The adorner layer exists once the field stands in a window; a reloaded field (another
        // tab) gets its adorner back.
        if (e.OldValue is null) alan.Loaded += (_, _) => IpucuKatmani.Ekle(alan);
        if (alan.IsLoaded) IpucuKatmani.Ekle(alan);
    }

    public static readonly DependencyProperty HelperTextProperty =
        DependencyProperty.RegisterAttached("HelperText", typeof(string), typeof(HintAssist), new FrameworkPropertyMetadata(null));

    public static void SetHelperText(DependencyObject element, string? value) => element.SetValue(HelperTextProperty, value);
}

/// <summary>
/// Draws a field's hint: in the empty field as a placeholder, and small above the field once it
/// holds a value, as the package's floating hint does.
/// </summary>
internal sealed class IpucuKatmani : Adorner
{
    private IpucuKatmani(Control alan) : base(alan)
    {
        IsHitTestVisible = false;
        alan.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => InvalidateVisual()));
        alan.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler((_, _) => InvalidateVisual()));
        alan.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => InvalidateVisual()));
        alan.IsVisibleChanged += (_, _) => InvalidateVisual();
    }

    public static void Ekle(Control alan)
    {
        if (AdornerLayer.GetAdornerLayer(alan) is not { } katman) return;
        // A date field's own watermark would stand under the hint.
        if (alan is DatePicker && alan.Template?.FindName("PART_TextBox", alan) is Control kutu
            && kutu.Template?.FindName("PART_Watermark", kutu) is UIElement filigran)
            filigran.Visibility = Visibility.Collapsed;
        if (katman.GetAdorners(alan)?.OfType<IpucuKatmani>().FirstOrDefault() is { } mevcut) mevcut.InvalidateVisual();
        else katman.Add(new IpucuKatmani(alan));
    }

    private bool Bos => AdornedElement switch
    {
        TextBox t => t.Text.Length == 0,
        PasswordBox p => p.SecurePassword.Length == 0,
        ComboBox c => c.SelectedItem is null && string.IsNullOrEmpty(c.Text),
        DatePicker t => t.SelectedDate is null && string.IsNullOrEmpty(t.Text),
        _ => true
    };

    protected override void OnRender(DrawingContext dc)
    {
        var alan = (Control)AdornedElement;
        if (!alan.IsVisible || HintAssist.GetHint(alan)?.ToString() is not { Length: > 0 } metin) return;
        var bos = Bos;
        var yazi = new FormattedText(metin, CultureInfo.CurrentUICulture, alan.FlowDirection, new Typeface(alan.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            bos ? alan.FontSize : alan.FontSize * 0.8, alan.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, alan.ActualWidth - 8), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        var sol = alan.BorderThickness.Left + alan.Padding.Left + 2;
        dc.PushOpacity(0.6);
        dc.DrawText(yazi, bos
            ? new Point(sol, Math.Min((alan.ActualHeight - yazi.Height) / 2, alan.BorderThickness.Top + alan.Padding.Top + 3))
            : new Point(sol, -yazi.Height - 1));
        dc.Pop();
    }
}

public static class TextFieldAssist
{
    public static readonly DependencyProperty HasLeadingIconProperty =
        DependencyProperty.RegisterAttached("HasLeadingIcon", typeof(bool), typeof(TextFieldAssist), new FrameworkPropertyMetadata(false));

    public static void SetHasLeadingIcon(DependencyObject element, bool value) => element.SetValue(HasLeadingIconProperty, value);

    public static readonly DependencyProperty LeadingIconProperty =
        DependencyProperty.RegisterAttached("LeadingIcon", typeof(PackIconKind), typeof(TextFieldAssist), new FrameworkPropertyMetadata(default(PackIconKind)));

    public static void SetLeadingIcon(DependencyObject element, PackIconKind value) => element.SetValue(LeadingIconProperty, value);

    public static readonly DependencyProperty HasClearButtonProperty =
        DependencyProperty.RegisterAttached("HasClearButton", typeof(bool), typeof(TextFieldAssist), new FrameworkPropertyMetadata(false));

    public static void SetHasClearButton(DependencyObject element, bool value) => element.SetValue(HasClearButtonProperty, value);
}

public enum ColorZoneMode { Standard }

public static class ColorZoneAssist
{
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached("Mode", typeof(ColorZoneMode), typeof(ColorZoneAssist), new FrameworkPropertyMetadata(ColorZoneMode.Standard));

    public static void SetMode(DependencyObject element, ColorZoneMode value) => element.SetValue(ModeProperty, value);
}
