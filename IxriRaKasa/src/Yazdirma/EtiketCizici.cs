/*
 * Builds the WPF visual for a label template filled with product data, converting millimetre and
 * point sizes to 96-per-inch device-independent units. Ciz takes the two-border grid from Zemin
 * and lays every field's element from Oge onto a clipped canvas at its millimetre position,
 * between background and frame. Oge chooses by field type: lines and boxes are drawn directly, the
 * logo comes from a decoded image cached in static fields, barcodes go through BarkodCizici,
 * prices through FiyatCiz, and other text through Deger and YaziCiz. All text shrinks through
 * Sigdir, and the tasarim flag decides whether empty fields show placeholders or vanish.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Yazdirma;

/// <summary>
/// Etiketi ÇİZER — tasarım ekranı, deneme baskısı ve asıl basma aynı yolu kullanır.
///
/// Ölçüler MM olarak verilir, WPF tarafında 96 DPI'a çevrilir (1 mm ≈ 3.78 px).
///
/// BOYUTLANDIRMA: Her alanın gerçek boyutu bellidir. Yazı sığmıyorsa font küçülür;
/// bu da yetmiyorsa kırpılır.
/// </summary>
public static class EtiketCizici
{
    /// <summary>mm → DPI bağımsız birim.</summary>
    public static double Mm(double mm) => mm / 25.4 * 96.0;

    /// <summary>pt → birim (Office'in 1/72'si).</summary>
    public static double Pt(double pt) => pt * 96.0 / 72.0;

    /// <summary>
    /// Display name for a field type, also used as the bracketed placeholder text in design mode;
    /// any value not listed falls back to the enum's own name.
    /// </summary>
    public static string Ad(EtiketAlanTuru t) => t switch
    {
        EtiketAlanTuru.UrunAdi         => "Ürün adı",
        EtiketAlanTuru.Fiyat     => "Satış fiyatı",
        EtiketAlanTuru.EskiFiyat       => "Eski fiyat (indirim)",
        EtiketAlanTuru.BirimFiyat     => "Birim fiyatı (₺/KG, ₺/LT)",
        EtiketAlanTuru.Barkod          => "Barkod",
        EtiketAlanTuru.BarkodNo        => "Barkod numarası",
        EtiketAlanTuru.Tarih           => "Tarih",
        EtiketAlanTuru.Birim           => "Birim",
        EtiketAlanTuru.StokKodu        => "Stok kodu",
        EtiketAlanTuru.RafNo           => "Raf no",
        EtiketAlanTuru.Marka        => "Marka",
        EtiketAlanTuru.Grup       => "Ürün grubu",
        EtiketAlanTuru.Kdv        => "KDV oranı",
        EtiketAlanTuru.FirmaAdi        => "Firma adı",
        EtiketAlanTuru.Logo            => "Firma logosu",
        EtiketAlanTuru.SabitMetin    => "Serbest yazı",
        EtiketAlanTuru.Kutu            => "Kutu / renkli bant",
        EtiketAlanTuru.Cizgi           => "Çizgi",
        _ => t.ToString()
    };

    /// <summary>
    /// Icon for a field type; any value not listed gets HelpBox.
    /// </summary>
    public static MaterialDesignThemes.Wpf.PackIconKind Ikon(EtiketAlanTuru t) => t switch
    {
        EtiketAlanTuru.UrunAdi      => MaterialDesignThemes.Wpf.PackIconKind.FormatTitle,
        EtiketAlanTuru.Fiyat  => MaterialDesignThemes.Wpf.PackIconKind.CurrencyTry,
        EtiketAlanTuru.EskiFiyat    => MaterialDesignThemes.Wpf.PackIconKind.TagArrowDown,
        EtiketAlanTuru.BirimFiyat  => MaterialDesignThemes.Wpf.PackIconKind.ScaleBalance,
        EtiketAlanTuru.Barkod       => MaterialDesignThemes.Wpf.PackIconKind.BarcodeScan,
        EtiketAlanTuru.BarkodNo     => MaterialDesignThemes.Wpf.PackIconKind.Numeric,
        EtiketAlanTuru.Tarih        => MaterialDesignThemes.Wpf.PackIconKind.CalendarRange,
        EtiketAlanTuru.Birim        => MaterialDesignThemes.Wpf.PackIconKind.Weight,
        EtiketAlanTuru.StokKodu     => MaterialDesignThemes.Wpf.PackIconKind.Pound,
        EtiketAlanTuru.RafNo        => MaterialDesignThemes.Wpf.PackIconKind.Bookshelf,
        EtiketAlanTuru.Marka     => MaterialDesignThemes.Wpf.PackIconKind.Tag,
        EtiketAlanTuru.Grup    => MaterialDesignThemes.Wpf.PackIconKind.Shape,
        EtiketAlanTuru.Kdv     => MaterialDesignThemes.Wpf.PackIconKind.Percent,
        EtiketAlanTuru.FirmaAdi     => MaterialDesignThemes.Wpf.PackIconKind.Storefront,
        EtiketAlanTuru.Logo         => MaterialDesignThemes.Wpf.PackIconKind.Image,
        EtiketAlanTuru.SabitMetin => MaterialDesignThemes.Wpf.PackIconKind.FormatText,
        EtiketAlanTuru.Kutu         => MaterialDesignThemes.Wpf.PackIconKind.SquareOutline,
        EtiketAlanTuru.Cizgi        => MaterialDesignThemes.Wpf.PackIconKind.MinusThick,
        _ => MaterialDesignThemes.Wpf.PackIconKind.HelpBox
    };

    /// <summary>
    /// True for every type except Logo, Kutu and Cizgi, the three that carry no text.
    /// </summary>
    public static bool YaziVar(EtiketAlanTuru t) =>
        t is not (EtiketAlanTuru.Logo or EtiketAlanTuru.Kutu or EtiketAlanTuru.Cizgi);

    /// <summary>Satış fiyatı ya da eski fiyat mı?</summary>
    public static bool FiyatTuru(EtiketAlanTuru t) =>
        t is EtiketAlanTuru.Fiyat or EtiketAlanTuru.EskiFiyat;

    /// <summary>"#RRGGBB" ya da "Black" gibi — boşsa veya geçersizse null (şeffaf).</summary>
    public static Brush? Firca(string? renk)
    {
        // Null, empty or whitespace gives null, so callers either fall back (white background,
        // black text and lines) or leave the area transparent.
        if (string.IsNullOrWhiteSpace(renk)) return null;
        // ColorConverter accepts names and hex forms; an unknown string throws, and the catch
        // turns that into null.
        try
        {
            var f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk)!);
            // Freezing makes the brush unmodifiable, so it can be shared and used from other
            // threads.
            f.Freeze();
            return f;
        }
        catch { return null; }
    }

    // ----------------------------------------------------------------
    // ETİKET
    // ----------------------------------------------------------------

    /// <summary>
    /// Sabit boyutlu etiket. Tasarımcı, deneme baskısı ve asıl basma hep bunu kullanır.
    /// </summary>
    public static FrameworkElement Ciz(EtiketSablonu s, EtiketVerisi v)
    {
        // The returned grid already holds two children: index 0 is the background border and index
        // 1 the frame.
        var kok = Zemin(s);
        // The canvas clips to the label size, so a field placed partly past the edge is cut off
        // rather than drawn outside.
        var govde = new Canvas { Width = kok.Width, Height = kok.Height, ClipToBounds = true };

        foreach (var a in s.Alanlar)
        {
            // With tasarim false, a field with no value returns null and is skipped instead of
            // showing a placeholder.
            var oge = Oge(a, v, false);
            if (oge is null) continue;
            // Field coordinates are millimetres from the label's top-left corner, e.g. X = 10
            // gives Left ≈ 37.8.
            Canvas.SetLeft(oge, Mm(a.X));
            Canvas.SetTop(oge, Mm(a.Y));
            govde.Children.Add(oge);
        }

        // Zemin ile çerçevenin arasına.
        kok.Children.Insert(1, govde);
        // Children are now background, fields canvas, frame, so the frame is painted over any
        // field touching the edge.
        return kok;
    }

    /// <summary>Etiketin zemini (renk) ve üstteki çerçevesi.</summary>
    public static Grid Zemin(EtiketSablonu s)
    {
        double gen = Mm(s.Genislik);
        double yuk = Mm(s.Yukseklik);
        var kok = new Grid { Width = gen, Height = yuk, SnapsToDevicePixels = true };
        // One radius serves both borders so the frame follows the rounded background exactly.
        var kose = new CornerRadius(Mm(s.KoseYaricap));

        // A missing or unreadable background colour gives a white label.
        kok.Children.Add(new Border
        {
            Background = Firca(s.Zemin) ?? Brushes.White,
            CornerRadius = kose
        });
        // Thickness is zero when no frame colour is set; IsHitTestVisible false lets mouse input
        // reach the fields under this top layer.
        kok.Children.Add(new Border
        {
            BorderBrush = Firca(s.Cerceve),
            BorderThickness = new Thickness(s.Cerceve is null ? 0 : Mm(s.CerceveKalinlik)),
            CornerRadius = kose,
            IsHitTestVisible = false
        });
        return kok;
    }

    /// <summary>
    /// Alan türüne göre UI öğesi. Yazı sığmıyorsa küçültür; hâlâ sığmıyorsa kırpar.
    /// </summary>
    public static FrameworkElement? Oge(EtiketAlani a, EtiketVerisi v, bool tasarim)
    {
        // Floors of 1 keep zero or negative sizes from producing an element with no area.
        double w = Math.Max(1, Mm(a.Gen));
        double h = Math.Max(1, Mm(a.Yuk));
        var u = v.Urun;

        // Yüksekliği genişliğinden büyükse dikey çizgi; kalınlık en az 0.5 px.
        if (a.Tur == EtiketAlanTuru.Cizgi)
        {
            // Only a strictly taller area makes the line vertical; a square area draws
            // horizontally. E.g. Gen 40, Yuk 0.5 gives a horizontal stripe of height Mm(Kalinlik),
            // at least 0.5.
            bool dikey = a.Yuk > a.Gen;
            var f = new Border
            {
                Background = Firca(a.Renk) ?? Brushes.Black,
                CornerRadius = new CornerRadius(Mm(a.KoseYaricap))
            };
            // The stripe is centred across its thin dimension and stretches along the other to
            // fill the w×h grid.
            if (dikey) { f.Width = Math.Max(0.5, Mm(a.Kalinlik)); f.HorizontalAlignment = HorizontalAlignment.Center; }
            else       { f.Height = Math.Max(0.5, Mm(a.Kalinlik)); f.VerticalAlignment = VerticalAlignment.Center; }
            // A Transparent background, unlike null, makes the whole field area hit-testable
            // rather than only the thin stripe.
            return new Grid { Width = w, Height = h, Background = Brushes.Transparent, Children = { f } };
        }

        // Box fill and outline both come from Firca, so with neither colour set the box is
        // invisible but still occupies its area.
        if (a.Tur == EtiketAlanTuru.Kutu)
        {
            return new Border
            {
                Width = w, Height = h,
                Background = Firca(a.ZeminRengi),
                BorderBrush = Firca(a.Renk),
                BorderThickness = new Thickness(Mm(a.Kalinlik)),
                CornerRadius = new CornerRadius(Mm(a.KoseYaricap))
            };
        }

        FrameworkElement? e;

        switch (a.Tur)
        {
            case EtiketAlanTuru.Logo:
            {
                var img = Logo();
                // No logo data: placeholder in design mode, otherwise the field is left out
                // entirely.
                if (img is null) return tasarim ? YerTutucu(w, h, "LOGO\n(Ayarlar > Firma)") : null;
                e = new Image { Source = img, Stretch = Stretch.Uniform,
                    HorizontalAlignment = Yatay(a.Hiza), VerticalAlignment = Dikey(a.DikeyHiza) };
                break;
            }

            case EtiketAlanTuru.Barkod:
            {
                var barkod = u.Barkod;
                if (string.IsNullOrWhiteSpace(barkod)) return tasarim ? YerTutucu(w, h, "Barkod") : null;
                // Twice the padding is taken off because the outer border applies Bosluk on both
                // left and right.
                e = BarkodCiz(a, barkod, w - Bosluk(a) * 2, h);
                break;
            }

            case EtiketAlanTuru.Fiyat:
                // The selling price is always drawn, zero included, unlike the old price below.
                e = FiyatCiz(a, v.Fiyat, u, w - Bosluk(a) * 2, h);
                break;

            case EtiketAlanTuru.EskiFiyat:
            {
                var fiyat = v.EskiFiyat;
                // `is not > 0` is true for null, zero and negatives; only in design mode is the
                // sample old price substituted.
                bool taslak = fiyat is not > 0 && tasarim;
                if (taslak) fiyat = EtiketVerisi.Ornek.EskiFiyat;
                // Outside design mode a missing or non-positive old price drops the field; in
                // design mode this also drops it if the sample price itself is not positive.
                if (fiyat is not > 0) return null;

                e = FiyatCiz(a, fiyat.Value, u, w - Bosluk(a) * 2, h);
                if (taslak) e.Opacity = 0.4;       // tasarımda örnek fiyat soluk gösterilir
                break;
            }

            default:
            {
                string? deger = Deger(a, v);

                // An empty value prints nothing on a real label; in design mode the bracketed type
                // name appears faded.
                if (string.IsNullOrWhiteSpace(deger))
                {
                    if (!tasarim) return null;                              // tasarımda yer tutucu
                    e = YaziCiz(a, "[" + Ad(a.Tur) + "]", w - Bosluk(a) * 2, h);
                    e.Opacity = 0.45;
                    break;
                }

                // Serbest metin zaten tam cümledir. Diğer alanlarda "Metin" değerin önüne eklenir.
                string metin = a.Tur == EtiketAlanTuru.SabitMetin ? deger : a.Metin + deger;
                // For other fields Metin is a prefix, e.g. Metin "Raf: " and value "A3" give "Raf:
                // A3"; upper-casing applies to the joined text.
                e = YaziCiz(a, a.BuyukHarf ? Metin.BuyukHarf(metin) : metin, w - Bosluk(a) * 2, h);
                break;
            }
        }

        // Zemin rengi + padding; alanın dışına taşan kırpılır.
        var dis = new Border
        {
            Width = w,
            Height = h,
            Background = Firca(a.ZeminRengi),
            CornerRadius = new CornerRadius(Mm(a.KoseYaricap)),
            Padding = new Thickness(Bosluk(a), 0, Bosluk(a), 0),
            Child = e,
            ClipToBounds = true
        };
        // The outer border gives every text, logo and barcode field the full w×h size, its
        // background colour and padding, and clips anything its child draws past the area.
        return dis;
    }

    /// <summary>Zemin rengi varsa yazı kenara yapışmasın diye yatay iç boşluk.</summary>
    static double Bosluk(EtiketAlani a) =>
        a.ZeminRengi is null ? 0 : Math.Min(Mm(1), Mm(a.Gen) / 10);

    /// <summary>Alanın yazılacak değeri (ürün bilgisinden, tarihten ya da firmadan).</summary>
    static string? Deger(EtiketAlani a, EtiketVerisi v)
    {
        // Tarih prints today's date with TarihBicimi or "dd.MM.yyyy" in the Metin.Tr culture;
        // Birim prints "KG" for every weighed product whatever its unit name; BirimFiyat is null
        // when BirimFiyat.Hesapla returns no result, so the field becomes a placeholder or
        // disappears.
        var u = v.Urun;
        return a.Tur switch
        {
            EtiketAlanTuru.UrunAdi      => u.Ad,
            EtiketAlanTuru.BarkodNo     => u.Barkod,
            EtiketAlanTuru.Tarih        => DateTime.Today.ToString(string.IsNullOrWhiteSpace(a.TarihBicimi) ? "dd.MM.yyyy" : a.TarihBicimi, Metin.Tr),
            EtiketAlanTuru.Birim        => u.Tartili ? "KG" : u.BirimAdi,
            EtiketAlanTuru.StokKodu     => u.StokKodu,
            EtiketAlanTuru.RafNo        => u.RafNo,
            EtiketAlanTuru.Marka     => u.MarkaAdi,
            EtiketAlanTuru.Grup    => u.GrupAdi,
            EtiketAlanTuru.Kdv     => "%" + Metin.Miktar(u.KdvOrani),
            EtiketAlanTuru.FirmaAdi     => Durum.FirmaAdi,
            EtiketAlanTuru.SabitMetin => a.Metin,

            // ₺/KG, ₺/LT — yalnızca hesaplanabiliyorsa
            EtiketAlanTuru.BirimFiyat =>
                BirimFiyat.Hesapla(u, v.Fiyat) is { } bf
                    ? Metin.ParaTl(bf.Item1) + "/" + bf.Item2
                    : null,

            _ => null
        };
    }

    /// <summary>
    /// Codes: 1 centre, 2 right, anything else left.
    /// </summary>
    static HorizontalAlignment Yatay(int h) => h switch
    {
        1 => HorizontalAlignment.Center,
        2 => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Left
    };

    /// <summary>
    /// Here the fallback is centre, not the first value: only 0 means top and 2 bottom.
    /// </summary>
    static VerticalAlignment Dikey(int d) => d switch
    {
        0 => VerticalAlignment.Top,
        2 => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Center
    };

    // ----------------------------------------------------------------
    // YAZI
    // ----------------------------------------------------------------

    static TextBlock Temel(EtiketAlani a, double boyut)
    {
        // Common starting block for all text: font name falls back to Segoe UI, size is converted
        // from points, and the alignment codes map the same way as Yatay and Dikey.
        var tb = new TextBlock
        {
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(a.YaziTipi) ? "Segoe UI" : a.YaziTipi),
            FontSize = Pt(boyut),
            FontWeight = a.Kalin ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = a.Italik ? FontStyles.Italic : FontStyles.Normal,
            Foreground = Firca(a.Renk) ?? Brushes.Black,
            TextAlignment = a.Hiza switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left },
            HorizontalAlignment = Yatay(a.Hiza),
            VerticalAlignment = Dikey(a.DikeyHiza)
        };
        // Ideal mode lays glyphs out by their design metrics instead of snapping them to screen
        // pixels, keeping measured sizes independent of the display.
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
        return tb;
    }

    /// <summary>
    /// Sığana değin yazı boyutunu küçülterek üretir (en az 4 pt). Alanda "sığdır"
    /// kapalıysa ilk üretilen olduğu gibi döner.
    /// </summary>
    static TextBlock Sigdir(EtiketAlani a, Func<double, TextBlock> uret, double w, double h, bool cokSatir)
    {
        // Start size is at least 3 pt and the line limit at least 1; a start below 4 pt returns on
        // the first pass because of the floor check below.
        double boyut = Math.Max(3, a.YaziBoyutu);
        int satir = Math.Max(1, a.SatirSayisi);

        // Each pass builds a fresh block from uret at the current size, so every part of a
        // multi-run price scales together. E.g. 12 pt tries 12, 11.16, 10.38, 9.65 and so on until
        // it fits; once the size reaches 4 the next pass returns unconditionally, so the loop
        // always ends.
        while (true)
        {
            TextBlock tb = uret(boyut);

            if (cokSatir)
            {
                tb.TextWrapping = TextWrapping.Wrap;
                tb.TextTrimming = TextTrimming.CharacterEllipsis;
                // BlockLineHeight forces every line to exactly 1.12× the font size, making
                // MaxHeight = lines × LineHeight an exact cap on visible lines; the extra 0.5
                // absorbs rounding.
                tb.LineHeight = Pt(boyut) * 1.12;
                tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                // En fazla "satir" kadar satır görünür.
                tb.MaxHeight = tb.LineHeight * satir + 0.5;
            }
            else
            {
                tb.TextWrapping = TextWrapping.NoWrap;
                tb.TextTrimming = TextTrimming.CharacterEllipsis;
            }

            // With fitting off, or already at the 4 pt floor, the block is returned as built and
            // trimming cuts any overflow with an ellipsis.
            if (!a.Sigdir || boyut <= 4) return tb;

            // Multi-line text is measured at the field width so it wraps; single-line text gets
            // unlimited width to reveal its natural length.
            tb.Measure(new Size(cokSatir ? w : double.PositiveInfinity,
                                          double.PositiveInfinity));
            // Multi-line text fits when its height stays within the field and no text lies hidden
            // past the line cap, which MaxHeight would otherwise mask from DesiredSize;
            // single-line text must fit both width and height, each with 0.5 tolerance.
            if (cokSatir
                ? tb.DesiredSize.Height <= Math.Min(h, tb.MaxHeight) + 0.5
                  && !TasiyorMu(tb, w, satir)
                : tb.DesiredSize.Width <= w + 0.5 && tb.DesiredSize.Height <= h + 0.5)
            {
                return tb;
            }
            boyut = Math.Max(4, boyut * 0.93);
        }
    }

    /// <summary>Metin, sınırsız yükseklikte izin verilen satır sayısını aşıyor mu?</summary>
    static bool TasiyorMu(TextBlock tb, double w, int satir)
    {
        // MaxHeight is lifted so the measure returns the full wrapped height, then restored and
        // measured again so DesiredSize matches the capped block the caller keeps. E.g. satir 2
        // and LineHeight 16 give a limit of 32.5; three wrapped lines measure 48, so it overflows.
        double bozmadan = tb.MaxHeight;
        tb.MaxHeight = double.PositiveInfinity;
        tb.Measure(new Size(w, double.PositiveInfinity));
        bool taşıyor = tb.DesiredSize.Height > tb.LineHeight * satir + 0.5;
        tb.MaxHeight = bozmadan;
        tb.Measure(new Size(w, double.PositiveInfinity));
        return taşıyor;
    }

    static TextBlock YaziCiz(EtiketAlani a, string metin, double w, double h)
    {
        // Wrapping is used only when more than one line is allowed.
        bool cokSatir = a.SatirSayisi > 1;
        return Sigdir(a, b => { var t = Temel(a, b); t.Text = metin; return t; }, w, h, cokSatir);
    }

    /// <summary>
    /// Fiyat alanının başına yazılacak metin — "Metin" salt bir sayı/para ise (ör. "12,50 TL")
    /// gösterilmez, null döner.
    /// </summary>
    public static string? FiyatOnYazisi(string? metin) =>
        string.IsNullOrWhiteSpace(metin) || SadeceSayi.IsMatch(metin) ? null : metin;

    /// <summary>
    /// Matches strings that are only a number with optional ₺ signs, spaces and a trailing TL in
    /// any case, e.g. "12,50 TL" or "₺ 9.99"; FiyatOnYazisi hides such text so the price field does
    /// not print a second number before the price.
    /// </summary>
    static readonly Regex SadeceSayi = new(@"^[\s₺]*\d+([.,]\d+)*[\s₺]*(TL)?\s*$",
                                           RegexOptions.IgnoreCase);

    // ----------------------------------------------------------------
    // FİYAT
    // ----------------------------------------------------------------

    /// <summary>
    /// 987.54 → "987" + ",54" + "₺". Kuruş istenirse küçük ve alta hizalı yazılır.
    /// Eski fiyat da aynı yolu kullanır; istenirse üstü çizilir.
    /// </summary>
    static TextBlock FiyatCiz(EtiketAlani a, decimal fiyat, Urun u, double w, double h)
    {
        // N2 in the Turkish culture gives "." thousands and "," decimals, so 1234.5 becomes
        // "1.234,50"; the last comma splits it into "1.234" and ",50". With no comma the whole
        // string is the integer part and the kuruş part is empty.
        string tam = fiyat.ToString("N2", Metin.Tr);
        int virgul = tam.LastIndexOf(',');
        string tamKisim = virgul < 0 ? tam : tam[..virgul];
        string kurus = virgul < 0 ? "" : tam[virgul..];

        // Tartılı ya da KG birimli ürünlerde istenirse "/KG" eki.
        string ek = a.BirimEki && (u.Tartili || u.BirimAdi == "KG") ? "/KG" : "";

        // A number-only Metin is dropped here, so only real wording such as a label word is
        // printed before the price.
        string? onYazi = FiyatOnYazisi(a.Metin);

        return Sigdir(a, b =>
        {
            // Tüm parçalar aynı yazı boyutuna göre oranlanır.
            var tb = Temel(a, b);
            // Every run size is a fraction of this one point size: prefix 0.42, small kuruş 0.52,
            // ₺ 0.45 or 0.7, unit suffix 0.38.
            double bPt = Pt(b);

            if (onYazi is not null)
            {
                tb.Inlines.Add(new Run(onYazi) { FontSize = bPt * 0.42, FontWeight = FontWeights.SemiBold });
            }
            tb.Inlines.Add(new Run(tamKisim));

            // Small kuruş sits on the bottom of the line so it lines up with the large integer
            // part's base.
            if (a.KurusKucuk)
                tb.Inlines.Add(new Run(kurus) { FontSize = bPt * 0.52, BaselineAlignment = BaselineAlignment.Bottom });
            else
                tb.Inlines.Add(new Run(kurus));

            // Fiyatın sonunda ₺.
            if (a.ParaSimgesi)
                tb.Inlines.Add(new Run(" ₺") { FontSize = bPt * (a.KurusKucuk ? 0.45 : 0.7) });

            // The "/KG" suffix appears only when BirimEki is set and the product is weighed or its
            // unit name is exactly "KG".
            if (ek.Length > 0)
                tb.Inlines.Add(new Run(ek) { FontSize = bPt * 0.38 });

            // Eski fiyatta istenirse tümünün üstü çizilir.
            if (a.Tur == EtiketAlanTuru.EskiFiyat && a.UstuCizili)
                foreach (Inline run in tb.Inlines)
                    run.TextDecorations = TextDecorations.Strikethrough;

            // Strikethrough is set on each run separately because each carries its own size.
            return tb;
        }, w, h, cokSatir: false);
    }

    // ----------------------------------------------------------------
    // BARKOD
    // ----------------------------------------------------------------

    static FrameworkElement BarkodCiz(EtiketAlani a, string barkod, double w, double h)
    {
        // The first row is star-sized, taking whatever height the optional number row leaves.
        var kok = new Grid();
        kok.RowDefinitions.Add(new RowDefinition());                        // barkod çizimi

        // Numara gösterilecekse çizimin yüksekliği numaranın yüksekliği kadar azalır.
        double cubukYuksekligi = h;

        if (a.BarkodNoGoster)
        {
            kok.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // numara için

            // The number is built at the field's set size without shrinking and measured at once
            // so its height is known before the bars are sized.
            var num = Temel(a, a.YaziBoyutu);
            num.Text = barkod;
            num.HorizontalAlignment = HorizontalAlignment.Center;
            num.TextAlignment = TextAlignment.Center;
            num.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Grid.SetRow(num, 1);
            kok.Children.Add(num);

            // E.g. h 60 and a number 16 high leave 44 for the bars; the bars never go below 4.
            cubukYuksekligi = Math.Max(4, h - num.DesiredSize.Height);
        }

        // The drawer gets at least 10 units of width, and Fill stretches its image to the grid
        // cell.
        kok.Children.Add(new Image
        {
            Source = BarkodCizici.Cizim(barkod, Math.Max(10, w), cubukYuksekligi),
            Stretch = Stretch.Fill,
            Height = cubukYuksekligi
        });
        // Aliased edges keep bar edges hard so no grey anti-aliased pixels blur the bar widths.
        RenderOptions.SetEdgeMode(kok, EdgeMode.Aliased);                   // gri kenarlar okunmayı bozar

        return kok;
    }

    // ----------------------------------------------------------------

    static FrameworkElement YerTutucu(double w, double h, string metin) => new Border
    {
        Width = w,
        Height = h,
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x19, 0, 0, 0)),
        BorderBrush = Brushes.Gray,
        BorderThickness = new Thickness(0.5),
        Child = new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(2),
            Child = new TextBlock
            {
                Text = metin,
                Foreground = Brushes.Gray,
                TextAlignment = TextAlignment.Center,
                FontSize = 10
            }
        }
    };

    /// <summary>
    /// Cache of the last decoded logo and the exact byte array it came from, shared by every label
    /// drawn.
    /// </summary>
    static ImageSource? _logo; static byte[]? _logoVeri;

    static ImageSource? Logo()
    {
        // Logo verisi değişmedikçe çözülen resim yeniden kullanılır.
        byte[]? veri = Durum.Logo;
        if (veri is null) return null;
        // The check is by reference, not content: a new array with the same bytes is decoded
        // again, while the same array reuses the cached image.
        if (!ReferenceEquals(veri, _logoVeri)) { _logoVeri = veri; _logo = Resimler.Coz(veri, 800); }
        return _logo;
    }
}
