/*
 * Splits a fixed sale total across five amount boxes (nakit, kart, veresiye, havale, yemek) and
 * recomputes the remainder through Hesapla on every text change. Odenen sums those five boxes, and
 * Hesapla colours the status and enables the confirm button only when the remainder is exactly
 * zero. Kalan_Click fills one box with whatever the other four leave. Tamam_Click repeats the
 * checks before copying the box values into the public properties and calling Tamam, so callers
 * should read the properties only after confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Pencereler;

public partial class OdemePenceresi
{
    private readonly decimal _toplam;
    /// <summary>
    /// The five boxes that Odenen sums; alinan is not among them, so the amount typed there never
    /// changes the remainder.
    /// </summary>
    private readonly TextBox[] _kutular;

    public decimal Nakit { get; private set; }
    public decimal Kart { get; private set; }
    public decimal Veresiye { get; private set; }
    public decimal Havale { get; private set; }
    public decimal YemekKarti { get; private set; }
    public decimal AlinanPara { get; private set; }

    /// <summary>
    /// A null musteri disables the veresiye row; onerilenNakit prefills nakit, capped at the total,
    /// e.g. a suggestion of 150 on a total of 120 gives 120.
    /// </summary>
    public OdemePenceresi(decimal toplamTutar, Cari? musteri, bool iade, decimal? onerilenNakit = null)
    {
        InitializeComponent();
        _toplam = toplamTutar;
        toplam.Text = Metin.ParaTl(toplamTutar);
        if (iade) Title = "Parçalı iade ödemesi";

        _kutular = new[] { nakit, kart, veresiye, havale, yemek };

        if (musteri == null)
        {
            veresiye.IsEnabled = false;
            veresiyeKalan.IsEnabled = false;
            musteriBilgi.Text = "Veresiye için önce müşteri seçin (F1).";
        }
        else
        {
            musteriBilgi.Text = $"Müşteri: {musteri.Ad}  •  Bakiye: {Metin.ParaTl(musteri.Bakiye)}" +
                                (musteri.KrediLimiti > 0 ? $"  •  Limit: {Metin.ParaTl(musteri.KrediLimiti)}" : "");
        }

        // Kutular
        foreach (var k in _kutular.Append(alinan))
        {
            // Every box, alinan included, becomes the keypad's target when focused and triggers a
            // recalculation when edited.
            DoluKutu.TumunuSec(k, tuslar, true);
            k.GotKeyboardFocus += (_, _) => tuslar.Hedef = k;
            k.TextChanged += (_, _) => Hesapla();
        }
        // ENTER on the keypad runs the same validation as the confirm button.
        tuslar.TusBasildi += t => { if (t == "ENTER") Tamam_Click(this, new RoutedEventArgs()); };

        if (onerilenNakit is > 0)
            nakit.Text = Metin.Para(Math.Min(onerilenNakit.Value, toplamTutar));

        // Hesapla also runs on load, because without a prefilled nakit no TextChanged fires to set
        // the initial status.
        Loaded += (_, _) =>
        {
            nakit.Focus();
            nakit.SelectAll();
            Hesapla();
        };
    }

    private decimal Odenen => _kutular.Sum(k => k.Text.Sayi());

    private void Hesapla()
    {
        // Positive means money is still owed and negative means overpaid; only the magnitude is
        // shown, e.g. total 100 with 130 entered shows 30 under FAZLA.
        var kalan = _toplam - Odenen;
        this.kalan.Text = Metin.ParaTl(Math.Abs(kalan));

        Brush renk, arka;
        if (kalan == 0)
        {
            kalanEtiket.Text = "TAMAM";
            renk = (Brush)FindResource("Basari");
            arka = (Brush)FindResource("BasariAcik");
        }
        else if (kalan > 0)
        {
            kalanEtiket.Text = "KALAN";
            renk = (Brush)FindResource("Uyari");
            arka = (Brush)FindResource("UyariAcik");
        }
        else
        {
            kalanEtiket.Text = "FAZLA";
            renk = (Brush)FindResource("Tehlike");
            arka = (Brush)FindResource("TehlikeAcik");
        }
        kalanEtiket.Foreground = this.kalan.Foreground = renk;
        kalanKutu.Background = arka;
        tamamDugme.IsEnabled = kalan == 0;

        // Üstü
        var nak = nakit.Text.Sayi();
        var al = alinan.Text.Sayi();
        // Change is shown only when alinan exceeds nakit, e.g. nakit 80 and alinan 100 shows 20.
        paraUstu.Text = al > nak && nak >= 0 ? "Para üstü: " + Metin.ParaTl(al - nak) : "";
    }

    private void Kalan_Click(object sender, RoutedEventArgs e)
    {
        // Kalanı o satırın tutar kutusuna ata
        TextBox hedef = ((FrameworkElement)sender).Tag?.ToString() switch
        {
            "kart" => kart,
            "veresiye" => veresiye,
            "havale" => havale,
            "yemek" => yemek,
            _ => nakit
        };
        // Example: total 100, kart 30 and veresiye 20 put 50 into nakit; if the others already
        // reach or exceed the total, the target box is emptied.
        var digerleri = _kutular.Where(k => k != hedef).Sum(k => k.Text.Sayi());
        var kalan = Math.Max(0, _toplam - digerleri);
        hedef.Text = kalan > 0 ? Metin.Para(kalan) : "";
        hedef.Focus();
        hedef.SelectAll();
    }

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        // Checked again because the keypad ENTER path reaches here even while the button is
        // disabled.
        if (_toplam - Odenen != 0)
        {
            Mesaj.Uyari("Ödeme tutarlarının toplamı satış tutarına eşit olmalı.");
            return;
        }
        // Without this check, kart 150 with nakit -50 would still add up to a total of 100.
        if (_kutular.Any(k => k.Text.Sayi() < 0))
        {
            Mesaj.Uyari("Tutarlar negatif olamaz.");
            return;
        }

        Nakit = nakit.Text.Sayi();
        Kart = kart.Text.Sayi();
        Veresiye = veresiye.Text.Sayi();
        Havale = havale.Text.Sayi();
        YemekKarti = yemek.Text.Sayi();
        // AlinanPara is never below Nakit, so an empty alinan box counts as exact cash.
        AlinanPara = Math.Max(alinan.Text.Sayi(), Nakit);
        Tamam();
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat();
}
