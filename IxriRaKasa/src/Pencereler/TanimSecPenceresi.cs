/*
 * Modal picker over a list of Tanim items that filters the list as the user types. Sec shows the
 * window and returns the selected item when ShowDialog returns true, otherwise null. The search
 * text and each item's Ad are both normalized with AyarArama.Sade and compared by substring, and
 * the first match is auto-selected. The Taşı button is enabled only while a Tanim is selected.
 * Enter in the search box or the list, double-click and the button all go through Tamam.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Sayfalar;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Taşıma hedefi olarak bir tanım seçtiren ortak pencere — liste aranabilir.</summary>
public sealed class TanimSecPenceresi : SsPencere
{
    private readonly ListBox _liste = new() { DisplayMemberPath = "Ad", BorderThickness = new Thickness(0) };
    private readonly TextBox _ara;
    /// <summary>
    /// The caller's full list, kept so the filter can be rebuilt from it on every keystroke.
    /// </summary>
    private readonly List<Tanim> _tumu;
    private readonly IkonButon _tamam;

    public TanimSecPenceresi(string baslik, string aciklama, List<Tanim> secenekler)
    {
        _tumu = secenekler;
        Title = baslik;
        Ikon = PackIconKind.ShuffleVariant;
        Width = 520;
        Height = 560;
        ResizeMode = ResizeMode.CanResize;

        _ara = new TextBox();
        HintAssist.SetHint(_ara, "Ara");
        TextFieldAssist.SetHasLeadingIcon(_ara, true);
        TextFieldAssist.SetLeadingIcon(_ara, PackIconKind.Magnify);
        _ara.TextChanged += (_, _) =>
        {
            // An emptied query restores the whole list instead of filtering against an empty
            // string.
            string q = AyarArama.Sade(_ara.Text.Trim());
            _liste.ItemsSource = q.Length == 0 ? _tumu : _tumu.Where(t => AyarArama.Sade(t.Ad).Contains(q)).ToList();
            // Auto-selects the first match so Enter can confirm it immediately; the selection
            // change also enables the Taşı button.
            if (_liste.Items.Count > 0)
            {
                _liste.SelectedIndex = 0;
            }
        };
        // Down moves focus into a non-empty list for keyboard picking; Enter confirms only while
        // the button is enabled, so nothing is submitted without a selection.
        _ara.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && _liste.Items.Count > 0)
            {
                _liste.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _tamam.IsEnabled)
            {
                e.Handled = true;
                Tamam();
            }
        };

        _liste.ItemsSource = _tumu;
        // The button state follows the selection; the Enter handlers check this flag instead of
        // checking the selection again.
        _liste.SelectionChanged += (_, _) => _tamam.IsEnabled = _liste.SelectedItem is Tanim;
        _liste.MouseDoubleClick += (_, _) =>
        {
            if (_liste.SelectedItem is Tanim)
            {
                Tamam();
            }
        };
        // Handled in the preview phase so Enter in the list confirms the choice before the list
        // itself reacts to the key.
        _liste.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _tamam.IsEnabled)
            {
                e.Handled = true;
                Tamam();
            }
        };

        var aciklamaT = new TextBlock
        {
            Text = aciklama,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MetinIkincil"),
        };
        var ustta = new StackPanel();
        ustta.Children.Add(aciklamaT);
        ustta.Children.Add(_ara);
        var govde = new DockPanel { Margin = new Thickness(22, 14, 22, 0) };
        DockPanel.SetDock(ustta, Dock.Top);
        govde.Children.Add(ustta);
        var liste = new Border { Style = (Style)Application.Current.FindResource("DuzKart"), Padding = new Thickness(4), Margin = new Thickness(0, 12, 0, 0) };
        liste.Child = _liste;
        govde.Children.Add(liste);

        var vazgec = new IkonButon { Metin = "Vazgeç", Style = (Style)Application.Current.FindResource("BtnIkincil"), Margin = new Thickness(0, 0, 8, 0) };
        vazgec.Click += (_, _) => Kapat();
        // Assigned after the handlers above that read it; those handlers run only on user input
        // after construction. The button starts disabled until a selection exists.
        _tamam = new IkonButon { Metin = "Taşı", Ikon = PackIconKind.ContentSave, Padding = new Thickness(18, 10, 18, 10), IsEnabled = false };
        _tamam.Click += (_, _) => Tamam();
        var alta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 12, 22, 18),
        };
        alta.Children.Add(vazgec);
        alta.Children.Add(_tamam);

        // The button row is docked at the bottom and added first, so the body, as the last child,
        // fills the remaining height.
        var kok = new DockPanel();
        DockPanel.SetDock(alta, Dock.Bottom);
        kok.Children.Add(alta);
        kok.Children.Add(govde);
        Content = kok;

        // Focuses the search box on open so the user can type right away.
        Loaded += (_, _) => _ara.Focus();
    }

    /// <summary>Seçilen tanımı döndürür; iptalde null.</summary>
    public Tanim? Sec() => ShowDialog() == true ? _liste.SelectedItem as Tanim : null;
}
