/*
 * Builds a resizable window that lists one product's stock movements in a grid of eight bound
 * columns. The constructor defines the columns through a local helper, then on Loaded fetches the
 * product for the subtitle and its movement rows through Guvenli.Getir.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxriRa.Kasa.Altyapi;
using static IxriRa.Kasa.Altyapi.Api;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Bir ürünün stok hareket kayitlari - gecmis surec.</summary>
public sealed class UrunDetayPenceresi : SsPencere
{
    public UrunDetayPenceresi(int urunId)
    {
        this.Title = "Stok hareketleri";
        this.Ikon = MaterialDesignThemes.Wpf.PackIconKind.TimelineText;
        this.Width = 980; this.Height = 600;
        this.ResizeMode = ResizeMode.CanResize;
        var dg = new DataGrid { Margin = new Thickness(20) };
        dg.Columns.Add(Ko("Tarih", "Tarih", 140, "dd.MM.yyyy HH:mm"));
        dg.Columns.Add(Ko("İşlem", "TurAdi", 120));
        dg.Columns.Add(Ko("Belge", "BelgeNo", 110));
        dg.Columns.Add(Ko("Miktar", "Miktar", 90, "#,0.###;-#,0.###", true));
        dg.Columns.Add(Ko("Fiyat", "BirimFiyat", 90, "N2", true));
        dg.Columns.Add(Ko("Stok", "StokSonrasi", 90, "#,0.###", true));
        // A width of 0 makes Ko give this column star sizing, so it takes the remaining space.
        dg.Columns.Add(Ko("Açıklama", "Aciklama", 0));
        dg.Columns.Add(Ko("Kullanıcı", "KullaniciAdi", 130));
        this.Content = dg;

        DataGridTextColumn Ko(string b, string yol, double w, string? fmt = null, bool sag = false)
        {
            var c = new DataGridTextColumn { Header = b, Binding = new Binding(yol) { StringFormat = fmt },
                Width = w <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(w) };
            // FindResource throws if no "SagHucre" style is reachable from this window.
            if (sag) c.ElementStyle = (Style)FindResource("SagHucre");
            return c;
        }

        this.Loaded += async (_, __) =>
        {
            var u = await Guvenli.Getir(() => Urun.Getir(urunId));
            // The subtitle is set only when the product lookup returned a value.
            if (u is not null) this.AltBaslik = $"{u.Ad} — mevcut stok {Metin.Miktar(u.Stok)}";
            // The range runs from 90 days before today's midnight to tomorrow's midnight, so
            // today's movements are included.
            dg.ItemsSource = await Guvenli.Getir(() => Urun.Hareketler(urunId, DateTime.Today.AddDays(-90), DateTime.Today.AddDays(1)));
        };
    }
}
