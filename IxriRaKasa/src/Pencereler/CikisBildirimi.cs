/*
 * Shows the progress of the backup taken while the program exits, as a borderless, transparent,
 * always-on-top card built entirely in code. The caller first calls Yedekleniyor to show a
 * spinner, then Tamamlandi or Basarisiz, which replace the circle's content and the texts.
 * Whichever method is called first opens the window. The window is then centered on the given
 * rectangle and faded in. The two closing methods return a task that runs a countdown bar, fades
 * the window out and closes it, so the caller can await the window's end before continuing.
 */
using IxriRa.Kasa.Core.Modeller;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

namespace IxriRa.Kasa.Pencereler;

// Program kapanırken çıkış yedeğinin durumunu kullanıcıya gösteren bildirim penceresi.
public sealed class CikisBildirimi : Window
{
	/// <summary>
	/// Target area for centering; it is read only once, when the window has loaded.
	/// </summary>
	private readonly Rect _alan;
	private readonly Border _daire;
	private readonly TextBlock _baslik, _metin, _ayrinti;
	private readonly ProgressBar _sure;

	public CikisBildirimi(Rect alan)
	{
		_alan = alan;

		Title = "IxriRa Kasa";
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		Topmost = true;
		SizeToContent = SizeToContent.WidthAndHeight;
		WindowStartupLocation = WindowStartupLocation.Manual;
		// FindResource throws if the key is missing, so the "AnaFont" resource must exist before
		// the window is constructed.
		FontFamily = (FontFamily)FindResource("AnaFont");
		// The window starts invisible so it never shows at its default position before Ortala has
		// placed it and faded it in.
		Opacity = 0;

		_daire = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(32), VerticalAlignment = VerticalAlignment.Top };
		_baslik = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
		_metin = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
		_ayrinti = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
		// Hidden, not Collapsed, keeps the bar's space in the layout, so the size-to-content
		// window does not grow when the countdown appears.
		_sure = new ProgressBar { Height = 4, Margin = new Thickness(0, 16, 0, 0), Minimum = 0, Maximum = 1, Value = 1, Visibility = Visibility.Hidden };

		// Resource references rather than fixed brushes let these colors follow any later change
		// to the resource values.
		_baslik.SetResourceReference(TextBlock.ForegroundProperty, "Metin");
		_metin.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
		_ayrinti.SetResourceReference(TextBlock.ForegroundProperty, "MetinSoluk");

		var icerik = new StackPanel { Margin = new Thickness(18, 2, 0, 0), Width = 360 };
		icerik.Children.Add(_baslik);
		icerik.Children.Add(_metin);
		icerik.Children.Add(_ayrinti);
		icerik.Children.Add(_sure);
		Grid.SetColumn(icerik, 1);

		var izgara = new Grid();
		izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		izgara.ColumnDefinitions.Add(new ColumnDefinition());
		izgara.Children.Add(_daire);
		izgara.Children.Add(icerik);

		var kart = new Border
		{
			CornerRadius = new CornerRadius(18), Padding = new Thickness(26, 22, 28, 20), Margin = new Thickness(24),
			BorderThickness = new Thickness(1), Child = izgara,
			Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Direction = 270, Opacity = 0.25, Color = Colors.Black }
		};
		kart.SetResourceReference(Border.BackgroundProperty, "Yuzey");
		kart.SetResourceReference(Border.BorderBrushProperty, "Kenar");
		Content = kart;

		// ActualWidth and ActualHeight are only known after layout, so centering waits for Loaded.
		Loaded += Ortala;
	}

	// Daire zaten bir Border — sadece arka planı ve içeriği değişiyor
	private void Daire(string renk, UIElement icerik)
	{
		_daire.SetResourceReference(Border.BackgroundProperty, renk);
		_daire.Child = icerik;
	}

	private void Goster()
	{
		// Loaded, and with it the centering and fade-in, happens only on the first Show; later
		// status changes just update the visible card.
		if (!IsVisible) Show();
	}

	public void Yedekleniyor()
	{
		Daire("BasariAcik", new ProgressBar { Style = (Style)FindResource("MaterialDesignCircularProgressBar"), IsIndeterminate = true, Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("Basari") });
		_baslik.Text = "Veritabanı yedekleniyor…";
		_metin.Text = "Program kapanmadan önce son durum kaydediliyor.";
		_ayrinti.Text = "";
		Goster();
	}

	public Task Tamamlandi(YedekBilgi y)
	{
		var onay = new PackIcon { Kind = PackIconKind.CheckCircle, Width = 36, Height = 36, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(.4, .4) };
		Daire("Basari", onay);
		_baslik.Text = "Veritabanı yedeklendi";
		_metin.Text = "Programı kapattığınız ana kadarki bütün kayıtlar yedeğe alındı.";
		_ayrinti.Text = $"{y.Ad}  •  {y.BoyutMetin}  •  {y.Tarih:HH:mm}";
		Goster();
		// One animation instance drives both axes, so the check icon grows uniformly from 40% to
		// full size in 260 ms with a slight overshoot.
		var olc = new DoubleAnimation(.4, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { Amplitude = .5, EasingMode = EasingMode.EaseOut } };
		onay.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, olc);
		onay.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, olc);
		// The success card stays for 2 seconds in total, counting the fade-out.
		return BekleVeKapat(TimeSpan.FromSeconds(2), "Basari");
	}

	// Yedek alınamadı — yine de program kapanıyor ve verinin kendisi duruyor; ama kullanıcı
	// "yedek alınamadı" uyarısını görebilsin diye pencere bir süre açık bekletiliyor.
	public Task Basarisiz(string neden)
	{
		Daire("Uyari", new PackIcon { Kind = PackIconKind.Alert, Width = 34, Height = 34, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
		_baslik.Text = "Çıkış yedeği alınamadı";
		_metin.Text = "Verileriniz programın veritabanında duruyor. Programı açınca Yedekleme ekranından elle yedek alabilirsiniz.";
		// A 250-character reason is cut to its first 200 characters plus an ellipsis, which keeps
		// the card's height bounded.
		_ayrinti.Text = neden.Length > 200 ? neden[..200] + "…" : neden;
		Goster();
		return BekleVeKapat(TimeSpan.FromSeconds(4), "Uyari");
	}

	private async Task BekleVeKapat(TimeSpan sure, string renk)
	{
		var solma = TimeSpan.FromMilliseconds(200);
		_sure.SetResourceReference(Control.ForegroundProperty, renk);
		_sure.SetResourceReference(Control.BackgroundProperty, "Kenar");
		_sure.BorderThickness = new Thickness(0);
		_sure.Visibility = Visibility.Visible;
		// The bar empties over the time before the fade. For 2 seconds that is 1.8 seconds, so it
		// reaches zero just as the fade-out starts.
		_sure.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(1, 0, sure - solma));
		await Task.Delay(sure - solma);
		var kapanis = new TaskCompletionSource();
		var canlandirma = new DoubleAnimation(1, 0, solma);
		canlandirma.Completed += (_, _) => kapanis.TrySetResult();
		BeginAnimation(OpacityProperty, canlandirma);
		// The 500 ms delay is a fallback so Close still runs if Completed never fires. The 200 ms
		// fade normally finishes first.
		await Task.WhenAny(kapanis.Task, Task.Delay(500));
		// The returned task completes only after this, so an awaiting caller knows the window is
		// gone.
		Close();
	}

	private void Ortala(object? sender, RoutedEventArgs e)
	{
		// For an area at Left 0 that is 1920 wide and a card 456 wide, Left becomes (1920 − 456) /
		// 2 = 732.
		Left = _alan.Left + (_alan.Width - ActualWidth) / 2;
		Top = _alan.Top + (_alan.Height - ActualHeight) / 2;
		BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
	}
}
