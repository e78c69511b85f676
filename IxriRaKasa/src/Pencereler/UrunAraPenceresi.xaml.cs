/*
 * Implements a product search dialog. Each keystroke restarts a 250 ms timer, and the search runs
 * when that timer ticks, while a group change searches at once. Ara numbers each request so that a
 * late reply to an older query is dropped. Enter, a double click or the select button store the
 * selected product in Secilen and close the window. The new-product button opens UrunPenceresi and
 * returns the product it saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Gerçek zamanlı ürün arama penceresi. Barkod veya ürün adı yazıldıkça
/// sonuçlar listelenir; ok tuşlarıyla seçip Enter'la geri döner. Seçim yapılırsa
/// <see cref="Secilen"/> dolar.
/// </summary>
public partial class UrunAraPenceresi : SsPencere
{
    /// <summary>Seçilen ürünü döndürür. "Seç" düğmesi, Enter veya listede çift tıklama → seçili ürün;
    /// vazgeçilirse null.</summary>
    public Urun? Secilen { get; private set; }

    /// <summary>
    /// Debounce timer: typing keeps restarting it, so a search runs only once the user has paused
    /// for 250 ms.
    /// </summary>
    private readonly DispatcherTimer _gecikme = new() { Interval = System.TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Sequence number of the latest Ara call, used to ignore replies that arrive after a newer
    /// search has started.
    /// </summary>
    private int _sorgu;

    public UrunAraPenceresi(string? baslangic = null)
    {
        InitializeComponent();
        yeniDugme.Visibility = Durum.Yetkili(Yetki.UrunGirisi) ? Visibility.Visible : Visibility.Collapsed;

        // Stopping first makes each pause in typing trigger one search, not one every 250 ms.
        _gecikme.Tick += async (_, _) => { _gecikme.Stop(); await Ara(); };

        Loaded += async (_, _) =>
        {
            var gruplar = await Guvenli.Getir(() => Api.Urun.Tanimlar(TanimTur.Grup)) ?? [];
            // The placeholder with Id 0 means no group filter, because Ara turns any Id not above
            // 0 into a null GrupId.
            gruplar.Insert(0, new Tanim { Id = 0, Ad = "Tüm gruplar" });
            grup.ItemsSource = gruplar;
            grup.SelectedIndex = 0;

            arama.Text = baslangic ?? ""; arama.CaretIndex = arama.Text.Length;
            arama.Focus();
            await Ara();
        };
    }

    private async Task Ara()
    {
        // Example: call A takes no=1 and call B takes no=2; when A's reply comes back, _sorgu is
        // 2, so A's results are discarded.
        var no = ++_sorgu;
        var filtre = new UrunFiltre
        {
            Arama = arama.Text, GrupId = grup.SelectedItem is Tanim t && t.Id > 0 ? t.Id : null, Limit = 300
        };
        var sonuc = await Guvenli.Getir(() => Api.Urun.Ara(filtre));
        if (no != _sorgu || sonuc == null) return;             // daha yeni bir arama başlamış

        liste.ItemsSource = sonuc;
        // The request asks for at most 300 rows, so a count of 300 means more matches may exist.
        bilgi.Text = sonuc.Count >= 300 ? "İlk 300 sonuç gösteriliyor — aramayı daraltın."
                                        : $"{sonuc.Count} ürün bulundu";
        if (sonuc.Count > 0) liste.SelectedIndex = 0;
    }

    private void Arama_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    { _gecikme.Stop(); _gecikme.Start(); }

    private async void Grup_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has loaded.
        if (IsLoaded) await Ara();
    }

    private void Arama_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Arrow keys move the list selection while focus stays in the search box. With nothing
            // selected (index -1), Down gives 0, and Clamp keeps the index within the list.
            case Key.Down or Key.Up when liste.Items.Count > 0:
                var hedef = liste.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                liste.SelectedIndex = Math.Clamp(hedef, 0, liste.Items.Count - 1);
                liste.ScrollIntoView(liste.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                e.Handled = true;
                Sec();
                break;
        }
    }

    private void Liste_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Sec();
    }

    private void Liste_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Sec();
    private void Sec_Click(object sender, System.Windows.RoutedEventArgs e) => Sec();
    private void Vazgec_Click(object sender, System.Windows.RoutedEventArgs e) => Kapat();

    private void Sec()
    {
        // With no product selected, nothing happens and the window stays open.
        if (liste.SelectedItem is not Urun u) return;
        Secilen = u;
        Tamam();
    }

    private async void Yeni_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Text made only of digits goes as the second argument, and any other text as the third.
        // An empty box also counts as all digits.
        var pencere = new UrunPenceresi(null, arama.Text.All(char.IsDigit) ? arama.Text : null,
                                        arama.Text.All(char.IsDigit) ? null : arama.Text, false);
        if (pencere.ShowDialog() != true || pencere.KaydedilenId == 0) return;
        Secilen = await Guvenli.Getir(() => Api.Urun.Getir(pencere.KaydedilenId));
        // If fetching the saved product fails, the dialog stays open.
        if (Secilen == null) return;
        Tamam();
    }
}
