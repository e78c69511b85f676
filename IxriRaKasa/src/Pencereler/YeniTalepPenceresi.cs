/*
 * Builds a support-request dialog entirely in code, with category radio buttons, subject and
 * description boxes, and two ways to attach one file or image. Category clicks and attachments
 * update fields that Gonder reads. Gonder checks minimum lengths, fills Talep and calls Tamam, so
 * a caller reads Talep after the dialog closes; Talep stays null unless sending passed validation.
 * An image that arrives with an error message also switches the category and appends that error to
 * the description.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Sayfalar;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Yeni destek talebi — konu, açıklama ve opsiyonel ekran görüntüsü.
/// </summary>
public sealed class YeniTalepPenceresi : SsPencere
{
    private readonly TextBox _konu;
    private readonly TextBox _metin;
    private readonly TextBlock _ekBilgi;
    private readonly WrapPanel _kategoriler;

    /// <summary>
    /// This matches the button checked at start. If DestekKategorileri.Hepsi has no such entry, no
    /// button is checked, but this value is still sent.
    /// </summary>
    private string _kategori = "Dilek-Şikayet";
    /// <summary>
    /// Attachment bytes and name; a new attachment replaces the previous one.
    /// </summary>
    private byte[]? _ek;
    private string? _ekAdi;

    public YeniDestekTalebi? Talep { get; private set; }

    public YeniTalepPenceresi()
    {
        Title = "Yeni Destek Talebi";
        Width = 600;
        Height = 560;

        // — Kategori —
        _kategoriler = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 16) };
        foreach (var k in DestekKategorileri.Hepsi)
        {
            // RadioButtons without a GroupName in the same WrapPanel are mutually exclusive. Tag
            // holds the category text that GorselEklendi matches against.
            var rb = new RadioButton
            {
                Content = k,
                Tag = k,
                IsChecked = k == _kategori,
                Margin = new Thickness(0, 0, 16, 8),
                FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The handler is attached after IsChecked is set, so the initial check does not fire
            // it; each handler captures its own k.
            rb.Checked += delegate { _kategori = k; };
            _kategoriler.Children.Add(rb);
        }

        // — Konu —
        _konu = new TextBox
        {
            FontSize = 15,
            Padding = new Thickness(8),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // — Açıklama —
        _metin = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Padding = new Thickness(8),
            Height = 170
        };

        // — Ek ekran görüntüsü —
        _ekBilgi = new TextBlock
        {
            Text = "Ekran görüntüsü eklemek isteğe bağlı.",
            Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 0, 14, 0)
        };
        var ekleDugmesi = new IkonButon
        {
            Metin = "Ekle…",
            Ikon = PackIconKind.Paperclip,
            Style = (Style)FindResource("BtnIkincil")
        };
        ekleDugmesi.Click += DosyaSec;

        var ekran = new IkonButon
        {
            Metin = "Görsel Ekle",
            Ikon = PackIconKind.ChevronRight,
            IkonBoyutu = 19,
            Style = (Style)FindResource("BtnIkincil"),
            Margin = new Thickness(10, 0, 0, 0)
        };
        // GorselEklendi is passed as the callback; DestekEki decides when and with what arguments
        // it is called.
        ekran.Click += delegate { DestekEki.GorselMenusu(ekran, this, GorselEklendi); };

        // — Butonlar —
        var gonder = new IkonButon
        {
            Metin = "Gönder",
            Ikon = PackIconKind.Send,
            Margin = new Thickness(10, 0, 0, 0)
        };
        gonder.Click += Gonder;
        var iptal = new IkonButon
        {
            Metin = "İptal",
            IsCancel = true,
            Style = (Style)FindResource("BtnIkincil")
        };

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 16),
                    Children =
                    {
                        new PackIcon { Kind = PackIconKind.Headset, Width = 26, Height = 26, Foreground = (System.Windows.Media.Brush)FindResource("Birincil"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) },
                        new TextBlock { Text = "Yardım Talebi", Style = (Style)FindResource("KartBaslik"), FontSize = 20, VerticalAlignment = VerticalAlignment.Center }
                    }
                },
                Etiket("Talebin konusu nedir?"), _kategoriler,
                Etiket("Başlık"), _konu,
                Etiket("Detaylı Açıklama"), _metin,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { ekleDugmesi, ekran, _ekBilgi }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 20, 0, 0),
                    Children = { iptal, gonder }
                }
            }
        };

        // Focus is set on Loaded, once the controls are in the displayed window.
        Loaded += Acildi;
    }

    private void EkAta(byte[] veri, string ad)
    {
        _ek = veri;
        _ekAdi = ad;
        // The size is shown in whole kilobytes, truncated: 1500 bytes shows as 1 KB, and anything
        // under 1024 bytes as 0 KB.
        _ekBilgi.Text = $"📎 {ad}  ({veri.Length / 1024} KB)";
    }

    private void DosyaSec(object sender, RoutedEventArgs e)
    {
        // Attaches only when DosyadanSec yields a pair to deconstruct; otherwise the current
        // attachment stays.
        if (DestekEki.DosyadanSec(this) is var (veri, ad))
            EkAta(veri, ad);
    }

    private void GorselEklendi(byte[] veri, string ad, string? hata)
    {
        EkAta(veri, ad);
        if (hata == null) return;
        foreach (var rb in _kategoriler.Children.OfType<RadioButton>())
        {
            // Setting IsChecked raises Checked, and that handler updates _kategori. If no button
            // has this tag, the category stays unchanged.
            if (Equals(rb.Tag, "Hata bildirimi")) rb.IsChecked = true;
        }
        // Skipped when the description already contains the error, so the same error is not added
        // twice. With an empty description, the final TrimStart leaves only the appended error
        // line.
        if (!_metin.Text.Contains(hata))
            _metin.Text = (_metin.Text.TrimEnd() + "\n\nProgramın verdiği hata: " + hata).TrimStart();
    }

    private void Gonder(object sender, RoutedEventArgs e)
    {
        // Checks run on trimmed text: the subject needs at least 3 characters and the description
        // at least 5. On failure the user is warned, the field gets focus, and Talep stays unset.
        if (_konu.Text.Trim().Length < 3) { Mesaj.Uyari("Konuyu yazın.", "Dikkat"); _konu.Focus(); return; }
        if (_metin.Text.Trim().Length < 5) { Mesaj.Uyari("Açıklamayı yazın.", "Dikkat"); _metin.Focus(); return; }
        Talep = new YeniDestekTalebi
        {
            Kategori = _kategori,
            Konu = _konu.Text.Trim(),
            Metin = _metin.Text.Trim(),
            Ek = _ek,
            EkAdi = _ekAdi
        };
        Tamam();
    }

    /// <summary>Alanın üstündeki küçük başlık.</summary>
    private TextBlock Etiket(string metin) => new() { Text = metin, Style = (Style)FindResource("Etiket"), Margin = new Thickness(0, 0, 0, 6) };

    private void Acildi(object sender, RoutedEventArgs e)
    {
        _konu.Focus();
    }
}
