/*
 * Renders a sale receipt in one of two ways, chosen by the local printer setting HamKomut: as a
 * WPF visual tree, used for on-screen preview and image printing, or as a raw ESC/POS byte buffer.
 * Both renderers walk the same ordered block list from the receipt settings. For each block type
 * they emit matching content: company header, date, items, totals, VAT breakdown, payments,
 * barcode and QR. Both honour shared width settings: GenislikOrani narrows the printable area to
 * 0.5–1 of full width, KaymaMm clamps a sideways shift so the narrowed area stays on the paper,
 * and a scale factor enlarges text and images. Millimetre values become 96-dpi units via /25.4*96
 * in the visual path and printer dots in the raw path. Defaults for settings, logo, licence and
 * user come from the shared Durum state, and a separate builder produces a standalone printer test
 * page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Entegrasyon.Yazici;

namespace IxriRa.Kasa.Yazdirma;

public static class FisYazdirici
{
    /// <summary>
    /// Convenience overload that takes the general settings and the logo from the shared Durum
    /// state.
    /// </summary>
    public static Task Yazdir(SatisDetay s, bool cekmeceAc = false)
        => Yazdir(s, Durum.Ayarlar, Durum.Logo, cekmeceAc);

    public static async Task Yazdir(SatisDetay s, GenelAyarlar a, byte[]? logo, bool cekmeceAc = false)
    {
        // Printer settings always come from Durum.Yerel.Yazici, even when a is passed, so callers
        // can override only the general settings and the logo.
        FisYaziciAyarlari y = Durum.Yerel.Yazici;
        // Raw mode builds the whole receipt as one ESC/POS buffer, drawer-kick included when
        // requested, and sends it. The drawer is not opened by a separate call in this path.
        if (y.HamKomut)
        {
            await Yazicilar.HamGonder(EscPosOlustur(s, y, a, logo, cekmeceAc));
            return;
        }

        // genislik is the content width in DIPs. The shift is converted from mm to DIPs, so 2 mm
        // gives 2/25.4*96 ≈ 7.56.
        double genislik = Genislik(y, a);
        Yazicilar.GorselYazdir(
            Gorsel(s, genislik, y.YaziBoyutu, a, logo, y.LogoYazdir),
            y.YaziciAdi, "Fiş " + s.FisNo, genislik, KagitGenislik(y),
            KaymaMm(y, a) / 25.4 * 96);

        // In image mode the drawer is opened afterwards as a separate command, and only when a
        // printer name is set. Any exception from it is swallowed, so a drawer failure does not
        // fail the print.
        if (cekmeceAc && !string.IsNullOrWhiteSpace(y.YaziciAdi))
            try { await Yazicilar.CekmeceAc(); } catch { }
    }

    /// <summary>
    /// Content width is 70 mm on 80 mm or wider paper and 46 mm otherwise, converted to DIPs; 70 mm
    /// gives ≈ 264.6.
    /// </summary>
    public static double TamGenislik(FisYaziciAyarlari y) => (y.Genislik >= 80 ? 70 : 46) / 25.4 * 96;

    /// <summary>
    /// Full content width times the ratio, so 264.6 at ratio 0.8 gives ≈ 211.7. A null a falls back
    /// to Durum.Ayarlar.
    /// </summary>
    public static double Genislik(FisYaziciAyarlari y, GenelAyarlar? a = null)
        => TamGenislik(y) * GenislikOrani(a ?? Durum.Ayarlar);

    /// <summary>Fişi kağıdın içinde kaç mm kaydıracak. Pozitif sağa.</summary>
    public static double KaymaMm(FisYaziciAyarlari y, GenelAyarlar a)
    {
        // kenar is the free margin per side in mm: paper width minus the scaled content width,
        // halved. With 80 mm paper and ratio 0.8 it is (80 − 56)/2 = 12, so the shift is limited
        // to ±12 mm; at ratio 1 the limit is ±5 mm.
        double kenar = ((y.Genislik >= 80 ? 80 : 58) - (y.Genislik >= 80 ? 70 : 46) * GenislikOrani(a)) / 2;
        return Math.Clamp(a.Fis.Kayma, -kenar, kenar);
    }

    /// <summary>
    /// A zero, negative or unset ratio means 1. Other values are clamped to 0.5–1, so 0.3 becomes
    /// 0.5 and 1.2 becomes 1.
    /// </summary>
    public static double GenislikOrani(GenelAyarlar a)
        => a.Fis.GenislikOrani is > 0 and var o ? Math.Clamp(o, 0.5, 1) : 1;

    /// <summary>Yazıcı kâğıdının DIP (96 dpi) karşılığı — yazdırma ayağı için.</summary>
    public static double KagitGenislik(FisYaziciAyarlari y) => (y.Genislik >= 80 ? 80 : 58) / 25.4 * 96;

    /// <summary>Fişin ekrandaki gösterimi.</summary>
    public static FrameworkElement Onizleme(SatisDetay s)
        => Onizleme(s, Durum.Yerel.Yazici, null, null);

    /// <summary>
    /// Puts the receipt inside a white, paper-wide border, shifted by the same mm offset used for
    /// printing. The Viewbox scales paper and content together. When a is null, Gorsel also gets
    /// null and therefore falls back to Durum.Ayarlar, and to Durum.Logo when logo is null.
    /// </summary>
    public static FrameworkElement Onizleme(SatisDetay s, FisYaziciAyarlari y, GenelAyarlar? a,
        byte[]? logo)
        => new Viewbox
        {
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Border
            {
                Width = KagitGenislik(y), Background = Brushes.White, Padding = new Thickness(0, 12, 0, 12),
                Child = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    RenderTransform = new TranslateTransform(KaymaMm(y, a ?? Durum.Ayarlar) / 25.4 * 96, 0),
                    Child = Gorsel(s, Genislik(y, a), y.YaziBoyutu, a, logo, y.LogoYazdir)
                }
            }
        };

    /// <summary>
    /// In-memory sample sale using the current register and user names. Its totals are fixed values
    /// and are not computed from the two lines.
    /// </summary>
    public static SatisDetay OrnekSatis() => new()
    {
        FisNo = "00-000000", Tarih = DateTime.Now, Tur = SatisTur.Satis, KasaAdi = Durum.Kasa.Ad,
        KullaniciAdi = Durum.Kullanici.AdSoyad,
        Satirlar = [
            new() { UrunAdi = "ÜLKER ÇİKOLATALI GOFRET 36 GR", Miktar = 2, BirimFiyat = 12.5m, Tutar = 25, KdvOrani = 10 },
            new() { UrunAdi = "YUDUM AYÇİÇEK YAĞI 1 LT", Miktar = 1, BirimFiyat = 84.5m, Tutar = 84.5m, KdvOrani = 1 }
        ],
        AraToplam = 109.5m, Toplam = 109.5m, KdvToplam = 3.11m, Nakit = 109.5m,
        AlinanPara = 200m, ParaUstu = 90.5m, UrunAdedi = 3
    };

    // ---------------- görsel fiş (önizleme + yazıcı resmi) ----------------

    public static FrameworkElement Gorsel(SatisDetay s, double genislik, double font,
        GenelAyarlar? ayarlar = null,
        byte[]? logoVeri = null, bool? logoBas = null,
        List<FisBlogu>? bloklar = null, bool tasarim = false,
        Action<FisBlogu, FrameworkElement>? eslem = null,
        double? olcek = null)
    {
        // Whether ayarlar was null also decides the logo fallback a few lines below.
        GenelAyarlar a = ayarlar ?? Durum.Ayarlar;
        // Fişin tamamı tek ölçekle kağıda yayılır.
        double olc = Math.Clamp(olcek ?? (a.Fis.Olcek > 0 ? a.Fis.Olcek : 1), 0.5, 2.5);
        // Scale is the explicit olcek, else the settings' Olcek if positive, else 1, limited to
        // 0.5–2.5. A base font of 9 at scale 1.2 becomes 10.8, and olc is passed on to margins and
        // image sizes.
        font *= olc;
        // The logo falls back to Durum.Logo only when no settings object was given. With explicit
        // settings and a null logo, no logo is drawn.
        logoVeri ??= ayarlar == null ? Durum.Logo : null;
        // When logo printing is off, BlokCiz receives null, so Logo blocks stay empty.
        bool logoBasilir = logoBas ?? Durum.Yerel.Yazici.LogoYazdir;

        // Root panel fixed at the content width with a white background, so an image of it is a
        // white strip exactly that wide.
        var p = new StackPanel { Width = genislik, Background = Brushes.White };
        // Font family, size and colour are set as inherited properties on the root; each TextBlock
        // below inherits them unless it sets its own.
        TextElement.SetFontFamily(p, new("Segoe UI"));
        TextElement.SetFontSize(p, font);
        TextElement.SetForeground(p, Brushes.Black);

        // Uses the bloklar argument when given, otherwise the layout from settings. Each block
        // gets its own panel whose top margin is UstBosluk scaled by olc.
        foreach (FisBlogu b in bloklar ?? a.Fis.Bloklar())
        {
            var blok = new StackPanel { Margin = new(0, b.UstBosluk * olc, 0, 0), Background = Brushes.Transparent };
            BlokCiz(blok, b, s, a, genislik, font, logoBasilir ? logoVeri : null, olc);

            // A block that drew nothing, such as an empty phone field or no discount, is left off
            // the receipt. In design mode it gets a grey italic placeholder with the block type
            // name instead, so it stays visible.
            if (blok.Children.Count == 0)
            {
                if (!tasarim) continue;
                blok.Children.Add(new TextBlock
                {
                    Text = "[" + FisTasarimAdlari.Ad(b.Tur) + "]", Foreground = Brushes.Gray, FontStyle = FontStyles.Italic,
                    FontSize = font * 0.85, TextAlignment = TextAlignment.Center
                });
            }
            p.Children.Add(blok);
            // eslem is called only for blocks actually added, after the panel is in the tree.
            eslem?.Invoke(b, blok);
        }

        if (Durum.Lisans.Demo)
            p.Children.Add(new TextBlock
            {
                Text = "*** DEMO SÜRÜM ***", FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center, Margin = new(0, 6, 0, 0)
            });
        // The signature line is 3 points smaller than the body font, but never below 6.
        if (a.Fis.ImzaBasilir(Durum.Lisans.Tur))
            p.Children.Add(new TextBlock
            {
                Text = "IxriRa Kasa", FontSize = Math.Max(6, font - 3),
                TextAlignment = TextAlignment.Center, Margin = new(0, 6, 0, 0)
            });

        // Son satırın kesim bıçağının altında kalmaması için boşluk bırak
        p.Children.Add(new Border { Height = 12 });
        return p;
    }

    /// <summary>
    /// Draws one block into its panel according to b.Tur. The local helpers Yaz and IkiSutun share
    /// the block's size, weight, style and alignment, and a type not listed adds nothing.
    /// </summary>
    private static void BlokCiz(StackPanel blok, FisBlogu b, SatisDetay s, GenelAyarlar a, double genislik,
        double font, byte[]? logoVeri, double olc)
    {
        // Block text size is the scaled font times Boyut, at least 5; font 10 with Boyut 1.4 gives
        // 14.
        double boy = Math.Max(5, font * b.Boyut);
        var agirlik = b.Kalin ? FontWeights.Bold : FontWeights.Normal;
        var stil = b.Italik ? FontStyles.Italic : FontStyles.Normal;
        // Hiza 0 is left, 2 is right, and any other value is centred.
        var hiza = b.Hiza == 0 ? TextAlignment.Left : b.Hiza == 2 ? TextAlignment.Right : TextAlignment.Center;
        FirmaAyarlari f = a.Firma;

        string BuyukHarfle(string m) => b.BuyukHarf ? Metin.BuyukHarf(m) : m;

        // Null or whitespace text adds nothing, so an empty field leaves the block empty and
        // Gorsel drops it. With onEk, the block's own Metin is prepended as a label before the
        // value.
        void Yaz(string metin, bool onEk = false)
        {
            if (string.IsNullOrWhiteSpace(metin)) return;
            blok.Children.Add(new TextBlock
            {
                Text = BuyukHarfle(onEk ? b.Metin + metin : metin),
                TextWrapping = TextWrapping.Wrap, TextAlignment = hiza, FontSize = boy,
                FontWeight = agirlik, FontStyle = stil
            });
        }

        // Two-column row: the left star column wraps, and the right Auto column keeps the amount
        // on one line. The right text is bottom-aligned so it sits level with the last wrapped
        // left line, and carpan scales the font.
        void IkiSutun(string sol, string sag, bool? kalin = null, double carpan = 1)
        {
            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition());
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // ?? binds tighter than ?:, so this reads (kalin ?? b.Kalin) ? Bold : Normal; an
            // explicit kalin overrides the block's bold flag.
            var k = kalin ?? b.Kalin ? FontWeights.Bold : FontWeights.Normal;
            var sol1 = new TextBlock { Text = BuyukHarfle(sol), TextWrapping = TextWrapping.Wrap, FontWeight = k, FontStyle = stil,
                FontSize = boy * carpan };
            var sag1 = new TextBlock { Text = BuyukHarfle(sag), FontWeight = k, FontStyle = stil, FontSize = boy * carpan,
                Margin = new(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(sag1, 1);
            satir.Children.Add(sol1); satir.Children.Add(sag1);
            blok.Children.Add(satir);
        }

        switch (b.Tur)
        {
            case FisBlokTuru.Logo:
                // Drawn only when logo bytes exist and Resimler.Coz returns an image. Height is
                // limited to 70×Boyut×olc, and width to 70% of content width times the scale,
                // never beyond full width.
                if (logoVeri != null && Resimler.Coz(logoVeri, 300) is { } img)
                    blok.Children.Add(new Image
                    {
                        Source = img, MaxHeight = 70 * b.Boyut * olc, MaxWidth = genislik * Math.Min(1, 0.7 * olc),
                        Margin = new(0, 0, 0, 4),
                        HorizontalAlignment = b.Hiza == 0 ? HorizontalAlignment.Left
                            : b.Hiza == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Center
                    });
                break;
            case FisBlokTuru.FirmaAdi: Yaz(f.FirmaAdi, true); break;
            case FisBlokTuru.Unvan: Yaz(f.Unvan, true); break;
            // Address parts are joined with spaces and trimmed, so an all-empty address becomes
            // empty and is skipped.
            case FisBlokTuru.Adres: Yaz($"{f.Adres} {f.Ilce} {f.Il}".Trim(), true); break;
            case FisBlokTuru.Telefon: Yaz(f.Telefon, true); break;
            case FisBlokTuru.VergiBilgisi:
                // Tax line appears only when a tax number exists; the tax office part may still be
                // empty.
                if (!string.IsNullOrWhiteSpace(f.VergiNo)) Yaz($"{f.VergiDairesi} V.D. {f.VergiNo}", true);
                break;
            case FisBlokTuru.Metin: Yaz(b.Metin); break;
            case FisBlokTuru.Bosluk:
                // Spacer height is 10×Boyut×olc, at least 4 DIPs.
                blok.Children.Add(new Border { Height = Math.Max(4, 10 * b.Boyut * olc) });
                break;
            case FisBlokTuru.Cizgi:
                // CizgiStili 1 draws a dashed line and 2 a double rule made from the top and
                // bottom borders of a 4-high box. 3 draws a 2.5-thick solid line, and any other
                // value a thin solid line. The cizgi border built here is added only in those last
                // two cases.
                double kalinlik = b.CizgiStili == 3 ? 2.5 : 1;
                Border cizgi = new()
                {
                    BorderBrush = Brushes.Black, BorderThickness = new(0, 0, 0, kalinlik),
                    Margin = new(0, 4, 0, 4), SnapsToDevicePixels = true
                };
                if (b.CizgiStili == 1)
                {
                    blok.Children.Add(new Line
                    {
                        X1 = 0, X2 = genislik, Stroke = Brushes.Black, StrokeThickness = 1,
                        StrokeDashArray = [4, 3], Margin = new(0, 4, 0, 4), SnapsToDevicePixels = true
                    });
                    break;
                }
                if (b.CizgiStili == 2)
                {
                    blok.Children.Add(new Border
                    {
                        BorderBrush = Brushes.Black, BorderThickness = new(0, 1, 0, 1),
                        Height = 4, Margin = new(0, 4, 0, 4), SnapsToDevicePixels = true
                    });
                    break;
                }
                blok.Children.Add(cizgi);
                break;
            // Return receipts always carry the return title, ignoring custom text. Other receipts
            // use the block's Metin, or the default sale title when it is empty.
            case FisBlokTuru.FisBasligi: Yaz(s.Tur == SatisTur.Iade ? "İADE FİŞİ" : b.Metin is { Length: > 0 } ? b.Metin : "SATIŞ FİŞİ"); break;
            case FisBlokTuru.TarihSaat: IkiSutun($"Tarih: {s.Tarih:dd.MM.yyyy}", $"Saat: {s.Tarih:HH:mm}"); break;
            case FisBlokTuru.FisNoKasa: IkiSutun($"Fiş No: {s.FisNo}", s.KasaAdi ?? ""); break;
            case FisBlokTuru.Kasiyer: IkiSutun("Kasiyer:", s.KullaniciAdi ?? ""); break;
            case FisBlokTuru.Musteri:
                // The cancelled-sale notice lives in this block too, so it appears only if the
                // layout contains a Musteri block.
                if (s.CariAdi != null) IkiSutun("Müşteri:", s.CariAdi);
                if (s.Durum == SatisDurum.Iptal)
                    Yaz("*** İPTAL EDİLMİŞ FİŞ ***");
                break;
            case FisBlokTuru.Urunler:
                foreach (SatisSatir st in s.Satirlar)
                {
                    // The line amount is recomputed as quantity × unit price, rounded via
                    // Hesap.Yuvarla, instead of read from Tutar; 2 × 12.5 gives 25. A line
                    // discount follows as its own row.
                    string para = Metin.Para(Hesap.Yuvarla(st.Miktar * st.BirimFiyat));
                    // TekSatir puts everything on one row as "qty x name", leaving out the
                    // quantity when it is 1. Otherwise the name gets a semibold line, then an
                    // indented "qty unit x price" row. Unit ADET or null shows only "x", and other
                    // units are lowercased with the Turkish culture.
                    if (b.TekSatir)
                        IkiSutun((st.Miktar == 1 ? "" : Metin.Miktar(st.Miktar) + " x ") + st.UrunAdi, para);
                    else
                    {
                        blok.Children.Add(new TextBlock
                        {
                            Text = BuyukHarfle(st.UrunAdi), TextWrapping = TextWrapping.Wrap,
                            FontWeight = FontWeights.SemiBold, FontStyle = stil, FontSize = boy
                        });
                        IkiSutun($"  {Metin.Miktar(st.Miktar)} {(st.Birim is "ADET" or null ? "x" : st.Birim.ToLower(Metin.Tr) + " x")} {Metin.Para(st.BirimFiyat)}" +
                            (b.UrunKdv ? $"   %{Metin.Miktar(st.KdvOrani)}" : ""), para);
                    }
                    if (b.UrunBarkodu && !string.IsNullOrWhiteSpace(st.Barkod))
                        blok.Children.Add(new TextBlock { Text = "  " + st.Barkod, FontSize = boy * 0.85, Foreground = Brushes.Black });
                    if (st.IskontoTutari > 0) IkiSutun("  İndirim", "-" + Metin.Para(st.IskontoTutari));
                }
                break;
            case FisBlokTuru.AraToplamIndirim:
                // Subtotal and total discount rows appear only when the sale has a sale-level
                // discount.
                if (s.IskontoTutari > 0)
                {
                    IkiSutun("Ara toplam", Metin.Para(s.AraToplam));
                    IkiSutun("Toplam indirim", "-" + Metin.Para(s.IskontoTutari));
                }
                break;
            case FisBlokTuru.Toplam: IkiSutun(b.Metin is { Length: > 0 } ? b.Metin : "TOPLAM", Metin.ParaTl(s.Toplam)); break;
            case FisBlokTuru.AdetKdv: IkiSutun("Ürün adedi: " + Metin.Miktar(s.UrunAdedi), "KDV: " + Metin.Para(s.KdvToplam)); break;
            case FisBlokTuru.KdvDokumu:
                IkiSutun("KDV %   Matrah", "KDV");
                // One row per VAT rate from KdvDokumu. The rate text is left-aligned in a
                // 5-character field before the base amount.
                foreach (KdvDokum d in s.KdvDokumu())
                    IkiSutun($"%{Metin.Miktar(d.Oran),-5} {Metin.Para(d.Matrah)}", Metin.Para(d.Kdv));
                break;
            case FisBlokTuru.Odemeler:
                // Each payment type appears only when it is non-zero, so negative amounts still
                // print. The Veresiye label changes for returns.
                if (s.Nakit != 0) IkiSutun("Nakit", Metin.Para(s.Nakit));
                if (s.Kart != 0) IkiSutun("Kredi kartı" + (string.IsNullOrEmpty(s.PosOnayKodu) ? "" : " (Onay " + s.PosOnayKodu + ")"), Metin.Para(s.Kart));
                if (s.Veresiye != 0) IkiSutun(s.Tur == SatisTur.Iade ? "Hesaptan düşülen" : "Veresiye (hesaba)", Metin.Para(s.Veresiye));
                if (s.Havale != 0) IkiSutun("Havale / EFT", Metin.Para(s.Havale));
                if (s.YemekKarti != 0) IkiSutun("Yemek kartı", Metin.Para(s.YemekKarti));
                break;
            case FisBlokTuru.ParaUstu:
                // Tendered and change rows appear only when some cash was paid and more than that
                // was handed over; for example, Nakit 109.5 with Alınan 200 shows both. The change
                // comes from s.ParaUstu, not computed here, and the tendered row is forced
                // non-bold.
                if (s.AlinanPara > s.Nakit && s.Nakit > 0)
                {
                    IkiSutun("Alınan", Metin.Para(s.AlinanPara), false);
                    IkiSutun("PARA ÜSTÜ", Metin.Para(s.ParaUstu));
                }
                break;
            case FisBlokTuru.MusteriBakiyesi:
                // Balance is shown only for sales linked to a customer account.
                if (s.CariId != null) IkiSutun("Güncel bakiye", Metin.ParaTl(s.CariBakiye));
                break;
            case FisBlokTuru.FisBarkodu:
                {
                    // Barcode width is 0.8 × clamp(Boyut×olc, 0.4, 1.25) of content width, capped
                    // at full width. Size 1 gives 80% and 1.25 gives 100%; height is 34×Boyut×olc.
                    double bgn = genislik * Math.Min(1, 0.8 * Math.Clamp(b.Boyut * olc, 0.4, 1.25));
                    blok.Children.Add(new Image
                    {
                        Source = BarkodCizici.Cizim(s.FisNo, bgn, 34 * b.Boyut * olc),
                        Width = bgn, Height = 34 * b.Boyut * olc, HorizontalAlignment = HorizontalAlignment.Center
                    });
                    break;
                }
            case FisBlokTuru.BilgiNotu:
                // The informational note prints only without an ÖKC number, and the OkcFisNo block
                // only with one, so a sale shows at most one of the two.
                if (string.IsNullOrEmpty(s.OkcFisNo))
                    Yaz(b.Metin is { Length: > 0 } ? b.Metin : "BİLGİ FİŞİDİR — MALİ DEĞERİ YOKTUR");
                break;
            case FisBlokTuru.OkcFisNo:
                if (!string.IsNullOrEmpty(s.OkcFisNo)) Yaz("ÖKC Fiş No: " + s.OkcFisNo);
                break;
            case FisBlokTuru.QrKod:
                // When QrMetni returns null for unset text, or no image comes back, the block
                // stays empty and is dropped.
                var qr = FisResmi.QrGorsel(QrMetni(b, s));
                if (qr != null)
                {
                    // Side length is 90×Boyut×olc, capped at content width. Nearest-neighbour
                    // scaling keeps module edges hard instead of blurred.
                    double qrBoy = Math.Min(genislik, 90 * b.Boyut * olc);
                    var qrImg = new Image
                    {
                        Source = qr, Width = qrBoy, Height = qrBoy, Margin = new(0, 2, 0, 2),
                        HorizontalAlignment = b.Hiza == 0 ? HorizontalAlignment.Left
                            : b.Hiza == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Center
                    };
                    RenderOptions.SetBitmapScalingMode(qrImg, BitmapScalingMode.NearestNeighbor);
                    blok.Children.Add(qrImg);
                }
                break;
        }
    }

    /// <summary>QR'ın şifreleyeceği metin: boş ya da kutucuk hâlâ varsayılandaysa null.</summary>
    public static string? QrMetni(FisBlogu b, SatisDetay s)
    {
        bool bosVarsayilan = string.IsNullOrWhiteSpace(b.Metin)
            || b.Metin.Trim() is "https://" or "http://";
        // Placeholders are matched case-insensitively. {TOPLAM} uses invariant culture with two
        // decimals, so 109.5 becomes "109.50"; {TARIH} uses yyyy-MM-dd HH:mm.
        return bosVarsayilan ? null : b.Metin.Trim()
            .Replace("{FISNO}", s.FisNo, StringComparison.OrdinalIgnoreCase)
            .Replace("{TOPLAM}", s.Toplam.ToString("0.00", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{TARIH}", s.Tarih.ToString("yyyy-MM-dd HH:mm"), StringComparison.OrdinalIgnoreCase);
    }

    // ---------------- ESC/POS (karakter kümesi dönüşümüyle) ----------------

    public static byte[] EscPosOlustur(SatisDetay s, FisYaziciAyarlari y, GenelAyarlar a, byte[]? logo, bool cekmeceAc)
    {
        // Builds the receipt as ESC/POS bytes with the same block order and texts as Gorsel, but
        // measured in characters and printer dots.
        var p = new EscPos(y.KodSayfasi, y.Karakter, y.KucukYazi);
        double ol = GenislikOrani(a);
        int noktaG = EscPos.NoktaGenisligi(y.Genislik);
        int izinliNokta = (int)Math.Round(noktaG * ol);
        // Characters per line is the smaller of the printer's own count and what fits in the
        // allowed dots at 12 dots per character, or 9 with small font. With 576 dots at ratio 0.8,
        // izinliNokta is 461 and chr is at most 38.
        int chr = Math.Min(EscPos.KarakterSayisi(y.Genislik, y.KucukYazi), izinliNokta / (y.KucukYazi ? 9 : 12));

        double kaymaMm = KaymaMm(y, a);
        // A print area is set only when the width is narrowed or shifted. Its left offset is the
        // centring margin plus the shift at 8 dots per mm, clamped so the area stays on the paper.
        // Continuing the example, margin 57 plus a 3 mm shift (24 dots) gives 81, within 0–115.
        if (ol < 0.995 || Math.Abs(kaymaMm) > 0.01)
            p.YazmaAlani(Math.Clamp((noktaG - izinliNokta) / 2 + (int)Math.Round(kaymaMm * 8), 0, noktaG - izinliNokta),
                izinliNokta);

        // Resets bold, size and alignment after each text so the next block starts from defaults.
        void Sifirla() => p.Kalin(false).Boyut(1, 1).Hizala(0);

        // Here only a non-positive scale is replaced by 1; no range clamp is applied.
        double olc = a.Fis.Olcek is > 0 ? a.Fis.Olcek : 1;
        foreach (FisBlogu b in a.Fis.Bloklar())
        {
            double bol = b.Boyut * olc;
            int bg, by;
            // Boyut×scale of 1.6 or more gives double width and height, 1.25 or more double height
            // only, and anything smaller normal size. g is the characters per line at that width,
            // at least 8, so 38 becomes 19 at double width.
            if (bol >= 1.6) { bg = 2; by = 2; } else if (bol >= 1.25) { bg = 1; by = 2; } else { bg = 1; by = 1; }
            int g = Math.Max(8, chr / bg);

            string BuyukHarfle(string m) => b.BuyukHarf ? Metin.BuyukHarf(m) : m;

            void Yaz(string m, bool onEk = false)
            {
                if (string.IsNullOrWhiteSpace(m)) return;
                p.Hizala(b.Hiza).Kalin(b.Kalin).Boyut(bg, by);
                // Text is wrapped to g characters per line; with onEk, a null Metin counts as
                // empty.
                foreach (string s0 in EscPos.Sar(BuyukHarfle((onEk ? b.Metin ?? "" : "") + m), g)) p.Satir(s0);
                Sifirla();
            }

            void IkiSutun(string sol, string sag, bool? kalin = null)
            {
                p.Kalin(kalin ?? b.Kalin).Boyut(bg, by).IkiYana(BuyukHarfle(sol), BuyukHarfle(sag), g);
                Sifirla();
            }

            // A top gap of 6 or more becomes one blank line; smaller gaps produce nothing.
            if (b.UstBosluk >= 6) p.Satir("");

            FirmaAyarlari f = a.Firma;
            switch (b.Tur)
            {
                case FisBlokTuru.Logo:
                    // Printed only when logo bytes exist and the printer's LogoYazdir is set.
                    // Width is allowed dots × min(1, 0.7×scale), and height is 70×Boyut×scale DIPs
                    // converted to dots.
                    if (logo != null && y.LogoYazdir && FisResmi.LogoGri(logo, (int)(izinliNokta * Math.Min(1, 0.7 * olc)), (int)(70 * b.Boyut * olc * FisResmi.NoktaBasinaDip)) is { } gri)
                    {
                        p.Hizala(b.Hiza).Resim(gri.Item1, gri.Item2, gri.Item3, true);
                        p.Hizala(0);
                    }
                    break;
                case FisBlokTuru.FirmaAdi: Yaz(f.FirmaAdi, true); break;
                case FisBlokTuru.Unvan: Yaz(f.Unvan, true); break;
                case FisBlokTuru.Adres: Yaz($"{f.Adres} {f.Ilce} {f.Il}".Trim(), true); break;
                case FisBlokTuru.Telefon: Yaz(f.Telefon, true); break;
                case FisBlokTuru.VergiBilgisi: if (!string.IsNullOrWhiteSpace(f.VergiNo)) Yaz($"{f.VergiDairesi} V.D. {f.VergiNo}", true); break;
                case FisBlokTuru.Metin: Yaz(b.Metin); break;
                // A spacer is one blank line, or two when the size is 1.5 or more.
                case FisBlokTuru.Bosluk: p.Satir(""); if (bol >= 1.5) p.Satir(""); break;
                case FisBlokTuru.Cizgi:
                    // Separators span chr, not g. Style 1 repeats "- " chr/2 times, style 2 uses
                    // '=', and the others '-'; style 3 is printed bold.
                    p.Kalin(b.CizgiStili == 3).Satir(b.CizgiStili == 1 ? string.Concat(Enumerable.Repeat("- ", chr / 2)).TrimEnd() : new string(b.CizgiStili == 2 ? '=' : '-', chr));
                    p.Kalin(false);
                    break;
                case FisBlokTuru.FisBasligi: Yaz(s.Tur == SatisTur.Iade ? "İADE FİŞİ" : b.Metin is { Length: > 0 } ? b.Metin : "SATIŞ FİŞİ"); break;
                case FisBlokTuru.TarihSaat: IkiSutun($"Tarih: {s.Tarih:dd.MM.yyyy}", $"Saat: {s.Tarih:HH:mm}"); break;
                case FisBlokTuru.FisNoKasa: IkiSutun($"Fiş No: {s.FisNo}", s.KasaAdi ?? ""); break;
                case FisBlokTuru.Kasiyer: IkiSutun("Kasiyer:", s.KullaniciAdi ?? ""); break;
                case FisBlokTuru.Musteri:
                    if (s.CariAdi != null) IkiSutun("Müşteri:", s.CariAdi);
                    // The cancelled notice is always centred and bold here, while the visual path
                    // uses the block's own alignment.
                    if (s.Durum == SatisDurum.Iptal) { p.Hizala(1).Kalin().Satir("*** İPTAL EDİLMİŞ FİŞ ***"); Sifirla(); }
                    break;
                case FisBlokTuru.Urunler:
                    foreach (SatisSatir st in s.Satirlar)
                    {
                        string para = Metin.Para(Hesap.Yuvarla(st.Miktar * st.BirimFiyat));
                        if (b.TekSatir)
                            IkiSutun((st.Miktar == 1 ? "" : Metin.Miktar(st.Miktar) + " x ") + st.UrunAdi, para);
                        else
                        {
                            p.Kalin(b.Kalin).Boyut(bg, by);
                            foreach (string s0 in EscPos.Sar(BuyukHarfle(st.UrunAdi), g)) p.Satir(s0);
                            Sifirla();
                            IkiSutun($"  {Metin.Miktar(st.Miktar)} {(st.Birim is "ADET" or null ? "x" : st.Birim.ToLower(Metin.Tr) + " x")} {Metin.Para(st.BirimFiyat)}" +
                                (b.UrunKdv ? $"  %{Metin.Miktar(st.KdvOrani)}" : ""), para);
                        }
                        if (b.UrunBarkodu && !string.IsNullOrWhiteSpace(st.Barkod)) p.Satir("  " + st.Barkod);
                        if (st.IskontoTutari > 0) IkiSutun("  İndirim", "-" + Metin.Para(st.IskontoTutari));
                    }
                    break;
                case FisBlokTuru.AraToplamIndirim:
                    if (s.IskontoTutari > 0) { IkiSutun("Ara toplam", Metin.Para(s.AraToplam)); IkiSutun("Toplam indirim", "-" + Metin.Para(s.IskontoTutari)); }
                    break;
                case FisBlokTuru.Toplam: IkiSutun(b.Metin is { Length: > 0 } ? b.Metin : "TOPLAM", Metin.ParaTl(s.Toplam)); break;
                case FisBlokTuru.AdetKdv: IkiSutun("Ürün adedi: " + Metin.Miktar(s.UrunAdedi), "KDV: " + Metin.Para(s.KdvToplam)); break;
                case FisBlokTuru.KdvDokumu:
                    IkiSutun("KDV %   Matrah", "KDV");
                    foreach (KdvDokum d in s.KdvDokumu()) IkiSutun($"%{Metin.Miktar(d.Oran),-5} {Metin.Para(d.Matrah)}", Metin.Para(d.Kdv));
                    break;
                case FisBlokTuru.Odemeler:
                    if (s.Nakit != 0) IkiSutun("Nakit", Metin.Para(s.Nakit));
                    if (s.Kart != 0) IkiSutun("Kredi kartı" + (string.IsNullOrEmpty(s.PosOnayKodu) ? "" : " (Onay " + s.PosOnayKodu + ")"), Metin.Para(s.Kart));
                    if (s.Veresiye != 0) IkiSutun(s.Tur == SatisTur.Iade ? "Hesaptan düşülen" : "Veresiye (hesaba)", Metin.Para(s.Veresiye));
                    if (s.Havale != 0) IkiSutun("Havale / EFT", Metin.Para(s.Havale));
                    if (s.YemekKarti != 0) IkiSutun("Yemek kartı", Metin.Para(s.YemekKarti));
                    break;
                case FisBlokTuru.ParaUstu:
                    if (s.AlinanPara > s.Nakit && s.Nakit > 0)
                    { IkiSutun("Alınan", Metin.Para(s.AlinanPara), false); IkiSutun("PARA ÜSTÜ", Metin.Para(s.ParaUstu)); }
                    break;
                case FisBlokTuru.MusteriBakiyesi: if (s.CariId != null) IkiSutun("Güncel bakiye", Metin.ParaTl(s.CariBakiye)); break;
                case FisBlokTuru.FisBarkodu:
                    // nokta is a width estimate in modules from the FisNo length, and inceltme is
                    // the module width: 3, or 2 below size 1. It is lowered while the barcode
                    // would exceed the allowed dots, never below 1. A 9-character FisNo gives 154,
                    // so 3 × 154 = 462 > 461 and it drops to 2.
                    int nokta = 11 * (s.FisNo.Length + 2) + 13 + 20, inceltme = bol >= 1 ? 3 : 2;
                    while (inceltme > 1 && nokta * inceltme > izinliNokta) inceltme--;
                    // Barcode height is 60×size dots, clamped to 32–160.
                    p.Hizala(1).Barkod(s.FisNo, (int)Math.Clamp(60 * bol, 32, 160), inceltme);
                    p.Hizala(0);
                    break;
                case FisBlokTuru.BilgiNotu:
                    if (string.IsNullOrEmpty(s.OkcFisNo)) Yaz(b.Metin is { Length: > 0 } ? b.Metin : "BİLGİ FİŞİDİR — MALİ DEĞERİ YOKTUR");
                    break;
                case FisBlokTuru.OkcFisNo: if (!string.IsNullOrEmpty(s.OkcFisNo)) Yaz("ÖKC Fiş No: " + s.OkcFisNo); break;
                case FisBlokTuru.QrKod:
                    if (FisResmi.QrMatris(QrMetni(b, s)) is { } mat)
                    {
                        int modul = mat.GetLength(0);
                        // Module size in dots is the target side (90×size DIPs in dots, capped at
                        // the allowed width) divided by the module count, clamped between 1 and
                        // what fits. The next line raises it to 2 when two dots per module still
                        // fit.
                        int kare = Math.Clamp(Math.Min(izinliNokta, (int)(90 * bol * FisResmi.NoktaBasinaDip)) / modul, 1, Math.Max(1, izinliNokta / modul));
                        p.Hizala(b.Hiza).Matris(mat, Math.Max(kare, Math.Min(2, izinliNokta / modul)));
                        p.Hizala(0);
                    }
                    break;
            }
        }

        if (Durum.Lisans.Demo) p.Hizala(1).Kalin().Satir("*** DEMO SÜRÜM ***").Kalin(false).Hizala(0);
        if (a.Fis.ImzaBasilir(Durum.Lisans.Tur))
            p.Hizala(1).Satir("IxriRa Kasa").Hizala(0);

        // Çekmece açma kesici komutundan önce gönderilmeli
        if (cekmeceAc) p.CekmeceAc(y.CekmecePini);
        // The cut command, with the configured type and feed lines, is the last command in the
        // buffer.
        p.Kes(y.KesmeTuru, y.KesmeBoslugu);

        return p.Bayt();
    }

    /// <summary>
    /// Builds a standalone diagnostic page at full printer width, with no ratio or shift. It shows
    /// connection and paper details, character set, cut and drawer settings, Turkish letters, a
    /// digit ruler, text sizes, a barcode and a QR code.
    /// </summary>
    public static byte[] TestSayfasi(FisYaziciAyarlari y, byte[]? logo)
    {
        int chr = EscPos.KarakterSayisi(y.Genislik, y.KucukYazi);
        int noktaG = EscPos.NoktaGenisligi(y.Genislik);
        var p = new EscPos(y.KodSayfasi, y.Karakter, y.KucukYazi);

        // Logo width is 70% of the full dot width.
        if (logo != null && FisResmi.LogoGri(logo, (int)(noktaG * 0.7), 148) is { } lg)
            p.Hizala(1).Resim(lg.Item1, lg.Item2, lg.Item3, true);

        p.Hizala(1).Kalin().Boyut(2, 2).Satir("YAZICI TESTİ")
            .Boyut(1, 1).Kalin(false)
            .Satir("IxriRa Kasa " + Durum.Surum)
            .Satir(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));

        // Settings shown as labels: KesmeTuru 1 is full cut, 2 no cutter, and others partial;
        // CekmecePini 1 is pin 5, 2 is pins 2 and 5, and others pin 2.
        p.Hizala(0).Satir(new string('=', chr))
            .IkiYana("Bağlantı:", y.Hedef(null).ToString(), chr)
            .IkiYana("Kâğıt:", $"{y.Genislik} mm, {chr} karakter", chr)
            .IkiYana("Karakter:", y.Karakter switch
            {
                EscKarakter.Win1254 => $"Windows-1254 (ESC t {y.KodSayfasi})",
                EscKarakter.Duz => "Düz harf",
                _ => $"PC857 (ESC t {y.KodSayfasi})"
            }, chr)
            .IkiYana("Kesme:", y.KesmeTuru switch { 1 => "Tam", 2 => "Kesici yok", _ => "Kısmi" } + $", {y.KesmeBoslugu} satır boşluk", chr)
            .IkiYana("Çekmece:", y.CekmecePini switch { 1 => "Pin 5", 2 => "Pin 2 + 5", _ => "Pin 2" }, chr)
            .Satir(new string('-', chr))
            .Kalin().Satir("Türkçe harfler:").Kalin(false)
            .Satir("Ç Ğ İ I Ö Ş Ü   ç ğ ı i ö ş ü")
            .Satir("1.234,56 ₺  % & @ # * / + -")
            .Kalin().Satir("Satır genişliği:").Kalin(false)
            .Satir(chr >= 40 ? "(son rakam sağ kenarda olmalı)" : "(son rakam sağ kenarda)")
            .Satir(string.Concat(Enumerable.Range(1, chr).Select(i => (char)('0' + i % 10))))
            .Satir(new string('-', chr))
            .Satir("Normal yazı")
            .Kalin().Satir("Kalın yazı").Kalin(false)
            .Boyut(1, 2).Satir("Uzun yazı")
            .Boyut(2, 2).Satir("BÜYÜK YAZI").Boyut(1, 1)
            .Satir(new string('-', chr))
            .Hizala(1).Barkod("00-123456", 60, 2);
        // QR module size is 160 divided by the module count, clamped to 2–8; 25 modules give 6.
        if (FisResmi.QrMatris("IxriRa Kasa yazıcı testi") is { } m)
            p.Matris(m, Math.Clamp(160 / m.GetLength(0), 2, 8));
        foreach (string s in EscPos.Sar("Barkod ve QR kod okunabiliyorsa yazıcı resim basabiliyor.", chr)) p.Satir(s);
        p.Hizala(0)
            .Satir(new string('=', chr));

        // Türkçe harflerin yanlış göründüğünde neyi değiştireceğini bilmesi için fişte de belirt
        foreach (string s in EscPos.Sar("Türkçe harfler soru işareti ya da farklı işaret çıkıyorsa Ayarlar > Yazıcı ve cihazlar bölümünden karakter kümesini veya kod sayfası numarasını değiştirin.", chr))
            p.Satir(s);

        // Cut with the same settings as receipts; no drawer command is sent.
        return p.Kes(y.KesmeTuru, y.KesmeBoslugu).Bayt();
    }
}
