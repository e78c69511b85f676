/*
 * Builds the WPF element tree for the customer display from a design (MusteriEkraniTasarimi) and
 * the current sale data (MusteriEkraniVerisi). Ciz makes one YuzdePanel and, for each field of the
 * design, asks Oge for a bordered box. Advert, basket list and logo fields get their own elements.
 * Every other field gets text from Deger, combined with the field's own Metin as a label. Font
 * sizes and list rows are computed in SizeChanged handlers, so they take effect only once layout
 * gives each box a size. With tasarim set, empty fields show "[label]" placeholders and advert
 * rotation is not started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Ekran;

public static class MusteriEkraniCizici
{
    /// <summary>
    /// Labels each field kind for the designer; kinds not listed fall back to the enum name. Oge
    /// also uses these labels for design-mode placeholders.
    /// </summary>
    public static string Ad(MusteriAlanTuru t) => t switch
    {
        MusteriAlanTuru.Baslik => "Başlık (firma adı)",
        MusteriAlanTuru.Barkod => "Ürün barkodu",
        MusteriAlanTuru.UrunAdi => "Ürün adı",
        MusteriAlanTuru.Fiyat => "Fiyat (1. fiyat)",
        MusteriAlanTuru.Fiyat2 => "2. fiyat (K. kartı)",
        MusteriAlanTuru.Miktar => "Miktar",
        MusteriAlanTuru.SatirTutari => "Satır tutarı",
        MusteriAlanTuru.Toplam => "Sepet toplamı",
        MusteriAlanTuru.ToplamAdet => "Toplam adet",
        MusteriAlanTuru.Indirim => "İndirim",
        MusteriAlanTuru.Stok => "Stok miktarı",
        MusteriAlanTuru.Aciklama => "Ürün açıklaması",
        MusteriAlanTuru.Mesaj => "Mesaj",
        MusteriAlanTuru.Reklam => "Reklam / ürün resmi",
        MusteriAlanTuru.Altbilgi => "Alt bilgi (firma)",
        MusteriAlanTuru.Saat => "Saat",
        MusteriAlanTuru.SabitMetin => "Serbest yazı",
        MusteriAlanTuru.Logo => "Logo",
        MusteriAlanTuru.IndirimOrani => "İndirim oranı (%)",
        MusteriAlanTuru.SepetListesi => "Sepet listesi (ürünler)",
        _ => t.ToString()
    };

    /// <summary>
    /// A null amount stays null, so the caller can fall back to a label or a placeholder instead of
    /// showing "0".
    /// </summary>
    internal static string? ParaVeyaBos(decimal? d) => d is { } x ? Metin.Para(x) : null;

    /// <summary>
    /// DownOnly lets the content shrink to fit the box but never grow past its natural size.
    /// </summary>
    internal static FrameworkElement SigdirKucult(UIElement ic, HorizontalAlignment h)
        => new Viewbox { StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = h, VerticalAlignment = VerticalAlignment.Center, Child = ic };

    public static Brush Firca(string? r, Brush varsayilan)
    {
        // A blank or unparsable colour string, or any exception from the conversion, yields the
        // given default brush instead of an error.
        try { return string.IsNullOrWhiteSpace(r) ? varsayilan : new SolidColorBrush((Color)ColorConverter.ConvertFromString(r)!); }
        catch { return varsayilan; }
    }

    /// <summary>
    /// Tuvali çizer: YuzdePanel kardeşlerine (alanlara) oran düzeni atar.
    /// `harita` verilirse her alanın üreteilen FrameworkElement'i oraya YAZILIR
    /// (vurgulama/seçme için).
    /// </summary>
    public static YuzdePanel Ciz(MusteriEkraniTasarimi t, MusteriEkraniVerisi v, bool tasarim,
        Dictionary<MusteriEkraniAlani, FrameworkElement>? harita = null)
    {
        // ClipToBounds cuts off any field whose rectangle reaches past the canvas edge; the
        // background falls back to white.
        var panel = new YuzdePanel { Background = Firca(t.ArkaPlan, Brushes.White), ClipToBounds = true };
        // Fields are added in list order, so with equal Z-index a later field is drawn over an
        // earlier one that overlaps it.
        foreach (var a in t.Alanlar)
        {
            var ge = Oge(a, t, v, tasarim);
            YuzdePanel.SetAlan(ge, new Rect(a.X, a.Y, a.G, a.H));
            panel.Children.Add(ge);
            // The dictionary is keyed by the field instance; drawing again into the same
            // dictionary overwrites earlier entries.
            if (harita != null) harita[a] = ge;
        }
        return panel;
    }

    /// <summary>
    /// Returns the value text for a field, or null when there is none. Null lets Oge show the label
    /// alone, or, for Baslik and Altbilgi, the field's own Metin.
    /// </summary>
    private static string? Deger(MusteriEkraniAlani a, MusteriEkraniVerisi v, bool tasarim)
    {
        var fa = Altyapi.Durum.Ayarlar.Firma;
        // Example for Fiyat2: with Fiyat2 0 and Fiyat 12.5 the result is "—"; with both null it is
        // null. For IndirimOrani, a null rate with a known Fiyat gives 0 formatted by Metin.Para.
        // Saat is read once when the element is built and is not refreshed here.
        return a.Tur switch
        {
            // Metin boşsa firma adı; doluysa alanın kendi metni gösterilir.
            MusteriAlanTuru.Baslik => string.IsNullOrWhiteSpace(a.Metin) ? Altyapi.Durum.FirmaAdi : null,
            MusteriAlanTuru.Barkod => v.Barkod,
            MusteriAlanTuru.UrunAdi => v.UrunAdi ?? Altyapi.Durum.Yerel.MusteriEkraniMesaji ?? "Hoş geldiniz",
            MusteriAlanTuru.Fiyat => ParaVeyaBos(v.Fiyat),
            // 2. fiyat yoksa (fiyat biliniyorsa) → "—"
            MusteriAlanTuru.Fiyat2 => (v.Fiyat2 ?? 0) > 0 ? ParaVeyaBos(v.Fiyat2) : (v.Fiyat is null ? null : "—"),
            MusteriAlanTuru.Miktar => v.Miktar is { } q ? (Metin.Miktar(q) + " " + v.Birim).Trim() : null,
            MusteriAlanTuru.SatirTutari => ParaVeyaBos(v.SatirTutari),
            MusteriAlanTuru.Toplam => Metin.ParaTl(v.Toplam),
            MusteriAlanTuru.ToplamAdet => Metin.Miktar(v.ToplamAdet),
            MusteriAlanTuru.Indirim => v.Indirim > 0 ? Metin.ParaTl(v.Indirim) : "—",
            MusteriAlanTuru.Stok => v.Stok is { } st ? Metin.Para(st) + " " + (v.Birim ?? "ADET") : null,
            // genel indirim oranı (%)
            MusteriAlanTuru.IndirimOrani => v.IndirimOrani is { } oran ? Metin.Para(oran) : (v.Fiyat is null ? null : Metin.Para(0m)),
            MusteriAlanTuru.Aciklama => v.Mesaj ?? (string.IsNullOrWhiteSpace(v.Aciklama) ? Altyapi.Durum.Yerel.MusteriEkraniMesaji : v.Aciklama),
            MusteriAlanTuru.Mesaj => v.Mesaj ?? Altyapi.Durum.Yerel.MusteriEkraniMesaji,
            // Metin DOLUYSA o yazı gösterilir; BOŞSA "ad | telefon | web" birleşimi.
            MusteriAlanTuru.Altbilgi => string.IsNullOrWhiteSpace(a.Metin)
                ? string.Join("   |   ", new[] { Altyapi.Durum.FirmaAdi, fa.Telefon, fa.Web }
                    .Where(x => !string.IsNullOrWhiteSpace(x)))
                : null,
            MusteriAlanTuru.Saat => DateTime.Now.ToString("HH:mm"),
            _ => null
        };
    }

    /// <summary>
    /// Alan içeriğini üretir: Reklam, sepet listesi ve logo kendi öğeleriyle;
    /// diğer alanlar yazı olarak ("Metin  Değer" biçimi) kutuya sığdırılır.
    /// </summary>
    private static FrameworkElement Oge(MusteriEkraniAlani a, MusteriEkraniTasarimi t, MusteriEkraniVerisi v, bool tasarim)
    {
        // The text colour defaults to black; the font family comes straight from the field's
        // YaziTipi.
        var renk = Firca(a.Renk, Brushes.Black);
        var font = new FontFamily(a.YaziTipi);

        // İçerik sığdırıcı (Viewbox): yalnızca küçülterek kutuya sığdırır.
        static FrameworkElement Sigdir(UIElement ic, HorizontalAlignment r)
            => new Viewbox { StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = r, VerticalAlignment = VerticalAlignment.Center, Child = ic };

        // The default background is transparent; the 1 px border is translucent white.
        var kutu = new Border { Background = Firca(a.Zemin, Brushes.Transparent), BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), BorderThickness = new Thickness(1), ClipToBounds = true };
        // Reklam alanı: ürün resmi ya da dönen reklam resimleri.
        if (a.Tur == MusteriAlanTuru.Reklam)
        {
            // Adverts return before the text-sizing code, so no SizeChanged scaling or padding
            // applies to them.
            kutu.Child = Reklam(t, v, tasarim, renk);
            return kutu;
        }

        // Sepet listesi ve logo özel öğelerdir; diğerleri metinsel
        if (a.Tur == MusteriAlanTuru.SepetListesi) { kutu.Child = SepetListesi(a, v, renk); return kutu; }

        if (a.Tur == MusteriAlanTuru.Logo)
        {
            // With no logo, or when Altyapi.Resimler.Coz returns nothing, Bilgi shows "LOGO" only
            // in design mode and leaves the box blank on the live screen.
            kutu.Child = Altyapi.Durum.Logo is { } logo && Altyapi.Resimler.Coz(logo, 600) is { } img
                ? new System.Windows.Controls.Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(6) }
                : Bilgi("LOGO", renk, tasarim);
            return kutu;
        }
        var deger = Deger(a, v, tasarim);
        var etiket = a.Metin;
        // firma adı/serbest yazı/alt bilgi etiketsiz, kendi metinleriyle gösterilir.
        if (a.Tur is MusteriAlanTuru.Baslik or MusteriAlanTuru.SabitMetin or MusteriAlanTuru.Altbilgi)
        {
            // For these three kinds a null value falls back to the field's own text, and the
            // cleared label forces the single-text layout below.
            deger ??= a.Metin;
            etiket = null;
        }
        // Example: a Barkod field with no barcode and no Metin shows "[Ürün barkodu]" while
        // designing.
        if (tasarim && string.IsNullOrWhiteSpace(deger) && string.IsNullOrWhiteSpace(etiket))
            deger = $"[{Ad(a.Tur)}]";

        var yazilar = new List<TextBlock>();
        // Each TextBlock made here is also added to yazilar so the SizeChanged handler can size
        // them all together.
        TextBlock Yazi(string s) => new()
        {
            Text = s, Foreground = renk, FontFamily = font,
            FontWeight = a.Kalin ? FontWeights.Bold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.None
        };

        FrameworkElement ic;
        // Three layouts follow. With Hiza 1, label and value form one centred string. With any
        // other Hiza, the label sits left and the value right. When there is no label or no value,
        // a single text is aligned by Hiza, where only 0 and 2 leave the centre.
        if (!string.IsNullOrWhiteSpace(etiket) && deger != null && a.Hiza == 1)
        {
            // Ortalı alan: "Metin  Değer" merkezde (2 boyut ayarı gerektirmez)
            var t1 = Yazi(etiket + "  " + deger);
            yazilar.Add(t1);
            ic = Sigdir(t1, HorizontalAlignment.Center);
        }
        else if (!string.IsNullOrWhiteSpace(etiket) && deger != null)
        {
            var solT = Yazi(etiket); var sagT = Yazi(deger);
            yazilar.Add(solT); yazilar.Add(sagT);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The Auto column takes the label's width, and the star column gives the value all
            // remaining space, with a 16 px gap before it.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(Sigdir(solT, HorizontalAlignment.Left));
            var sag = Sigdir(sagT, HorizontalAlignment.Right);
            sag.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(sag, 1);
            g.Children.Add(sag);
            ic = g;
        }
        else
        {
            // When only a label exists, it is shown alone; when neither exists, an empty TextBlock
            // keeps the box layout.
            var t1 = Yazi(deger ?? etiket ?? "");
            yazilar.Add(t1);
            ic = Sigdir(t1, a.Hiza == 0 ? HorizontalAlignment.Left : (a.Hiza == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Center));
        }
        // Placeholder text in brackets is drawn at half opacity so it reads as a hint, not as
        // data.
        if (tasarim && deger != null && deger.StartsWith('['))
            foreach (var y in yazilar) y.Opacity = 0.5;

        // Yazı boyutu ve kenar boşluğu kutu yüksekliğine göre ölçeklenir.
        kutu.Padding = new Thickness(14, 0, 14, 0);
        kutu.Child = ic;
        // Example: a box 80 high with YaziOrani 0.5 gets font size 80 × 0.5 × 0.75 = 30 and side
        // padding max(6, 12) = 12. Until the first resize, the text keeps WPF's default size and
        // the fixed 14 padding.
        kutu.SizeChanged += (_, e) =>
        {
            var s = Math.Max(6d, e.NewSize.Height * Math.Clamp(a.YaziOrani, 0.15, 0.95) * 0.75);
            foreach (var y in yazilar) y.FontSize = s;
            kutu.Padding = new Thickness(Math.Max(6, e.NewSize.Height * 0.15), 0, Math.Max(6, e.NewSize.Height * 0.15), 0);
        };
        return kutu;
    }

    /// <summary>
    /// Çok satırlı sepet listesi — sığan kadar satır (yazı boyutundan
    /// türetilir); fazlası başlıkta "+N ürün" olarak belirtilir.
    /// </summary>
    private static FrameworkElement SepetListesi(MusteriEkraniAlani a, MusteriEkraniVerisi v, Brush renk)
    {
        var g = new Grid();
        var aile = new FontFamily(a.YaziTipi);
        // A translucent yellow marks the most recent item, and a faint dark fill makes every other
        // row a zebra stripe.
        var vurgu = new SolidColorBrush(Color.FromArgb(70, 250, 204, 21));
        var zebra = new SolidColorBrush(Color.FromArgb(18, 0, 0, 0));
        // The cell margin scales with the font (0.4 × font on each side), and the Viewbox keeps
        // long names inside their column.
        void Hucre(int satir, int sutun, string metin, bool kalin, HorizontalAlignment h, double opaklik, ref double font)
        {
            var tb = new TextBlock
            {
                Text = metin, FontSize = font, FontFamily = aile, Foreground = renk,
                FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                Opacity = opaklik
            };
            // hücre yazısı yalnızca küçülerek hücreye sığdırılır.
            var hucre = new Viewbox { StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = h, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(font * 0.4, 0, font * 0.4, 0), Child = tb };
            Grid.SetRow(hucre, satir); Grid.SetColumn(hucre, sutun);
            g.Children.Add(hucre);
        }
        g.SizeChanged += (_, e) =>
        {
            // The whole grid is rebuilt on every resize; below 20 px high or 40 px wide it stays
            // empty.
            g.Children.Clear();
            g.RowDefinitions.Clear();
            g.ColumnDefinitions.Clear();
            if (e.NewSize.Height < 20 || e.NewSize.Width < 40) return;
            // Example: height 400 with YaziOrani 0.5 gives a row height of max(18, 400 × 0.5 ×
            // 0.2) = 40, room for 400 / 40 − 1 = 9 item rows after the header, and a font size of
            // 22.
            var satirYuksek = Math.Max(18, e.NewSize.Height * Math.Clamp(a.YaziOrani, 0.15, 0.95) * 0.2);
            var max = Math.Max(1, (int)(e.NewSize.Height / satirYuksek) - 1); // başlık satırı düşerek
            double font = satirYuksek * 0.55;
            // Ürün (büyük pay) | Miktar | Tutar
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            var urunler = v.Satirlar;
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(satirYuksek) });
            // başlık satırının altında çizgi
            var altCizgi = new Border { BorderBrush = renk, BorderThickness = new Thickness(0, 0, 0, 1.5) };
            altCizgi.Opacity = 0.35;
            Grid.SetColumnSpan(altCizgi, 3);
            g.Children.Add(altCizgi);
            // With 12 items and 9 rows, the first 3 are skipped. The header then reads "Ürün  (+3
            // ürün üstte)", and items 3 to 11 are listed.
            var gizliSayisi = Math.Max(0, urunler.Count - max);
            Hucre(0, 0, gizliSayisi > 0 ? $"Ürün  (+{gizliSayisi} ürün üstte)" : "Ürün", true, HorizontalAlignment.Left, 0.7, ref font);
            Hucre(0, 1, "Miktar", true, HorizontalAlignment.Right, 0.7, ref font);
            Hucre(0, 2, "Tutar", true, HorizontalAlignment.Right, 0.7, ref font);
            int r = 1;
            // son N ürün; daha eskiler gizli kalır
            for (int k = gizliSayisi; k < urunler.Count; k++)
            {
                var x = urunler[k];
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(satirYuksek) });
                // son ürün vurgulu zeminle, diğerleri zebra desenle
                var zemin = new Border { Background = k == urunler.Count - 1 ? vurgu : (r % 2 == 0 ? zebra : Brushes.Transparent) };
                Grid.SetRow(zemin, r); Grid.SetColumnSpan(zemin, 3);
                g.Children.Add(zemin);
                Hucre(r, 0, x.Ad, a.Kalin, HorizontalAlignment.Left, 1, ref font);
                Hucre(r, 1, (Metin.Miktar(x.Miktar) + " " + x.Birim).Trim(), false, HorizontalAlignment.Right, 1, ref font);
                Hucre(r, 2, Metin.Para(x.Tutar), a.Kalin, HorizontalAlignment.Right, 1, ref font);
                r++;
            }
        };
        return g;
    }

    /// <summary>
    /// The message text is set only while designing; the live screen gets an empty TextBlock, so
    /// the box looks blank.
    /// </summary>
    private static FrameworkElement Bilgi(string s, Brush renk, bool tasarim)
        => new Viewbox { StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(12), Child = new TextBlock { Text = tasarim ? s : "", Foreground = renk, FontWeight = FontWeights.Bold, FontSize = 22, TextAlignment = TextAlignment.Center, Opacity = 0.6 } };

    private static FrameworkElement Reklam(MusteriEkraniTasarimi t, MusteriEkraniVerisi v, bool tasarim, Brush renk)
    {
        var resim = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, Margin = new Thickness(8) };
        // A scanned product's picture takes precedence over the advert files.
        if (v.UrunResmi != null) { resim.Source = v.UrunResmi; return resim; }
        var dosyalar = MusteriEkraniTasarimi.Reklamlar();
        // With no advert files, design mode explains the area; the live screen shows the logo at
        // 800 (via Altyapi.Resimler.Coz) or an empty Border.
        if (dosyalar.Length == 0)
            return tasarim
                ? Bilgi("REKLAM RESİMLERİNİZ\nbelirlediğiniz saniye aralıklarında\nve okutulan ürünün fotoğrafı\nbu alanda gösterilir", renk, true)
                : (Altyapi.Durum.Logo is { } logo && Altyapi.Resimler.Coz(logo, 800) is { } lg
                    ? new System.Windows.Controls.Image { Source = lg, Stretch = Stretch.Uniform, Margin = new Thickness(40) }
                    : (FrameworkElement)new Border());
        // İlk resim hemen gösterilir; açılamayan dosya atlanır.
        var sira = 0;
        // Each call shows the file at sira modulo the file count, so rotation wraps to the start.
        // OnLoad caching reads the image fully at EndInit, DecodePixelWidth limits the decoded
        // width to 1600, and Freeze makes the bitmap read-only.
        void Goster()
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.DecodePixelWidth = 1600;
                bi.UriSource = new Uri(dosyalar[sira % dosyalar.Length]);
                bi.EndInit();
                bi.Freeze();
                resim.Source = bi;
            }
            catch { }
            // The counter advances even when loading fails, so the previous picture stays up and
            // the next tick moves on to the next file.
            sira++;
        }
        Goster();
        if (dosyalar.Length > 1 && !tasarim)
        {
            // The interval is at least 2 seconds; for example, a ReklamSaniye of 0 or 1 still
            // rotates every 2 seconds.
            var zamanlayici = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(2, t.ReklamSaniye)) };
            zamanlayici.Tick += (_, _) => Goster();
            // The timer runs only while the image is loaded into the visual tree: it starts on
            // Loaded, stops on Unloaded, and starts again if the image is loaded anew.
            resim.Loaded += (_, _) => zamanlayici.Start();
            resim.Unloaded += (_, _) => zamanlayici.Stop();
        }
        return resim;
    }
}
