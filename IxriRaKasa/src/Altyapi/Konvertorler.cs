/*
 * WPF value converters for bindings: a hex colour string to a cached frozen brush, a bool or a
 * "has a value" test to Visibility, a number's sign to a theme resource, and a bool to Turkish
 * yes/no text. Only BoolGorunurluk and EvetHayir convert back; the others return
 * Binding.DoNothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Renk hex→SolidColorBrush (dondurulmuş, ucuz).</summary>
public sealed class RenkFircasi : IValueConverter
{
    public static readonly RenkFircasi Ornek = new();
    /// <summary>
    /// Keyed by the resolved string, so different spellings of one colour get separate entries. An
    /// invalid hex is cached with the fallback brush, so it is not parsed again.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> _onbellek = new();
    public static SolidColorBrush Firca(string? hex, string varsayilan = "#64748B")
    {
        hex = string.IsNullOrWhiteSpace(hex) ? varsayilan : hex;
        if (_onbellek.TryGetValue(hex, out var b)) return b;
        // If the text does not parse, the fallback colour is used; an invalid varsayilan throws
        // from the catch block.
        try { b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(varsayilan)); }
        b.Freeze(); _onbellek[hex] = b; return b;
    }
    /// <summary>
    /// A string converter parameter overrides the default fallback colour.
    /// </summary>
    public object Convert(object? v, Type t, object? p, CultureInfo c) => Firca(v as string, p as string ?? "#64748B");
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Boolean → Visibility (Ters destekli).</summary>
public sealed class BoolGorunurluk : IValueConverter
{
    public bool Ters { get; set; }
    public object Convert(object? v, Type t, object? p, CultureInfo c)
    {
        var d = v is bool b && b;
        if (Ters) d = !d;
        return d ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// XOR with Ters inverts the result, e.g. Collapsed with Ters true converts back to true.
    /// </summary>
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => (v is Visibility x && x == Visibility.Visible) ^ Ters;
}

/// <summary>Değer doluysa Visible (string boş DEĞİLSE, sayı≠0, koleksiyon dolu). Ters mantık da var.</summary>
public sealed class DoluGorunurluk : IValueConverter
{
    public bool Ters { get; set; }
    public object Convert(object? v, Type t, object? p, CultureInfo c)
    {
        // Numeric types not listed here, such as float or short, fall to the default arm and count
        // as filled even when zero.
        bool d = v switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            long l => l != 0,
            decimal m => m != 0,
            double dbl => dbl != 0,
            System.Collections.ICollection k => k.Count > 0,
            _ => true
        };
        if (Ters) d = !d;
        return d ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>Sayı işareti — negatif → Tehlike, pozitif ve parametre "yesil" → Basari, diğer → Metin.</summary>
public sealed class IsaretRengi : IValueConverter
{
    public object Convert(object? v, Type t, object? p, CultureInfo c)
    {
        // Unlisted types, including null and long, count as zero.
        var d = v switch { decimal x => x, double dd => (decimal)dd, int i => i, _ => 0m };
        // E.g. -5 gives Tehlike, 5 with parameter yesil gives Basari, and 5 without that parameter
        // or 0 gives Metin.
        var anahtar = d < 0 ? "Tehlike" : p as string == "yesil" && d > 0 ? "Basari" : "Metin";
        // FindResource throws if the key is missing from the application resources.
        return Application.Current.FindResource(anahtar);
    }
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>bool → "Evet" / "Hayır".</summary>
public sealed class EvetHayir : IValueConverter
{
    public static readonly EvetHayir Ornek = new();
    public object Convert(object? v, Type t, object? p, CultureInfo c) => v is true ? "Evet" : "Hayır";
    /// <summary>
    /// Any text other than exactly Evet converts back to false.
    /// </summary>
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => v as string == "Evet";
}
