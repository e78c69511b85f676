/*
 * Lists the paired phones in a single-select grid and builds a side panel with a QR code for
 * downloading the phone app and, on request, a time-limited pairing code shown as a QR. KodAl
 * fetches a code, fills and shows the code box and starts a one-second timer. Each tick updates
 * the countdown and reloads the list every fifth second; once the expiry passes, it hides the box
 * and reloads. While the box is visible, Yenile compares the new row count with the previous one
 * and closes the box when a phone has been added. Izinler edits one phone's permissions in a modal
 * dialog, Kaldir removes a phone after confirmation, and both reload the list afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using QRCoder;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Patron uygulaması (cep telefonu) — canlı izleme. Eşleşmiş telefonlar listelenir;
/// yeni bir telefon eklenirken eşleşme kodu QR kod olarak gösterilir.
/// </summary>
public sealed class PatronSayfasi : TabloSayfasi
{
    /// <summary>
    /// The image, code text and countdown text below live inside _qrKutu and are refilled by each
    /// KodAl call.
    /// </summary>
    private readonly Image _qr;
    private readonly TextBlock _kod;
    private readonly TextBlock _kodBilgi;
    private readonly Border _qrKutu;
    /// <summary>
    /// Ticks once a second only between KodAl and expiry, a detected pairing, or the page
    /// unloading.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _sayac;
    /// <summary>
    /// Expiry of the current pairing code. KodAl sets it and the tick handler reads it to compute
    /// the remaining time.
    /// </summary>
    private DateTime _bitis;

    public PatronSayfasi()
    {
        _qr = new Image { Width = 240, Height = 240, Stretch = Stretch.Uniform, Margin = new Thickness(0, 6, 0, 6) };
        _kod = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        _kodBilgi = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        _qrKutu = new Border { Visibility = Visibility.Collapsed, CornerRadius = new CornerRadius(14), Padding = new Thickness(16), Margin = new Thickness(0, 12, 0, 0) };
        _sayac = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        AltBaslik = "İşletmenizi telefonunuzdan canlı izleyin";
        Dugme("Telefon ekle", PackIconKind.Cellphone, KodAl, "BtnBasari");
        Dugme("İzinler", PackIconKind.ShieldCog, Izinler, "BtnIkincil");
        Dugme("Telefonu kaldır", PackIconKind.DeleteForeverOutline, Kaldir, "BtnTehlikeAcik");

        Tablo.SelectionMode = DataGridSelectionMode.Single;
        Tablo.Kolon("Telefon", "Ad", 0, null, Altyapi.Tablo.Hiza.Sol, true);
        Tablo.Kolon("İzinler", "YetkiMetni", 220, null, Altyapi.Tablo.Hiza.Sol, false);
        // The date columns use a day.month.year hour:minute format string, so seconds are not
        // shown.
        Tablo.Kolon("Eşleşme", "Olusturma", 130, "dd.MM.yyyy HH:mm", Altyapi.Tablo.Hiza.Sol, false);
        Tablo.Kolon("Son bağlantı", "SonGorulme", 130, "dd.MM.yyyy HH:mm", Altyapi.Tablo.Hiza.Sol, false);
        Tablo.Kolon("Bildirim", "BildirimMetni", 80, null, Altyapi.Tablo.Hiza.Sol, false);
        // Double-clicking a row runs the same permission dialog as the İzinler button, wrapped in
        // Guvenli.Calistir like a button action.
        Tablo.MouseDoubleClick += async (_, _) => await Guvenli.Calistir(Izinler);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Patron uygulaması", Style = (Style)FindResource("KartBaslik"), Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Text = "Telefonunuzdan bugünkü ciroyu, kasadaki nakdi, her kasada kimin çalıştığını, o an sepette ne olduğunu ve satış / iptal / giriş hareketlerini canlı görürsünüz. Raporlar, fiş detayı, stok ve ürün sorgulama, veresiye listesi de telefondadır. Büyük iptal, satışsız çekmece açma, bağlantı kopması, gün sonu gibi durumlarda telefonunuza bildirim gelir."
        });

        // The download address is built from Durum.Yerel.Merkez plus a fixed path. It is rendered
        // as a QR below and also shown as plain text so it can be typed by hand.
        var indirmeAdresi = Durum.Yerel.Merkez + "/indir/patron.html";
        panel.Children.Add(new TextBlock { Text = "1. UYGULAMAYI İNDİRİN", Style = (Style)FindResource("BolumBaslik"), Margin = new Thickness(0, 18, 0, 6) });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Text = "Bu kodu telefonun kamerasıyla okutun, açılan sayfadan IxriRa Patron'u indirip kurun (Android)."
        });
        var indirQr = new Image { Width = 150, Height = 150, Stretch = Stretch.Uniform, Margin = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Left, Source = QrResmi(indirmeAdresi) };
        // Nearest-neighbour scaling keeps the QR modules as hard-edged squares when the bitmap is
        // scaled to 150 px, instead of blurring their edges.
        RenderOptions.SetBitmapScalingMode(indirQr, BitmapScalingMode.NearestNeighbor);
        panel.Children.Add(indirQr);
        var adresMetni = new TextBlock { Text = indirmeAdresi, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        adresMetni.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
        panel.Children.Add(adresMetni);

        panel.Children.Add(new TextBlock { Text = "2. TELEFONU EŞLEŞTİRİN", Style = (Style)FindResource("BolumBaslik"), Margin = new Thickness(0, 18, 0, 6) });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Text = "Burada \"Telefon ekle\"ye basın. Uygulamada \"QR kodu okut\"a basıp ekrandaki kodu okutun."
        });

        // The box starts collapsed and becomes visible only in KodAl; its background follows the
        // YuzeyIkincil theme resource.
        _qrKutu.SetResourceReference(Border.BackgroundProperty, "YuzeyIkincil");
        _qrKutu.Child = new StackPanel { Children = { _qr, _kod, _kodBilgi } };
        RenderOptions.SetBitmapScalingMode(_qr, BitmapScalingMode.NearestNeighbor);
        _kodBilgi.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
        panel.Children.Add(_qrKutu);

        panel.Children.Add(new TextBlock { Text = "TELEFONDAN YAPILABİLENLER", Style = (Style)FindResource("BolumBaslik"), Margin = new Thickness(0, 18, 0, 6) });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Text = "• Kasiyerin yetkisini aşan işlemi (iptal, indirim, iade, veresiye) onaylama\n"
                + "• Ürün fiyatı değiştirme\n"
                + "• Kasalara mesaj gönderme\n"
                + "• Masraf girme (fiş fotoğrafıyla)\n"
                + "• Barkodla ürün ekleme / düzenleme, toplu ürün aktarma, kâr oranıyla fiyat\n"
                + "• Mal kabulü, stok sayımı, fire\n"
                + "• Kasiyer ayrıntıları, işlem kaydı, şüpheli hareket uyarıları\n"
                + "Her telefon için ayrı ayrı açıp kapatabilirsiniz (\"İzinler\"). Telefondan yapılan her işlem işlem kaydına yazılır."
        });

        panel.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Etiket"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
            Text = "Canlı izlemede telefona yalnızca satış ve kasa bilgileri gider. Veresiye listesi (müşteri adı, telefonu, borcu) yalnızca siz telefondan açtığınızda gönderilir ve sunucuda saklanmaz. "
                   + "Telefonun istekleri yalnızca bu kasanın verdiği gizli anahtarla imzalandığında kabul edilir. Çalışanlarınızı, kasa hareketlerinin izlendiği konusunda bilgilendirmeniz gerekir."
        });

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 12, 0), Content = panel };
        var ic = new Border { Style = (Style)FindResource("DuzKart"), Padding = new Thickness(20, 20, 8, 20), Child = scroll };
        SagPanelGoster(ic, 380);

        // Runs on the UI thread because a DispatcherTimer is used, so it can touch the controls
        // directly.
        _sayac.Tick += async (_, _) =>
        {
            // Compared with DateTime.Now, so the expiry received from the API is treated as local
            // time.
            var kalan = _bitis - DateTime.Now;
            if (kalan <= TimeSpan.Zero)
            {
                // The timer is stopped before hiding the box and awaiting the reload, so no
                // further ticks use the expired code.
                _sayac.Stop();
                _qrKutu.Visibility = Visibility.Collapsed;
                await Yenile();
                return;
            }
            // The mm\:ss format shows, for example, 2 minutes 5 seconds left as "02:05".
            _kodBilgi.Text = $"Kod {kalan:mm\\:ss} içinde geçersiz olur ve yalnızca bir telefon için kullanılabilir.";
            // The remaining seconds are truncated, so 119.6 becomes 119 and no reload happens,
            // while 115.2 becomes 115 and triggers one. With one tick per second this reloads
            // roughly every fifth tick.
            if ((int)kalan.TotalSeconds % 5 == 0) await Yenile();   // eşleşme bittiğinde listede görünsün
        };
        // Stopping on unload keeps the timer from calling the API after the page leaves the view.
        Unloaded += (_, _) => _sayac.Stop();
    }

    public override async Task Yenile()
    {
        // This is null on the first load, when ItemsSource is not yet a list, so pairing detection
        // is skipped that time.
        var onceki = (Tablo.ItemsSource as List<TelefonCihazi>)?.Count;
        var liste = await Api.Canli.Telefonlar();
        Tablo.ItemsSource = liste;
        // kod ekranı açıkken telefon eşleşince kapat
        if (_qrKutu.Visibility == Visibility.Visible && onceki.HasValue && liste.Count > onceki.Value)
        {
            _sayac.Stop();
            _qrKutu.Visibility = Visibility.Collapsed;
            // The last list entry is taken to be the newly paired phone, so this message relies on
            // the order that Telefonlar returns.
            Bildirim.Basari($"{liste[^1].Ad} eşleşti");
        }
    }

    private async Task KodAl()
    {
        var kod = await Api.Canli.EslesmeKodu();
        _qr.Source = QrResmi(kod.QrMetni);
        // Splits the code after its fourth character for readability, so "12345678" becomes "1234
        // 5678". Kod must have at least four characters, or Substring throws.
        _kod.Text = kod.Kod.Substring(0, 4) + " " + kod.Kod.Substring(4);
        // The expiry is stored before the timer starts, so the first tick already measures against
        // the new code.
        _bitis = kod.Bitis;
        _qrKutu.Visibility = Visibility.Visible;
        _sayac.Start();
    }

    /// <summary>Verilen metni QR görsele çevirir.</summary>
    private static BitmapImage QrResmi(string metin)
    {
        // Error-correction level M is used, and the PNG is drawn at 10 pixels per module.
        using var qr = new QRCodeGenerator().CreateQrCode(metin, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(qr).GetGraphic(10);
        var resim = new BitmapImage();
        resim.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image does not depend on the
        // MemoryStream afterwards. Freeze then makes the bitmap immutable and usable from any
        // thread.
        resim.CacheOption = BitmapCacheOption.OnLoad;
        resim.StreamSource = new MemoryStream(png);
        resim.EndInit();
        resim.Freeze();
        return resim;
    }

    // ---- telefon izinleri ----

    private async Task Izinler()
    {
        // With no selected row, the user only gets a warning.
        if (Secili<TelefonCihazi>() is not { } secili)
        {
            Mesaj.Uyari("Listeden bir telefon seçin.", "Dikkat");
            return;
        }
        // A phone whose Yetkiler is null gets no dialog. The message tells the user to remove it
        // and pair it again to get permissions.
        if (secili.Yetkiler is null)
        {
            Mesaj.Uyari($"\"{secili.Ad}\" eski sürümle eşleştirilmiş; yalnızca izleyebilir.\n\nİşlem yapabilmesi için telefonu kaldırıp \"Telefon ekle\" ile yeniden eşleştirin.", "Dikkat");
            return;
        }

        var mevcut = secili.Yetkiler;
        var onay = new CheckBox { Content = "Kasiyerin yetkisini aşan işlemleri onaylayabilsin (iptal, indirim, iade, veresiye)", IsChecked = mevcut.Onay, Margin = new Thickness(0, 0, 0, 12) };
        var fiyat = new CheckBox { Content = "Ürün fiyatlarını değiştirebilsin", IsChecked = mevcut.Fiyat, Margin = new Thickness(0, 0, 0, 12) };
        var mesaj = new CheckBox { Content = "Kasalara mesaj gönderebilsin", IsChecked = mevcut.Mesaj, Margin = new Thickness(0, 0, 0, 12) };
        var masraf = new CheckBox { Content = "Masraf (gider) girebilsin", IsChecked = mevcut.Masraf, Margin = new Thickness(0, 0, 0, 12) };
        var urun = new CheckBox { Content = "Ürün ekleyip düzenleyebilsin, toplu ürün aktarabilsin (kâr oranıyla fiyat dahil)", IsChecked = mevcut.Urun, Margin = new Thickness(0, 0, 0, 12) };
        var stok = new CheckBox { Content = "Mal kabulü, stok sayımı ve fire girebilsin", IsChecked = mevcut.Stok, Margin = new Thickness(0, 0, 0, 12) };
        var personel = new CheckBox { Content = "Kasiyer ayrıntılarını ve işlem kaydını görebilsin, şüpheli hareket uyarılarını ayarlayabilsin", IsChecked = mevcut.Personel, Margin = new Thickness(0, 0, 0, 4) };
        // String labels are swapped for wrapping TextBlocks so long texts wrap inside the 520-wide
        // window instead of being cut off.
        foreach (var kutu in new[] { onay, fiyat, mesaj, masraf, urun, stok, personel })
        {
            kutu.VerticalContentAlignment = VerticalAlignment.Center;
            if (kutu.Content is string s)
                kutu.Content = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
        }

        var not = new TextBlock { Text = "İzleme (ciro, kasalar, akış, raporlar, stok, veresiye) her zaman açıktır.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        not.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
        var kaydet = new IkonButon
        {
            Metin = "Kaydet",
            Ikon = PackIconKind.ContentSave,
            Style = (Style)FindResource("BtnBasari"),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 16, 0, 0),
            IsDefault = true
        };
        var pencere = new SsPencere
        {
            Title = secili.Ad + " — izinler",
            Ikon = PackIconKind.ShieldCog,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Margin = new Thickness(22, 18, 22, 20),
                Children = { not, onay, fiyat, mesaj, masraf, urun, stok, personel, kaydet }
            }
        };
        // Only Kaldır sets DialogResult to true. Closing the window any other way leaves it not
        // true, so the method returns without saving.
        kaydet.Click += (_, _) => { pencere.DialogResult = true; };
        if (pencere.ShowDialog() != true) return;

        // The full permission set is sent, not only the changed boxes. IsChecked == true maps an
        // unset (null) box to false.
        await Api.Canli.TelefonYetkileriKaydet(secili.Id, new TelefonYetkileri
        {
            Onay = onay.IsChecked == true,
            Fiyat = fiyat.IsChecked == true,
            Mesaj = mesaj.IsChecked == true,
            Masraf = masraf.IsChecked == true,
            Urun = urun.IsChecked == true,
            Stok = stok.IsChecked == true,
            Personel = personel.IsChecked == true
        });
        Bildirim.Basari("İzinler kaydedildi");
        // Reloads so the İzinler column reflects what was just saved.
        await Yenile();
    }

    private async Task Kaldir()
    {
        if (Secili<TelefonCihazi>() is not { } secili)
        {
            Mesaj.Uyari("Listeden bir telefon seçin.", "Dikkat");
            return;
        }
        // Nothing is sent to the API unless the user confirms in this dialog.
        if (!Mesaj.Sor($"\"{secili.Ad}\" telefonunun bağlantısı kaldırılsın mı?\n\nBu telefon artık kasalarınızı göremez ve bildirim almaz.", "Telefonu kaldır", "Kaldır", "Vazgeç", true))
            return;
        // After removal the list is reloaded so the phone disappears from the grid.
        await Api.Canli.TelefonKaldir(secili.Id);
        Bildirim.Basari("Telefonun bağlantısı kaldırıldı");
        await Yenile();
    }
}
