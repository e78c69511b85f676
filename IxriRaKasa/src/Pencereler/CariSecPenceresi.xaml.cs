/*
 * Lets the user pick a customer or supplier from a searchable list, or create one on the spot.
 * Typing restarts a 250 ms timer, and each tick runs Ara, which loads the list filtered by type
 * and search text. Arrow keys in the search box move the list selection. Enter, a double-click or
 * the select button stores the chosen row in Secilen and closes the window. The new-record button
 * opens CariPenceresi with the typed text and returns the record it saved.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Müşteri / tedarikçi seç penceresi: arama, liste ve yeni kayıt.</summary>
public partial class CariSecPenceresi : SsPencere
{
    private readonly CariTur _tur;
    private readonly DispatcherTimer _gecikme = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Numbers each search so that only the latest one updates the list.
    /// </summary>
    private int _sorgu;

    /// <summary>Seçilen kayıt (null = vazgeçildi).</summary>
    public Cari? Secilen { get; private set; }

    public CariSecPenceresi(CariTur tur = CariTur.Musteri)
    {
        InitializeComponent();
        _tur = tur;
        if (tur == CariTur.Tedarikci)
        {
            Title = "Tedarikçi seç";
            yeniDugme.Metin = "Yeni tedarikçi";
        }
        // Yeni kayıt butonu sadece ilgili cari ekleme yetkisi varsa gösterilir.
        yeniDugme.Visibility = Durum.Yetkili(tur == CariTur.Musteri ? Yetki.Musteriler : Yetki.Tedarikciler)
            ? Visibility.Visible : Visibility.Collapsed;

        // Stopping first makes the timer fire once per typing pause.
        _gecikme.Tick += async (_, _) => { _gecikme.Stop(); await Ara(); };
        Loaded += async (_, _) =>
        {
            arama.Focus();
            await Ara();
        };
    }

    private async Task Ara()
    {
        var no = ++_sorgu;
        var veri = await Guvenli.Getir(() => Api.Cari.Liste(new CariFiltre { Tur = _tur, Arama = arama.Text }));
        // If search 1 finishes after search 2 has started, its number 1 no longer equals 2 and the
        // result is dropped.
        if (no != _sorgu || veri == null) return; // daha yenisi var
        liste.ItemsSource = veri;
        // The first row is preselected so Enter picks it at once.
        if (veri.Count > 0) liste.SelectedIndex = 0;
    }

    private void Arama_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _gecikme.Stop();
        _gecikme.Start();
    }

    private void Arama_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Down || e.Key == Key.Up) && liste.Items.Count > 0)
        {
            // Up at index 0 stays at 0, and Down from index -1 (no selection) goes to 0.
            liste.SelectedIndex = Math.Clamp(
                liste.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, liste.Items.Count - 1);
            liste.ScrollIntoView(liste.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Sec();
        }
    }

    private void Liste_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Sec();
    }

    private void Liste_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Sec();

    private void Sec_Click(object sender, RoutedEventArgs e) => Sec();

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat();

    private void Sec()
    {
        // With no row selected, the window stays open.
        if (liste.SelectedItem is not Cari c) return;
        Secilen = c;
        Tamam();
    }

    private async void Yeni_Click(object sender, RoutedEventArgs e)
    {
        var p = new CariPenceresi(_tur, null, adOnerisi: arama.Text);
        if (p.ShowDialog() != true) return;
        // Only the new id is exposed by the child window, so the record is fetched again; if that
        // fetch yields null, this window stays open.
        Secilen = await Guvenli.Getir(() => Api.Cari.Getir(p.KaydedilenId));
        if (Secilen != null) Tamam();
    }
}
