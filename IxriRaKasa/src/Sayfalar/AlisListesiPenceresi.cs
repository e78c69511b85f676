/*
 * Shows a window listing recent stock-entry documents, with a grid for the lines of the selected
 * document and a delete button. Loading the window calls Yenile to fill the top grid. Selecting a
 * row fetches that document's lines into the lower grid. Deleting asks for confirmation, calls the
 * delete API and then runs Yenile again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Son 90 günün ürün giriş belgelerini listeler; belge silme stok miktarlarını geri alır.
/// Sil düğmesi yalnız yetkili kullanıcıya görünür.</summary>
public sealed class AlisListesiPenceresi : SsPencere
{
    public AlisListesiPenceresi()
    {
        Title = "Ürün giriş belgeleri"; AltBaslik = "Son 90 gün"; Ikon = MaterialDesignThemes.Wpf.PackIconKind.Truck;
        Width = 1100; Height = 680; ResizeMode = ResizeMode.CanResize;

        var dg = new DataGrid();
        Tablo.Kolon(dg, "Tarih", "Tarih", 130, "dd.MM.yyyy HH:mm");
        Tablo.Kolon(dg, "Belge no", "BelgeNo", 120, kaydirma: true);
        Tablo.Kolon(dg, "Tür", "TurAdi", 60);
        Tablo.Kolon(dg, "Tedarikçi", "TedarikciAdi");
        Tablo.Kolon(dg, "Ödeme", "OdemeAdi", 140);
        Tablo.Kolon(dg, "Kalem", "SatirSayisi", 60, null, kaydirma: false, hiza: Tablo.Hiza.Orta);
        Tablo.Para(dg, "KDV", "KdvToplam");
        Tablo.Para(dg, "Toplam", "Toplam", 110, kalin: true);
        Tablo.Kolon(dg, "Kullanıcı", "KullaniciAdi", 130);

        var detay = new DataGrid();
        Tablo.Kolon(detay, "Barkod", "Barkod", 130);
        Tablo.Kolon(detay, "Ürün", "UrunAdi");
        Tablo.Kolon(detay, "Miktar", "Miktar", 80, "#,0.###", hiza: Tablo.Hiza.Sag);
        Tablo.Para(detay, "Fiyat", "BirimFiyat");
        Tablo.Para(detay, "Tutar", "Tutar", 100, kalin: true);

        // Runs whenever the selection changes, including when Yenile replaces the list and the
        // selection clears. No selection, or a null result from the fetch, empties the detail
        // grid.
        dg.SelectionChanged += async (_, _) => detay.ItemsSource = (dg.SelectedItem as AlisOzet) is { } ozet
            ? await Guvenli.Getir(() => Api.Alis.Getir(ozet.Id)) is { } d ? d.Satirlar : null
            : null;

        var sil = new IkonButon { Metin = "Belgeyi sil", Ikon = MaterialDesignThemes.Wpf.PackIconKind.Delete,
            Style = (Style)FindResource("BtnTehlikeAcik"), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0), Visibility = Durum.Yetkili(Yetki.Yonetici) ? Visibility.Visible : Visibility.Collapsed };
        sil.Click += async (_, _) =>
        {
            // The selected summary is captured in o here, so the later awaits use the same
            // document even if the selection changes meanwhile.
            if (dg.SelectedItem is not AlisOzet o || !Mesaj.Sor($"{o.BelgeNo} silinsin mi? Stok miktarları geri alınır.",
                    "Belge sil", "Sil", "Vazgeç", true)) { return; }
            // Yenile starts only after Sil completes, so the reloaded list no longer contains the
            // deleted document.
            await Guvenli.Calistir(async () => { await Api.Alis.Sil(o.Id); await Yenile(); });
        };

        var izgara = new Grid { Margin = new Thickness(20) };
        // Row 0 uses the default star height and takes the remaining space, the detail grid is
        // fixed at 220 and the button row sizes to its content.
        izgara.RowDefinitions.Add(new RowDefinition());
        izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        izgara.Children.Add(dg);
        detay.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(detay, 1); izgara.Children.Add(detay);
        Grid.SetRow(sil, 2); izgara.Children.Add(sil);
        Content = izgara;
        Loaded += async (_, _) => await Yenile();

        // As a local function, Yenile can be called by the handlers above. DateTime.Today is
        // midnight, so the filter starts at the beginning of the day 90 days back.
        async Task Yenile() => dg.ItemsSource = await Guvenli.Getir(() => Api.Alis.Liste(
            new AlisFiltre { Baslangic = DateTime.Today.AddDays(-90) }));
    }
}
