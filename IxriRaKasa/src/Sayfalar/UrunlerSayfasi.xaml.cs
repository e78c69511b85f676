/*
 * Runs the product list page. Search text, the category combo and the critical-only box are read
 * by Filtre into one UrunFiltre, which Listele sends to Api.Urun for both the rows and the summary
 * line. The categories are fetched on the first Yenile, and again after an Excel import or a
 * category edit. Each dialog handler (import, bulk price, category edit, new, edit) refreshes the
 * list only when something was saved or changed. Deletion always goes through SilmeYapilabilir and
 * SilOnaylaVeSil.
 */
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Pencereler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxriRa.Kasa.Sayfalar;

public partial class UrunlerSayfasi : Sayfa
{
    /// <summary>
    /// Deleting this many products or more also requires typing the count. For example, 49 products
    /// need only the yes/no question, while 50 products need "50" to be typed.
    /// </summary>
    internal const int YaziliOnaySiniri = 50;
    /// <summary>
    /// Debounce timer for the search box. Each keystroke restarts it, so listing runs 300 ms after
    /// the last keystroke.
    /// </summary>
    private readonly DispatcherTimer _gecikme = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private bool _kategoriYukleniyor;
    private string _ozetMetni = "";

    public UrunlerSayfasi()
    {
        InitializeComponent();
        AltBaslik = "Ürün kartları, fiyatlar ve stok durumu";
        // The timer is stopped first so each pause in typing triggers exactly one listing.
        _gecikme.Tick += async (_, _) => { _gecikme.Stop(); await Guvenli.Calistir(Listele); };
        // Without the UrunGirisi permission, both delete buttons start disabled. TusIsle reads
        // silDugme.IsEnabled, so the Delete key is blocked as well.
        if (!Durum.Yetkili(Yetki.UrunGirisi))
        {
            silDugme.IsEnabled = topluSilDugme.IsEnabled = false;
        }
    }

    public void KritikleriGoster() => kritik.IsChecked = true;

    public override async Task Yenile()
    {
        // Categories are loaded only while the combo is still unbound; later refreshes keep the
        // loaded list.
        if (grup.ItemsSource == null)
        {
            await KategorileriYukle();
        }

        await Listele();
    }

    private async Task KategorileriYukle()
    {
        // Keeps the current category Id so the selection survives a reload. It is 0 when nothing
        // is selected or "all" is selected.
        var onceki = (grup.SelectedItem as Tanim)?.Id ?? 0;
        var tanimlar = await Api.Urun.Tanimlar(TanimTur.Grup);
        // The Id 0 entry means "all categories". Filtre turns it into a null GrupId.
        tanimlar.Insert(0, new Tanim { Id = 0, Ad = "Tüm kategoriler" });
        // Filtre_Degisti returns early while this flag is set, so rebinding and reselecting does
        // not start a listing of its own. The try/finally clears the flag even if binding throws.
        _kategoriYukleniyor = true;
        try
        {
            grup.ItemsSource = tanimlar;
            // If the previously selected category no longer exists, the selection falls back to
            // the "all" entry at index 0.
            grup.SelectedItem = tanimlar.FirstOrDefault(t => t.Id == onceki) ?? tanimlar[0];
        }
        finally { _kategoriYukleniyor = false; }
    }

    private UrunFiltre Filtre() => new()
    {
        Arama = arama.Text,
        GrupId = grup.SelectedItem is Tanim t && t.Id > 0 ? t.Id : null,
        SadeceKritik = kritik.IsChecked == true,
        PasifleriDeGoster = true
    };

    /// <summary>
    /// The rows and the summary use the same filter snapshot. The summary text is cached so that
    /// selection changes can redraw it without another API call.
    /// </summary>
    private async Task Listele()
    {
        var filtre = Filtre();
        liste.ItemsSource = await Api.Urun.Ara(filtre);
        var ozet = await Api.Urun.Ozet(filtre);
        _ozetMetni = $"{ozet.KayitSayisi} ürün   •   Stok alış değeri: {Metin.ParaTl(ozet.AlisDegeri)}   •   Satış değeri: {Metin.ParaTl(ozet.SatisDegeri)}   •   Kritik: {ozet.KritikSayisi}";
        SecimGoster();
    }

    private void SecimGoster()
    {
        var adet = liste.SelectedItems.Count;
        // With 3 rows selected, the button reads "Sil (3)" and the summary gets "3 ürün seçili"
        // appended. With one or zero rows, both keep their plain text.
        silDugme.Metin = adet > 1 ? $"Sil ({adet})" : "Sil";
        ozet.Text = adet > 1 ? $"{_ozetMetni}   •   {adet} ürün seçili" : _ozetMetni;
    }

    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e) => SecimGoster();

    private void Arama_TextChanged(object sender, TextChangedEventArgs e)
    {
        _gecikme.Stop();
        _gecikme.Start();
    }

    private async void Filtre_Degisti(object sender, RoutedEventArgs e)
    {
        // IsLoaded skips change events raised while the page is still being built.
        if (!IsLoaded || _kategoriYukleniyor)
        {
            return;
        }

        await Guvenli.Calistir(Listele);
    }

    private async void ExceldenYukle_Click(object sender, RoutedEventArgs e)
    {
        var secim = Mesaj.Secenek("Excel'den ürün yükleme",
            "Excel dosyasının ilk satırında sütun başlıkları olmalı. Barkod ve Ürün adı zorunlu; Grup, Marka, Birim, Alış fiyatı, Satış fiyatı 1-2-3, KDV %, Stok, Kritik stok, Stok kodu, Raf no isteğe bağlı.\n\nİlk kez yüklüyorsanız önce boş şablonu kaydedip doldurun.",
            ["Excel dosyası seç", "Boş şablonu kaydet", "Vazgeç"]);
        // Secenek returns the index of the chosen button. 1 saves the template, 0 continues, and
        // any other value cancels.
        if (secim == 1)
        {
            ExcelAktarim.UrunSablonuKaydet();
            return;
        }
        if (secim != 0)
        {
            return;
        }
        await Guvenli.Calistir(async () =>
        {
            var urunler = ExcelAktarim.UrunleriOku(out var dosya, out var basliklar);
            // A null result ends silently, while an empty list gets a warning.
            if (urunler is null)
            {
                return;
            }
            if (urunler.Count == 0)
            {
                Mesaj.Uyari("Dosyada ürün satırı bulunamadı.", "Dikkat");
                return;
            }
            var mevcutu = Mesaj.Secenek("Excel'den ürün yükleme",
                $"{urunler.Count} satır okundu.\n\nBarkodu zaten kayıtlı olan ürünler ne olsun?",
                ["Bilgilerini güncelle", "Dokunma, sadece yenileri ekle", "Vazgeç"]);
            // Only 0 (update existing) or 1 (add new only) continue.
            if (mevcutu is < 0 or > 1)
            {
                return;
            }
            if (mevcutu == 0)
            {
                // Only in update mode are the rows passed, together with the headers read from the
                // file and the list from CevrimdisiListe, to EksikSutunlariDoldur before the
                // import.
                ExcelAktarim.EksikSutunlariDoldur(urunler, basliklar, await Api.Urun.CevrimdisiListe());
            }
            var sonuc = await Api.Urun.IceAktar(urunler, mevcutu == 0);
            // At most 12 skipped rows are shown. For example, 15 errors give 12 lines plus "… ve 3
            // satır daha".
            var hatalar = sonuc.Hatalar.Count == 0
                ? "" : "\n\nAtlanan satırlar:\n" + string.Join("\n", sonuc.Hatalar.Take(12))
                    + (sonuc.Hatalar.Count > 12 ? $"\n… ve {sonuc.Hatalar.Count - 12} satır daha" : "");
            Mesaj.Basari($"Eklenen: {sonuc.Eklenen}\nGüncellenen: {sonuc.Guncellenen}\nAtlanan: {sonuc.Atlanan}{hatalar}", "Ürün yükleme tamamlandı");
            // Categories are reloaded before listing so the combo reflects the data after import.
            // The previous selection is kept when it still exists.
            await KategorileriYukle();
            await Listele();
        });
    }

    private async void TopluFiyat_Click(object sender, RoutedEventArgs e)
    {
        var secili = liste.SelectedItems.OfType<Urun>().ToList();
        // Falls back to an empty list when the rows are not an IEnumerable<Urun>.
        var tumu = (liste.ItemsSource as IEnumerable<Urun>)?.ToList() ?? [];
        var pencere = new TopluFiyatPenceresi(secili, tumu);
        if (pencere.ShowDialog() == true)
        {
            await Guvenli.Calistir(Listele);
        }
    }

    private async void Kategoriler_Click(object sender, RoutedEventArgs e)
    {
        var pencere = new KategorilerPenceresi(TanimTur.Grup);
        pencere.ShowDialog();
        if (!pencere.Degisti)
        {
            return;
        }
        await Guvenli.Calistir(async () => { await KategorileriYukle(); await Listele(); });
    }

    private async void ExceleAktar_Click(object sender, RoutedEventArgs e)
    {
        await Guvenli.Calistir(async () =>
        {
            // No search or group is set and the limit is very large, so the export covers every
            // product, inactive ones included.
            var tum = await Api.Urun.Ara(new UrunFiltre { PasifleriDeGoster = true, Limit = 1000000 });
            ExcelAktarim.UrunleriKaydet(tum, "urunler");
        });
    }

    private async void Yeni_Click(object sender, RoutedEventArgs e)
    {
        var pencere = new UrunPenceresi(null);
        pencere.ShowDialog();
        if (pencere.KaydedilenSayisi > 0)
        {
            await Guvenli.Calistir(Listele);
        }
    }

    private async void Duzenle_Click(object sender, RoutedEventArgs e)
    {
        if (liste.SelectedItem is not Urun urun)
        {
            return;
        }
        var pencere = new UrunPenceresi(urun.Id);
        pencere.ShowDialog();
        if (pencere.KaydedilenSayisi > 0)
        {
            await Guvenli.Calistir(Listele);
        }
    }

    private async void Sil_Click(object sender, RoutedEventArgs e)
    {
        await SilOnaylaVeSil(liste.SelectedItems.OfType<Urun>().ToList());
    }

    private async void TopluSil_Click(object sender, RoutedEventArgs e)
    {
        // Checked here and again after the fetch, because the permission or the connection can
        // change during the await.
        if (!SilmeYapilabilir())
        {
            return;
        }
        var secili = liste.SelectedItems.OfType<Urun>().ToList();
        // Decides only the wording. Any search text, category or critical-only filter means the
        // found rows are a filtered subset rather than all products.
        var suzgecli = !string.IsNullOrWhiteSpace(Filtre().Arama) || Filtre().GrupId is not null || kritik.IsChecked == true;
        var filtre = Filtre();
        filtre.Limit = 1000000;
        // A null result means the fetch did not produce a list, and nothing happens.
        var bulunanlar = await Guvenli.Getir(() => Api.Urun.Ara(filtre));
        if (bulunanlar is null || !SilmeYapilabilir())
        {
            return;
        }
        if (bulunanlar.Count == 0 && secili.Count == 0)
        {
            Mesaj.Bilgi("Listede silinecek ürün yok.", "Toplu ürün silme");
            return;
        }
        var secenekler = new List<string>();
        if (secili.Count > 0)
        {
            secenekler.Add(secili.Count == 1 ? "Seçili ürünü sil" : $"Seçili {secili.Count} ürünü sil");
        }
        if (bulunanlar.Count > 0)
        {
            secenekler.Add(suzgecli ? $"Listelenen {bulunanlar.Count} ürünün tümünü sil" : $"Tüm ürünleri sil ({bulunanlar.Count})");
        }
        secenekler.Add("Vazgeç");
        var aciklama = suzgecli ? $"Arama / kategori süzgecine uyan {bulunanlar.Count} ürün listeleniyor" : $"Kayıtlı {bulunanlar.Count} ürün var";
        var secim = Mesaj.Secenek("Toplu ürün silme", aciklama + (secili.Count > 0 ? $"; bunlardan {secili.Count} tanesi seçili." : ".")
            + "\n\nBirden çok ürün seçmek için Ctrl ya da Shift ile tıklayın, tümünü seçmek için Ctrl+A. Belli bir kategorinin ya da aramanın ürünlerini silmek için önce listeyi süzün.", [.. secenekler]);
        // "Vazgeç" is always the last option, so a negative index or the last index cancels.
        if (secim < 0 || secim >= secenekler.Count - 1)
        {
            return;
        }
        // With 2 selected and 30 found, option 0 deletes the 2 selected and option 1 deletes all
        // 30. With no selection, option 0 is the found-rows option and maps to bulunanlar.
        var silinecekler = secili.Count > 0 && secim == 0 ? secili : bulunanlar;
        await SilOnaylaVeSil(silinecekler);
    }

    /// <summary>Ürün silme yetkisi ve bağlantı durumu denetlenir.</summary>
    internal static bool SilmeYapilabilir()
    {
        // Warns and returns false when the UrunGirisi permission is missing or the offline mode is
        // on, so every delete path stops before asking for confirmation.
        if (!Durum.Yetkili(Yetki.UrunGirisi))
        {
            Mesaj.Uyari("Ürün silmek için \"Ürün Girişi\" yetkisi gerekir.", "Yetki yok");
            return false;
        }
        if (Cevrimdisi.Acik)
        {
            Mesaj.Uyari("Ana kasaya bağlı değilken ürün ya da kategori silinemez. Bağlantı gelince tekrar deneyin.", "Bağlantı yok");
            return false;
        }
        return true;
    }

    private async Task SilOnaylaVeSil(List<Urun> urunler)
    {
        // An empty list returns without any message.
        if (urunler.Count == 0 || !SilmeYapilabilir())
        {
            return;
        }
        var tek = urunler.Count == 1;
        // Previews up to five names. For 8 products, five names are shown followed by "… ve 3 ürün
        // daha".
        var ornek = string.Join(", ", urunler.Take(5).Select(u => u.Ad)) + (urunler.Count > 5 ? $" … ve {urunler.Count - 5} ürün daha" : "");
        if (!Mesaj.Sor((tek ? $"\"{urunler[0].Ad}\" silinsin mi?" : $"{urunler.Count} ürün silinsin mi?\n\n{ornek}")
            + "\n\nSilinen ürünler satıştan ve listelerden kalkar, hızlı tuşlardan çıkar. Geçmiş satışlar, raporlar ve stok hareketleri korunur.",
            tek ? "Ürün sil" : "Toplu ürün silme", tek ? "Sil" : $"{urunler.Count} ürünü sil", "Vazgeç", true))
        {
            return;
        }
        // The trimmed input must equal the exact count text. A null input, meaning the dialog was
        // cancelled, aborts without a warning.
        if (urunler.Count >= YaziliOnaySiniri)
        {
            var adetMetni = urunler.Count.ToString();
            var girilen = Girdi.Yazi("Toplu ürün silme", "Silinecek ürün sayısı", null,
                $"Çok sayıda ürün silinecek. Onaylamak için ürün sayısını ({adetMetni}) yazın.");
            if (girilen is null)
            {
                return;
            }
            if (girilen.Trim() != adetMetni)
            {
                Mesaj.Uyari("Yazılan sayı silinecek ürün sayısıyla aynı değil; hiçbir ürün silinmedi.", "Toplu ürün silme");
                return;
            }
        }
        await Guvenli.Calistir(async () =>
        {
            int sayac;
            // A single product goes through Sil and is counted as 1. Several products go through
            // TopluSil, whose returned count is what the notification shows.
            if (tek)
            {
                await Api.Urun.Sil(urunler[0].Id);
                sayac = 1;
            }
            else
            {
                sayac = await Api.Urun.TopluSil(urunler.Select(x => x.Id).ToList());
            }
            Bildirim.Basari(sayac == 1 ? "Silindi" : $"{sayac} ürün silindi");
            await Listele();
        });
    }

    public override bool TusIsle(KeyEventArgs e)
    {
        // Insert opens the new-product dialog. Delete acts only when the delete button is enabled,
        // the list has keyboard focus and at least one row is selected. Returning true marks the
        // key as handled.
        if (e.Key == Key.Insert)
        {
            Yeni_Click(this, e);
            return true;
        }
        if (e.Key == Key.Delete && silDugme.IsEnabled && liste.IsKeyboardFocusWithin && liste.SelectedItems.Count > 0)
        {
            Sil_Click(this, e);
            return true;
        }
        return false;
    }
}
