/*
 * Shows a message window with a title, optional text, an icon chosen by message kind and any
 * number of buttons. Clicking a button stores its zero-based index in `Secilen` and closes the
 * window, and `Secilen` stays -1 if no button was clicked. Before the buttons are added,
 * `YanYanaSigar` measures their labels to decide between one row and one column.
 */
using System.Linq;
using System.Windows;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

public partial class MesajPenceresi : SsPencere
{
    public int Secilen { get; private set; } = -1;

    public MesajPenceresi(string baslikMetni, string mesajMetni, MesajTuru tur, params string[] dugmeMetinleri)
    {
        InitializeComponent();

        baslik.Text = baslikMetni;
        mesaj.Text = mesajMetni;
        mesaj.Visibility = string.IsNullOrWhiteSpace(mesajMetni) ? Visibility.Collapsed : Visibility.Visible;

        // Unlisted kinds fall back to the information icon with primary colours.
        var (ikonTuru, renkAnahtari, zeminAnahtari) = tur switch
        {
            MesajTuru.Basari => (PackIconKind.CheckCircle, "Basari", "BasariAcik"),
            MesajTuru.Uyari => (PackIconKind.Alert, "Uyari", "UyariAcik"),
            MesajTuru.Hata => (PackIconKind.CloseCircle, "Tehlike", "TehlikeAcik"),
            MesajTuru.Soru => (PackIconKind.HelpCircle, "Birincil", "BirincilAcik"),
            _ => (PackIconKind.Information, "Birincil", "BirincilAcik")
        };
        ikon.Kind = ikonTuru;
        ikon.Foreground = (System.Windows.Media.Brush)FindResource(renkAnahtari);
        ikonZemin.Background = (System.Windows.Media.Brush)FindResource(zeminAnahtari);

        // Called with no button labels, the window still offers a single "Tamam" button, which
        // becomes index 0.
        if (dugmeMetinleri.Length == 0) dugmeMetinleri = ["Tamam"];

        // Dugmeler yazi genisligine gore pencereye sigiyorsa yan yana; sigmiyorsa alt alta diziliyor.
        var yanYana = YanYanaSigar(dugmeMetinleri);
        if (!yanYana)
        {
            dugmeler.Rows = 0;
            dugmeler.Columns = 1;
        }

        for (var i = 0; i < dugmeMetinleri.Length; i++)
        {
            // Each button captures its own copy of the index so it reports its position instead of
            // the loop's final value.
            var sira = i;
            var birincil = i == 0;
            var dugme = new IkonButon
            {
                Metin = dugmeMetinleri[i],
                Margin = yanYana
                    ? new Thickness(i == 0 ? 0 : 5, 0, i == dugmeMetinleri.Length - 1 ? 0 : 5, 0)
                    : new Thickness(0, 0, 0, i == dugmeMetinleri.Length - 1 ? 0 : 8),
                Padding = new Thickness(14, 11, 14, 11),
                IsDefault = birincil,
                IsCancel = !birincil && i == dugmeMetinleri.Length - 1
            };
            if (!birincil)
                dugme.Style = (Style)FindResource("BtnIkincil");
            else if (tur == MesajTuru.Hata && dugmeMetinleri.Length > 1)
                dugme.Style = (Style)FindResource("BtnTehlike");

            dugme.Click += (_, _) => { Secilen = sira; Tamam(); };
            dugmeler.Children.Add(dugme);
        }

        Loaded += (_, _) => dugmeler.Children[0]?.Focus();
    }

    bool YanYanaSigar(string[] metinler)
    {
        // With Width 400 and 3 buttons: 400 - 56 = 344, minus two 10-pixel gaps gives 324, so each
        // button is 108 wide. Each label must then be at most 74 wide, because 34 is reserved
        // around the text.
        var toplamGenislik = Width - 56;
        var dugmeGenisligi = (toplamGenislik - (metinler.Length - 1) * 10) / metinler.Length;
        var yazi = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Measuring with the window's PixelsPerDip makes text widths match the current display
        // scaling.
        var ppd = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // One label that does not fit is enough to stack every button vertically.
        return metinler.All(m =>
        {
            var ft = new System.Windows.Media.FormattedText(m, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, yazi, 14, System.Windows.Media.Brushes.Black, ppd);
            return ft.Width + 34 <= dugmeGenisligi;
        });
    }
}
