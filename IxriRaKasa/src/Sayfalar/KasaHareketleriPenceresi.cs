/*
 * Shows a register's movements for a date range in a grid, with a one-line summary underneath. On
 * load, the movements are fetched once and bound to the grid. The same list is then summed per
 * movement type to give the opening, incoming and outgoing totals, each formatted by Metin.ParaTl.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Sayfalar;

namespace IxriRa.Kasa.Sayfalar;

public sealed class KasaHareketleriPenceresi : SsPencere
{
    /// <summary>İş tarihi aralığındaki kasa hareketleri ve özet.</summary>
    public KasaHareketleriPenceresi(DateTime bas, DateTime son)
    {
        Title = "Kasa hareketleri";
        AltBaslik = $"{Durum.Kasa.Ad} — {bas:dd.MM.yyyy} – {son:dd.MM.yyyy}";
        Ikon = PackIconKind.BankTransfer;
        Width = 1000; Height = 640; ResizeMode = ResizeMode.CanResize;

        var dg = new DataGrid();
        Tablo.Kolon(dg, "Tarih", "Tarih", 140, "dd.MM.yyyy HH:mm");
        Tablo.Kolon(dg, "İşlem", "TurAdi", 120, dolgu: true);
        Tablo.Para(dg, "Tutar", "Tutar", 110, true);
        Tablo.Kolon(dg, "Açıklama", "Aciklama");
        Tablo.Kolon(dg, "Yapan", "KullaniciAdi", 150);

        var ozet = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0), FontSize = 13
        };
        var kok = new DockPanel { Margin = new Thickness(20) };
        // The summary is docked to the bottom and added before the grid, so the grid, as the
        // DockPanel's last child, fills the remaining space.
        DockPanel.SetDock(ozet, Dock.Bottom);
        kok.Children.Add(ozet);
        kok.Children.Add(dg);
        Content = kok;

        Loaded += async (_, _) =>
        {
            var l = await Guvenli.Getir(() => Api.Kasa.Hareketler(null, bas, son));
            // A null result leaves both the grid and the summary empty.
            if (l is null) return;
            dg.ItemsSource = l;
            ozet.Text = l.Count == 0 ? "Bu tarih aralığında kasa hareketi yok." :
                $"{l.Count} hareket   •   Açılış: {Metin.ParaTl(Topla(KasaHareketTur.Acilis, l))}   •   Giriş: {Metin.ParaTl(Topla(KasaHareketTur.Giris, l))}   •   Çıkış: {Metin.ParaTl(Topla(KasaHareketTur.Cikis, l))}";
        };
    }

    /// <summary>
    /// Adds up Tutar for the movements of one type only, and gives 0 when there are none. For
    /// example, Giris rows of 100 and 50 give 150.
    /// </summary>
    private static decimal Topla(KasaHareketTur t, List<KasaHareket> l) =>
        l.Where(h => h.Tur == t).Sum(h => h.Tutar);
}
