/*
 * Builds the "today" panel on the main menu from data handed in by its caller: a cash/card split
 * bar, a table of registers and a list of items needing attention. Each call to Goster throws away
 * the previous sections and rebuilds them. Every size-dependent element registers a callback
 * through Uzayan. Uzat replays those callbacks with a 0..1 factor, so text, bar and row spacing
 * grow with the screen, and elements created later start at the last factor. Section boxes are
 * added through Bolum, which draws a divider above every section except the first.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Ana Menüde görünen bugün paneli: ödeme dağılımı, kasaların durumu ve dikkat gerektiren işler.
/// Kendi verisini yüklemez; her yenilemede <see cref="Goster"/> ile yeniden çizilir. Finans
/// bölümü finans gizliyken çizilmez.
/// </summary>
internal sealed class BugunPaneli : DockPanel
{
    /// <summary>
    /// Caps the register rows. With 7 registers, 5 rows are drawn and a "+2 kasa daha" line follows
    /// the table.
    /// </summary>
    private const int EnFazlaKasa = 5;
    /// <summary>
    /// Caps the attention rows. Hidden items are still named by title in the small line under the
    /// list.
    /// </summary>
    private const int EnFazlaDikkat = 3;

    /// <summary>
    /// These brushes are static and shared by every instance, so Firca freezes them.
    /// </summary>
    private static readonly Brush NakitRengi = Firca("#0D9488");
    private static readonly Brush KartRengi = Firca("#2563EB");
    private static readonly Brush DigerRengi = Firca("#94A3B8");
    private static readonly Brush TabloBaslik = Firca("#64748B");
    private static readonly Brush SatirCizgisi = Firca("#EEF2F6");
    private static readonly Brush UyariYazisi = Firca("#B45309");

    /// <summary>
    /// Last stretch factor passed to Uzat; it starts at 0. Uzayan applies it at once, so elements
    /// built after a resize match the current width.
    /// </summary>
    private double _u;
    private readonly TextBlock _saat = new()
    {
        FontSize = 13.5,
        Foreground = TabloBaslik,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Holds the section boxes; Goster empties it on every refresh.
    /// </summary>
    private readonly EsnekPanel _bolumler = new();

    // Uzayan öğeler (hücreler, yazılar, ikonlar): ekran genişleyince boşalan yanlar dolsun ama
    // panel değil içerik büyüsün.
    private readonly List<Action<double>> _uzayanlar = [];

    /// <summary>
    /// The header (with the time text) is docked to the top. The bordered surface is added last, so
    /// with DockPanel's default last-child fill it takes the remaining space.
    /// </summary>
    public BugunPaneli()
    {
        var baslik = AnaMenuSayfasi.GrupBasligi("BUGÜN", K("KenarKoyu"), _saat);
        DockPanel.SetDock(baslik, Dock.Top);
        Children.Add(baslik);

        Children.Add(new Border
        {
            Background = K("Yuzey"),
            BorderBrush = AnaMenuSayfasi.SadeKenar,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 2, 16, 2),
            Child = _bolumler
        });
    }

    /// <summary>0..1: ana menü ekran genişledikçe panelin yazıları, çubuğu ve satır boşlukları da
    /// artar.</summary>
    public void Uzat(double u)
    {
        // Stored before replaying so that callbacks registered later through Uzayan start from
        // this value.
        _u = u;
        foreach (var uygula in _uzayanlar)
            uygula(u);
    }

    /// <summary>
    /// Registers the callback and also runs it once with the current factor. Without the immediate
    /// call, a new element would keep its default size until the next Uzat.
    /// </summary>
    private void Uzayan(Action<double> uygula)
    {
        _uzayanlar.Add(uygula);
        uygula(_u);
    }

    /// <param name="p">Pano verisi; yoksa yalnızca dikkat bölümü çizilir.</param>
    /// <param name="finans">False ise ödeme dağılımı ve ciro gösterilmez.</param>
    /// <param name="eski">Son yenileme başarısız oldu; başlık bunu ve verinin saatini söyler.</param>
    public void Goster(PanoVerisi? p, bool finans, IReadOnlyList<DikkatOgesi> dikkat, DateTime? zaman,
        bool eski = false, int? kopukKasaId = null)
    {
        // The callback list is cleared together with the sections. Otherwise Uzat would keep
        // resizing discarded elements, and the list would grow on every refresh.
        _uzayanlar.Clear();
        _bolumler.Children.Clear();
        // When stale, the header shows the data time: HH:mm if that time is from today, otherwise
        // day, month and time. With no time at all it shows the unreachable text. When fresh, it
        // shows "HH:mm itibarıyla", or nothing if no time is given.
        _saat.Text = eski
            ? (zaman is { } z ? $"Bağlantı yok · son veri {(z.Date == DateTime.Today ? $"{z:HH:mm}" : $"{z:d MMM HH:mm}")}" : "Ana kasaya ulaşılamıyor")
            : $"{(zaman is { } d ? $"{d:HH:mm} itibarıyla" : "")}";
        _saat.Foreground = eski ? UyariYazisi : TabloBaslik;

        // The payment split needs both data and finance visibility; hiding finance removes the
        // whole section, not just the amounts.
        if (p is not null && finans)
            Bolum(OdemeBolumu(p));

        // The register table is skipped for null data or an empty list. The finans flag only drops
        // the revenue column.
        if (p is { Kasalar: { Count: > 0 } })
            Bolum(KasalarBolumu(p.Kasalar, finans, kopukKasaId));

        // Always drawn, even when p is null. An empty list still yields a placeholder row.
        Bolum(DikkatBolumu(dikkat));
    }

    /// <summary>Bölümler arasında boşluk ve ayırıcı çizgi.</summary>
    private void Bolum(FrameworkElement icerik)
    {
        // The top border is decided when the box is added. The first box sees Count 0 and gets no
        // line, and each later one gets a 1px divider above it.
        icerik.VerticalAlignment = VerticalAlignment.Center;
        _bolumler.Children.Add(new Border
        {
            Padding = new Thickness(0, 8, 0, 8),
            BorderBrush = K("Kenar"),
            BorderThickness = new Thickness(0, _bolumler.Children.Count > 0 ? 1 : 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Child = icerik
        });
    }

    /// <summary>
    /// Section title; its size runs from 16 at u=0 to 18 at u=1.
    /// </summary>
    private TextBlock Baslik(string metin)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)Application.Current.FindResource("BaslikFont"),
            Foreground = K("Metin"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Uzayan(u => t.FontSize = 16 + 2 * u);
        return t;
    }

    /// <summary>
    /// Cash and card are looked up by exact label, and every other label is summed as "other". The
    /// bar's columns are star-sized by amount. Example: 600 cash, 300 card and 100 other give
    /// toplam 1000, columns 600*, 2, 300*, 2, 100*, and tooltips showing %60, %30 and %10.
    /// </summary>
    private FrameworkElement OdemeBolumu(PanoVerisi p)
    {
        var nakit = Odeme("Nakit");
        var kart = Odeme("Kredi Kartı");
        // The clamp is applied to the sum, not per entry, so a negative entry still reduces the
        // other labels' total before it is floored at 0.
        var diger = Math.Max(0m, p.OdemeDagilimi.Where(o => o.Etiket is not ("Nakit" or "Kredi Kartı")).Sum(o => o.Deger));
        var toplam = nakit + kart + diger;

        var sol = new StackPanel();
        sol.Children.Add(Baslik("Nakit / kart dağılımı"));

        var cubuk = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Bar height grows from 10 to 14.
        Uzayan(u => cubuk.Height = 10 + 4 * u);

        var parcalar = new List<(decimal Tutar, Brush Renk, string Etiket)>();
        if (nakit > 0) parcalar.Add((nakit, NakitRengi, "Nakit"));
        if (kart > 0) parcalar.Add((kart, KartRengi, "Kart"));
        if (diger > 0) parcalar.Add((diger, DigerRengi, "Diğer"));
        // When no amount is positive, one neutral placeholder fills the bar. A Grid without column
        // definitions has a single column, so no SetColumn is needed.
        if (parcalar.Count == 0)
            cubuk.Children.Add(new Border { Background = K("Zemin"), CornerRadius = new CornerRadius(4), ToolTip = "Bugün henüz satış yok" });

        for (var i = 0; i < parcalar.Count; i++)
        {
            // A fixed 2px gap column precedes every part after the first. A part's column
            // therefore differs from i, which is why SetColumn below uses the last column index.
            if (i > 0) cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
            // MinWidth keeps a tiny share visible: 1 TL next to 10,000 TL would otherwise round to
            // almost nothing.
            cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)parcalar[i].Tutar, GridUnitType.Star), MinWidth = 4 });
            var ilk = i == 0;
            var son = i == parcalar.Count - 1;
            var parca = new Border
            {
                Background = parcalar[i].Renk,
                CornerRadius = new CornerRadius(ilk ? 4 : 0, son ? 4 : 0, son ? 4 : 0, ilk ? 4 : 0),
                ToolTip = $"{parcalar[i].Etiket}: {Metin.ParaTl(parcalar[i].Tutar)}{Yuzde(parcalar[i].Tutar)}"
            };
            Grid.SetColumn(parca, cubuk.ColumnDefinitions.Count - 1);
            cubuk.Children.Add(parca);
        }
        sol.Children.Add(cubuk);

        // The legend always shows cash on the left and card on the right, even at zero. "Other"
        // gets its own row below only when positive.
        var lejant = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        lejant.ColumnDefinitions.Add(new ColumnDefinition());
        lejant.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        lejant.ColumnDefinitions.Add(new ColumnDefinition());
        lejant.Children.Add(Lejant(NakitRengi, $"Nakit{Yuzde(nakit)}", Metin.ParaTl(nakit), false));
        var kartSag = Lejant(KartRengi, $"Kart{Yuzde(kart)}", Metin.ParaTl(kart), true);
        Grid.SetColumn(kartSag, 2);
        lejant.Children.Add(kartSag);
        sol.Children.Add(lejant);

        if (diger > 0)
        {
            var digerSat = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var digerRenk = Renk(DigerRengi);
            digerRenk.VerticalAlignment = VerticalAlignment.Top;
            // İki satıra düşünce satırlar birbirine yapışmasın.
            digerRenk.Margin = new Thickness(0, 4, 6, 0);
            digerSat.Children.Add(digerRenk);
            var digerYazi = new TextBlock
            {
                Text = $"Veresiye, havale, yemek kartı{Yuzde(diger)} · {Metin.ParaTl(diger)}",
                Foreground = K("MetinIkincil"),
                TextWrapping = TextWrapping.Wrap
            };
            Uzayan(u => digerYazi.FontSize = 13.5 + u);
            digerSat.Children.Add(digerYazi);
            sol.Children.Add(digerSat);
        }

        return sol;

        // Takes the first entry with that label; a missing entry or a negative amount gives 0.
        decimal Odeme(string ad) => Math.Max(0m, p.OdemeDagilimi.FirstOrDefault(o => o.Etiket == ad)?.Deger ?? 0m);

        // Returns an empty string when toplam is 0, which avoids dividing by zero. Math.Round on
        // decimal rounds halves to even (62.5 → 62). Each share is rounded alone, so three equal
        // thirds show %33 each.
        string Yuzde(decimal x) => toplam > 0 ? $" · %{Math.Round(x * 100 / toplam):0}" : "";
    }

    /// <summary>
    /// Dot and name sit on one line, with the amount below. The amount is wrapped in a DownOnly
    /// Viewbox, so a long figure shrinks to fit its legend column but is never enlarged. Its font
    /// runs from 16 to 22.
    /// </summary>
    private StackPanel Lejant(Brush renk, string ad, string deger, bool sag)
    {
        var panel = new StackPanel { HorizontalAlignment = sag ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        var ust = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = panel.HorizontalAlignment };
        var nokta = Renk(renk);
        nokta.Margin = new Thickness(0, 0, 6, 0);
        ust.Children.Add(nokta);
        var adYazi = new TextBlock { Text = ad, Foreground = K("MetinIkincil"), VerticalAlignment = VerticalAlignment.Center };
        Uzayan(u => adYazi.FontSize = 14 + u);
        ust.Children.Add(adYazi);
        panel.Children.Add(ust);

        var degerYazi = new TextBlock
        {
            Text = deger,
            FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)Application.Current.FindResource("SayiFont")
        };
        Uzayan(u => degerYazi.FontSize = 16 + 6 * u);
        panel.Children.Add(new Viewbox
        {
            HorizontalAlignment = panel.HorizontalAlignment,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(0, 1, 0, 0),
            Child = degerYazi
        });
        return panel;
    }

    private static Border Renk(Brush renk) => new()
    {
        Width = 10,
        Height = 10,
        CornerRadius = new CornerRadius(3),
        Background = renk,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The name column is star-sized and the others size to content, so the name takes whatever
    /// width is left. Row 0 holds the headers. Each later row holds one register, and satir tracks
    /// the row being filled.
    /// </summary>
    private FrameworkElement KasalarBolumu(List<KasaGunOzeti> kasalar, bool finans, int? kopukKasaId)
    {
        var sol = new StackPanel();
        sol.Children.Add(Baslik("Kasalar"));

        var tablo = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        tablo.ColumnDefinitions.Add(new ColumnDefinition());
        tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (finans) tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Read after the optional revenue column is added, so divider lines span every column that
        // exists.
        var sutun = tablo.ColumnDefinitions.Count;
        var satir = 0;

        // Uses satir at call time. Every cell of a row must be added before satir is incremented.
        void Ekle(UIElement e, int sutunNo)
        {
            Grid.SetRow(e, satir);
            Grid.SetColumn(e, sutunNo);
            tablo.Children.Add(e);
        }

        void Cizgi(Brush renk)
        {
            // A divider is a Border with only a bottom edge in the same row as the cells. Being
            // added first, it lies beneath them. Every row except the last gets one, so the final
            // row has no line under it.
            var c = new Border { BorderBrush = renk, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetColumnSpan(c, sutun);
            Ekle(c, 0);
        }

        tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cizgi(K("Kenar"));
        string[] basliklar = finans
            ? ["Kasa", "Durum", "Fiş", "Ciro"]
            : ["Kasa", "Durum", "Fiş"];
        for (int i = 0; i < basliklar.Length; i++)
            Ekle(Hucre(basliklar[i], sag: i >= 2, aralikli: i > 0, ust: true), i);
        satir++;

        var satirlar = kasalar.Take(EnFazlaKasa).ToList();
        for (int i = 0; i < satirlar.Count; i++)
        {
            var k = satirlar[i];
            tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (i < satirlar.Count - 1)
                Cizgi(SatirCizgisi);
            // Kasa adı tek satıra sığmazsa (örn. "Restoran (Ek - 4)") sütunu ciroyu doğrudan ezmek
            // yerine sarılır.
            var ad = Hucre(k.Ad, sag: false, aralikli: false);
            ad.TextWrapping = TextWrapping.Wrap;
            Ekle(ad, 0);
            // The register whose Id equals kopukKasaId is shown offline whatever its own state
            // says. A null kopukKasaId matches no register.
            Ekle(BaglantiHucresi(k.Id == kopukKasaId ? KasaBaglantisi.Cevrimdisi : k.Baglanti), 1);
            // N0 adds group separators in the current culture and shows no decimals.
            Ekle(Hucre($"{k.Fis:N0}", true, true), 2);
            if (finans) Ekle(Hucre(Metin.ParaTl(k.Ciro), true, true), 3);
            satir++;
        }
        sol.Children.Add(tablo);

        var kasaZarfi = kasalar.Count > EnFazlaKasa
            ? KucukYazi($"+{kasalar.Count - EnFazlaKasa} kasa daha", new Thickness(0, 4, 0, 0))
            : null;
        if (kasaZarfi is not null) sol.Children.Add(kasaZarfi);

        return sol;
    }

    /// <summary>
    /// Header cells keep 5px vertical margins and inherit their font. Body cells use AnaFont, with
    /// margins growing from 6 to 11 and size from 15 to 17.
    /// </summary>
    private TextBlock Hucre(string metin, bool sag, bool aralikli, bool ust = false)
    {
        var h = new TextBlock
        {
            Text = metin,
            TextAlignment = sag ? TextAlignment.Right : TextAlignment.Left,
            HorizontalAlignment = sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ust ? TabloBaslik : K("Metin"),
            FontWeight = ust ? FontWeights.SemiBold : FontWeights.Normal
        };
        if (!ust)
            h.FontFamily = (FontFamily)Application.Current.FindResource("AnaFont");
        Uzayan(u =>
        {
            h.FontSize = ust ? 13.5 + u : 15 + 2 * u;
            var d = ust ? 5 : 6 + 5 * u;
            h.Margin = new Thickness(aralikli ? 10 : 0, d, 0, d);
        });
        return h;
    }

    /// <summary>
    /// Any state other than Bagli or Cevrimdisi falls to "Kapalı" with muted colours.
    /// </summary>
    private FrameworkElement BaglantiHucresi(KasaBaglantisi b)
    {
        var (metin, renk, koyu) = b switch
        {
            KasaBaglantisi.Bagli => ("Çevrimiçi", K("Basari"), K("BasariKoyu")),
            KasaBaglantisi.Cevrimdisi => ("Bağlantı yok", K("Uyari"), UyariYazisi),
            _ => ("Kapalı", K("MetinSoluk"), K("MetinIkincil")),
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        panel.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = renk,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = metin,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = koyu,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// The badge shows the full item count, not the number of rows drawn. An empty list is replaced
    /// by one "all good" item with no action, so the section is never blank.
    /// </summary>
    private FrameworkElement DikkatBolumu(IReadOnlyList<DikkatOgesi> l)
    {
        var sol = new StackPanel();
        var baslik = new StackPanel { Orientation = Orientation.Horizontal };
        baslik.Children.Add(Baslik("Dikkat gerektirenler"));
        if (l.Count > 0)
            baslik.Children.Add(new Border
            {
                MinWidth = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = K("Zemin"),
                Padding = new Thickness(7, 0, 7, 0),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = $"{l.Count}", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = K("MetinIkincil"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
        sol.Children.Add(baslik);

        var satirlar = l.Count > 0 ? l.Take(EnFazlaDikkat).ToList() : [new DikkatOgesi(PackIconKind.CheckCircleOutline, DikkatTonu.Iyi, "Her şey yolunda", "Dikkat gerektiren bir iş yok", null, null)];
        for (int i = 0; i < satirlar.Count; i++)
        {
            var satir = DikkatSatiri(satirlar[i]);
            var ilk = i == 0;
            // The first row keeps a fixed 8px gap under the title; later rows grow from 6 to 10.
            Uzayan(u => satir.Margin = new Thickness(0, ilk ? 8 : 6 + 4 * u, 0, 0));
            sol.Children.Add(satir);
        }

        // With 5 items, 3 rows are drawn and the line reads "+2 iş daha:" followed by the titles
        // of items 4 and 5.
        if (l.Count > EnFazlaDikkat)
            sol.Children.Add(KucukYazi($"+{l.Count - EnFazlaDikkat} iş daha: {string.Join(", ", l.Skip(EnFazlaDikkat).Select(x => x.Baslik))}", new Thickness(2, 5, 0, 0)));
        return sol;
    }

    /// <summary>
    /// The tone picks the icon box background and the icon colour; Iyi and any unlisted tone use
    /// the success colours.
    /// </summary>
    private FrameworkElement DikkatSatiri(DikkatOgesi o)
    {
        var (zemin, nokta) = o.Ton switch
        {
            DikkatTonu.Uyari => (K("UyariAcik"), UyariYazisi),
            DikkatTonu.Bilgi => (K("BirincilAcik"), K("BirincilKoyu")),
            DikkatTonu.Tehlike => (K("TehlikeAcik"), Firca("#B91C1C")),
            _ => (K("BasariAcik"), K("BasariKoyu"))
        };
        var govde = new DockPanel();

        var ikonKutu = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = zemin,
            Margin = new Thickness(0, 0, 11, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new PackIcon { Kind = o.Ikon, Width = 20, Height = 20, Foreground = nokta, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        govde.Children.Add(ikonKutu);

        if (o.Eylem is not null)
        {
            var ok = new PackIcon { Kind = PackIconKind.ChevronRight, Width = 20, Height = 20, Foreground = K("MetinSoluk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(11, 0, 0, 0) };
            // The chevron must be docked right and added before the text stack. The text, as
            // DockPanel's last child, then fills the space between icon and chevron.
            DockPanel.SetDock(ok, Dock.Right);
            govde.Children.Add(ok);
        }

        var yazilar = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var baslikYazi = new TextBlock { Text = o.Baslik, FontWeight = FontWeights.SemiBold, Foreground = K("Metin"), TextWrapping = TextWrapping.Wrap };
        Uzayan(u => baslikYazi.FontSize = 15 + 1.5 * u);
        yazilar.Children.Add(baslikYazi);
        var ikinci = new TextBlock { Foreground = K("MetinIkincil"), TextWrapping = TextWrapping.Wrap };
        // Miktar gözden kaçmasın: değer kalın.
        ikinci.Inlines.Add(new Run(o.Deger) { FontWeight = FontWeights.SemiBold, Foreground = K("Metin") });
        if (o.Git is not null)
        {
            ikinci.Inlines.Add(new Run(" · "));
            ikinci.Inlines.Add(new Run(o.Git) { FontWeight = FontWeights.SemiBold, Foreground = K("BirincilKoyu") });
        }
        Uzayan(u => ikinci.FontSize = 14 + u);
        yazilar.Children.Add(ikinci);
        govde.Children.Add(yazilar);

        FrameworkElement elemani;
        // With an action, the whole row becomes a Button. Its automation name is set to the title
        // because its content is a panel rather than text, and Click runs the action. Without an
        // action the row is a plain bordered card.
        if (o.Eylem is { } baslat)
        {
            var dugme = new Button
            {
                Style = (Style)Application.Current.FindResource("PanelSatiri"),
                Content = govde,
                ToolTip = o.Git
            };
            AutomationProperties.SetName(dugme, o.Baslik);
            dugme.Click += (_, _) => baslat();
            elemani = dugme;
        }
        else
        {
            elemani = new Border
            {
                Background = K("Yuzey"),
                BorderBrush = K("Kenar"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 6, 6),
                Child = govde
            };
        }
        // Row minimum height grows from 48 to 62.
        Uzayan(u => elemani.MinHeight = 48 + 14 * u);
        return elemani;
    }

    private TextBlock KucukYazi(string metin, Thickness kenar)
    {
        var t = new TextBlock { Text = metin, Foreground = K("MetinIkincil"), TextWrapping = TextWrapping.Wrap, Margin = kenar };
        Uzayan(u => t.FontSize = 13.5 + u);
        return t;
    }

    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    internal static Brush K(string ad) => (Brush)Application.Current.FindResource(ad);

    /// <summary>
    /// Parses a colour string into a SolidColorBrush and freezes it. A frozen brush cannot be
    /// changed and can be shared across threads. An unparseable string makes the converter throw.
    /// </summary>
    internal static Brush Firca(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
