/*
 * A WPF dialog for bulk price changes that lets the user pick a product scope, raise or discount,
 * percentage or fixed amount, the price field to change and a rounding mode. Every input change
 * calls Yenile, which resolves the target product list (fetching it from the API for group, brand
 * or all scopes) and rebuilds a preview of old and new prices. The _sorgu counter discards results
 * of older, slower refreshes. Uygula confirms, builds a TopluFiyatIstek from the same inputs,
 * sends it, and closes the window only if the call succeeds.
 */
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Orientation = System.Windows.Controls.Orientation;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Toplu fiyat değişikliği: zam/indirim, yüzde ya da tutar olarak.</summary>
public sealed class TopluFiyatPenceresi : SsPencere
{
    /// <summary>
    /// Products passed in by the caller: the ones selected in the list, and all the ones currently
    /// visible in it.
    /// </summary>
    private readonly List<Urun> _secili;
    private readonly List<Urun> _listedeki;
    /// <summary>
    /// The target list from the latest completed refresh; Uygula uses it for the confirmation count
    /// and the explicit product ids.
    /// </summary>
    private List<Urun> _hedef = [];
    private readonly RadioButton _kSecili = new(), _kListe = new(), _kGrup = new(), _kMarka = new(), _kTumu = new();
    private readonly ComboBox _grup = new() { DisplayMemberPath = "Ad", Width = 220, Margin = new Thickness(10, 0, 0, 0) };
    private readonly ComboBox _marka = new() { DisplayMemberPath = "Ad", Width = 220, Margin = new Thickness(10, 0, 0, 0) };
    private readonly RadioButton _zam = new() { Content = "Zam", IsChecked = true }, _indirim = new() { Content = "İndirim" };
    private readonly RadioButton _yuzde = new() { Content = "Yüzde (%)", IsChecked = true }, _tutar = new() { Content = "Tutar (₺)" };
    private readonly TextBox _deger = new() { FontSize = 20 };
    private readonly ComboBox _alan = new() { ItemsSource = new[] { "Satış fiyatı 1", "Satış fiyatı 2", "Satış fiyatı 3", "Alış fiyatı" }, SelectedIndex = 0 };
    private readonly ComboBox _yuvarla = new() { ItemsSource = new[] { "Yuvarlama yok (kuruşlu)", "Tam liraya", "0,50'ye", "Vitrin fiyatı (x,99 / x,90)" }, SelectedIndex = 0 };
    private readonly StackPanel _onizleme = new();
    private readonly TextBlock _ozet = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly IkonButon _uygula = new() { Metin = "Uygula", Ikon = PackIconKind.CheckBold, Padding = new Thickness(18, 10, 18, 10) };
    /// <summary>
    /// Incremented by every Yenile call so that only the newest call may write its result.
    /// </summary>
    private int _sorgu;

    public TopluFiyatPenceresi(List<Urun> secili, List<Urun> listedeki)
    {
        _secili = secili; _listedeki = listedeki;
        Title = "Toplu zam / indirim"; AltBaslik = "Fiyatları yüzde ya da tutar olarak toplu değiştirin"; Ikon = PackIconKind.PriceTag;
        Width = 900; Height = 640; ResizeMode = ResizeMode.CanResize;

        // Sol: hedef + işlem seçenekleri
        StackPanel sol = new() { Margin = new Thickness(0, 0, 20, 0) };
        sol.Children.Add(Baslik("Hangi ürünler?", 0));
        _kSecili.Content = $"Listede seçili ürünler ({secili.Count})"; _kSecili.IsEnabled = secili.Count > 0;
        _kListe.Content = $"Listede görünen tüm ürünler ({listedeki.Count})";
        _kGrup.Content = "Bir gruptaki ürünler"; _kMarka.Content = "Bir markanın ürünleri"; _kTumu.Content = "Tüm ürünler";
        (secili.Count > 0 ? _kSecili : _kListe).IsChecked = true;
        foreach (RadioButton r in new[] { _kSecili, _kListe, _kGrup, _kMarka, _kTumu })
        {
            r.GroupName = "kapsam"; r.Margin = new Thickness(0, 4, 0, 4);
            // Checked fires only for the newly checked button of the group, so each scope switch
            // causes one refresh.
            r.Checked += async (_, _) => await Yenile();
        }
        sol.Children.Add(_kSecili); sol.Children.Add(_kListe);
        sol.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _kGrup, _grup } });
        sol.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _kMarka, _marka } });
        sol.Children.Add(_kTumu);
        HintAssist.SetHint(_grup, "Grup"); HintAssist.SetHint(_marka, "Marka");
        // Choosing a group also switches the scope to group. That can start two refreshes in a
        // row, and _sorgu ensures that only the last one's result is applied.
        _grup.SelectionChanged += async (_, _) => { _kGrup.IsChecked = true; await Yenile(); };
        _marka.SelectionChanged += async (_, _) => { _kMarka.IsChecked = true; await Yenile(); };

        sol.Children.Add(Baslik("Ne yapılsın?", 18));
        foreach (RadioButton r in new[] { _zam, _indirim }) { r.GroupName = "islem"; r.Margin = new Thickness(0, 0, 18, 0); r.Checked += async (_, _) => await Yenile(); }
        foreach (RadioButton r in new[] { _yuzde, _tutar }) { r.GroupName = "tur"; r.Margin = new Thickness(0, 0, 18, 0); r.Checked += async (_, _) => await Yenile(); }
        sol.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6), Children = { _zam, _indirim } });
        sol.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10), Children = { _yuzde, _tutar } });
        HintAssist.SetHint(_deger, "Miktar (ör. 10)");
        _deger.TextChanged += async (_, _) => await Yenile();
        sol.Children.Add(_deger);
        HintAssist.SetHint(_alan, "Hangi fiyat"); _alan.Margin = new Thickness(0, 14, 0, 0);
        _alan.SelectionChanged += async (_, _) => await Yenile();
        sol.Children.Add(_alan);
        HintAssist.SetHint(_yuvarla, "Yuvarlama"); _yuvarla.Margin = new Thickness(0, 14, 0, 0);
        _yuvarla.SelectionChanged += async (_, _) => await Yenile();
        sol.Children.Add(_yuvarla);

        // Sağ: önizleme
        DockPanel sag = new();
        TextBlock baslikOnizleme = Baslik("Önizleme");
        DockPanel.SetDock(baslikOnizleme, Dock.Top); DockPanel.SetDock(_ozet, Dock.Top);
        sag.Children.Add(baslikOnizleme); sag.Children.Add(_ozet);
        sag.Children.Add(new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("YuzeyIkincil"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _onizleme }
        });

        Grid govde = new() { Margin = new Thickness(22, 16, 22, 0) };
        govde.ColumnDefinitions.Add(new() { Width = new GridLength(400) });
        govde.ColumnDefinitions.Add(new());
        govde.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sol });
        Grid.SetColumn(sag, 1); govde.Children.Add(sag);

        IkonButon vazgec = new() { Metin = "Vazgeç", Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 0, 8, 0) };
        vazgec.Click += (_, _) => Kapat();
        _uygula.Click += async (_, _) => await Uygula();
        StackPanel alt = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(22, 12, 22, 18), Children = { vazgec, _uygula } };
        DockPanel kok = new(); DockPanel.SetDock(alt, Dock.Bottom); kok.Children.Add(alt); kok.Children.Add(govde);
        Content = kok;

        // Group and brand definitions are loaded only once the window is shown. Yenile returns
        // early until IsLoaded, so the refresh here is the first one that does any work.
        Loaded += async (_, _) =>
        {
            _grup.ItemsSource = await Guvenli.Getir(() => Api.Urun.Tanimlar(TanimTur.Grup));
            _marka.ItemsSource = await Guvenli.Getir(() => Api.Urun.Tanimlar(TanimTur.Marka));
            await Yenile();
            _deger.Focus();
        };
    }

    private TextBlock Baslik(string s, double ust = 0) => new()
    {
        Text = s, FontWeight = FontWeights.SemiBold, FontSize = 15,
        Margin = new Thickness(0, ust, 0, 6)
    };

    /// <summary>Seçili fiyat alanı (0 Alış, 1-3 Satış).</summary>
    private int Alan => _alan.SelectedIndex == 3 ? 0 : _alan.SelectedIndex + 1;

    /// <summary>
    /// Any field number other than 0, 2 or 3 falls back to sales price 1.
    /// </summary>
    private decimal Fiyat(Urun u) => Alan switch { 0 => u.AlisFiyati, 2 => u.SatisFiyati2, 3 => u.SatisFiyati3, _ => u.SatisFiyati1 };

    /// <summary>Değer: indirimde negatife çevrilir.</summary>
    private decimal Deger => Metin.Sayi(_deger.Text) * (_indirim.IsChecked == true ? -1 : 1);

    private decimal YeniFiyat(decimal mevcut)
    {
        // Percentage example: a price of 200 with a 10% raise gives 200 × 1.1 = 220, and with a
        // 10% discount gives 200 × 0.9 = 180. In amount mode, a discount of 15 gives 185.
        decimal f = _yuzde.IsChecked == true ? mevcut * (1 + Deger / 100) : mevcut + Deger;
        f = Hesap.FiyatYuvarla(f, _yuvarla.SelectedIndex);
        // After rounding, a negative result is clamped to 0. For example, a price of 5 with an
        // amount discount of 10 gives -5, which becomes 0.
        return f < 0 ? 0 : f;
    }

    private async Task Yenile()
    {
        if (!IsLoaded) return;
        // The request number is captured before any await, so a newer call can be detected
        // afterwards.
        int no = ++_sorgu;
        List<Urun> hedef;
        if (_kSecili.IsChecked == true) hedef = _secili;
        else if (_kListe.IsChecked == true) hedef = _listedeki;
        else if (_kGrup.IsChecked == true)
            hedef = _grup.SelectedItem is Tanim g ? await Guvenli.Getir(() => Api.Urun.Ara(new UrunFiltre { GrupId = g.Id, PasifleriDeGoster = true, Limit = 1000000 })) ?? [] : [];
        else if (_kMarka.IsChecked == true)
            hedef = _marka.SelectedItem is Tanim m ? await Guvenli.Getir(() => Api.Urun.Ara(new UrunFiltre { MarkaId = m.Id, PasifleriDeGoster = true, Limit = 1000000 })) ?? [] : [];
        else hedef = await Guvenli.Getir(() => Api.Urun.Ara(new UrunFiltre { PasifleriDeGoster = true, Limit = 1000000 })) ?? [];
        // A newer refresh started while this one was waiting, so this result is dropped to avoid
        // overwriting fresher state.
        if (no != _sorgu) return;
        _hedef = hedef;

        _onizleme.Children.Clear();
        // Zero-priced products are considered only in amount mode. Products whose computed price
        // equals the current price are left out of the preview and the count.
        List<(Urun u, decimal eski, decimal yeni)> degisen = [.. hedef
            .Where(u => Fiyat(u) > 0 || _tutar.IsChecked == true)
            .Select(u => (u, mevcut: Fiyat(u), yeni: YeniFiyat(Fiyat(u))))
            .Where(x => x.yeni != x.mevcut)];
        // Uygula stays disabled when the amount is zero or when no price would actually change.
        _uygula.IsEnabled = Deger != 0 && degisen.Count > 0;
        if (Deger == 0)
        {
            _ozet.Text = $"{hedef.Count} ürün seçildi. Uygulanacak miktarı yazın.";
            return;
        }
        // A field number above 0 means a sales price, which is the only case where the label-list
        // notice is added.
        _ozet.Text = $"{hedef.Count} üründen {degisen.Count} tanesinin fiyatı değişecek." + (Alan > 0 ? " Fiyatı değişenler etiket listesine düşer." : "");
        // At most 200 rows are drawn to keep the preview light, and a trailing line reports how
        // many more there are.
        foreach ((Urun u, decimal eski, decimal yeni) in degisen.Take(200))
        {
            DockPanel satir = new() { Margin = new Thickness(0, 3, 0, 3) };
            TextBlock fiyat = new()
            {
                Text = Metin.Para(eski) + "  →  " + Metin.Para(yeni), FontWeight = FontWeights.SemiBold,
                Foreground = yeni > eski ? (System.Windows.Media.Brush)FindResource("Tehlike") : (System.Windows.Media.Brush)FindResource("BasariKoyu")
            };
            // The price is docked right and added before the name, so the name fills the remaining
            // width and is trimmed with an ellipsis.
            DockPanel.SetDock(fiyat, Dock.Right);
            satir.Children.Add(fiyat);
            satir.Children.Add(new TextBlock { Text = u.Ad, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0), ToolTip = u.Ad });
            _onizleme.Children.Add(satir);
        }
        if (degisen.Count > 200)
            _onizleme.Children.Add(new TextBlock { Text = $"… ve {degisen.Count - 200} ürün daha", Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"), Margin = new Thickness(0, 6, 0, 0) });
    }

    private async Task Uygula()
    {
        string aksiyon = _indirim.IsChecked == true ? "indirim" : "zam";
        // The absolute value is shown because the direction is already expressed by the word zam
        // or indirim.
        string miktar = _yuzde.IsChecked == true ? "%" + Metin.Miktar(Math.Abs(Deger)) : Metin.ParaTl(Math.Abs(Deger));
        if (!Mesaj.Sor($"{_hedef.Count} ürünün {_alan.SelectedItem} değerine {miktar} {aksiyon} uygulansın mı?", "Toplu fiyat değişikliği", "Uygula", "Vazgeç", tehlikeli: false)) return;
        // The signed Deger is sent, so a discount reaches the request as a negative value.
        TopluFiyatIstek istek = new() { FiyatAlani = Alan, Yuzde = _yuzde.IsChecked == true, Deger = Deger, Yuvarlama = _yuvarla.SelectedIndex };
        // Group and brand scopes send only an id. The selected and visible-list scopes send the
        // ids in _hedef, while the all-products scope sends no ids at all. If the group scope is
        // checked with no group chosen, the chain falls through to the id list, which is then
        // empty.
        if (_kGrup.IsChecked == true && _grup.SelectedItem is Tanim g) istek.GrupId = g.Id;
        else if (_kMarka.IsChecked == true && _marka.SelectedItem is Tanim m) istek.MarkaId = m.Id;
        else if (_kTumu.IsChecked != true) istek.UrunIdler = [.. _hedef.Select(u => u.Id)];
        // An explicit but empty id list means there is nothing to change, so the method returns
        // without calling the API.
        if (istek.UrunIdler is { Count: 0 }) return;
        int sayi = 0;
        bool basarili = false;
        // If the call fails, the window stays open and no success notice is shown.
        await Guvenli.Calistir(async () => { sayi = await Api.Urun.TopluFiyatDegistir(istek); basarili = true; });
        if (!basarili) return;
        Bildirim.Basari($"{sayi} ürünün fiyatı değiştirildi");
        Tamam();
    }
}
