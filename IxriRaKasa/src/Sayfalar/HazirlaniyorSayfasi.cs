/*
 * Placeholder page that shows a centered hourglass icon, a fixed heading and the description
 * passed in by the caller. Its colors come from application resources.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Genel çerçeve çalışıyor ama bu ekranın içi henüz hazır değil.</summary>
public class HazirlaniyorSayfasi : Sayfa
{
	public HazirlaniyorSayfasi(string aciklama)
	{
		AltBaslik = "Bu ekran bir sonraki sürümde eklenecek";
		var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
		// Application-level FindResource throws if the key is missing, so both brush keys must
		// exist before this page is constructed.
		sp.Children.Add(new PackIcon { Kind = PackIconKind.TimerSandEmpty, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MetinSoluk") });
		sp.Children.Add(new TextBlock { Text = "Bu ekran hazırlanıyor", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6), HorizontalAlignment = HorizontalAlignment.Center });
		// MaxWidth with wrapping keeps a long description inside a narrow centered column instead
		// of one wide line.
		sp.Children.Add(new TextBlock { Text = aciklama, MaxWidth = 520, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MetinIkincil") });
		Content = sp;
	}
}
