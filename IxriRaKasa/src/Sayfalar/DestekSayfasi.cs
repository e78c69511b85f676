/*
 * Implements a support page that shows the shop's support tickets in a list, opens one ticket's
 * message thread in a detail pane, and lets the user reply with an optional image attachment,
 * close the ticket, or open a new one. The constructor builds the whole layout in code, and the
 * API calls in Yenile, TalepAc, Gonder, TalepKapat and YeniTalep fill or refresh it. Selecting a
 * list row is the only path into TalepAc from the list, so Yenile can reopen a ticket just by
 * reselecting its row. The open ticket lives in _secili, and the pending attachment lives in _ek
 * and _ekAdi until a reply is sent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;

namespace IxriRa.Kasa.Sayfalar;

public sealed class DestekSayfasi : Sayfa
{
    readonly ListBox _liste;
    readonly StackPanel _mesajlar;
    readonly ScrollViewer _kaydirici;
    readonly TextBlock _baslik;
    readonly TextBlock _altBaslik;
    readonly System.Windows.Controls.Border _durumRozet;
    readonly TextBox _yanit;
    readonly IkonButon _kapatDugme;
    readonly Grid _detay;
    readonly StackPanel _bos;
    readonly TextBlock _baglanti;
    readonly System.Windows.Shapes.Ellipse _baglantiNokta;
    readonly TextBlock _ekBilgi;
    /// <summary>
    /// The ticket shown in the detail pane, set only by TalepAc; while it is null, Gonder and
    /// TalepKapat return without doing anything, and Yenile uses its Id to restore the selection
    /// after rebuilding the list.
    /// </summary>
    DestekTalebi? _secili;
    /// <summary>
    /// Pending attachment bytes for the next reply, paired with _ekAdi; ResimSec and the screenshot
    /// callback overwrite both, and EkTemizle resets both after a successful send.
    /// </summary>
    byte[]? _ek;
    string? _ekAdi;

    public DestekSayfasi()
    {
        // The fields are assigned before the layout is assembled because the layout code and later
        // methods both place and update these same instances.
        _liste = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
        _mesajlar = new StackPanel();
        _baslik = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        _altBaslik = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0) };
        _durumRozet = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        _yanit = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _detay = new Grid();
        _baglanti = new TextBlock { FontSize = 12.5, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _baglantiNokta = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        _ekBilgi = new TextBlock { FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };

        AltBaslik = "CYTAREX'a soru sorun, sorun bildirin, öneride bulunun";

        var ic = new Grid { Margin = new Thickness(24, 18, 24, 20) };
        ic.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ic.RowDefinitions.Add(new RowDefinition());

        // Top card holding the contact row and the new-ticket button; it sits in row 0 of the
        // outer grid, and the ticket area goes in row 1.
        var iletisim = new Border { Style = Stil<Style>("Kart"), Padding = new Thickness(20, 16, 20, 16), Margin = new Thickness(0, 0, 0, 16) };
        var iletisimKutu = new DockPanel();
        var yeni = new IkonButon { Metin = "Yeni destek talebi", Ikon = MaterialDesignThemes.Wpf.PackIconKind.PlusCircleOutline, Style = Stil<Style>("BtnBasari"), Padding = new Thickness(18, 11, 18, 11), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Clicking a button that opens a new ticket awaits YeniTalep directly, because YeniTalep
        // already wraps its own API work after the dialog closes.
        yeni.Click += async (_, _) => await YeniTalep();
        DockPanel.SetDock(yeni, Dock.Right);
        iletisimKutu.Children.Add(yeni);

        var iletisimIzgara = new WrapPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        iletisimIzgara.Children.Add(new System.Windows.Controls.Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(0, 0, 14, 0),
            Background = AnaMenuSayfasi.Gradyan("#0EA5E9"),
            Child = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Telephone, Width = 26, Height = 26, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
        });
        var iletisimMetin = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        iletisimMetin.Children.Add(new TextBlock { Text = "CYTAREX Destek", FontSize = 17, FontWeight = FontWeights.Bold });
        var iletisimDurum = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        iletisimDurum.Children.Add(_baglantiNokta);
        iletisimDurum.Children.Add(_baglanti);
        iletisimMetin.Children.Add(iletisimDurum);
        iletisimIzgara.Children.Add(iletisimMetin);
        iletisimIzgara.Children.Add(IletisimDugmesi(MaterialDesignThemes.Wpf.PackIconKind.WhatsApp, "#16A34A", "+90 555 000 00 00", "https://wa.me/905550000000"));
        iletisimIzgara.Children.Add(IletisimDugmesi(MaterialDesignThemes.Wpf.PackIconKind.EmailOutline, "#EA580C", "destek@ornekyazilim.example", "mailto:destek@ornekyazilim.example"));
        iletisimIzgara.Children.Add(IletisimDugmesi(MaterialDesignThemes.Wpf.PackIconKind.WebBox, "#2563EB", "www.ornekyazilim.example", "https://www.ornekyazilim.example"));
        iletisimKutu.Children.Add(iletisimIzgara);
        iletisim.Child = iletisimKutu;
        ic.Children.Add(iletisim);

        var govde = new Grid();
        // Fixed 380-pixel ticket list, a 16-pixel gap column, then the detail card taking the
        // remaining width.
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        govde.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(govde, 1);
        ic.Children.Add(govde);

        // Sol: taleplerim
        var sol = new Border { Style = Stil<Style>("Kart"), Padding = new Thickness(14) };
        var solKutu = new DockPanel();
        var solBaslik = new DockPanel { Margin = new Thickness(6, 2, 6, 10) };
        var yenile = new IkonButon { Ikon = MaterialDesignThemes.Wpf.PackIconKind.Refresh, Style = Stil<Style>("BtnIkonKucuk"), ToolTip = "Yenile" };
        yenile.Click += async (_, _) => await Guvenli.Calistir(Yenile);
        DockPanel.SetDock(yenile, Dock.Right);
        solBaslik.Children.Add(yenile);
        solBaslik.Children.Add(new TextBlock { Text = "Taleplerim", FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        DockPanel.SetDock(solBaslik, Dock.Top);
        solKutu.Children.Add(solBaslik);
        // Rebuilding the list in Yenile and setting IsSelected on an item both raise this event,
        // so this handler is also how a refresh reopens or auto-opens a ticket.
        _liste.SelectionChanged += async (_, _) =>
        {
            // Placeholder rows (empty list or load error) carry no DestekTalebi tag, and a cleared
            // selection has no item, so both fall through without loading anything.
            if (_liste.SelectedItem is ListBoxItem { Tag: DestekTalebi t })
                await Guvenli.Calistir(() => TalepAc(t.Id));
        };
        solKutu.Children.Add(_liste);
        sol.Child = solKutu;
        govde.Children.Add(sol);

        // Sağ: talep gövdesi
        var sag = new Border { Style = Stil<Style>("Kart"), Padding = new Thickness(0) };
        Grid.SetColumn(sag, 2);
        govde.Children.Add(sag);
        var sagIzgara = new Grid();
        sag.Child = sagIzgara;

        // The empty-state panel and _detay are added to the same grid cell; TalepAc collapses this
        // one and shows the detail, so only one is visible at a time.
        _bos = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(30) };
        _bos.Children.Add(new System.Windows.Controls.Border
        {
            Width = 96,
            Height = 96,
            CornerRadius = new CornerRadius(48),
            Background = (Brush)FindResource("BilgiAcik"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.HeadsetMic, Width = 50, Height = 50, Foreground = (Brush)FindResource("Bilgi"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
        });
        _bos.Children.Add(new TextBlock { Text = "Size nasıl yardımcı olabiliriz?", FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 6) });
        _bos.Children.Add(new TextBlock { Text = "Sorunuzu ya da karşılaştığınız sorunu yazın, isterseniz ekran görüntüsü ekleyin.\nCYTAREX ekibi yanıt verdiğinde zil simgesinde bildirim görürsünüz.", TextAlignment = TextAlignment.Center, Foreground = (Brush)FindResource("MetinIkincil"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        var yeni2 = new IkonButon { Metin = "Yeni destek talebi", Ikon = MaterialDesignThemes.Wpf.PackIconKind.PlusCircleOutline, Style = Stil<Style>("BtnBasari"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(18, 11, 18, 11) };
        yeni2.Click += async (_, _) => await YeniTalep();
        _bos.Children.Add(yeni2);
        sagIzgara.Children.Add(_bos);

        _detay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _detay.RowDefinitions.Add(new RowDefinition());
        _detay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The detail stays collapsed until a ticket is opened, so the reply box and close button
        // cannot be used with no ticket selected.
        _detay.Visibility = Visibility.Collapsed;
        sagIzgara.Children.Add(_detay);

        // talep başlığı
        var baslikKutu = new DockPanel { Margin = new Thickness(22, 18, 22, 14) };
        _kapatDugme = new IkonButon { Metin = "Talebi kapat", Ikon = MaterialDesignThemes.Wpf.PackIconKind.CheckCircleOutline, Style = Stil<Style>("BtnAcik"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The close button is hidden by TalepAc when the open ticket already has the closed
        // status.
        _kapatDugme.Click += async (_, _) => await Guvenli.Calistir(TalepKapat);
        DockPanel.SetDock(_kapatDugme, Dock.Right);
        baslikKutu.Children.Add(_kapatDugme);
        var baslikMetin = new StackPanel();
        var baslikUst = new DockPanel();
        DockPanel.SetDock(_durumRozet, Dock.Right);
        baslikUst.Children.Add(_durumRozet);
        baslikUst.Children.Add(_baslik);
        baslikMetin.Children.Add(baslikUst);
        _altBaslik.Foreground = (Brush)FindResource("MetinIkincil");
        baslikMetin.Children.Add(_altBaslik);
        baslikKutu.Children.Add(baslikMetin);
        var baslikDis = new Border { BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(0, 0, 0, 1) };
        baslikDis.Child = baslikKutu;
        _detay.Children.Add(baslikDis);

        // mesaj akışı
        _kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _mesajlar, Padding = new Thickness(22, 14, 22, 14), Background = (Brush)FindResource("YuzeyIkincil") };
        Grid.SetRow(_kaydirici, 1);
        _detay.Children.Add(_kaydirici);

        // yanıt yaz
        var alt = new DockPanel { Margin = new Thickness(18, 12, 18, 16) };
        var gonder = new IkonButon { Metin = "Gönder", Ikon = MaterialDesignThemes.Wpf.PackIconKind.SendOutline, Style = Stil<Style>("BtnBasari"), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(18, 11, 18, 11) };
        gonder.Click += async (_, _) => await Guvenli.Calistir(Gonder);
        DockPanel.SetDock(gonder, Dock.Right);
        alt.Children.Add(gonder);
        var altKutu = new StackPanel();
        MaterialDesignThemes.Wpf.HintAssist.SetHint(_yanit, "Yanıtınızı yazın…");
        altKutu.Children.Add(_yanit);
        var ekSatiri = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var resimEkle = new IkonButon { Metin = "Resim ekle", Ikon = MaterialDesignThemes.Wpf.PackIconKind.ImageOutline, Style = Stil<Style>("BtnHayalet"), Padding = new Thickness(10, 6, 10, 6) };
        // Attachment choices only set the pending attachment state; nothing is uploaded until
        // Gonder sends the reply.
        resimEkle.Click += (_, _) => ResimSec();
        var ekran = new IkonButon { Metin = "Ekran görüntüsü ▾", Ikon = MaterialDesignThemes.Wpf.PackIconKind.MonitorScreenshot, Style = Stil<Style>("BtnHayalet"), Padding = new Thickness(10, 6, 10, 6), ToolTip = "Sorunu yaşadığınız ekranı ekleyin" };
        // The button itself is passed on, presumably so the screenshot menu can anchor to it.
        ekran.Click += (_, _) => EkranGoruntusu(ekran);
        ekSatiri.Children.Add(resimEkle);
        ekSatiri.Children.Add(ekran);
        _ekBilgi.Foreground = (Brush)FindResource("MetinIkincil");
        ekSatiri.Children.Add(_ekBilgi);
        altKutu.Children.Add(ekSatiri);
        alt.Children.Add(altKutu);
        var altDis = new Border { BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(0, 1, 0, 0) };
        altDis.Child = alt;
        Grid.SetRow(altDis, 2);
        _detay.Children.Add(altDis);

        Content = ic;
    }

    /// <summary>
    /// Looks up a named resource and casts it to T; FindResource throws if the key cannot be found,
    /// and the cast throws if the resource has another type.
    /// </summary>
    T Stil<T>(string ad) => (T)FindResource(ad);

    /// <summary>
    /// Builds a flat link-style button with an icon and a label, which opens the given address
    /// through the shell when clicked.
    /// </summary>
    FrameworkElement IletisimDugmesi(MaterialDesignThemes.Wpf.PackIconKind ikon, string renk, string metin, string adres)
    {
        // Style is cleared and a custom template is set below, so none of the default button
        // chrome remains.
        var dugme = new Button
        {
            Style = null,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 4, 6, 4),
            Focusable = false
        };
        // The template puts the content in a rounded Border named z, which takes its background
        // and padding from the button; the hover trigger only swaps that Border's background.
        dugme.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border x:Name='z' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='10' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='z' Property='Background' Value='#F1F5F9'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        var kutu = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        kutu.Children.Add(new MaterialDesignThemes.Wpf.PackIcon { Kind = ikon, Width = 22, Height = 22, Foreground = RenkFircasi.Firca(renk, renk), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        kutu.Children.Add(new TextBlock { Text = metin, FontWeight = FontWeights.SemiBold, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        dugme.Content = kutu;
        // UseShellExecute lets the operating system pick the handler for the address, such as the
        // browser or mail client; any exception from starting it is swallowed, so a failed launch
        // simply does nothing.
        dugme.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }); } catch { } };
        return dugme;
    }

    /// <summary>
    /// Refreshes the connection indicator first, and only fetches and rebuilds the ticket list when
    /// the service reports it as enabled; if it is disabled, the list keeps whatever it showed
    /// before.
    /// </summary>
    public override async Task Yenile()
    {
        var durum = await Api.Destek.Durum();
        // The dot color depends only on Bagli, while the text below also checks Etkin, so a
        // disabled service shows the disabled message next to the warning color.
        _baglantiNokta.Fill = (Brush)FindResource(durum.Bagli ? "Basari" : "Uyari");
        // Message choice: disabled gives the contact-by-other-means text; enabled and connected
        // gives the connected text; enabled but not connected shows the reported Hata, or the
        // connecting text when Hata is null.
        _baglanti.Text = !durum.Etkin
            ? "Merkez bağlantısı kapalı — WhatsApp veya e-posta ile ulaşabilirsiniz."
            : durum.Bagli
                ? "Merkeze bağlı — talepleriniz doğrudan CYTAREX'a iletilir."
                : durum.Hata ?? "Merkeze bağlanılıyor…";
        _baglanti.Foreground = (Brush)FindResource(durum.Bagli ? "MetinIkincil" : "Uyari");
        if (!durum.Etkin) return;
        List<DestekTalebi> liste;
        // If loading fails, the list is replaced with a single disabled row holding the exception
        // message, and the method returns before the selection logic runs.
        try { liste = await Api.Destek.Talepler(); }
        catch (Exception e)
        {
            _liste.Items.Clear();
            _liste.Items.Add(new ListBoxItem { Content = Bilgi(e.Message), IsEnabled = false });
            return;
        }
        // The open ticket's Id is captured before the list is cleared, so the matching new row can
        // be reselected and TalepAc can reload it through the selection handler.
        int? acik = _secili?.Id;
        _liste.Items.Clear();
        // An empty result adds a disabled info row; the loop below then adds nothing.
        if (liste.Count == 0)
            _liste.Items.Add(new ListBoxItem { Content = Bilgi("Henüz destek talebiniz yok."), IsEnabled = false });
        foreach (var t in liste)
        {
            var oge = new ListBoxItem { Tag = t, Content = TalepSatiri(t), Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 6) };
            _liste.Items.Add(oge);
            // Selecting the row fires SelectionChanged, which reopens this ticket with fresh data
            // from TalepAc.
            if (t.Id == acik) oge.IsSelected = true;
        }
        // Runs only when no ticket was open: it auto-selects the first row with unread replies,
        // which opens it; if no row is unread, nothing is selected.
        if (acik == null && _liste.Items.OfType<ListBoxItem>().FirstOrDefault(o => o.Tag is DestekTalebi t && t.Okunmamis) is { } yeniTalep)
            yeniTalep.IsSelected = true;
    }

    /// <summary>
    /// Grey wrapped text used for non-selectable info rows in the list.
    /// </summary>
    TextBlock Bilgi(string metin) => new()
    {
        Text = metin,
        Foreground = (Brush)FindResource("MetinIkincil"),
        Margin = new Thickness(8, 10, 8, 10),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Maps a status string to a (background, foreground) color pair for the badges; "yanitlandi"
    /// and "kapali" have their own pairs, and any other value, including null, gets the default
    /// pair.
    /// </summary>
    static (string arka, string renk) DurumRengi(string durum) => durum switch
    {
        "yanitlandi" => ("#DCFCE7", "#15803D"),
        "kapali" => ("#E2E8F0", "#475569"),
        _ => ("#FEF3C7", "#B45309"),
    };

    FrameworkElement TalepSatiri(DestekTalebi t)
    {
        // Builds one list row: a status badge docked right, then the subject with an unread dot
        // and bold weight when Okunmamis is set, and a meta line below.
        var (arka, renk) = DurumRengi(t.Durum);
        var satir = new DockPanel();
        var rozet = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(9, 2, 9, 3),
            Background = RenkFircasi.Firca(arka, arka),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Child = new TextBlock { Text = t.DurumAdi, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = RenkFircasi.Firca(renk, renk) }
        };
        DockPanel.SetDock(rozet, Dock.Right);
        satir.Children.Add(rozet);
        var kutu = new StackPanel();
        var ustSatir = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (t.Okunmamis)
        {
            ustSatir.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = (Brush)FindResource("Tehlike"),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "Yeni yanıt"
            });
        }
        ustSatir.Children.Add(new TextBlock { Text = t.Konu, FontWeight = t.Okunmamis ? FontWeights.Bold : FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 });
        kutu.Children.Add(ustSatir);
        // Meta line, for example Id 12 with category "Genel" gives "#12  •  Genel  •  " followed
        // by the update time as day.month.year hours:minutes.
        kutu.Children.Add(new TextBlock { Text = $"#{t.Id}  •  {t.Kategori}  •  {t.Guncelleme:dd.MM.yyyy HH:mm}", FontSize = 12, Foreground = (Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 3, 0, 0) });
        satir.Children.Add(kutu);
        return new System.Windows.Controls.Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(10), Child = satir };
    }

    /// <summary>
    /// Loads the full ticket by Id, makes it the open ticket, switches the right pane from the
    /// empty state to the detail, and rebuilds the header and message thread from the response.
    /// </summary>
    async Task TalepAc(int id)
    {
        var talep = await Api.Destek.Talep(id);
        _secili = talep;
        _bos.Visibility = Visibility.Collapsed;
        _detay.Visibility = Visibility.Visible;
        _baslik.Text = talep.Konu;
        _altBaslik.Text = $"Talep #{talep.Id}  •  {talep.Kategori}  •  {talep.Olusturma:dd.MM.yyyy HH:mm}";
        var (arka, renk) = DurumRengi(talep.Durum);
        _durumRozet.Background = RenkFircasi.Firca(arka, arka);
        _durumRozet.Child = new TextBlock { Text = talep.DurumAdi, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = RenkFircasi.Firca(renk, renk) };
        // A ticket with the "kapali" status cannot be closed again, so the close button is hidden;
        // any other status shows it.
        _kapatDugme.Visibility = talep.Durum == "kapali" ? Visibility.Collapsed : Visibility.Visible;
        _mesajlar.Children.Clear();
        foreach (var m in talep.Mesajlar) _mesajlar.Children.Add(Balon(m));
        // The thread is rebuilt from scratch on every open, so replies sent or received since the
        // last load appear in order.
        _kaydirici.ScrollToEnd();
        // rozeti temizlenen talebin listesini de yenile
        foreach (var o in _liste.Items.OfType<ListBoxItem>())
        {
            // Opening a ticket is treated as reading it: the row's cached ticket object is marked
            // read and its content rebuilt, so the unread dot and bold subject go away without a
            // new list fetch.
            if (o.Tag is DestekTalebi d && d.Id == id && d.Okunmamis)
            {
                d.Okunmamis = false;
                o.Content = TalepSatiri(d);
            }
        }
    }

    /// <summary>
    /// Builds one chat bubble: a header with the sender and time, the message text, and, when the
    /// message has an attachment name, a button that downloads and shows it.
    /// </summary>
    FrameworkElement Balon(DestekMesaji m)
    {
        // IxriRa marks a message from the support side; those bubbles sit on the left in green,
        // and the shop's own bubbles sit on the right in blue.
        var destekten = m.IxriRa;
        var kutu = new StackPanel();
        var ustSatir = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        if (destekten)
            ustSatir.Children.Add(new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.AccountTie, Width = 15, Height = 15, Foreground = (Brush)FindResource("Basari"), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        ustSatir.Children.Add(new TextBlock { Text = destekten ? "CYTAREX Destek" : m.Ad, FontWeight = FontWeights.Bold, FontSize = 12.5 });
        ustSatir.Children.Add(new TextBlock { Text = $"  •  {m.Tarih:dd.MM.yyyy HH:mm}", FontSize = 12, Foreground = (Brush)FindResource("MetinSoluk") });
        kutu.Children.Add(ustSatir);
        kutu.Children.Add(new TextBlock { Text = m.Metin, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 21 });
        if (m.EkAdi != null)
        {
            var ekBtn = new IkonButon { Metin = m.EkAdi, Ikon = MaterialDesignThemes.Wpf.PackIconKind.Attachment, Style = Stil<Style>("BtnHayalet"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(-6, 6, 0, 0), Padding = new Thickness(8, 5, 8, 5) };
            // The attachment bytes are fetched by message Id only when the button is clicked, not
            // when the thread loads.
            ekBtn.Click += async (_, _) => await Guvenli.Calistir(async () =>
            {
                var veri = await Api.Destek.Ek(m.Id);
                ResimGoster(veri, m.EkAdi);
            });
            kutu.Children.Add(ekBtn);
        }
        // The 80-pixel margin on the opposite side keeps each bubble off the far edge, and the
        // corner radius is smaller on the corner facing the sender's side.
        return new System.Windows.Controls.Border
        {
            Child = kutu,
            Padding = new Thickness(14, 10, 14, 12),
            Margin = destekten ? new Thickness(0, 0, 80, 12) : new Thickness(80, 0, 0, 12),
            HorizontalAlignment = destekten ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
            MaxWidth = 720,
            CornerRadius = destekten ? new CornerRadius(4, 14, 14, 14) : new CornerRadius(14, 4, 14, 14),
            Background = destekten ? RenkFircasi.Firca("#ECFDF5", "#ECFDF5") : RenkFircasi.Firca("#EFF6FF", "#EFF6FF"),
            BorderBrush = destekten ? RenkFircasi.Firca("#A7F3D0", "#A7F3D0") : RenkFircasi.Firca("#BFDBFE", "#BFDBFE"),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Sends the typed reply plus any pending attachment to the open ticket, then reloads the
    /// ticket and the list.
    /// </summary>
    async Task Gonder()
    {
        if (_secili == null) return;
        // Blank or whitespace-only text shows a warning and sends nothing, even when an attachment
        // is pending.
        if (string.IsNullOrWhiteSpace(_yanit.Text)) { Mesaj.Uyari("Mesajınızı yazın.", "Dikkat"); return; }
        // The text is trimmed before sending; if this call throws, the lines below do not run, so
        // the typed text and the pending attachment remain for another try.
        await Api.Destek.Yanitla(_secili.Id, _yanit.Text.Trim(), _ek, _ekAdi);
        _yanit.Clear();
        EkTemizle();
        Bildirim.Basari("Mesajınız CYTAREX'a iletildi.");
        // The ticket is reloaded first to show the new message, then the list is refreshed so the
        // row's status and time update.
        await TalepAc(_secili.Id);
        await Yenile();
    }

    /// <summary>
    /// Asks for confirmation, then marks the open ticket closed on the server and reloads it; the
    /// reload hides the close button once the status is "kapali".
    /// </summary>
    async Task TalepKapat()
    {
        if (_secili == null) return;
        // Choosing the second option, or dismissing the dialog, leaves the ticket open and skips
        // the API call.
        if (!Mesaj.Sor("Sorununuz çözüldüyse talebi kapatabilirsiniz. Kapatılsın mı?", "Talebi kapat", "Kapat", "Vazgeç", false)) return;
        await Api.Destek.TalepKapat(_secili.Id);
        await TalepAc(_secili.Id);
        await Yenile();
    }

    /// <summary>
    /// Shows the new-ticket dialog modally, and only when it returns true creates the ticket and
    /// opens it.
    /// </summary>
    async Task YeniTalep()
    {
        var pencere = new YeniTalepPenceresi { Owner = Pencere(this) };
        // ShowDialog returns a nullable bool, and a null result is treated the same as cancel.
        if (!(pencere.ShowDialog() ?? false)) return;
        await Guvenli.Calistir(async () =>
        {
            // The server returns the new ticket's Id, which is shown to the user and then used to
            // open the ticket after the list refresh.
            int id = await Api.Destek.TalepAc(pencere.Talep);
            Mesaj.Basari($"Talebiniz alındı (No: {id}).\nCYTAREX ekibi yanıt verdiğinde zil simgesinde bildirim görürsünüz.", "Destek talebi");
            await Yenile();
            await TalepAc(id);
        });
    }

    /// <summary>
    /// Lets the user pick an image file as the pending attachment and shows its name next to the
    /// attachment buttons.
    /// </summary>
    void ResimSec()
    {
        var s = DestekEki.DosyadanSec(Pencere(this));
        // A null result means no file was chosen, so any previously chosen attachment is kept.
        if (s == null) return;
        (_ek, _ekAdi) = s.Value;
        _ekBilgi.Text = "📎 " + s.Value.Item2;
    }

    /// <summary>Ekran görüntüsü düğmesi: eklenecek görseli menüden seçtir.</summary>
    void EkranGoruntusu(FrameworkElement dugme)
    {
        // Without an owning window the menu is not shown and the pending attachment is left
        // unchanged.
        var pencere = Pencere(this);
        if (pencere == null) return;
        // The callback gets the image bytes, a file name and an optional error text; it replaces
        // the pending attachment and may append the error text to the reply box.
        DestekEki.GorselMenusu(dugme, pencere, (veri, ad, hata) =>
        {
            _ek = veri; _ekAdi = ad;
            // Size uses integer division, for example 1500 bytes shows as 1 KB and 800 bytes as 0
            // KB.
            _ekBilgi.Text = $"📎 {ad}  ({veri.Length / 1024} KB)";
            // Program hatalarında hatanın kendisini de mesaja ekle (kısa)
            if (hata != null && !_yanit.Text.Contains(hata))
                _yanit.Text = (_yanit.Text.TrimEnd() + "\n\nProgramın verdiği hata: " + hata).TrimStart();
        });
    }

    /// <summary>
    /// Clears the pending attachment and its label; called after a successful send.
    /// </summary>
    void EkTemizle()
    {
        _ek = null;
        _ekAdi = null;
        _ekBilgi.Text = "";
    }

    /// <summary>Görsel eki yeni pencerede göster.</summary>
    void ResimGoster(byte[] veri, string? ad)
    {
        // The image is decoded from the downloaded bytes into a standalone window that sizes
        // itself to the picture.
        var gorsel = new System.Windows.Media.Imaging.BitmapImage();
        using (var ms = new System.IO.MemoryStream(veri))
        {
            gorsel.BeginInit();
            // OnLoad makes EndInit read the whole stream right away, which lets the using block
            // dispose the MemoryStream before the image is shown.
            gorsel.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            gorsel.StreamSource = ms;
            gorsel.EndInit();
        }
        // The window is the image size plus room for the frame, capped at 1200 by 860; for
        // example, an 800 by 600 image gives 840 by 660, and a 2000-pixel-wide image gives a width
        // of 1200.
        var pencere = new Window
        {
            Title = ad,
            Owner = Pencere(this),
            Width = Math.Min(1200, gorsel.PixelWidth + 40),
            Height = Math.Min(860, gorsel.PixelHeight + 60),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Stretch None shows the image at its pixel size, and the scroll viewer lets the user pan
        // over images larger than the capped window.
        pencere.Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new System.Windows.Controls.Image { Source = gorsel, Stretch = System.Windows.Media.Stretch.None }
        };
        // Show rather than ShowDialog, so the viewer window does not block the support page.
        pencere.Show();
    }
}
