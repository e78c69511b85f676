/*
 * Cash-drawer page. Summary cards at the top come from Api.Kasa.Durum, and the table lists
 * end-of-day records for the chosen date range. Buttons record opening, cash-in and cash-out
 * movements, open the movement list, or run the end-of-day flow. Yenile reloads _durum and
 * rebuilds the cards, summary line and table. Each action calls Yenile afterwards, and GunSonu
 * also calls it first so the expected cash is current before counting.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;
using IxriRa.Kasa.Yazdirma;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Kasa: nakit hareketleri + gün sonu.
/// </summary>
public sealed class KasaSayfasi : TabloSayfasi
{
	/// <summary>
	/// Four columns, so the eight cards built in Yenile form two rows.
	/// </summary>
	private readonly UniformGrid _kartlar;
	/// <summary>
	/// Latest drawer status, set in Yenile; it stays null until the first load, which GunSonu
	/// checks for.
	/// </summary>
	private KasaDurum _durum;

	public KasaSayfasi()
	{
		_kartlar = new UniformGrid { Columns = 4, Margin = new Thickness(-6, 16, -6, 0) };
		AltBaslik = Durum.Kasa.Ad + " — son gün sonundan bu yana";
		// The range applies only to the end-of-day table; the cards are always requested with
		// Durum(null).
		TarihAraligi(DateTime.Today.AddDays(-30), DateTime.Today);

		Dugme("Kasa açılışı", PackIconKind.CashPlus, async () => await Hareket(KasaHareketTur.Acilis, "Kasa açılışı (sabah bozuk para)"), "BtnAcik");
		Dugme("Para girişi", PackIconKind.CashCheck, async () => await Hareket(KasaHareketTur.Giris, "Kasaya para girişi"), "BtnBasari");
		Dugme("Para çıkışı", PackIconKind.CashRemove, async () => await Hareket(KasaHareketTur.Cikis, "Kasadan para çıkışı"), "BtnUyari");
		// The window receives the current Bas/Son range. The awaited completed task exists only so
		// the lambda fits the async button callback.
		Dugme("Kasa hareketleri", PackIconKind.TableArrowRight, async () => { new KasaHareketleriPenceresi(Bas, Son).ShowDialog(); await Task.CompletedTask; }, "BtnIkincil");
		Dugme("Gün sonu al", PackIconKind.LockClockVariant, GunSonu, "BtnMarka");

		UstAlan.Content = _kartlar;
		Tablo.Kolon("Tarih", "Tarih", 140, "dd.MM.yyyy HH:mm");
		Tablo.Kolon("Kasa", "KasaAdi", 110);
		Tablo.Kolon("Fiş", "FisSayisi", 60, null, Altyapi.Tablo.Hiza.Orta);
		Tablo.Para("Satış", "ToplamSatis", 110);
		Tablo.Para("İade", "ToplamIade", 90);
		Tablo.Para("Kart", "Kart", 100);
		Tablo.Para("Veresiye", "Veresiye", 100);
		Tablo.Para("Beklenen nakit", "Beklenen", 120);
		Tablo.Para("Sayılan", "Sayilan", 110, true);
		Tablo.Para("Fark", "Fark", 90);
		Tablo.Para("Devreden", "Devreden", 100);
		Tablo.Kolon("Yapan", "KullaniciAdi", 0);
	}

	public override async Task Yenile()
	{
		_durum = await Api.Kasa.Durum(null);
		// Clearing first keeps repeated refreshes from stacking duplicate cards.
		_kartlar.Children.Clear();
		Kart("Açılış / devir", _durum.Acilis, "#64748B");
		Kart("Nakit satış", _durum.NakitSatis, "#16A34A");
		// Outflows are negated so they read as negative, e.g. a cash refund total of 50 shows as
		// -50.
		Kart("Nakit iade", -_durum.NakitIade, "#DC2626");
		Kart("Tahsilat (nakit)", _durum.NakitTahsilat, "#0D9488");
		// Supplier payments and cash purchases are added together and then negated, e.g. 200 + 300
		// shows as -500.
		Kart("Ödeme / alış (nakit)", -(_durum.NakitTedarikciOdeme + _durum.NakitAlis), "#EA580C");
		Kart("Gelir − gider (nakit)", _durum.NakitGelir - _durum.NakitGider, "#7C3AED");
		Kart("Para giriş − çıkış", _durum.Giris - _durum.Cikis, "#0891B2");
		Kart("KASADA OLMASI GEREKEN", _durum.Beklenen, "#2563EB", vurgu: true);

		// A start date before 2001 is treated as the default date, meaning no end-of-day has been
		// taken yet, so "yok" is shown instead.
		Ozet.Text = $"Son gün sonu: {(_durum.Baslangic.Year < 2001 ? "yok" : _durum.Baslangic.ToString("dd.MM.yyyy HH:mm"))}   •   Fiş: {_durum.FisSayisi}   •   Toplam satış: {_durum.ToplamSatis.ParaTl()}   •   " +
			$"Kart: {(_durum.KartSatis - _durum.KartIade).ParaTl()}   •   Veresiye: {_durum.VeresiyeSatis.ParaTl()}   •   Havale: {_durum.HavaleSatis.ParaTl()}   •   Yemek kartı: {_durum.YemekKartiSatis.ParaTl()}";

		Tablo.ItemsSource = await Api.Kasa.GunSonlari(Bas, Son);
	}

	private void Kart(string baslik, decimal tutar, string renk, bool vurgu = false)
	{
		var firca = RenkFircasi.Firca(renk, "#64748B");
		// The highlighted card gets the gradient background and white text; the others use the
		// surface brush and the passed color for the amount.
		var kutu = new Border { Style = (Style)FindResource("DuzKart"), Margin = new Thickness(6, 0, 6, 12), Background = vurgu ? (Brush)FindResource("ToplamGradyan") : (Brush)FindResource("Yuzey") };
		var sp = new StackPanel();
		sp.Children.Add(new TextBlock { Text = baslik, FontSize = 12, Foreground = vurgu ? Brushes.White : (Brush)FindResource("MetinIkincil") });
		sp.Children.Add(new TextBlock { Text = tutar.ParaTl(), FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0), Foreground = vurgu ? Brushes.White : firca });
		kutu.Child = sp;
		_kartlar.Children.Add(kutu);
	}

	private async Task Hareket(KasaHareketTur tur, string baslik)
	{
		var tutar = Girdi.Sayi(baslik, "Tutar (₺)", null, null, 0.01m);
		// A null result means the input was cancelled, so nothing is recorded.
		if (tutar == null) return;
		// The description is optional; a null answer is stored as an empty string.
		var aciklama = Girdi.Yazi(baslik, "Açıklama (isteğe bağlı)") ?? "";
		await Api.Kasa.Hareket(tur, tutar.Value, aciklama);
		// The movement is already saved at this point, so a drawer or printer error is swallowed
		// to still show success and refresh.
		try { await Yazicilar.CekmeceAc(); } catch { }
		Bildirim.Basari("Kaydedildi");
		await Yenile();
	}

	private async Task GunSonu()
	{
		// Pending offline sales are pushed first. If any remain after syncing, the end-of-day is
		// refused so those sales are not left out of the totals.
		if (Cevrimdisi.Etkin && Cevrimdisi.BekleyenSayisi > 0)
		{
			await Cevrimdisi.Esitle();
			if (Cevrimdisi.BekleyenSayisi > 0)
			{
				Mesaj.Uyari(Cevrimdisi.BekleyenSayisi + " çevrimdışı satış henüz ana kasaya aktarılamadı.\n\n" +
					"Gün sonu bu satışlar aktarıldıktan sonra alınabilir. Ana kasa bağlantısını kontrol edip tekrar deneyin.", "Gün sonu");
				return;
			}
		}
		// Refreshing here makes Beklenen reflect the latest data before the user counts.
		await Yenile();
		if (_durum == null) return;
		// The expected amount is offered as the default value, so an exact count can be confirmed
		// as is.
		var sayilan = Girdi.Sayi("Gün sonu", "Kasada sayılan nakit (₺)", _durum.Beklenen,
			"Kasada olması gereken: " + _durum.Beklenen.ParaTl() + "\nÇekmecedeki parayı sayıp yazın.", 0m);
		if (sayilan == null) return;
		var devreden = Girdi.Sayi("Gün sonu", "Ertesi güne bırakılan bozuk para (₺)", 0m, "Kasada bırakılan tutar yarının açılış parası olur.", 0m, sayilan);
		if (devreden == null) return;
		// Example: Beklenen 1000 and counted 980 give -20, labelled EKSİK; counted 1030 gives +30,
		// labelled FAZLA.
		var fark = sayilan.Value - _durum.Beklenen;
		if (!Mesaj.Sor("Beklenen: " + _durum.Beklenen.ParaTl() + "\nSayılan: " + sayilan.Value.ParaTl() + "\nFark: " + fark.ParaTl()
			+ " " + (fark < 0 ? "(EKSİK)" : fark > 0 ? "(FAZLA)" : "") + "\n\nGün sonu kaydedilsin mi?", "Gün sonu", "Gün sonunu al", "Vazgeç", false)) return;
		// The end-of-day is saved before the Z report prompt, so a failed Z report does not undo
		// it.
		var sonuc = await Api.Kasa.GunSonuYap(sayilan.Value, devreden.Value, null);
		// The Z report question is skipped entirely when the configured provider is "YOK".
		if (Durum.Yerel.Okc.Saglayici != "YOK" && Mesaj.Sor("Yazarkasadan Z raporu da alınsın mı?", "Z raporu", "Z raporu al", "Hayır", false))
		{
			var zSonuc = await Entegrasyon.Okc.OkcCihazlari.Bul(Durum.Yerel.Okc.Saglayici).ZRaporu(Durum.Yerel.Okc);
			if (!zSonuc.Basarili) Mesaj.Hata(zSonuc.Mesaj ?? "Z raporu alınamadı.");
		}
		// The totals shown come from the server's result, not from the local _durum.
		Mesaj.Basari("Gün sonu alındı.\nSatış: " + sonuc.ToplamSatis.ParaTl() + "  •  Fark: " + sonuc.Fark.ParaTl());
		// Refreshing afterwards makes the cards start over from the new end-of-day.
		await Yenile();
	}
}
