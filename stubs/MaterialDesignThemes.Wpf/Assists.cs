// Stand-in for the MaterialDesignThemes package (not served here), written from the client's calls:
// the attached properties the client sets on its fields. They hold the values for styles/templates
// to read, as in the real package; the stand-in ships no styles of its own.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static readonly DependencyProperty HelperTextProperty =
        DependencyProperty.RegisterAttached("HelperText", typeof(string), typeof(HintAssist), new FrameworkPropertyMetadata(null));

    public static void SetHelperText(DependencyObject element, string? value) => element.SetValue(HelperTextProperty, value);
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
