/*
 * Shows the sales and return receipt archive as a filterable grid with a one-line summary. The
 * constructor builds the filter controls (today's date range, search text, type, register), a
 * detail button, Excel export and the columns. Yenile fills the register list on its first run,
 * turns the controls into a SatisFiltre, loads the rows and writes the totals. Double-clicking a
 * row or pressing the detail button opens the selected receipt in a dialog, and the grid reloads
 * when that dialog returns true.
 */
using System.Windows.Controls;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;
using MaterialDesignThemes.Wpf;
using Tablo = IxriRa.Kasa.Altyapi.Tablo;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Raporlar altındaki fiş arşivi. Bir satıra çift tıklanınca detay açılır.</summary>
public sealed class FislerSayfasi : TabloSayfasi
{
    private readonly TextBox _arama;
    private readonly ComboBox _tur;
    private readonly ComboBox _kasa;

    public FislerSayfasi()
    {
        AltBaslik = "Tüm kasaların satış ve iade fişleri";

        TarihAraligi(DateTime.Today, DateTime.Today);
        _arama = AramaKutusu("Fiş no, barkod veya ürün", 220);
        _tur = SecimKutusu("Tür", 110, new[] { "Tümü", "Satış", "İade" }, null);
        _tur.SelectedIndex = 0;
        // The register box starts with an empty array; Yenile treats that empty array as the
        // signal to fetch the registers.
        _kasa = SecimKutusu("Kasa", 140, new KasaBilgi[0], "Ad");

        // CiftTik runs synchronously, so the button's task is completed right away.
        Dugme("Fiş detayı", PackIconKind.TableEye, () => { CiftTik(); return Task.CompletedTask; });
        ExcelDugmesi("Fisler");

        Tablo.Kolon("Fiş No", nameof(SatisOzet.FisNo), 100, null, Altyapi.Tablo.Hiza.Sol, true);
        Tablo.Kolon("Tarih", nameof(SatisOzet.Tarih), 135, "dd.MM.yyyy HH:mm");
        Tablo.Kolon("Kasa", nameof(SatisOzet.KasaAdi), 100);
        Tablo.Kolon("Kasiyer", nameof(SatisOzet.KullaniciAdi), 130);
        Tablo.Kolon("Müşteri", nameof(SatisOzet.CariAdi));
        Tablo.Kolon("Tür", nameof(SatisOzet.TurAdi), 60);
        Tablo.Kolon("Ödeme", nameof(SatisOzet.OdemeAdi), 100);
        Tablo.Kolon("Kalem", nameof(SatisOzet.SatirSayisi), 60, hiza: Altyapi.Tablo.Hiza.Orta);
        Tablo.Para("İndirim", nameof(SatisOzet.IskontoTutari), 90, ozelRenk: false);
        Tablo.Para("Toplam", nameof(SatisOzet.Toplam), 110);
        // The profit column is added only if the user has the Raporlar permission when the page is
        // built.
        if (Durum.Yetkili(Yetki.Raporlar)) Tablo.Para("Kâr", nameof(SatisOzet.Kar), 90, ozelRenk: false);
        Tablo.Kolon("Durum", nameof(SatisOzet.DurumAdi), 70);
        Tablo.Kolon("e-Belge", nameof(SatisOzet.EBelgeDurum), 90);
    }

    public override async Task Yenile()
    {
        // Once the fetched list replaces the empty array, this array pattern no longer matches, so
        // the registers are fetched only once.
        if (_kasa.ItemsSource is KasaBilgi[] { Length: 0 })
        {
            var kasalar = await Api.Kasa.Kasalar();
            // The extra "all registers" entry has Id 0, which the filter below turns into no
            // register restriction.
            kasalar.Insert(0, new KasaBilgi { Id = 0, Ad = "Tüm kasalar" });
            Sessiz = true; _kasa.ItemsSource = kasalar; _kasa.SelectedIndex = 0; Sessiz = false;
        }

        var filtre = new SatisFiltre
        {
            Baslangic = Bas,
            Bitis = Son,
            Arama = _arama.Text,
            Tur = _tur.SelectedIndex == 1 ? SatisTur.Satis : _tur.SelectedIndex == 2 ? SatisTur.Iade : null,
            KasaId = _kasa.SelectedItem is KasaBilgi k && k.Id > 0 ? k.Id : null
        };

        var liste = await Api.Satis.Liste(filtre);
        Tablo.ItemsSource = liste;

        // Only receipts with Tamam status count toward the money totals; cancelled ones are only
        // counted. For example, 500 TL of sales and 120 TL of returns give Net 380 TL.
        var aktif = liste.Where(s => s.Durum == SatisDurum.Tamam).ToList();
        var satis = aktif.Where(s => s.Tur == SatisTur.Satis).Sum(s => s.Toplam);
        var iade = aktif.Where(s => s.Tur == SatisTur.Iade).Sum(s => s.Toplam);
        Ozet.Text = $"{liste.Count} fiş   •   Satış: {Metin.ParaTl(satis)}   •   İade: {Metin.ParaTl(iade)}" +
                    $"   •   Net: {Metin.ParaTl(satis - iade)}" +
                    $"   •   İptal: {liste.Count(s => s.Durum == SatisDurum.Iptal)}";
    }

    protected override async void CiftTik()
    {
        // Returns without action when no row is selected.
        if (Secili<SatisOzet>() is not { Id: var id }) return;
        // The list reloads only when the dialog returns true, and the reload runs through
        // Guvenli.Calistir.
        if (new FisDetayPenceresi(id).ShowDialog() == true) await Guvenli.Calistir(Yenile);
    }
}
