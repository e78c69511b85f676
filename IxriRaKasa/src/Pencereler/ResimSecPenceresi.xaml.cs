/*
 * Lets the user pick a product image from an internet search, a file dialog, a dropped file or
 * bitmap, or the clipboard, and hands the result back through Resim. Each source ends by shrinking
 * the image with Resimler.Kucult to 480 and 85 and then calling Tamam; Kaldir_Click instead sets
 * Resim to null before Tamam. Internet results build up in _liste across pages, with repeats
 * dropped by BuyukResim. The _mesgul flag, set through Bekle, stops searches and downloads from
 * overlapping.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;
using Microsoft.Win32;

namespace IxriRa.Kasa.Pencereler;

public partial class ResimSecPenceresi
{
    /// <summary>
    /// Sent only with the first page's query.
    /// </summary>
    private readonly string? _barkod;
    /// <summary>
    /// Holds results from every page loaded since the last new search.
    /// </summary>
    private readonly List<InternetResim.Sonuc> _liste = [];
    /// <summary>
    /// Zero-based page index; a new search resets it and DahaFazla_Click advances it.
    /// </summary>
    private int _sayfa;
    /// <summary>
    /// True while the wait overlay is shown; Ara and Sonuc_Click return immediately while it is
    /// set.
    /// </summary>
    private bool _mesgul;

    public byte[]? Resim { get; private set; }

    /// <summary>
    /// mevcutResimVar controls only the remove button; mevcutResim controls the preview, so each
    /// can appear without the other.
    /// </summary>
    public ResimSecPenceresi(string? urunAdi, string? barkod, bool mevcutResimVar, ImageSource? mevcutResim = null)
    {
        InitializeComponent();
        _barkod = barkod;
        AltBaslik = string.IsNullOrWhiteSpace(urunAdi) ? "Hızlı tuşlarda ve ürün kartında görünür" : urunAdi;
        aramaKutusu.Text = urunAdi ?? "";

        kaldirDugme.Visibility = mevcutResimVar ? Visibility.Visible : Visibility.Collapsed;
        mevcut.Source = mevcutResim;
        mevcutPanel.Visibility = mevcutResim != null ? Visibility.Visible : Visibility.Collapsed;

        AllowDrop = true;
        Drop += Birak_Drop;

        Loaded += async (_, _) =>
        {
            secInternet.IsChecked = true;
            // A search starts on load when there is a product name or a barcode; otherwise the
            // search box takes focus.
            if (!string.IsNullOrWhiteSpace(aramaKutusu.Text) || !string.IsNullOrWhiteSpace(_barkod))
                await Ara(true);
            else
                aramaKutusu.Focus();
        };
    }

    #region Kaynaklar

    private void Kaynak_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the panels are assigned; the
        // guard skips that call.
        if (!IsInitialized) return;
        panelInternet.Visibility = secInternet.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        panelBilgisayar.Visibility = secBilgisayar.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A non-null text shows the overlay and marks the window busy; null clears both.
    /// </summary>
    private void Bekle(string? metin)
    {
        _mesgul = metin != null;
        bekleme.Visibility = metin == null ? Visibility.Collapsed : Visibility.Visible;
        beklemeMetin.Text = metin ?? "";
        araDugme.IsEnabled = metin == null;
    }

    /// <summary>
    /// Returns false when shrinking throws, so callers can try another source or warn; on success
    /// the window is already closed.
    /// </summary>
    private bool Ekle(byte[] veri)
    {
        try
        {
            Resim = Resimler.Kucult(veri, 480, 85);
            Tamam();
            return true;
        }
        catch
        {
            return false;
        }
    }

    #endregion

    #region İnternet

    private async Task Ara(bool yeni)
    {
        if (_mesgul) return;
        if (yeni)
        {
            _sayfa = 0;
            _liste.Clear();
            sonuclar.ItemsSource = null;
        }
        Bekle("Aranıyor...");
        aramaBilgi.Text = "";
        try
        {
            // The barcode only goes with page 0; later pages search by text alone.
            var sonuc = await InternetResim.Ara(_sayfa == 0 ? _barkod : null, aramaKutusu.Text, _sayfa);
            foreach (var r in sonuc)
                if (_liste.All(x => x.BuyukResim != r.BuyukResim)) _liste.Add(r);
            // Cleared first so the list control re-reads the same list instance, which raises no
            // change notifications of its own.
            sonuclar.ItemsSource = null;
            sonuclar.ItemsSource = _liste;
            if (yeni) kaydirici.ScrollToTop();
            aramaBilgi.Text = _liste.Count == 0
                ? "Sonuç bulunamadı. Aramayı kısaltıp tekrar deneyin (ör. sadece marka ve ürün adı)."
                : $"{_liste.Count} resim bulundu — eklemek istediğiniz resme tıklayın.";
            // The more button depends on the raw page size, not on how many entries survived the
            // duplicate filter.
            dahaFazla.Visibility = sonuc.Count >= InternetResim.SayfaBoyu ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The error replaces the info text, and results already listed stay visible.
            aramaBilgi.Text = ex.Message;
        }
        finally
        {
            Bekle(null);
        }
    }

    private async void Ara_Click(object sender, RoutedEventArgs e) => await Ara(true);

    private async void Arama_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await Ara(true);
    }

    private async void DahaFazla_Click(object sender, RoutedEventArgs e)
    {
        _sayfa++;
        await Ara(false);
    }

    private async void Sonuc_Click(object sender, RoutedEventArgs e)
    {
        if (_mesgul || ((FrameworkElement)sender).Tag is not InternetResim.Sonuc s) return;
        Bekle("Resim ekleniyor...");
        try
        {
            // Önce büyük, olmazsa yedekler, en son küçük boyut
            foreach (var url in new[] { s.BuyukResim }.Concat(s.Yedekler).Append(s.KucukResim).Distinct())
            {
                if (string.IsNullOrEmpty(url)) continue;
                try
                {
                    var veri = await InternetResim.Indir(url);
                    // A download or decode failure moves on to the next address; the first one
                    // that succeeds closes the window.
                    if (Ekle(veri)) return;
                }
                catch { }
            }
            Mesaj.Uyari("Bu resim indirilemedi. Listeden başka bir resim seçin.");
        }
        finally
        {
            // After a success the window is closed, so the overlay is reset only while it is still
            // visible.
            if (IsVisible) Bekle(null);
        }
    }

    #endregion

    #region Bilgisayardan

    private void DosyaSec_Click(object sender, MouseButtonEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Ürün resmi seçin",
            Filter = "Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff|Tüm dosyalar|*.*"
        };
        // A file that cannot be decoded leaves the dialog open with a warning.
        if (dlg.ShowDialog(this) == true)
            if (!Ekle(File.ReadAllBytes(dlg.FileName)))
                Mesaj.Uyari("Bu dosya bir resim olarak açılamadı.");
    }

    private void Birak_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Only the first dropped file is used; unreadable files and undecodable images give the
        // same warning.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dosyalar && dosyalar.Length > 0)
        {
            byte[]? veri = null;
            try { veri = File.ReadAllBytes(dosyalar[0]); } catch { }
            if (veri == null || !Ekle(veri))
                Mesaj.Uyari("Bu dosya bir resim olarak açılamadı.");
            return;
        }
        // A dropped bitmap is used only when no file list came with the drop.
        if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource bmp)
        {
            Resim = Resimler.Kucult(bmp, 480, 85);
            Tamam();
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Panoda resim varsa Ctrl+V ile
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && e.OriginalSource is not TextBox
            && Clipboard.ContainsImage())
        {
            var img = Clipboard.GetImage();
            if (img != null)
            {
                e.Handled = true;
                Resim = Resimler.Kucult(img, 480, 85);
                Tamam();
                return;
            }
        }
        base.OnPreviewKeyDown(e);
    }

    #endregion

    /// <summary>
    /// Closes through Tamam with a null Resim, unlike Vazgec_Click, which closes through Kapat.
    /// </summary>
    private void Kaldir_Click(object sender, RoutedEventArgs e)
    {
        Resim = null;
        Tamam();
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat();
}
