/*
 * Shows a fixed-width dialog that collects the buyer details for an e-Fatura or e-Arşiv document
 * of one sale and hands them back through the Alici property. The text boxes are pre-filled from
 * the sale's customer data. A query button can fill the mailbox label from the taxpayer lookup.
 * The confirm button copies every box into Alici before calling Tamam(), so a caller reads Alici
 * only after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>e-Fatura / e-Arşiv için alıcı bilgileri.</summary>
public sealed class EBelgeAliciPenceresi : SsPencere
{
    /// <summary>
    /// Stays an empty default object until the confirm button is clicked, so reading it after a
    /// cancelled dialog gives blank values.
    /// </summary>
    public EBelgeAlici Alici { get; } = new();

    private readonly TextBox _vkn = new(), _ad = new(), _soyad = new(), _unvan = new(), _vd = new(),
        _adres = new(), _il = new(), _ilce = new(), _eposta = new(), _etiket = new();

    public EBelgeAliciPenceresi(SatisDetay d, EBelgeTur tur)
    {
        Title = tur == EBelgeTur.EArsiv ? "e-Arşiv fatura — alıcı" : "e-Fatura — alıcı";
        AltBaslik = "Fiş " + d.FisNo + " — " + Metin.ParaTl(d.Toplam);
        Ikon = PackIconKind.AccountBoxOutline;
        Width = 620; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;

        var sp = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
        // Boxes appear in the panel in call order, so the order of the Alan calls below is the
        // on-screen order; a null default becomes an empty box.
        void Alan(TextBox t, string ipucu, string? deger = null)
        {
            HintAssist.SetHint(t, ipucu);
            t.Text = deger ?? "";
            t.Margin = new Thickness(0, 0, 0, 12);
            sp.Children.Add(t);
        }

        // A blank or whitespace-only tax number marks an individual buyer, and the VKN box then
        // gets the 11-digit value that its hint names for individuals.
        var bireyselMi = string.IsNullOrWhiteSpace(d.CariVergiNo);
        Alan(_vkn, "VKN (10) / TCKN (11) — bireysel için 11111111111", bireyselMi ? "11111111111" : d.CariVergiNo);
        Alan(_ad, "Ad (kişi) ", d.CariAdi ?? "NİHAİ TÜKETİCİ");
        Alan(_soyad, "Soyad (kişi)");
        Alan(_unvan, "Unvan (şirket)");
        Alan(_vd, "Vergi dairesi", d.CariVergiDairesi);
        Alan(_adres, "Adres", d.CariAdres);
        Alan(_il, "İl");
        Alan(_ilce, "İlçe");
        Alan(_eposta, "E-posta (fatura gönderimi)");
        // The mailbox label box is added to the panel only for e-Fatura.
        if (tur == EBelgeTur.EFatura) Alan(_etiket, "Alıcı posta kutusu etiketi (urn:mail:...)");

        var mkt = new IkonButon { Metin = "Mükellef sorgula", Ikon = PackIconKind.Magnify, Style = (Style)FindResource("BtnAcik"), HorizontalAlignment = HorizontalAlignment.Left };
        mkt.Click += async (_, _) => await Guvenli.Calistir(async () =>
        {
            // The query uses whatever is currently typed in the VKN box, not the sale's stored
            // number.
            var mk = await Api.EBelge.MukellefSorgula(_vkn.Text);
            Mesaj.Bilgi(mk.EFaturaMukellefi ? $"e-Fatura mükellefi: {mk.Unvan}\nEtiketler: {string.Join(", ", mk.Etiketler)}" : mk.Mesaj ?? "e-Fatura mükellefi değil; e-Arşiv düzenleyin.", "Bilgi");
            // Only the first returned label is written, and only for a registered taxpayer with at
            // least one label.
            if (mk.EFaturaMukellefi && mk.Etiketler.Count > 0) _etiket.Text = mk.Etiketler[0];
        });
        sp.Children.Add(mkt);

        var tamam = new IkonButon { Metin = "Belgeyi oluştur", Ikon = PackIconKind.CheckboxMarkedCircleOutline, Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(14, 11, 14, 11) };
        tamam.Click += (_, _) =>
        {
            // Ad, Soyad and Unvan are trimmed, while the other fields are copied exactly as typed.
            Alici.VknTckn = _vkn.Text; Alici.Ad = _ad.Text.Trim(); Alici.Soyad = _soyad.Text.Trim(); Alici.Unvan = _unvan.Text.Trim();
            Alici.VergiDairesi = _vd.Text; Alici.Adres = _adres.Text; Alici.Il = _il.Text; Alici.Ilce = _ilce.Text;
            Alici.Eposta = _eposta.Text; Alici.PostaKutusuEtiketi = _etiket.Text;
            Tamam();
        };
        sp.Children.Add(tamam);

        Content = sp;
    }
}
