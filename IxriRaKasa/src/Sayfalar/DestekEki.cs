/*
 * Builds the image-attachment choices for support forms: recorded screen snapshots from
 * `EkranHafizasi`, a full-screen capture after a countdown, or an image file picked from disk.
 * `GorselMenusu` shows the panel built by `GorselPaneli` in a popup above a button. Each option
 * closes that popup first, then does its work. Every path ends by handing JPEG bytes, a suggested
 * file name and an optional error text to the caller's `ata` callback. `TumEkranAl` gets the
 * program out of the way during a visible countdown, captures the screen and then brings the
 * window back.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Destek formlarının paylaşılan eki: o anda arka planda açık kalan ekranların "son hali" —
/// ekranlar her açılışta kaydediliyor ( <see cref="EkranHafizasi"/> ), müşteri sorun anında
/// "son hali bu" ekranından veya tüm ekrandan alıyor, dosya seçmesine gerek kalmıyor.
/// </summary>
public static class DestekEki
{
    /// <summary>
    /// Countdown length in seconds before the full-screen capture; the option text shows the same
    /// constant, so the label and the loop always agree.
    /// </summary>
    private const int TumEkranBekleme = 10;

    /// <summary>Bilgisayardan bir resim dosyası seçtirip JPEG'e çevirerek verir.</summary>
    public static (byte[] Veri, string Ad)? DosyadanSec(Window sahip)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Resimler|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Eklenecek resmi seçin",
        };
        // A cancelled or closed dialog returns null, and `ata` is never called for this path.
        if (dlg.ShowDialog(sahip) != true) return null;
        try
        {
            // `BitmapCacheOption.OnLoad` decodes the whole image right away, so a file that is not
            // a readable image fails here and lands in the catch.
            var kaynak = BitmapFrame.Create(new MemoryStream(File.ReadAllBytes(dlg.FileName)),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // The content is re-encoded as JPEG, so only the base name is kept; for example
            // "fatura.png" becomes "fatura.jpg".
            return (EkranHafizasi.Jpeg(kaynak), Path.GetFileNameWithoutExtension(dlg.FileName) + ".jpg");
        }
        catch
        {
            Mesaj.Uyari("Bu dosya resim olarak açılamadı.");
            return null;
        }
    }

    /// <summary>
    /// Yardım eki: Tüm ekran · şu an ne açık · bilgisayardan dosya — üç seçenek tek menüde.
    /// <paramref name="dugme"/> görsel eki düğmesi; menü onun üstünde açılır.
    /// </summary>
    public static void GorselMenusu(FrameworkElement dugme, Window sahip, Action<byte[], string, string?> ata)
    {
        // `StaysOpen = false` closes the popup on any click outside it, and `Placement.Top` opens
        // it above the button.
        var popup = new Popup
        {
            PlacementTarget = dugme, Placement = PlacementMode.Top,
            StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        // The close action captures this popup, so a clicked option hides the menu before its own
        // work starts.
        popup.Child = GorselPaneli(sahip, ata, () => popup.IsOpen = false);
        popup.IsOpen = true;
    }

    /// <summary>
    /// Görsel eki seçenekleri paneli; bir seçenek tıklanınca önce <paramref name="kapat"/>, sonra seçeneğin işi çalışır.
    /// </summary>
    public static FrameworkElement GorselPaneli(Window sahip, Action<byte[], string, string?> ata, Action kapat)
    {
        var bul = Application.Current.FindResource;
        var sp = new StackPanel { Width = 470 };
        var baslik = Yazi("Programda son açtığınız ekranlar", 12.5, kalin: true);
        baslik.Foreground = (Brush)bul("MetinIkincil");
        baslik.Margin = new Thickness(14, 6, 14, 4);
        sp.Children.Add(baslik);
        // An empty history only adds a hint; the full-screen and file options below are still
        // offered.
        if (EkranHafizasi.Liste.Count == 0)
        {
            var bos = Yazi("Henüz kayıtlı ekran yok. Sorunu yaşadığınız ekranı açıp sonra buraya dönün.", 13);
            bos.Margin = new Thickness(14, 4, 14, 8);
            bos.Foreground = (Brush)bul("MetinIkincil");
            sp.Children.Add(bos);
        }

        foreach (var kayit in EkranHafizasi.Liste)
        {
            // Snapshots taken at an error get a prefixed title in the danger colour, and their
            // error text, cut to 160 characters, follows the time.
            var ad = Yazi(kayit.Hata is not null ? "Hata anı — " + kayit.Ad : kayit.Ad, kalin: true);
            if (kayit.Hata is not null) ad.Foreground = (Brush)bul("Tehlike");
            var alt = Yazi(kayit.Zaman.ToString("HH:mm") + (kayit.Hata is not null ? "  •  " + Kisalt(kayit.Hata, 160) : ""), 12.5);
            alt.Foreground = (Brush)bul("MetinIkincil");
            var yazi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            yazi.Children.Add(ad);
            yazi.Children.Add(alt);
            alt.Margin = new Thickness(0, 2, 0, 0);
            var onizleme = new Border
            {
                BorderBrush = (Brush)bul("Kenar"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Source = kayit.Resim, Width = 128, Stretch = Stretch.Uniform },
            };
            DockPanel.SetDock(onizleme, Dock.Left);
            var satir = new DockPanel();
            satir.Children.Add(onizleme);
            satir.Children.Add(yazi);
            // JPEG encoding happens only on click. The name joins "ekran-", the screen name (every
            // non-letter, non-digit turned into '-', dashes at the ends trimmed) and the snapshot
            // time. The snapshot's error text is passed on as the third argument.
            Secenek(satir, () => ata(EkranHafizasi.Jpeg(kayit.Resim), "ekran-" + Dosya(kayit.Ad) + "-" + kayit.Zaman.ToString("yyyyMMdd-HHmm") + ".jpg", kayit.Hata));
        }
        sp.Children.Add(new Border { Height = 1, Background = (Brush)bul("Kenar"), Margin = new Thickness(8, 6, 8, 6) });
        // The popup is closed before the countdown begins, so it cannot appear in the capture.
        Secenek(IkonluYazi(PackIconKind.MonitorScreenshot, $"Tüm ekranın görüntüsü — bu pencere {TumEkranBekleme} sn gizlenir; o sırada sorunlu pencereyi öne getirin"), async () => await TumEkranAl(sahip, ata));
        Secenek(IkonluYazi(PackIconKind.FolderImage, "Bilgisayardan resim dosyası seç…"), () =>
        {
            // Files carry no recorded error, so the third argument is null.
            if (DosyadanSec(sahip) is { } secilen) ata(secilen.Veri, secilen.Ad, null);
        });

        return new Border
        {
            Background = (Brush)bul("Yuzey"), BorderBrush = (Brush)bul("Kenar"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(6), Margin = new Thickness(10), Child = sp,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.22 },
        };

        // Adds straight to `sp`, so options appear in call order: snapshots, separator line, full
        // screen, file.
        void Secenek(UIElement icerik, Action tikla)
        {
            var kutu = new Border
            {
                Padding = new Thickness(14, 9, 14, 9), CornerRadius = new CornerRadius(8), Background = Brushes.Transparent,
                Cursor = Cursors.Hand, Child = icerik,
            };
            kutu.MouseEnter += (_, _) => kutu.Background = (Brush)bul("YuzeyIkincil");
            kutu.MouseLeave += (_, _) => kutu.Background = Brushes.Transparent;
            kutu.MouseLeftButtonUp += (_, _) =>
            {
                // Closing comes first so the popup does not stay over the file dialog or the
                // countdown that `tikla` may open.
                kapat();
                tikla();
            };
            sp.Children.Add(kutu);
        }

        UIElement IkonluYazi(PackIconKind ikon, string metin)
        {
            var panel = new DockPanel();
            panel.Children.Add(new PackIcon
            {
                Kind = ikon, Width = 20, Height = 20, Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)bul("Birincil"),
            });
            panel.Children.Add(Yazi(metin));
            return panel;
        }
    }

    private static async Task TumEkranAl(Window sahip, Action<byte[], string, string?> ata)
    {
        var sayacYazisi = new TextBlock { FontSize = 15 };
        sayacYazisi.Foreground = Brushes.White;
        sayacYazisi.TextAlignment = TextAlignment.Center;
        var ana = Application.Current.MainWindow;
        // When the owner is the main window, the main window is minimized rather than hidden, and
        // its state is remembered for the restore.
        var anaKucult = ReferenceEquals(sahip, ana);
        var eskiDurum = ana?.WindowState ?? WindowState.Normal;
        // `Topmost` keeps the countdown visible over other programs. `ShowActivated = false`
        // avoids taking focus from the window the user brings forward.
        var sayac = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 15, 23, 42)), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(22, 14, 22, 14), Child = sayacYazisi,
            },
        };
        if (anaKucult && ana is not null) ana.WindowState = WindowState.Minimized;
        else sahip.Hide();
        // The window is shown before positioning because `ActualWidth` and `ActualHeight` are
        // known only after layout. It then sits 24 px from the bottom-right corner of the work
        // area.
        sayac.Show();
        var alan = SystemParameters.WorkArea;
        sayac.Left = alan.Right - sayac.ActualWidth - 24;
        sayac.Top = alan.Bottom - sayac.ActualHeight - 24;
        for (var i = TumEkranBekleme; i > 0; i--)
        {
            sayacYazisi.Text = $"Ekran görüntüsü {i} sn sonra alınacak\nSorunlu pencereyi şimdi öne getirin";
            // Each tick can change the text width (for example "10" vs "9"), so `Left` is
            // recomputed to keep the right edge fixed.
            sayac.Left = alan.Right - sayac.ActualWidth - 24;
            await Task.Delay(1000);
        }
        sayac.Close();
        // The short wait gives the closed countdown window time to leave the screen before the
        // capture.
        await Task.Delay(300);
        var goruntu = EkranHafizasi.TumEkran();
        // A main window that was minimized before the capture comes back as Normal; otherwise its
        // old state is restored.
        if (anaKucult && ana is not null) { ana.WindowState = eskiDurum == WindowState.Minimized ? WindowState.Normal : eskiDurum; ana.Activate(); }
        else { sahip.Show(); sahip.Activate(); }
        // The window is restored before this check, so it returns even when the capture fails.
        if (goruntu is null) { Mesaj.Uyari("Ekran görüntüsü alınamadı."); return; }
        ata(EkranHafizasi.Jpeg(goruntu), "tum-ekran-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".jpg", null);
    }

    /// <summary>
    /// For example, with n = 160 a 200-character text keeps its first 160 characters plus "…".
    /// </summary>
    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..n] + "…";
    private static string Dosya(string ad) => string.Concat(Metin.Normal(ad).Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');

    internal static TextBlock Yazi(string s, double boyut = 14, bool kalin = false) => new()
    {
        Text = s, TextWrapping = TextWrapping.Wrap, FontSize = boyut,
        FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
    };
}
