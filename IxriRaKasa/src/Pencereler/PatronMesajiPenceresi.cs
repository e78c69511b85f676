/*
 * Builds a small topmost window in code from a KasaMesaji, showing the message text, a line with
 * the sender and time, and a button that closes it. The constructor is private, so Goster is the
 * only way in: it plays a sound and calls Show rather than ShowDialog, so the caller carries on
 * without waiting.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Patrondan gelen mesajı ayrı, en üstte duran bir pencerede gösterir; odağı almaz.
/// Açılırken ses çalar.
/// </summary>
public sealed class PatronMesajiPenceresi : SsPencere
{
    private PatronMesajiPenceresi(KasaMesaji m)
    {
        Title = "Patrondan mesaj";
        Ikon = PackIconKind.MessageTextOutline;
        Width = 460;
        // The width stays fixed while the height follows the wrapped message text.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false; // odağı almasın
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var kok = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
        kok.Children.Add(new TextBlock
        {
            Text = m.Metin,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 28
        });
        var alt = new TextBlock
        {
            Text = $"{m.Gonderen} · {m.Tarih:HH:mm}",
            Margin = new Thickness(0, 10, 0, 0)
        };
        // A resource reference, so the colour follows the theme resource if it changes.
        alt.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
        kok.Children.Add(alt);
        var tamam = new IkonButon
        {
            Metin = "Okudum",
            Ikon = PackIconKind.CheckCircle,
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 18, 0, 0)
        };
        tamam.Click += (_, _) => Kapat();
        kok.Children.Add(tamam);
        Content = kok;
    }

    public static void Goster(KasaMesaji m)
    {
        Ses.Tamam();
        new PatronMesajiPenceresi(m).Show();
    }
}
