/*
 * Builds a dialog that collects one income or expense entry: category, amount, payment method,
 * date, document number and description. When Kaydet is pressed, the handler checks the amount and
 * creates a category through the API if the typed text matches no listed item. It then fills Kayit
 * and calls Tamam. Kayit is the only result the window exposes, so its fields are meaningful only
 * after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Gelir veya gider ekleme — tek penceredir; ikisi arasındaki fark, başlığın ve ikonun seçimidir.</summary>
public sealed class GelirGiderPenceresi : SsPencere
{
	/// <summary>
	/// Filled in by the save handler only after the amount passes validation; until then it holds a
	/// freshly constructed GelirGider.
	/// </summary>
	public GelirGider Kayit { get; } = new GelirGider();

	public GelirGiderPenceresi(GelirGiderTur tur, List<GelirGiderKategori> kategoriler)
	{
		// The type only picks the title and icon here, and later sets Kayit.Tur and the Tur of any
		// category created on save.
		Title = tur == GelirGiderTur.Gelir ? "Yeni gelir" : "Yeni gider";
		Ikon = tur == GelirGiderTur.Gelir ? PackIconKind.Cash : PackIconKind.ReceiptText;
		Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
		var sp = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };

		// Being editable lets the user type a name that is not in the list; in that case
		// SelectedItem stays null and the save handler creates the category.
		var kategori = new ComboBox { IsEditable = true, ItemsSource = kategoriler, DisplayMemberPath = "Ad", Margin = new Thickness(0, 0, 0, 14) };
		HintAssist.SetHint(kategori, "Kategori (yeni yazabilirsiniz)");
		var tutar = new TextBox { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 14) };
		HintAssist.SetHint(tutar, "Tutar (₺)");
		// The item order is part of the mapping in the save handler: index 0 is cash, 1 is card
		// and 2 is transfer, and any other index falls back to cash.
		var odeme = new ComboBox { ItemsSource = new[] { "Nakit (kasadan)", "Kredi kartı", "Havale / EFT" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 14) };
		HintAssist.SetHint(odeme, "Ödeme şekli");
		var tarih = new DatePicker { SelectedDate = DateTime.Today, Margin = new Thickness(0, 0, 0, 14) };
		HintAssist.SetHint(tarih, "Tarih");
		var belge = new TextBox { Margin = new Thickness(0, 0, 0, 14) };
		HintAssist.SetHint(belge, "Belge / fatura no");
		var aciklama = new TextBox { Margin = new Thickness(0, 0, 0, 14) };
		HintAssist.SetHint(aciklama, "Açıklama");

		var kaydet = new IkonButon { Metin = "Kaydet", Ikon = PackIconKind.ContentSaveOutline, Style = (Style)FindResource("BtnBasari"), Padding = new Thickness(14, 11, 14, 11), IsDefault = true };
		kaydet.Click += async delegate
		{
			// Text that does not parse, as well as zero or negative values, stops the save. For
			// example "0" or "abc" shows the warning and puts focus back on the amount box.
			if (!Metin.SayiCoz(tutar.Text, out var t) || t <= 0) { Mesaj.Uyari("Tutarı girin."); tutar.Focus(); return; }

			// Yazılan kategori yoksa buradan eklenir
			var k = kategori.SelectedItem as GelirGiderKategori;
			// A new category is created only when nothing was selected and the typed text is not
			// blank. Its Id comes from the API call, and the trimmed text is used both for the
			// request and for the local object.
			if (k == null && !string.IsNullOrWhiteSpace(kategori.Text))
				k = new GelirGiderKategori { Id = await Guvenli.Getir(() => Api.GelirGider.KategoriKaydet(new GelirGiderKategori { Tur = tur, Ad = kategori.Text.Trim() })), Ad = kategori.Text.Trim(), Tur = tur };

			Kayit.Tur = tur;
			// A missing category, or one whose Id is not positive (for example 0 from a failed
			// creation), stores null instead of an invalid reference.
			Kayit.KategoriId = k?.Id > 0 ? k.Id : null;
			Kayit.Tutar = t;
			Kayit.OdemeTipi = odeme.SelectedIndex switch { 1 => OdemeTipi.Kart, 2 => OdemeTipi.Havale, _ => OdemeTipi.Nakit };
			var d = tarih.SelectedDate ?? DateTime.Today;
			// Today's date keeps the current clock time. Any other chosen day is stored at noon of
			// that day, so a past entry does not land at midnight.
			Kayit.Tarih = d.Date == DateTime.Today ? DateTime.Now : d.Date.AddHours(12);
			Kayit.BelgeNo = belge.Text;
			Kayit.Aciklama = aciklama.Text;
			// Called last, so Kayit is complete by the time the window closes.
			Tamam();
		};

		// The array order is the top-to-bottom order of the fields on screen.
		foreach (UIElement x in new UIElement[] { kategori, tutar, odeme, tarih, belge, aciklama, kaydet }) sp.Children.Add(x);
		Content = sp;
		// Focus is set on Loaded so the category box already has the keyboard when the window
		// appears.
		Loaded += delegate { kategori.Focus(); };
	}
}
