/*
 * Shows one or more labelled codes in a modal window, each in a large monospaced read-only box,
 * with a copy-to-clipboard button and an optional print button. The private constructor builds the
 * whole layout in code. The two static entry points, KatilimKodu and KurtarmaKodu, fill it in and
 * open it with ShowDialog. For the recovery code, a confirmation checkbox enables the OK button,
 * and a Closing handler asks before an unconfirmed close. Printing uses a FlowDocument that a
 * delegate builds on demand, and Yazdir fits it to the chosen printer's printable area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Tek kullanımlık kodlar için tek seferlik pencere: büyük puntoyla göster, panoya kopyala, isteğe bağlı yazdır.
/// </summary>
public sealed class KodPenceresi : SsPencere
{
    /// <summary>
    /// Each tuple in kodlar becomes one label and value box, in array order. onayGerekli controls
    /// three things: whether the checkbox is visible, whether Tamam starts disabled, and whether
    /// the close guard is attached. A null yazdir means no print button is added.
    /// </summary>
    private KodPenceresi(string baslik, string altBaslik, PackIconKind ikon,
        (string Etiket, string Deger)[] kodlar, string aciklama, bool onayGerekli, Func<FlowDocument>? yazdir)
    {
        Title = baslik;
        AltBaslik = altBaslik;
        Ikon = ikon;
        Width = 660;
        // The width is fixed, but the height follows the content, so the window grows with the
        // number of codes and with how the explanation wraps.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        var govde = new StackPanel { Margin = new Thickness(26, 16, 26, 24) };

        foreach (var (etiket, deger) in kodlar)
        {
            govde.Children.Add(new TextBlock
            {
                Text = etiket,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = (Brush)FindResource("MetinIkincil"),
                Margin = new Thickness(0, 10, 0, 4),
            });
            govde.Children.Add(new Border
            {
                Background = (Brush)FindResource("YuzeyIkincil"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 8, 16, 8),
                Child = new TextBox
                {
                    Text = deger,
                    IsReadOnly = true,
                    FontSize = deger.Length > 20 ? 26 : 34,
                    FontFamily = new FontFamily("Consolas"),
                    FontWeight = FontWeights.Bold,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = (Brush)FindResource("Birincil"),
                },
            });
        }

        govde.Children.Add(new TextBlock
        {
            Text = aciklama,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
            LineHeight = 20,
            FontSize = 13.5,
            Foreground = (Brush)FindResource("MetinIkincil"),
        });

        var onay = new CheckBox
        {
            Content = "Kodu güvenli bir yere kaydettim (yazdırdım ya da not ettim)",
            Margin = new Thickness(0, 16, 0, 0),
            Visibility = onayGerekli ? Visibility.Visible : Visibility.Collapsed,
        };
        govde.Children.Add(onay);

        var satir = new DockPanel { Margin = new Thickness(0, 20, 0, 0) };
        // When confirmation is required, Tamam starts disabled. The two checkbox handlers below
        // keep it in step, so unticking the box disables it again.
        var tamam = new IkonButon { Metin = "Tamam", Ikon = PackIconKind.Check, Style = (Style)FindResource("BtnBasari"), IsEnabled = !onayGerekli };
        tamam.Click += (_, __) => Tamam();
        onay.Checked += (_, __) => tamam.IsEnabled = true;
        onay.Unchecked += (_, __) => tamam.IsEnabled = false;
        DockPanel.SetDock(tamam, Dock.Right);
        satir.Children.Add(tamam);

        var ortadaki = new StackPanel { Orientation = Orientation.Horizontal };
        var kopyala = new IkonButon { Metin = "Panoya kopyala", Ikon = PackIconKind.ContentCopy, Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 0, 8, 0) };
        kopyala.Click += (_, __) =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard. The catch
            // turns that into a warning instead of an unhandled exception.
            try
            {
                // The clipboard gets one line per code in the form "label: value". For the
                // recovery window that is two lines, first the chain number and then the recovery
                // code.
                Clipboard.SetText(string.Join(Environment.NewLine, kodlar.Select(x => $"{x.Etiket}: {x.Deger}")));
                Bildirim.Basari("Panoya kopyalandı");
            }
            catch (Exception)
            {
                Mesaj.Uyari("Pano şu an kullanılamıyor; kodu elle not edin.", "Dikkat");
            }
        };
        ortadaki.Children.Add(kopyala);
        if (yazdir is not null)
        {
            var yaz = new IkonButon { Metin = "Yazdır", Ikon = PackIconKind.Printer, Style = (Style)FindResource("BtnIkincil") };
            // The delegate is called on every click, so each print builds a fresh document.
            yaz.Click += (_, __) => Yazdir(yazdir());
            ortadaki.Children.Add(yaz);
        }
        satir.Children.Add(ortadaki);
        govde.Children.Add(satir);

        Content = govde;

        // Kurtarma kodu: onay kutusu işaretlenmeden kapatılırsa önce sorulur.
        if (onayGerekli)
        {
            EscIleKapat = false;
            // Closing fires for every close path, including Tamam. Ticking the checkbox skips the
            // question, and otherwise the close is cancelled when Mesaj.Sor returns false.
            Closing += (_, e) =>
            {
                if (onay.IsChecked == true) return;
                e.Cancel = !Mesaj.Sor("Kurtarma kodu bir daha gösterilmez. Kaydetmeden kapatılsın mı?",
                    "Kurtarma kodu", "Kapat", "Geri dön", tehlikeli: true);
            };
        }
    }

    private static void Yazdir(FlowDocument doc)
    {
        try
        {
            var pd = new System.Windows.Controls.PrintDialog();
            // If the user cancels the print dialog, nothing is printed. The page size is set only
            // after a printer is chosen, because the printable area depends on that printer.
            if (pd.ShowDialog() != true) return;
            doc.PageWidth = pd.PrintableAreaWidth;
            doc.PageHeight = pd.PrintableAreaHeight;
            doc.PagePadding = new Thickness(60);
            // With an infinite column width, the FlowDocument prints as a single column. Otherwise
            // it would split into several columns on a wide page.
            doc.ColumnWidth = double.PositiveInfinity;
            // FlowDocument exposes its paginator only through IDocumentPaginatorSource, which is
            // why the cast is needed.
            pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "IxriRa Kasa — şube zinciri kurtarma bilgisi");
        }
        catch (Exception ex)
        {
            Mesaj.Hata("Yazdırılamadı: " + ex.Message, "İşlem yapılamadı");
        }
    }

    /// <summary>Şube davet kodu. 8 haneli kod iki parçalı gösterilir.</summary>
    public static void KatilimKodu(SubeDaveti d)
    {
        // An eight-character code gets a hyphen after its fourth character, so "ABCDEFGH" becomes
        // "ABCD-EFGH". Codes of any other length are shown unchanged. The copied text also
        // contains the hyphen.
        var kod = d.Kod.Length == 8 ? d.Kod.Insert(4, "-") : d.Kod;
        var pencere = new KodPenceresi(
            "Katılım kodu",
            $"{d.SubeKodu} — {d.SubeAdi}",
            PackIconKind.KeyAdd,
            new[] { ("KATILIM KODU", kod) },
            $"{d.SubeAdi} şubesinin ana kasasında Ana Menü › Şubeler › \"Şube olarak katıl\" ile bu kodu yazın. " +
            $"Kod {d.Bitis:dd.MM.yyyy HH:mm}'e kadar geçerlidir ve tek kullanımlıktır.\n\n" +
            "Şube kodu yazınca bu bilgisayarın Şubeler ekranında bir doğrulama numarası belirir; " +
            "şubenin ekranındaki numarayla aynıysa onaylayın.",
            onayGerekli: false, yazdir: null);
        // The join code needs no confirmation and has no print option, so this window can be
        // closed freely.
        pencere.ShowDialog();
    }

    /// <summary>Kurtarma kodu. Zincir numarasıyla birlikte tek sefer gösterilir.</summary>
    public static void KurtarmaKodu(string zincirId, string zincirAdi, string kod)
    {
        // The window shows two entries, the chain number first and then the recovery code, both
        // for the clipboard and on screen.
        var pencere = new KodPenceresi(
            "Kurtarma kodu",
            zincirAdi,
            PackIconKind.ShieldKey,
            new[] { ("ZİNCİR NUMARASI", zincirId), ("KURTARMA KODU", kod) },
            "Genel merkez bilgisayarı bozulur ya da değişirse, yeni bilgisayarda Şubeler › \"Genel merkezi geri al\" ile " +
            "bu iki bilgiyle zinciri geri alırsınız. Kod bir daha gösterilmez: yazdırıp güvenli bir yerde saklayın. " +
            "Kodu bilen biri genel merkez olabilir, kimseyle paylaşmayın.\n\n" +
            "CYTAREX bu kodu bilmez; kod olmadan zincirin anahtarlarını kimse açamaz.",
            onayGerekli: true,
            yazdir: () => KurtarmaBelgesi(zincirId, zincirAdi, kod));
        pencere.ShowDialog();
    }

    /// <summary>
    /// Builds the printed recovery sheet: a heading, the chain name, the creation time, both values
    /// in large Consolas type, and storage instructions.
    /// </summary>
    private static FlowDocument KurtarmaBelgesi(string zincirId, string zincirAdi, string kod)
    {
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 14 };
        doc.Blocks.Add(new Paragraph(new Bold(new Run("CYTAREX KASA — ŞUBE ZİNCİRİ KURTARMA BİLGİSİ")))
        { FontSize = 20 });
        doc.Blocks.Add(new Paragraph(new Run(
            $"Zincir: {zincirAdi}\nOluşturma: {DateTime.Now:dd.MM.yyyy HH:mm}")));
        doc.Blocks.Add(new Paragraph(new Run("Zincir numarası")) { Margin = new Thickness(0, 16, 0, 0) });
        doc.Blocks.Add(new Paragraph(new Bold(new Run(zincirId))) { FontFamily = new FontFamily("Consolas"), FontSize = 22 });
        doc.Blocks.Add(new Paragraph(new Run("Kurtarma kodu")) { Margin = new Thickness(0, 12, 0, 0) });
        doc.Blocks.Add(new Paragraph(new Bold(new Run(kod))) { FontFamily = new FontFamily("Consolas"), FontSize = 26 });
        doc.Blocks.Add(new Paragraph(new Run(
            "Genel merkez bilgisayarı bozulur ya da değişirse: yeni bilgisayarda IxriRa Kasa'yı kurun, " +
            "Ana Menü › Şubeler › \"Genel merkezi geri al\" ile bu iki bilgiyi yazın.\n\n" +
            "Bu kağıdı kasada değil, güvenli bir yerde saklayın. Kodu bilen biri zincirin genel merkezi olabilir. " +
            "CYTAREX bu kodu bilmez ve kodunuzu yeniden üretemez."))
        { Margin = new Thickness(0, 20, 0, 0) });
        return doc;
    }
}
