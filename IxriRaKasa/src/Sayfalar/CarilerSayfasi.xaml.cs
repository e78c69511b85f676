/*
 * Shows customer or supplier accounts, depending on the CariTur given to the constructor: a
 * filtered list with a balance total, a one-year statement for the selected account, Excel import
 * and export, and entry of payments and debts. Typing in the search box restarts a 300 ms timer,
 * and its tick calls Yenile, so the list reloads once after typing pauses. Server calls go through
 * Guvenli.Calistir or Guvenli.Getir. Import and export multiply balances by Isaret, so supplier
 * amounts in files and stored amounts have opposite signs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;

namespace IxriRa.Kasa.Sayfalar;

public partial class CarilerSayfasi : Sayfa
{
    private readonly CariTur _tur;
    /// <summary>
    /// Debounce timer for the search box, started by Arama_TextChanged.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _gecikme = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public CarilerSayfasi(CariTur tur)
    {
        InitializeComponent();
        _tur = tur;
        var musteri = tur == CariTur.Musteri;
        AltBaslik = musteri ? "Müşteri hesapları, veresiye ve tahsilat" : "Tedarikçi hesapları ve ödemeler";
        tahsilatDugme.Metin = musteri ? "Tahsilat" : "Ödeme yap";
        borcDugme.Metin = musteri ? "Borç ekle" : "Borçlan";
        // Stopping first makes each burst of typing cause one refresh rather than one every 300
        // ms.
        _gecikme.Tick += async (_, _) => { _gecikme.Stop(); await Guvenli.Calistir(Yenile); };
    }

    public void BakiyelileriGoster() => bakiyeli.IsChecked = true;

    public override async Task Yenile()
    {
        var liste = await Altyapi.Api.Cari.Liste(new CariFiltre { Tur = _tur, Arama = arama.Text, SadeceBakiyeli = bakiyeli.IsChecked == true });
        this.liste.ItemsSource = liste;
        // For suppliers the summed balances are negated for display, so stored balances of -200
        // and -300 show as a 500 debt.
        decimal toplam = liste.Sum(c => c.Bakiye);
        ozet.Text = _tur == CariTur.Musteri
            ? $"{liste.Count} müşteri   •   Toplam alacak: {Metin.ParaTl(toplam)}"
            : $"{liste.Count} tedarikçi   •   Toplam borcumuz: {Metin.ParaTl(-toplam)}";
    }

    private void Arama_TextChanged(object sender, TextChangedEventArgs e) { _gecikme.Stop(); _gecikme.Start(); }
    /// <summary>
    /// The IsLoaded check stops filter events raised before the page has loaded from calling the
    /// server.
    /// </summary>
    private async void Filtre_Degisti(object sender, RoutedEventArgs e) { if (IsLoaded) await Guvenli.Calistir(Yenile); }

    private async void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (liste.SelectedItem is not Cari c) { ekstre.ItemsSource = null; return; }
        ekstreBaslik.Text = c.Ad + " — hesap ekstresi (son 1 yıl)";
        // The range runs from midnight one year ago to 23:59:59 today, because today plus one day
        // minus one second ends the current day.
        ekstre.ItemsSource = await Guvenli.Getir(() => Altyapi.Api.Cari.Ekstre(c.Id, DateTime.Today.AddYears(-1), DateTime.Today.AddDays(1).AddSeconds(-1)));
    }

    /// <summary>
    /// Sign factor between file or display amounts and stored balances: 1 for customers, -1 for
    /// suppliers.
    /// </summary>
    private decimal Isaret => _tur == CariTur.Musteri ? 1m : -1m;

    private async void ExceldenYukle_Click(object sender, RoutedEventArgs e)
    {
        string tur = _tur == CariTur.Musteri ? "müşteri" : "tedarikçi";
        int secim = Mesaj.Secenek($"Excel'den {tur} yükleme",
            $"Excel dosyasının ilk satırında sütun başlıkları olmalı. Ad zorunlu; Ünvan, Telefon, E-posta, Vergi dairesi, Vergi no / TC, Adres, İl, İlçe, Not ve Bakiye isteğe bağlı.\n\n" +
            (_tur == CariTur.Musteri ? "Bakiye: müşterinin size olan borcu (açılış bakiyesi)." : "Bakiye: sizin tedarikçiye olan borcunuz (açılış bakiyesi).") + "\nAynı adla kayıtlı olanlar atlanır.",
            "Excel dosyası seç", "Boş şablonu kaydet", "Vazgeç");
        // Choice indexes follow the button order: 0 reads a file, 1 saves an empty template, and
        // anything else cancels.
        if (secim == 1) { ExcelAktarim.CariSablonuKaydet(_tur); return; }
        if (secim != 0) return;
        await Guvenli.Calistir(async () =>
        {
            var liste = ExcelAktarim.CarileriOku(_tur, out string? hata);
            // A null list ends quietly.
            if (liste == null) return;
            if (liste.Count == 0) { Mesaj.Uyari("Dosyada kayıt bulunamadı."); return; }
            // A supplier file balance of 500 is sent as -500.
            foreach (var c in liste) c.Bakiye *= Isaret;
            var sonuc = await Altyapi.Api.Cari.IceAktar(liste);
            Mesaj.Basari($"Eklenen: {sonuc.Eklenen}\nAtlanan (adı boş ya da zaten kayıtlı): {sonuc.Atlanan}", "Yükleme tamamlandı");
            await Yenile();
        });
    }

    private async void ExceleAktar_Click(object sender, RoutedEventArgs e)
    {
        await Guvenli.Calistir(async () =>
        {
            var liste = await Altyapi.Api.Cari.Liste(new CariFiltre { Tur = _tur });
            // Export loads every account of this type, ignoring the search and balance filters,
            // and flips the signs on the fetched objects before writing.
            foreach (var c in liste) c.Bakiye *= Isaret;
            ExcelAktarim.CarileriKaydet(liste, _tur == CariTur.Musteri ? "musteriler" : "tedarikciler");
        });
    }

    private async void Yeni_Click(object sender, RoutedEventArgs e)
    {
        if (new CariPenceresi(_tur, null).ShowDialog() == true) await Guvenli.Calistir(Yenile);
    }

    private async void Duzenle_Click(object sender, RoutedEventArgs e)
    {
        if (liste.SelectedItem is not Cari c) return;
        if (new CariPenceresi(_tur, c.Id).ShowDialog() == true) await Guvenli.Calistir(Yenile);
    }

    private async Task Islem(CariHareketTur tur, string baslik)
    {
        if (liste.SelectedItem is not Cari c) { Mesaj.Uyari("Önce listeden bir kayıt seçin."); return; }
        // The amount must be at least 0.01, and a null result means the input was dismissed.
        decimal? tutar = Girdi.Sayi(baslik, "Tutar (₺)", min: 0.01m, aciklama: c.Ad + "  •  Bakiye: " + Metin.ParaTl(c.Bakiye));
        if (tutar == null) return;

        var odeme = OdemeTipi.Nakit;
        // Only collections and payments ask for a payment method, so debt entries keep Nakit.
        if (tur is CariHareketTur.Tahsilat or CariHareketTur.Odeme)
        {
            int secim = Mesaj.Secenek("Ödeme şekli", "", "Nakit", "Kredi kartı", "Havale / EFT");
            // A negative choice means the dialog was dismissed, and then nothing is recorded.
            if (secim < 0) return;
            odeme = secim switch { 1 => OdemeTipi.Kart, 2 => OdemeTipi.Havale, _ => OdemeTipi.Nakit };
        }
        string aciklama = Girdi.Yazi(baslik, "Açıklama (isteğe bağlı)") ?? "";

        await Guvenli.Calistir(async () =>
        {
            await Altyapi.Api.Cari.Islem(new CariIslemIstek { CariId = c.Id, Tur = tur, Tutar = tutar.Value, OdemeTipi = odeme, Aciklama = aciklama });
            Bildirim.Basari("İşlem kaydedildi");
            // The Id is kept because Yenile replaces ItemsSource with new objects, so the account
            // is found again by Id to restore the selection.
            int secili = c.Id;
            await Yenile();
            liste.SelectedItem = ((IEnumerable<Cari>?)liste.ItemsSource)?.FirstOrDefault(x => x.Id == secili);
        });
    }

    private async void Tahsilat_Click(object sender, RoutedEventArgs e)
        => await Islem(_tur == CariTur.Musteri ? CariHareketTur.Tahsilat : CariHareketTur.Odeme,
                       _tur == CariTur.Musteri ? "Tahsilat" : "Tedarikçiye ödeme");

    private async void Borc_Click(object sender, RoutedEventArgs e)
        => await Islem(_tur == CariTur.Musteri ? CariHareketTur.BorcEkle : CariHareketTur.AlacakEkle,
                       _tur == CariTur.Musteri ? "Hesaba borç ekle" : "Tedarikçiye borçlan");

    private async void Sil_Click(object sender, RoutedEventArgs e)
    {
        if (liste.SelectedItem is not Cari c) return;
        // Deletion goes ahead only after the user confirms, and the list is then reloaded.
        if (!Mesaj.Sor($"\"{c.Ad}\" silinsin mi?", "Sil", "Sil", "Vazgeç")) return;
        await Guvenli.Calistir(async () => { await Altyapi.Api.Cari.Sil(c.Id); await Yenile(); });
    }
}
