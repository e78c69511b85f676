/*
 * Shows this till's recent receipts in a grid beside a print preview of the selected one, with
 * buttons to reprint or cancel it. When the window loads, Yukle fills the grid from
 * Api.Satis.SonFisler(100). Each selection change and each reprint fetches the full receipt
 * through Detay. Cancelling needs a permission confirmation and a non-blank reason, then calls the
 * API and reloads the list. API calls run inside Guvenli.Calistir or Guvenli.Getir.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Yazdirma;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Kasada kesilen son fişler — sırasında kapanan fişin yeniden yazdırılması ve
/// gerekirse iptali için. İptal, stokları ve müşteri hesabını geri alır.
/// </summary>
public sealed class SonFislerPenceresi : SsPencere
{
    private readonly DataGrid _liste = new() { SelectionMode = DataGridSelectionMode.Single };
    private readonly ScrollViewer _onizleme = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White };

    public SonFislerPenceresi()
    {
        Title = "Son fişler";
        AltBaslik = "Bu kasada kesilen son 100 fiş";
        Ikon = PackIconKind.History;
        Width = 1120;
        Height = 700;
        ResizeMode = ResizeMode.CanResize;

        Sutun("Fiş No", nameof(SatisOzet.FisNo), 100);
        Sutun("Tarih", nameof(SatisOzet.Tarih), 130, "dd.MM HH:mm:ss");
        Sutun("Tür", nameof(SatisOzet.TurAdi), 60);
        // A width of 0 makes Sutun give this column a star width, so the customer name takes
        // whatever horizontal space the fixed columns leave.
        Sutun("Müşteri", nameof(SatisOzet.CariAdi), 0);
        Sutun("Ödeme", nameof(SatisOzet.OdemeAdi), 100);
        Sutun("Durum", nameof(SatisOzet.DurumAdi), 70);
        // The "N2" format also makes Sutun apply the SagKalinHucre cell style.
        Sutun("Toplam", nameof(SatisOzet.Toplam), 100, "N2");

        var yazdir = new IkonButon { Metin = "Yeniden yazdır", Ikon = PackIconKind.Printer, Margin = new Thickness(0, 0, 8, 0) };
        var iptal = new IkonButon { Metin = "Fişi iptal et", Ikon = PackIconKind.CancelCircleOutline, Style = (Style)FindResource("BtnTehlikeAcik") };
        yazdir.Click += async (_, _) => await Guvenli.Calistir(async () =>
        {
            SatisDetay? d = await Detay();
            if (d is not null) await FisYazdirici.Yazdir(d, false);
        });
        iptal.Click += async (_, _) =>
        {
            // Stops silently when no row is selected or when Onay.Al, given the FisIptal
            // permission and the receipt total, is not confirmed.
            if (_liste.SelectedItem is not SatisOzet s
                || !Onay.Al(Yetki.FisIptal, "Fiş iptali", "Fiş " + s.FisNo, s.Toplam)) return;
            string? neden = Girdi.Yazi("Fiş iptali", "İptal nedeni", null,
                $"{s.FisNo} — {s.Toplam:N2} ₺. Stoklar ve müşteri hesabı geri alınır.");
            // A null, empty or blank reason aborts before anything is sent to the API.
            if (string.IsNullOrWhiteSpace(neden)) return;
            await Guvenli.Calistir(async () =>
            {
                await Api.Satis.Iptal(s.Id, neden);
                Bildirim.Basari("Fiş iptal edildi");
                // Reloads the list so the cancelled receipt shows its new status.
                await Yukle();
            });
        };

        var solPanel = new DockPanel();
        var alt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        alt.Children.Add(yazdir);
        alt.Children.Add(iptal);
        // The button row is docked at the bottom and added first, so _liste, added last, fills the
        // rest of the panel.
        DockPanel.SetDock(alt, Dock.Bottom);
        solPanel.Children.Add(alt);
        solPanel.Children.Add(_liste);

        var g = new Grid { Margin = new Thickness(20) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // The grid has three columns: the list gets the star column, then a 16-pixel gap, then a
        // 340-pixel preview.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        g.Children.Add(solPanel);
        var cerceve = new Border
        {
            BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = _onizleme, Padding = new Thickness(12),
        };
        Grid.SetColumn(cerceve, 2);
        g.Children.Add(cerceve);

        Content = g;

        _liste.SelectionChanged += async (_, _) =>
        {
            SatisDetay? d = await Detay();
            // With no selection Detay returns null, which clears the preview.
            _onizleme.Content = d is null ? null : FisYazdirici.Onizleme(d);
        };

        // The first load waits until the window is loaded.
        Loaded += async (_, _) => await Yukle();
    }

    private async Task Yukle()
    {
        _liste.ItemsSource = await Guvenli.Getir(() => Api.Satis.SonFisler(100));
    }

    private async Task<SatisDetay?> Detay()
    {
        if (_liste.SelectedItem is not SatisOzet s) return null;
        // The full receipt is fetched by Id through Cevrimdisi.SatisGetir, not taken from the
        // summary row.
        return await Guvenli.Getir(() => Cevrimdisi.SatisGetir(s.Id));
    }

    private void Sutun(string b, string yol, double w, string? fmt = null)
    {
        _liste.Columns.Add(new DataGridTextColumn
        {
            Header = b, Binding = new Binding(yol) { StringFormat = fmt },
            Width = w <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(w),
            ElementStyle = fmt == "N2" ? (Style)FindResource("SagKalinHucre") : null,
        });
    }
}
