/*
 * A WPF settings search box: typing runs AyarArama.Ara over a list of AyarKaydi entries and shows
 * up to 14 matches in a popup below the text box. The entry list comes from the supplied factory,
 * built on first focus or first search and then reused. Arrow keys and Enter act on the list while
 * focus stays in the text box. Enter or a mouse click on a result goes through Git, which closes
 * the popup, clears the text and drops focus before calling the entry's Ac. Empty or whitespace
 * text closes the popup instead of showing results.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Ayarlar Merkezi içindeki entegre arama kutusu. Ayar sekmelerinde ve ekran bölümlerinde arar,
/// bir sonuç seçilince ilgili yere gider. Kutu boşken hiçbir popup gösterilmez.
/// </summary>
public sealed class AyarAramaKutusu : Grid
{
    private readonly Func<List<AyarKaydi>> _dizinOlustur;
    /// <summary>
    /// Null until the first focus or search, then kept, so entries the factory would add later
    /// never appear.
    /// </summary>
    private List<AyarKaydi>? _dizin;
    private readonly TextBox _kutu;
    private readonly ListBox _liste;
    private readonly Popup _acilir;

    public AyarAramaKutusu(Func<List<AyarKaydi>> dizinOlustur)
    {
        _dizinOlustur = dizinOlustur;
        _kutu = new TextBox
        {
            FontSize = 16,
            MinWidth = 380,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // FindResource throws if the application resources lack this key; the same holds for
        // "Yuzey", "Kenar", "MetinIkincil" and "Birincil".
        _kutu.Style = (Style)Application.Current.FindResource("MaterialDesignOutlinedTextBox");
        HintAssist.SetHint(_kutu, "Ayar veya ekran ara…  (Ctrl+F)");
        TextFieldAssist.SetHasLeadingIcon(_kutu, true);
        TextFieldAssist.SetLeadingIcon(_kutu, PackIconKind.Magnify);
        TextFieldAssist.SetHasClearButton(_kutu, true);
        _kutu.Padding = new Thickness(12, 9, 12, 9);

        _liste = new ListBox { MaxHeight = 460, BorderThickness = new Thickness(0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(_liste, ScrollBarVisibility.Disabled);

        // StaysOpen false closes the popup on a click outside it. AllowsTransparency with the
        // border's right and bottom margin leaves room for the drop shadow.
        _acilir = new Popup
        {
            PlacementTarget = _kutu,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = 4,
            Child = new Border
            {
                Background = (Brush)Application.Current.FindResource("Yuzey"),
                BorderBrush = (Brush)Application.Current.FindResource("Kenar"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 10, 10),
                Width = 480,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Opacity = 0.25,
                },
                Child = _liste,
            },
        };

        Children.Add(_kutu);
        Children.Add(_acilir);

        _kutu.TextChanged += (_, _) => Ara();
        _kutu.GotKeyboardFocus += (_, _) =>
        {
            // Building the entry list on focus spares the first keystroke that cost; the search is
            // rerun when text is left over from before.
            _dizin ??= _dizinOlustur();
            if (_kutu.Text.Length > 0) Ara();
        };
        // Kutu odaktayken klavyeyle gezinme.
        _kutu.PreviewKeyDown += KutuTus;
        _liste.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // ContainerFromElement walks up from the clicked visual to its ListBoxItem. The "no
            // results" item has no AyarKaydi Tag, so clicking it does nothing.
            if (e.OriginalSource is DependencyObject d
                && ItemsControl.ContainerFromElement(_liste, d) is ListBoxItem li
                && li.Tag is AyarKaydi k) Git(k);
        };
    }

    /// <summary>Arama kutusuna odağı verir (Ctrl+F).</summary>
    public void Odakla()
    {
        _kutu.Focus();
        _kutu.SelectAll();
    }

    /// <summary>
    /// Kutu odaktayken gezinme: Ok tuşları sonuçlar arasında, Enter seçili sonuca gider,
    /// Esc kutuyu/listeyi kapatır — masaüstü arama kutularının beklenen davranışı.
    /// </summary>
    private void KutuTus(object sender, KeyEventArgs e)
    {
        // When nothing matched, n is 1 because it counts the placeholder message item.
        int n = _liste.Items.Count;
        switch (e.Key)
        {
            case Key.Down when n > 0:
                // Wraps around: with n = 3, index 2 goes to 0, and -1 (no selection) goes to 0.
                _liste.SelectedIndex = (_liste.SelectedIndex + 1) % n;
                _liste.ScrollIntoView(_liste.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when n > 0:
                // Adding n keeps the left side of % non-negative: with n = 3, index 0 goes to 2,
                // but -1 goes to 1.
                _liste.SelectedIndex = (_liste.SelectedIndex - 1 + n) % n;
                _liste.ScrollIntoView(_liste.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                // Items holds ListBoxItem containers directly, hence the cast. With no selection
                // the first item is used. Enter is always marked handled, even when nothing is
                // opened.
                if ((_liste.SelectedItem ?? (n > 0 ? _liste.Items[0] : null)) is ListBoxItem seçili && seçili.Tag is AyarKaydi k) Git(k);
                e.Handled = true;
                break;
            case Key.Escape:
                // Clearing fires TextChanged, so Ara runs and empties the list.
                _kutu.Clear();
                _acilir.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void Ara()
    {
        // Results are added as ready-made ListBoxItem containers carrying their AyarKaydi in Tag,
        // which the key and mouse handlers read back.
        _liste.Items.Clear();
        if (string.IsNullOrWhiteSpace(_kutu.Text))
        {
            _acilir.IsOpen = false;
            return;
        }
        _dizin ??= _dizinOlustur();
        // At most 14 results are shown.
        var sonuç = AyarArama.Ara(_dizin, _kutu.Text, 14);
        var ikincil = (Brush)Application.Current.FindResource("MetinIkincil");
        if (sonuç.Count == 0)
        {
            // Disabled so it cannot be chosen as a result.
            _liste.Items.Add(new ListBoxItem
            {
                IsEnabled = false,
                Content = new TextBlock
                {
                    Text = "Sonuç bulunamadı. Başka bir kelimeyle deneyin.",
                    Foreground = ikincil,
                    FontSize = 14,
                    Margin = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }
        foreach (var k in sonuç)
        {
            var satır = new Grid { Margin = new Thickness(2, 3, 2, 3) };
            satır.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            satır.ColumnDefinitions.Add(new ColumnDefinition());
            satır.Children.Add(new PackIcon
            {
                Kind = k.Ikon,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Foreground = (Brush)Application.Current.FindResource("Birincil"),
            });
            var metin = new StackPanel();
            metin.Children.Add(new TextBlock { Text = k.Baslik, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            metin.Children.Add(new TextBlock { Text = k.Yol, FontSize = 12.5, Foreground = ikincil, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(metin, 1);
            satır.Children.Add(metin);
            _liste.Items.Add(new ListBoxItem { Content = satır, Tag = k, Padding = new Thickness(8, 4, 8, 4), HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        // Her aramada ilk sonuç seçili gelir — Enter ile doğrudan gidilir.
        if (sonuç.Count > 0) _liste.SelectedIndex = 0;
        // Opens for the "no results" message as well as for real matches.
        _acilir.IsOpen = true;
    }

    private void Git(AyarKaydi k)
    {
        // The popup is closed and the text cleared before Ac runs. Clearing reruns Ara, which
        // leaves the list empty. Dropping focus means the box must be refocused (for example
        // through Odakla) before its focus handler runs again.
        _acilir.IsOpen = false;
        _kutu.Clear();
        Keyboard.ClearFocus();
        k.Ac();
    }
}
