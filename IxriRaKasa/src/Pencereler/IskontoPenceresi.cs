/*
 * This dialog applies a discount to either the selected basket line or the whole basket, entered
 * as a percentage or an amount. The constructor builds quick percentage buttons, preloads any
 * existing basket-level discount and can force the mode. Every change to the value or the radio
 * buttons redraws the preview through Hesapla, using Taban and IndirimTL. Uygula_Click checks the
 * effective percentage against the configured maximum, writes the discount to the line or the
 * basket, recalculates the basket and closes. Kaldir_Click zeroes the discount for the same scope.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Satis;

namespace IxriRa.Kasa.Pencereler;

/// <summary>İndirim veya iskonto uygulama — yüzde/tutar, genel/satır, parmak tuşlarıyla.</summary>
public partial class IskontoPenceresi : SsPencere
{
    private readonly Sepet _sepet;
    /// <summary>
    /// When this is null the line option is disabled, so only a basket-level discount can be
    /// applied.
    /// </summary>
    private readonly SepetSatiri _satir; // boşsa genel iskonto

    public IskontoPenceresi(Sepet sepet, SepetSatiri seciliSatir, bool? tutarla = null)
    {
        InitializeComponent();
        _sepet = sepet;
        _satir = seciliSatir;
        tuslar.Hedef = deger;
        Altyapi.DoluKutu.TumunuSec(deger, tuslar);
        tuslar.TusBasildi += t => { if (t == "ENTER") Uygula_Click(this, new RoutedEventArgs()); };

        satir.IsEnabled = seciliSatir != null;
        foreach (decimal oran in new[] { 5m, 10m, 15m, 20m, 25m, 50m })
        {
            var b = new IkonButon
            {
                Metin = $"%{oran:0}",
                Style = (Style)FindResource("BtnAcik"),
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(12, 7, 12, 7),
            };
            // A quick button switches to percent mode and fills the value, but does not apply it;
            // the user still confirms.
            b.Click += (_, _) => { yuzde.IsChecked = true; deger.Text = oran.ToString("0"); };
            hizli.Children.Add(b);
        }

        // Sepette zaten var olanı göster
        if (sepet.GenelIskontoOrani > 0)
        {
            // When both a ratio and an amount are positive, only the ratio is shown. An existing
            // line discount is never preloaded.
            deger.Text = Metin.Miktar(sepet.GenelIskontoOrani);
        }
        else if (sepet.GenelIskontoTutari > 0)
        {
            tutar.IsChecked = true;
            deger.Text = Metin.Para(sepet.GenelIskontoTutari);
        }

        // Overrides the mode chosen by the preload above and sets the title; null leaves both
        // unchanged.
        if (tutarla != null)
        {
            (tutarla == true ? tutar : yuzde).IsChecked = true;
            Title = tutarla == true ? "İndirim uygula (₺)" : "İskonto uygula (%)";
        }

        // Hesapla ignores calls before load, so the first preview is drawn here.
        Loaded += (_, _) => { deger.Focus(); deger.SelectAll(); Hesapla(); };
    }

    /// <summary>İskonto tabanı — satır seçiliyse o satırın tutarı, değilse sepetin tamamı.</summary>
    private decimal Taban => satir.IsChecked == true && _satir != null ? _satir.Brut : _sepet.AraToplam;

    /// <summary>
    /// Zero or negative input gives 0. A percentage is capped at 100 and rounded by Hesap.Yuvarla,
    /// and an amount is capped at Taban. For example, with Taban 80, 25% gives 20, and an amount of
    /// 100 gives 80.
    /// </summary>
    private decimal IndirimTL
    {
        get
        {
            decimal girilen = Metin.Sayi(deger.Text);
            if (girilen <= 0) return 0;
            if (yuzde.IsChecked == true)
                return Hesap.Yuvarla(Taban * Math.Min(girilen, 100) / 100m);
            return Math.Min(girilen, Taban);
        }
    }

    private void Degisti(object sender, RoutedEventArgs e) => Hesapla();
    private void Deger_TextChanged(object sender, TextChangedEventArgs e) => Hesapla();

    private void Hesapla()
    {
        // Text and check changes made in the constructor raise these handlers before load; this
        // guard skips them.
        if (!IsLoaded) return;
        hedefBilgi.Text = satir.IsChecked == true && _satir != null
            ? $"{_satir.Ad}  —  {Metin.ParaTl(_satir.Brut)}"
            : $"Sepet ara toplamı: {Metin.ParaTl(_sepet.AraToplam)}";
        indirimTutar.Text = "-" + Metin.ParaTl(IndirimTL);
        yeniTutar.Text = Metin.ParaTl(Taban - IndirimTL);
    }

    private void Uygula_Click(object sender, RoutedEventArgs e)
    {
        decimal girilen = Metin.Sayi(deger.Text);
        // Negative input is ignored, while 0 passes and applies a zero discount.
        if (girilen < 0) return;

        decimal tl = IndirimTL;
        // The limit is checked on the actual amount, so amount mode is limited as well. For
        // example, 30 off a Taban of 120 is 25% and is rejected when the maximum is 20; a Taban of
        // 0 gives 0 and passes.
        decimal etkinYuzde = Taban == 0 ? 0 : tl / Taban * 100;
        if (etkinYuzde > Durum.Ayarlar.Satis.MaksimumIndirimYuzdesi)
        {
            Mesaj.Uyari($"En fazla %{Durum.Ayarlar.Satis.MaksimumIndirimYuzdesi:0} indirim yapılabilir.", "Dikkat");
            return;
        }

        if (satir.IsChecked == true && _satir != null)
        {
            // A line always stores the amount in TL, whichever mode was used.
            _satir.SatirIskonto = tl;
        }
        else if (yuzde.IsChecked == true)
        {
            // Ratio and amount are mutually exclusive at basket level, so the other one is zeroed.
            _sepet.GenelIskontoTutari = 0;
            _sepet.GenelIskontoOrani = Math.Min(girilen, 100);
        }
        else
        {
            _sepet.GenelIskontoOrani = 0;
            // The basket amount is capped against AraToplam directly, not through IndirimTL.
            _sepet.GenelIskontoTutari = Math.Min(girilen, _sepet.AraToplam);
        }

        // Totals are recalculated before closing so the caller sees the updated basket.
        _sepet.Hesapla();
        Tamam();
    }

    private void Kaldir_Click(object sender, RoutedEventArgs e)
    {
        // Removal targets the same scope as the current line/basket selection.
        if (satir.IsChecked == true && _satir != null)
        {
            _satir.SatirIskonto = 0;
        }
        else
        {
            _sepet.GenelIskontoOrani = 0;
            _sepet.GenelIskontoTutari = 0;
        }

        _sepet.Hesapla();
        Tamam();
    }
}
