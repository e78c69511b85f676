/*
 * Shows a short toast in a separate borderless, topmost window near the bottom-right corner, then
 * fades it out. The four public helpers only choose an icon and accent colour for Goster. At most
 * one toast is tracked at a time: each new call closes the one in _acik before showing its own.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace IxriRa.Kasa.Altyapi;

public static class Bildirim
{
	/// <summary>
	/// The toast currently shown, or null; lets a new toast replace the old one.
	/// </summary>
	private static Window _acik;

	public static void Basari(string metin)
	{
		Goster(metin, PackIconKind.Tick, "#16A34A");
	}

	public static void Bilgi(string metin)
	{
		Goster(metin, PackIconKind.InformationOutline, "#2563EB");
	}

	public static void Uyari(string metin)
	{
		Goster(metin, PackIconKind.Alert, "#D97706");
	}

	public static void Hata(string metin)
	{
		Goster(metin, PackIconKind.CloseThick, "#DC2626");
	}

	public static void Goster(string metin, PackIconKind ikon, string renk)
	{
		_acik?.Close();
		// The active window, or else the main window, is used only to decide where the toast is
		// placed.
		Window sahip = Application.Current.Windows.OfType<Window>().FirstOrDefault((Window g) => g.IsActive) ?? Application.Current.MainWindow;
		Color r = (Color)ColorConverter.ConvertFromString(renk);
		Border kart = new Border
		{
			Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
			CornerRadius = new CornerRadius(12.0),
			Padding = new Thickness(16.0, 12.0, 20.0, 12.0),
			Margin = new Thickness(16.0),
			Effect = new DropShadowEffect
			{
				BlurRadius = 24.0,
				ShadowDepth = 4.0,
				Opacity = 0.3
			}
		};
		StackPanel sira = new StackPanel
		{
			Orientation = Orientation.Horizontal
		};
		sira.Children.Add(new Border
		{
			Width = 28.0,
			Height = 28.0,
			CornerRadius = new CornerRadius(14.0),
			Background = new SolidColorBrush(r),
			Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
			Child = new PackIcon
			{
				Kind = ikon,
				Width = 17.0,
				Height = 17.0,
				Foreground = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			}
		});
		sira.Children.Add(new TextBlock
		{
			Text = metin,
			Foreground = Brushes.White,
			FontSize = 14.0,
			VerticalAlignment = VerticalAlignment.Center,
			MaxWidth = 420.0,
			TextWrapping = TextWrapping.Wrap
		});
		kart.Child = sira;
		// Not activated and not in the taskbar, so it never takes focus from the register; it
		// starts fully transparent and fades in.
		Window f = new Window
		{
			WindowStyle = WindowStyle.None,
			AllowsTransparency = true,
			Background = Brushes.Transparent,
			ShowInTaskbar = false,
			ShowActivated = false,
			Topmost = true,
			SizeToContent = SizeToContent.WidthAndHeight,
			Content = kart,
			Opacity = 0.0,
			FontFamily = (FontFamily)Application.Current.FindResource("AnaFont")
		};
		// Placement waits for Loaded because ActualWidth and ActualHeight are only known after
		// SizeToContent has measured the card.
		f.Loaded += delegate
		{
			// A visible, non-minimized owner gets the toast 8 px inside its bottom-right corner,
			// using the work area when maximized; otherwise the screen work area's corner is used.
			if (sahip != null && sahip.WindowState != WindowState.Minimized && sahip.IsVisible)
			{
				double sol = ((sahip.WindowState == WindowState.Maximized) ? SystemParameters.WorkArea.Left : sahip.Left);
				double ust = ((sahip.WindowState == WindowState.Maximized) ? SystemParameters.WorkArea.Top : sahip.Top);
				double genislik = ((sahip.WindowState == WindowState.Maximized) ? SystemParameters.WorkArea.Width : sahip.ActualWidth);
				double yukseklik = ((sahip.WindowState == WindowState.Maximized) ? SystemParameters.WorkArea.Height : sahip.ActualHeight);
				f.Left = sol + genislik - f.ActualWidth - 8.0;
				f.Top = ust + yukseklik - f.ActualHeight - 8.0;
			}
			else
			{
				f.Left = SystemParameters.WorkArea.Right - f.ActualWidth - 8.0;
				f.Top = SystemParameters.WorkArea.Bottom - f.ActualHeight - 8.0;
			}
			f.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(160.0)));
		};
		_acik = f;
		f.Show();
		DispatcherTimer zaman = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(Math.Clamp(metin.Length / 15.0, 2.2, 6.0))
		};
		zaman.Tick += delegate
		{
			zaman.Stop();
			DoubleAnimation solma = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(250.0));
			solma.Completed += delegate
			{
				f.Close();
				// The field is cleared only if it still points to this window, so a newer toast
				// shown meanwhile stays tracked.
				if (_acik == f)
				{
					_acik = null;
				}
			};
			f.BeginAnimation(UIElement.OpacityProperty, solma);
		};
		zaman.Start();
	}
}
