/*
 * A resizable dialog that lists the action log in a grid with date, user, register, action and
 * detail columns, filled once when the window finishes loading.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

public sealed class IslemGunluguPenceresi : SsPencere
{
    public IslemGunluguPenceresi()
    {
        Title = "İşlem günlüğü";
        AltBaslik = "Son 30 gün — kim, ne zaman, ne yaptı";
        Ikon = PackIconKind.History;
        Width = 1100; Height = 680; ResizeMode = ResizeMode.CanResize;
        var dg = new DataGrid { Margin = new Thickness(20) };
        Tablo.Kolon(dg, "Tarih", "Tarih", 140, "dd.MM.yyyy HH:mm:ss");
        Tablo.Kolon(dg, "Kullanıcı", "KullaniciAdi", 150);
        Tablo.Kolon(dg, "Kasa", "KasaAdi", 110);
        Tablo.Kolon(dg, "İşlem", "Islem", 200, dolgu: true);
        Tablo.Kolon(dg, "Detay", "Detay");
        Content = dg;
        // The range runs from the start of the day 30 days back up to midnight after today, so
        // today's entries are included. The result of Guvenli.Getir is bound directly to the grid.
        Loaded += async (_, _) =>
            dg.ItemsSource = await Guvenli.Getir(() =>
                Api.Kullanici.Loglar(DateTime.Today.AddDays(-30), DateTime.Today.AddDays(1), null));
    }
}
