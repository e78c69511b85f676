/*
 * Builds a 34-pixel status strip with a top border that shows a row of text items, each optionally
 * preceded by an icon. Its colours come from BugunPaneli lookups. Also declares two records: one
 * describing a tile with its group, title, icon, colour and action, and one bundling six actions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sayfalar;
internal sealed class DurumCubugu : Border
{
    private readonly StackPanel _parcalar;
    public DurumCubugu()
    {
        _parcalar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Height = 34;
        Background = BugunPaneli.K("Yuzey");
        BorderBrush = BugunPaneli.K("Kenar");
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(20, 0, 20, 0);
        Child = _parcalar;
    }
    public void Goster(IEnumerable<DurumParcasi> parcalar)
    {
        // Clearing first makes each call replace the whole row instead of appending to it.
        _parcalar.Children.Clear();
        System.Windows.Media.Brush varsayilan = BugunPaneli.Firca("#64748B");
        foreach (DurumParcasi p in parcalar)
        {
            // A divider goes only before the second and later items, so three items give two
            // dividers and empty input leaves the strip blank.
            if (_parcalar.Children.Count > 0)
                _parcalar.Children.Add(new Border { Width = 1, Height = 16, Background = BugunPaneli.K("KenarKoyu"), Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
            StackPanel kap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (p.Ikon is { } k)
                kap.Children.Add(new PackIcon { Kind = k, Width = 17, Height = 17, Foreground = p.Renk != null ? BugunPaneli.K(p.Renk) : varsayilan, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            kap.Children.Add(new TextBlock { Text = p.Metin, FontSize = 13.5, Foreground = BugunPaneli.K("MetinIkincil"), VerticalAlignment = VerticalAlignment.Center });
            _parcalar.Children.Add(kap);
        }
    }
}
public sealed record KutucukTanimi(string Grup, string Baslik, PackIconKind Ikon, string Renk, System.Action Eylem, Yetki Yetki = Yetki.Yok, bool Genis = false, string Kisayol = null, string CanliAnahtar = null, bool Gizli = false);
public sealed record AnaMenuEylemleri(System.Action KritikStok, System.Action Guncelleme, System.Action Veresiye, System.Action Lisans, System.Action Destek, System.Action Yedek);
