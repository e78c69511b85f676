/*
 * Keeps at most one customer display window plus the last data sent to it, so a window opened
 * later starts with the current content. Cart and sale events build a MusteriEkraniVerisi and pass
 * it through Gonder, which records it in _son and forwards it to the open window. Timers undo
 * short-lived views (a product image, the thank-you message) only if _son still holds the same
 * object, so newer content is never overwritten. Opening and closing raise DurumDegisti.
 */
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Pencereler;
using IxriRa.Kasa.Satis;
using IxriRa.Kasa.Core.Yardimcilar;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxriRa.Kasa.Ekran;

/// <summary>Müşteri ekranı penceresini işleten katman. Kasa sepet/satış olaylarında buraya haber verir; son gösterilen veri saklanır ve pencere açıldığında gösterilir.</summary>
public static class MusteriEkrani
{
    private static MusteriEkraniPenceresi? _pencere;

    public static bool Acik => _pencere is not null;
    /// <summary>Pencere açıldığında ya da kapandığında.</summary>
    public static event Action? DurumDegisti;

    /// <summary><c>elle</c>: ayara ve ekran sayısına bakmadan açar.</summary>
    public static void Ac(bool elle = false)
    {
        if (_pencere is not null) return;
        if (!elle)
        {
            if (!Durum.Yerel.MusteriEkrani) return;
            // With fewer than two monitors, the window opens only when the window-mode setting
            // allows it.
            if (Monitorler.Liste().Count < 2 && !Durum.Yerel.MusteriEkraniPencere) return;
        }

        _pencere = new MusteriEkraniPenceresi();
        // The Closed handler clears the field, so Acik turns false and Ac can open a new window
        // even when the user closed this one.
        _pencere.Closed += (_, _) =>
        {
            _pencere = null;
            DurumDegisti?.Invoke();
        };
        _pencere.Show();
        // Shows whatever was last sent, for example an emptied screen from Bosalt.
        _pencere.Guncelle(_son);
        DurumDegisti?.Invoke();
    }

    public static void OneGetir()
    {
        if (_pencere is null) return;
        // A minimized window is restored to Maximized if it was full screen, otherwise to Normal.
        if (_pencere.WindowState == WindowState.Minimized) _pencere.WindowState = _pencere.TamEkran ? WindowState.Maximized : WindowState.Normal;
        _pencere.Activate();
    }

    /// <summary>Örnek veriyle, konumu kaydedilmeyen bir deneme penceresi açar.</summary>
    public static void Dene()
    {
        // The trial window is not stored in _pencere, so it receives no updates, does not change
        // Acik and does not reopen through Ac.
        var p = new MusteriEkraniPenceresi(true);
        p.Guncelle(MusteriEkraniVerisi.Ornek);
        p.Show();
    }

    public static void Kapat() { _pencere?.Close(); _pencere = null; }

    public static void TasarimDegisti() => _pencere?.TasarimiYenile();

    public static void Bosalt()
    {
        Gonder(new MusteriEkraniVerisi());
    }

    private static MusteriEkraniVerisi _son = new();

    /// <summary>
    /// _son is updated even with no window open, so the next Ac shows it.
    /// </summary>
    private static void Gonder(MusteriEkraniVerisi v)
    {
        _son = v;
        _pencere?.Guncelle(v);
    }

    public static async void UrunEklendi(Urun u, SepetSatiri satir, Sepet sepet)
    {
        // While the window is closed, cart events change nothing, not even _son.
        if (_pencere is null) return;
        var v = Veri(sepet, satir, u, null);
        Gonder(v);

        // Ürünün resmi varsa bir süre gösterilir.
        if (!u.ResimVar) return;
        var resim = await Resimler.Urun(u.Id);
        // If anything was sent while the image was loading, the image is dropped.
        if (resim is null || !ReferenceEquals(_son, v)) return;            // bu sırada başka bir şey gösterildi
        Gonder(Veri(sepet, satir, u, resim));
        // Stops any earlier image timer so it cannot fire against this newer view.
        _resimSuresi?.Stop();
        var gosterilen = _son;
        // The duration is at least 2 seconds; a setting of 0 or 1 gives 2.
        _resimSuresi = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(2, MusteriEkraniTasarimi.Yukle().UrunResmiSaniye)) };
        _resimSuresi.Tick += (_, _) =>
        {
            _resimSuresi.Stop();
            // Removes the image only if this image view is still the latest content.
            if (ReferenceEquals(_son, gosterilen)) Gonder(Veri(sepet, satir, u, null));
        };
        _resimSuresi.Start();
    }
    private static DispatcherTimer? _resimSuresi;

    public static void SepetDegisti(Sepet sepet)
    {
        if (_pencere is null) return;
        // An empty cart clears the screen unless a message such as the sale-end text is showing;
        // that message stays until its own timer clears it.
        if (sepet.Bos) { if (_son.Mesaj is null) Gonder(new MusteriEkraniVerisi()); return; }
        // Keeps the last product's details and refreshes only the lines and totals.
        var s = _son;
        Gonder(new MusteriEkraniVerisi
        {
            Barkod = s.Barkod, UrunAdi = s.UrunAdi, Fiyat = s.Fiyat, Fiyat2 = s.Fiyat2, Miktar = s.Miktar,
            Birim = s.Birim, SatirTutari = s.SatirTutari, Stok = s.Stok, Aciklama = s.Aciklama, UrunResmi = s.UrunResmi,
            IndirimOrani = s.IndirimOrani,
            Satirlar = Liste(sepet), Toplam = sepet.Toplam, ToplamAdet = sepet.UrunAdedi, Indirim = sepet.IskontoToplam
        });
    }

    public static void SatisBitti(decimal toplam, decimal paraUstu)
    {
        if (_pencere is null) return;
        var v = new MusteriEkraniVerisi { UrunAdi = "Teşekkür ederiz", Toplam = toplam,
            Mesaj = paraUstu > 0 ? "Para üstü: " + Metin.ParaTl(paraUstu) : Durum.Yerel.MusteriEkraniMesaji };
        Gonder(v);
        // After 8 seconds the thank-you view is cleared, unless something newer replaced it.
        var z = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        z.Tick += (_, _) => { z.Stop(); if (ReferenceEquals(_son, v)) Gonder(new MusteriEkraniVerisi()); }; // arada başka bir şey gösterilmediyse ekran boşaltılır
        z.Start();
    }

    /// <summary>
    /// Remaining stock is shown as stock minus the row quantity only for stock-tracked products,
    /// otherwise null.
    /// </summary>
    private static MusteriEkraniVerisi Veri(Sepet sepet, SepetSatiri satir, Urun u, System.Windows.Media.ImageSource? resim) => new()
    {
        Barkod = satir.Barkod, UrunAdi = satir.Ad, Fiyat = satir.BirimFiyat, Fiyat2 = u.SatisFiyati2,
        Miktar = satir.Miktar, Birim = satir.Birim, SatirTutari = satir.Tutar,
        Stok = u.StokTakibi ? u.Stok - satir.Miktar : null, Aciklama = u.Aciklama, UrunResmi = resim,
        IndirimOrani = IndirimOrani(satir),
        Satirlar = Liste(sepet), Toplam = sepet.Toplam, ToplamAdet = sepet.UrunAdedi, Indirim = sepet.IskontoToplam
    };

    private static List<MusteriSepetSatiri> Liste(Sepet sepet) =>
        sepet.Satirlar.Select(x => new MusteriSepetSatiri(x.Ad, x.Miktar, x.Birim, x.BirimFiyat, x.Tutar)).ToList();

    public static void Tasarla()
    {
        var p = new MusteriEkraniTasarimPenceresi();
        var ana = System.Windows.Application.Current?.Windows.OfType<SatisPenceresi>().FirstOrDefault(w => w.IsVisible)
                  ?? System.Windows.Application.Current?.MainWindow;
        // The designer is centred over the first visible sales window, or over the main window if
        // none is visible.
        if (ana is not null && !ReferenceEquals(ana, p)) { p.Owner = ana; p.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        p.ShowDialog();
    }

    private static decimal IndirimOrani(SepetSatiri s)
    {
        // Uses the larger of list and unit price; e.g. list 10, unit 8, quantity 2, total 16 gives
        // base 20 and (20 − 16) / 20 × 100 = 20.
        var liste = Math.Max(s.ListeFiyati, s.BirimFiyat) * s.Miktar;
        // A zero or negative base gives 0, and a total above the base is clamped to 0 rather than
        // shown as a negative rate.
        return liste <= 0 ? 0 : Math.Round(Math.Max(0, liste - s.Tutar) / liste * 100M, 2);
    }
}
