/*
 * Builds a 4×4 touch keypad of IkonButon buttons that types straight into the TextBox bound to
 * Hedef. Olustur rebuilds every button from a key table. It runs once from the constructor and
 * again whenever CarpiGoster changes, and each button's Click passes its key code to Bas. Bas
 * raises TusBasildi for every key, then applies the key to Hedef's caret or selection and gives
 * focus back to the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace IxriRa.Kasa.Kontroller;

/// <summary>Dokunma uyumlu sayı pedi. Hedef'e, tuşların yazılacağı metin kutusu bağlanır.</summary>
public class SayiTuslari : Grid
{
    public static readonly DependencyProperty HedefProperty =
        DependencyProperty.Register(nameof(Hedef), typeof(TextBox), typeof(SayiTuslari));

    public TextBox Hedef
    {
        get => (TextBox)GetValue(HedefProperty);
        set => SetValue(HedefProperty, value);
    }

    /// <summary>"00" tuşu yerine "×" (miktar) tuşu gösterilir.</summary>
    public static readonly DependencyProperty CarpiGosterProperty =
        DependencyProperty.Register(nameof(CarpiGoster), typeof(bool), typeof(SayiTuslari),
            new PropertyMetadata(false, (d, _) => ((SayiTuslari)d).Olustur()));

    public bool CarpiGoster
    {
        get => (bool)GetValue(CarpiGosterProperty);
        set => SetValue(CarpiGosterProperty, value);
    }

    /// <summary>Basılan tuşun kodunu (SIL/C/X/ENTER dahil) bildirir.</summary>
    public event Action<string>? TusBasildi;

    public SayiTuslari()
    {
        // The rows and columns are made only once, so Olustur swaps only the children.
        for (int i = 0; i < 4; i++) { ColumnDefinitions.Add(new ColumnDefinition()); RowDefinitions.Add(new RowDefinition()); }
        Olustur();
    }

    private void Olustur()
    {
        // Without clearing, a rebuild after CarpiGoster changes would add a second set of buttons
        // on top of the first.
        Children.Clear();
        // Each entry holds the key code, row, column and column span. ENTER spans columns 2 and 3
        // of the last row, and the fourth key of row 2 is fixed from CarpiGoster when the pad is
        // built.
        var tuslar = new (string tus, int sat, int sut, int colSpan)[]
        {
            ("7",0,0,1),("8",0,1,1),("9",0,2,1),("SIL",0,3,1),
            ("4",1,0,1),("5",1,1,1),("6",1,2,1),("C",1,3,1),
            ("1",2,0,1),("2",2,1,1),("3",2,2,1),(CarpiGoster?"X":"00",2,3,1),
            ("0",3,0,1),(",",3,1,1),("ENTER",3,2,2),
        };
        // FindResource throws if BtnTus is not among the application resources, so they must be
        // loaded before a pad is created.
        var stil = (Style)Application.Current.FindResource("BtnTus");
        const PackIconKind SilIkonu = (PackIconKind)713;
        const PackIconKind EnterIkonu = (PackIconKind)4118;
        foreach (var (tus, sat, sut, span) in tuslar)
        {
            var btn = new IkonButon { Style = stil };
            switch (tus)
            {
                case "SIL": btn.Ikon = SilIkonu; btn.IkonBoyutu = 24; btn.ToolTip = "Sil"; break;
                case "C":   btn.Metin = "C"; btn.Foreground = (Brush)Application.Current.FindResource("Tehlike"); btn.ToolTip = "Temizle"; break;
                case "X":   btn.Metin = "×"; btn.Foreground = (Brush)Application.Current.FindResource("Birincil"); btn.ToolTip = "Miktar: önce sayıyı yazıp × tuşuna basın, sonra ürünü okutun"; break;
                case "ENTER":
                    btn.Ikon = EnterIkonu; btn.IkonBoyutu = 26;
                    btn.Background = (Brush)Application.Current.FindResource("Birincil");
                    btn.Foreground = Brushes.White; btn.BorderThickness = new Thickness(0);
                    break;
                default:    btn.Metin = tus; break;
            }
            Grid.SetRow(btn, sat); Grid.SetColumn(btn, sut); Grid.SetColumnSpan(btn, span);
            // Each loop iteration captures its own tus, so every button reports its own key.
            btn.Click += (_, _) => Bas(tus);
            Children.Add(btn);
        }
    }

    private void Bas(string t)
    {
        // The event fires before Hedef is checked, so listeners still get X and ENTER when no box
        // is bound.
        TusBasildi?.Invoke(t);
        var k = Hedef;
        if (k is null) return;
        switch (t)
        {
            case "SIL":
                // A selection is deleted. Otherwise the character left of the caret goes: "123"
                // with the caret at 2 becomes "13" with the caret at 1. At caret 0 nothing
                // changes.
                if (k.SelectionLength > 0) k.SelectedText = "";
                else if (k.CaretIndex > 0) { int idx = k.CaretIndex; k.Text = k.Text.Remove(idx - 1, 1); k.CaretIndex = idx - 1; }
                break;
            case "C": k.Clear(); break;
            case "ENTER":
            case "X": break; // Enter/× metne yazılmaz
            default:
                // Typed text replaces a selection or is inserted at the caret, and the caret moves
                // past it: "12" with the caret at 1 plus "00" gives "1002" with the caret at 3.
                if (k.SelectionLength > 0) { k.SelectedText = t; k.CaretIndex = k.SelectionStart + k.SelectionLength; k.SelectionLength = 0; }
                else { int idx = k.CaretIndex; k.Text = k.Text.Insert(idx, t); k.CaretIndex = idx + t.Length; }
                break;
        }
        // Keyboard focus goes back to the box after a button tap.
        k.Focus();
    }
}
