/*
 * Builds a fixed-width price-check dialog entirely in code: a barcode box, a name and info line,
 * an optional product image and three price tiles. Pressing Enter in the box runs Bul. Bul first
 * resolves the text as an exact barcode and otherwise falls back to a product search limited to
 * one result. It then fills the display or shows a not-found state. The same controls are reused
 * for every lookup, so each lookup writes over the previous result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Fiyat gör penceresi — barkod okutulunca ürünün satış fiyatları, stok, raf ve KDV bilgisi gösterilir.</summary>
public sealed class FiyatGorPenceresi : SsPencere
{
    private readonly TextBox _barkod = new() { FontSize = 22 };
    private readonly TextBlock _ad = new() { FontSize = 30, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 24, 0, 6) };
    private readonly TextBlock _bilgi = new() { FontSize = 15 };
    /// <summary>
    /// Three price tiles, one per sales price; index 0 is the first price and is the emphasized
    /// tile.
    /// </summary>
    private readonly TextBlock[] _fiyat = [new(), new(), new()];
    private readonly Image _resim = new() { Height = 180, Margin = new Thickness(0, 0, 24, 0) };

    public FiyatGorPenceresi()
    {
        Title = "Fiyat gör";
        AltBaslik = "Barkodu okutun veya yazıp Enter'a basın";
        Ikon = PackIconKind.TagOutline;
        Width = 900;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        HintAssist.SetHint(_barkod, "Barkod");
        TextFieldAssist.SetHasLeadingIcon(_barkod, true);
        TextFieldAssist.SetLeadingIcon(_barkod, PackIconKind.Barcode);

        _bilgi.Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil");

        var satis = new UniformGrid { Rows = 1, Margin = new Thickness(0, 18, 0, 0) };
        string[] etiketler = ["1. Satış fiyatı", "2. Satış fiyatı", "3. Satış fiyatı"];
        for (int i = 0; i < 3; i++)
        {
            // The first price is shown at 40pt in white on the brand gradient; the second and
            // third are shown at 26pt in the normal text colour.
            _fiyat[i].FontSize = i == 0 ? 40 : 26;
            _fiyat[i].FontWeight = FontWeights.Bold;
            _fiyat[i].Foreground = i == 0 ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("Metin");
            // Only the inner sides get a 6px margin (tile 0: 0/6, tile 1: 6/6, tile 2: 6/0), so
            // adjacent tiles sit 12px apart and the outer edges stay flush.
            var kutu = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(i == 0 ? 0 : 6, 0, i == 2 ? 0 : 6, 0),
                Background = i == 0 ? (System.Windows.Media.Brush)FindResource("MarkaGradyan") : (System.Windows.Media.Brush)FindResource("YuzeyIkincil"),
            };
            var icerik = new StackPanel();
            icerik.Children.Add(new TextBlock
            {
                Text = etiketler[i],
                Foreground = i == 0 ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("MetinIkincil"),
                Opacity = 0.9,
            });
            icerik.Children.Add(_fiyat[i]);
            kutu.Child = icerik;
            satis.Children.Add(kutu);
        }

        var ornek = new DockPanel();
        DockPanel.SetDock(_resim, Dock.Left);
        ornek.Children.Add(_resim);
        ornek.Children.Add(new StackPanel { Children = { _ad, _bilgi } });

        var govde = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        govde.Children.Add(_barkod);
        govde.Children.Add(ornek);
        govde.Children.Add(satis);
        Content = govde;

        // Enter is the trigger for both typed input and barcode scanners that end the scan with
        // Enter.
        _barkod.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Bul(); };
        // Focuses the box on open so scanned input lands in it without a click.
        Loaded += (_, _) => _barkod.Focus();
    }

    private async Task Bul()
    {
        string kodu = _barkod.Text.Trim();
        // Selects the text after reading it so the next scan or keystroke replaces the old code
        // instead of appending to it.
        _barkod.SelectAll();
        // Blank or whitespace-only input does nothing and keeps the previous result on screen.
        if (kodu.Length == 0)
        {
            return;
        }
        // Tries an exact barcode match first; a null result falls through to the name/code search
        // below.
        BarkodSonuc? s = await Guvenli.Getir(() => Api.Urun.BarkodCoz(kodu));
        if (s == null)
        {
            // barkod tam eşleşmese ad/kodda da ara
            List<Urun>? bulundu = await Guvenli.Getir(() => Api.Urun.Ara(new UrunFiltre { Arama = kodu, Limit = 1 }));
            // Matches only a non-null list with at least one item.
            if (bulundu is { Count: > 0 })
            {
                // Wraps the first search hit in a BarkodSonuc that carries only the product, so
                // the display code below handles both paths the same way.
                s = new BarkodSonuc { Urun = bulundu[0] };
            }
        }
        // Not found: plays the error sound, echoes the searched code, replaces all three prices
        // with dashes and clears the image.
        if (s == null)
        {
            Ses.HataSesi();
            _ad.Text = "Ürün bulunamadı";
            _bilgi.Text = kodu;
            foreach (TextBlock t in _fiyat)
            {
                t.Text = "—";
            }
            _resim.Source = null;
            return;
        }
        Ses.Bip();
        Urun u = s.Urun;
        _ad.Text = u.Ad;
        _bilgi.Text = $"Barkod: {u.Barkod}   •   Stok: {Metin.Miktar(u.Stok)} {u.BirimAdi}   •   Raf: {u.RafNo ?? "—"}   •   KDV %{Metin.Miktar(u.KdvOrani)}";
        _fiyat[0].Text = Metin.ParaTl(u.SatisFiyati1);
        // The second and third prices show a dash when they are zero or less; the first price is
        // always formatted, even when it is zero.
        _fiyat[1].Text = u.SatisFiyati2 > 0 ? Metin.ParaTl(u.SatisFiyati2) : "—";
        _fiyat[2].Text = u.SatisFiyati3 > 0 ? Metin.ParaTl(u.SatisFiyati3) : "—";
        // The image is requested only when the product reports having one, and only after the text
        // fields are already filled.
        _resim.Source = u.ResimVar ? await Resimler.Urun(u.Id) : null;
        // Collapses the image when there is none so it takes no space and the name column starts
        // at the left edge.
        _resim.Visibility = _resim.Source == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
