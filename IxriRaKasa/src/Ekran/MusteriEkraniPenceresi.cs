/*
 * Window that renders customer display content through MusteriEkraniCizici, redrawing on every
 * data or design change and every 30 seconds. On first opening it uses the saved bounds if their
 * centre still lies on a connected monitor, otherwise goes full screen on a secondary monitor,
 * otherwise sits in the bottom-right of the work area. Double-click or F11 toggles full screen and
 * Escape leaves it. Dragging, toggling and closing store the bounds and the full-screen flag in
 * local settings, except in the trial window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxriRa.Kasa.Altyapi;

namespace IxriRa.Kasa.Ekran;

/// <summary>Müşterinin baktığı pencere. Konumu ve tam ekran durumu kaydedilir, bir sonraki açılışta aynı yere yerleştirilir.</summary>
public sealed class MusteriEkraniPenceresi : Window
{
    private MusteriEkraniTasarimi _tasarim;
    private MusteriEkraniVerisi _veri = new();
    private readonly DispatcherTimer _saat = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly ContentControl _icerik = new();
    private readonly Border _ipucu;
    private readonly bool _deneme;
    public bool TamEkran { get; private set; }

    public MusteriEkraniPenceresi(bool deneme = false)
    {
        _deneme = deneme;
        _tasarim = MusteriEkraniTasarimi.Yukle();
        Title = deneme ? "Müşteri ekranı — deneme görünümü" : "IxriRa — Müşteri Ekranı";
        // The window does not take focus from the cashier's window when shown.
        ShowActivated = false;
        Background = Brushes.White;
        Width = 1024; Height = 640;
        MinWidth = 320; MinHeight = 200;

        _ipucu = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(216, 17, 24, 39)), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "Bu pencereyi müşterinin göreceği monitöre sürükleyin  •  Çift tıklayın: tam ekran  •  Sağ tık: ekranı tasarla",
                Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            }
        };

        var izgara = new Grid { Children = { _icerik } };
        // The trial window shows no placement hint.
        if (!deneme) izgara.Children.Add(_ipucu);
        Content = izgara;

        if (deneme) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else YerlestirIlk();

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { TamEkranYap(!TamEkran); return; }
            if (TamEkran || e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // that case is ignored and the position is still saved.
            try { DragMove(); } catch (InvalidOperationException) { }
            KonumuSakla();
        };
        // Only a non-trial window opens the designer on right-click.
        if (!deneme) MouseRightButtonUp += (_, e) => { e.Handled = true; MusteriEkrani.Tasarla(); };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F11) TamEkranYap(!TamEkran);
            else if (e.Key == Key.Escape && TamEkran) TamEkranYap(false);
        };

        _saat.Tick += (_, _) => Ciz();
        Loaded += (_, _) => _saat.Start();
        Closing += (_, _) => KonumuSakla();
        Closed += (_, _) => _saat.Stop();
        Ciz();
    }

    private void YerlestirIlk()
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Saved values are in WPF units while monitor rectangles are in pixels, so the main
        // window's DPI scale converts between them; it is 1 when there is no main window.
        var dpi = Application.Current?.MainWindow is not { } ana ? 1 : VisualTreeHelper.GetDpi(ana).DpiScaleX;
        var ekranlar = Monitorler.Liste();
        var y = IxriRa.Kasa.Altyapi.Durum.Yerel;

        // Kaydedilen konum, merkezi hâlâ bir ekranın içindeyse olduğu gibi kullanılır.
        var k = y.MusteriEkraniKonum;
        // Saved bounds need exactly four values and at least the minimum size.
        if (k is { Length: 4 } && k[2] >= MinWidth && k[3] >= MinHeight)
        {
            // E.g. saved [100, 50, 800, 600] at scale 1.5 gives centre (500 × 1.5, 350 × 1.5) =
            // (750, 525) in pixels.
            var orta = new Point((k[0] + k[2] / 2d) * dpi, (k[1] + k[3] / 2d) * dpi);
            // Full screen is reapplied once the window handle exists, without saving again.
            if (ekranlar.Any(m => m.Alan.Contains(orta))) { Left = k[0]; Top = k[1]; Width = k[2]; Height = k[3]; if (y.MusteriEkraniTamEkran) SourceInitialized += (_, _) => TamEkranYap(true, false); return; }
        }

        // Prefers the configured monitor number if it is not the primary, otherwise the first
        // non-primary monitor.
        var hedef = ekranlar.FirstOrDefault(m => m.No == y.MusteriEkraniNo && !m.Birincil)
                    ?? ekranlar.FirstOrDefault(m => !m.Birincil);
        if (hedef is not null)
        {
            Left = (hedef.Alan.Left + 40) / dpi;
            Top = (hedef.Alan.Top + 40) / dpi;
            // A 1920-pixel-wide monitor at scale 1 gives min(1024, 1840) = 1024.
            Width = Math.Min(1024, hedef.Alan.Width / dpi - 80);
            Height = Math.Min(640, hedef.Alan.Height / dpi - 80);
            SourceInitialized += (_, _) => TamEkranYap(true, false);
            return;
        }

        // Tek ekran varsa pencere, çalışma alanının sağ alt köşesine yerleştirilir.
        var calismaAlani = SystemParameters.WorkArea;
        // Limited to 60% of the work area, 20 units in from its bottom-right corner.
        Width = Math.Min(Width, calismaAlani.Width * 0.6);
        Height = Math.Min(Height, calismaAlani.Height * 0.6);
        Left = calismaAlani.Right - Width - 20;
        Top = calismaAlani.Bottom - Height - 20;
    }

    /// <summary>sakla=false ise konum kaydedilmez.</summary>
    public void TamEkranYap(bool tam, bool sakla = true)
    {
        TamEkran = tam;
        // Returns to Normal before changing border and resize mode, then maximizes again, so the
        // new style applies to the maximized window.
        WindowState = WindowState.Normal;
        WindowStyle = tam ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        ResizeMode = tam ? ResizeMode.NoResize : ResizeMode.CanResize;
        if (tam) WindowState = WindowState.Maximized;
        _ipucu.Visibility = tam ? Visibility.Collapsed : Visibility.Visible;
        if (sakla) KonumuSakla();
    }

    /// <summary>Pencere normal durumdaysa o anki, değilse eski (RestoreBounds) konumu saklar.</summary>
    private void KonumuSakla()
    {
        // When maximized, RestoreBounds is stored so the normal size is kept.
        var sinir = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        // Skips trial windows, windows not yet loaded (as during placement in the constructor) and
        // bounds below the minimum size.
        if (_deneme || !IsLoaded || sinir.IsEmpty || sinir.Width < MinWidth || sinir.Height < MinHeight) return;

        var y = IxriRa.Kasa.Altyapi.Durum.Yerel;
        y.MusteriEkraniKonum = [Math.Round(sinir.Left), Math.Round(sinir.Top), Math.Round(sinir.Width), Math.Round(sinir.Height)];
        y.MusteriEkraniTamEkran = TamEkran;
        // A failed save is ignored so dragging or closing is never interrupted.
        try { y.Kaydet(); } catch { }
    }

    public void Guncelle(MusteriEkraniVerisi v) { _veri = v; Ciz(); }

    public void TasarimiYenile() { _tasarim = MusteriEkraniTasarimi.Yukle(); Ciz(); }

    private void Ciz() => _icerik.Content = MusteriEkraniCizici.Ciz(_tasarim, _veri, false);
}
