/*
 * A modal dialog asks for one value: either a number checked against optional bounds, or free
 * text. A static helper opens it and returns the result. The constructor sets up the text box, the
 * on-screen key pad, an optional explanation and optional quick-value buttons. ENTER on the pad,
 * the OK button and every quick button all go through Tamam_Click, which validates the input and
 * fills SayiSonuc and MetinSonuc. Girdi.Sayi and Girdi.Yazi read those properties only when
 * ShowDialog returns true; otherwise they return null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Tek değer soran küçük pencere — hazır parmak tuşlarıyla.</summary>
public partial class GirdiPenceresi : SsPencere
{
    /// <summary>
    /// Set only after a successful numeric validation; in text mode it stays 0.
    /// </summary>
    public decimal SayiSonuc { get; private set; }
    public string MetinSonuc { get; private set; } = "";

    /// <summary>
    /// Fixed at construction; selects between numeric validation with the key pad and plain text
    /// entry.
    /// </summary>
    private readonly bool _sayi;
    /// <summary>
    /// Optional inclusive bounds: a value equal to a bound is accepted, and a null bound skips that
    /// check.
    /// </summary>
    private readonly decimal? _min, _max;

    public GirdiPenceresi(string baslik, string etiket, string varsayilan, bool sayi,
        string aciklamaMetni = null, decimal? min = null, decimal? max = null,
        IEnumerable<decimal> hizli = null)
    {
        InitializeComponent();
        Altyapi.DoluKutu.TumunuSec(deger, tuslar);
        Title = baslik;
        _sayi = sayi;
        _min = min;
        _max = max;
        HintAssist.SetHint(deger, etiket);
        deger.Text = varsayilan ?? "";
        tuslar.Hedef = deger;
        // ENTER from the pad runs the same validation as the OK button.
        tuslar.TusBasildi += t => { if (t == "ENTER") Tamam_Click(this, new RoutedEventArgs()); };

        // Text mode hides the key pad and shows larger, left-aligned text.
        if (!sayi)
        {
            tuslar.Visibility = Visibility.Collapsed;
            deger.FontSize = 18;
            deger.HorizontalContentAlignment = HorizontalAlignment.Left;
            Ikon = PackIconKind.FormTextbox;
        }
        if (!string.IsNullOrWhiteSpace(aciklamaMetni))
        {
            aciklama.Text = aciklamaMetni;
            aciklama.Visibility = Visibility.Visible;
        }
        if (hizli != null)
        {
            foreach (decimal d in hizli)
            {
                var b = new IkonButon
                {
                    Metin = Metin.Para(d),
                    Style = (Style)FindResource("BtnAcik"),
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(12, 7, 12, 7),
                };
                // The quick button writes its formatted amount into the box and submits at once,
                // so it passes through the same parsing and min/max checks as typed input. A quick
                // value above _max shows the error instead of closing.
                b.Click += (_, _) => { deger.Text = Metin.Para(d); Tamam_Click(this, new RoutedEventArgs()); };
                hizliDegerler.Children.Add(b);
            }
            hizliDegerler.Visibility = Visibility.Visible;
        }
        // Focusing and selecting on load lets the first keystroke replace the default text.
        Loaded += (_, _) => { deger.Focus(); deger.SelectAll(); };
    }

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        if (_sayi)
        {
            // Each failed check shows its message and returns without closing, so the results keep
            // their previous values.
            if (!Metin.SayiCoz(deger.Text, out var s)) { Hata("Geçerli bir sayı girin."); return; }
            if (_min is { } mn && s < mn) { Hata($"En az {Metin.Miktar(mn)} olmalı."); return; }
            if (_max is { } mx && s > mx) { Hata($"En fazla {Metin.Miktar(mx)} olabilir."); return; }
            SayiSonuc = s;
        }

        // MetinSonuc is filled in both modes; in numeric mode it holds the trimmed raw text
        // alongside the parsed number.
        MetinSonuc = deger.Text.Trim();
        Tamam();
    }

    private void Hata(string m)
    {
        hata.Text = m;
        hata.Visibility = Visibility.Visible;
        deger.Focus();
        deger.SelectAll();
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat();
}

/// <summary>Hazır kullanım için — gereken pencereyi açar, sonuçla döner.</summary>
public static class Girdi
{
    public static decimal? Sayi(string baslik, string etiket, decimal? varsayilan = null,
        string aciklama = null, decimal? min = null, decimal? max = null, IEnumerable<decimal> hizli = null)
    {
        // The default is formatted with Metin.Miktar, the same formatter used for the bound
        // messages.
        var p = new GirdiPenceresi(baslik, etiket, varsayilan == null ? null : Metin.Miktar(varsayilan.Value),
            true, aciklama, min, max, hizli);
        // Cancel gives null, which keeps cancelling distinct from entering 0.
        return p.ShowDialog() == true ? p.SayiSonuc : null;
    }

    public static string Yazi(string baslik, string etiket, string varsayilan = null, string aciklama = null)
    {
        var p = new GirdiPenceresi(baslik, etiket, varsayilan, false, aciklama);
        return p.ShowDialog() == true ? p.MetinSonuc : null;
    }
}
