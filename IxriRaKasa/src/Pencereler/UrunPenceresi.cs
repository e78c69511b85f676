/*
 * Shows a product card for creating a new product (null id) or editing an existing one, and saves
 * it through the Api. The constructor sets up fields and focus, and the Loaded handler runs Yukle,
 * which fetches lookup lists and the product together and then fills the form. Price, margin and
 * VAT boxes recompute each other through KarlariHesapla and Kar_Degisti, with the _yukleniyor and
 * _karGuncelleniyor flags stopping the handlers from feeding back into each other. Saving runs
 * Topla (validate and build an Urun), then Kaydet (save, optional stock-code lookup, image
 * upload), then either closes the window or clears it for the next entry. OnPreviewKeyDown maps
 * F1, F2, Ctrl+S and Enter onto these paths, and Enter in the barcode box checks for duplicate
 * barcodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

public partial class UrunPenceresi : SsPencere
{
    /// <summary>
    /// Null means a new product; this choice drives titles, button visibility, focus, close prompts
    /// and stock-code handling throughout.
    /// </summary>
    private readonly int? _id;
    private Urun _urun = new();
    /// <summary>
    /// Stays true until Yukle has written every field, and is set again while KaydetYeni_Click
    /// clears the form, so the change handlers ignore text that the code itself writes.
    /// </summary>
    private bool _yukleniyor = true;
    /// <summary>
    /// Re-entrancy guard: true while prices or margins are written programmatically, so
    /// Fiyat_Degisti and Kar_Degisti don't answer each other's writes.
    /// </summary>
    private bool _karGuncelleniyor;
    private readonly System.Collections.ObjectModel.ObservableCollection<EkBarkod> _ekler = new();
    /// <summary>
    /// Pending image bytes; null together with _resimDegisti true means the image should be removed
    /// on save.
    /// </summary>
    private byte[] _yeniResim;
    private bool _resimDegisti;
    /// <summary>
    /// Last stock code fetched automatically, so asking for another one replaces it without a
    /// confirmation prompt.
    /// </summary>
    private string _sonOtomatikKod;
    /// <summary>
    /// Barcode passed in by the caller; YarimKaldi does not count an unchanged suggested barcode as
    /// user input.
    /// </summary>
    private string _barkodOnerisi;

    public int KaydedilenId { get; private set; }

    /// <summary>
    /// Incremented on every successful save, so serial entry with F2 can report how many products
    /// were added.
    /// </summary>
    public int KaydedilenSayisi { get; private set; }

    public UrunPenceresi(int? urunId, string barkodOnerisi = null, string adOnerisi = null, bool seriGiris = true)
    {
        InitializeComponent();
        _id = urunId;
        ekBarkodlar.ItemsSource = _ekler;
        foreach (var alan in new[] { alis, satis1, kar1, satis2, kar2, satis3, kar3, stok })
        {
            DoluKutu.TumunuSec(alan);
        }
        DoluKutu.DuzenlemedeTumunuSec(ekBarkodlar);
        Title = !urunId.HasValue ? "Yeni ürün" : "Ürün kartı";
        AltBaslik = !urunId.HasValue
            ? "Zorunlu alanlar: barkod, ad, satış fiyatı  •  Enter: sonraki alan  •  F1: kaydet" + (seriGiris ? "  •  F2: kaydet ve yeni" : "")
            : null;
        hareketDugme.Visibility = !urunId.HasValue ? Visibility.Collapsed : Visibility.Visible;
        kaydetYeni.Visibility = !urunId.HasValue && seriGiris ? Visibility.Visible : Visibility.Collapsed;
        if (barkodOnerisi != null)
        {
            barkod.Text = _barkodOnerisi = barkodOnerisi;
        }
        if (adOnerisi != null)
        {
            ad.Text = adOnerisi;
        }
        // Routes TextChanged events raised inside kdv to Fiyat_Degisti, so editing the VAT rate
        // recomputes the VAT-exclusive cost and VAT amount.
        kdv.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Fiyat_Degisti(kdv, new RoutedEventArgs())));
        Loaded += async (_, _) =>
        {
            // Focus is set before the data arrives so typing can start at once; Yukle later moves
            // focus only if nothing inside the window has it.
            if (!_id.HasValue)
            {
                (string.IsNullOrEmpty(barkod.Text) ? barkod : ad).Focus();
            }
            await Guvenli.Calistir(Yukle);
        };
    }

    private async System.Threading.Tasks.Task Yukle()
    {
        // All five requests start before anything is awaited, so they run concurrently; for a new
        // product urunG is an already-completed null task, so WhenAll treats both cases the same
        // way.
        var grupG = Api.Urun.Tanimlar(TanimTur.Grup);
        var markaG = Api.Urun.Tanimlar(TanimTur.Marka);
        var birimG = Api.Urun.Tanimlar(TanimTur.Birim);
        var tedarikciG = Api.Cari.Liste(new CariFiltre { Tur = CariTur.Tedarikci });
        var urunG = _id.HasValue ? Api.Urun.Getir(_id.Value) : System.Threading.Tasks.Task.FromResult<Urun>(null);
        await System.Threading.Tasks.Task.WhenAll(grupG, markaG, birimG, tedarikciG, urunG);

        var birimler = birimG.Result;
        // Category and brand get an Id 0 "not specified" entry at the top; units get none, so a
        // real unit is normally preselected.
        grup.ItemsSource = Bosluklu(grupG.Result);
        marka.ItemsSource = Bosluklu(markaG.Result);
        birim.ItemsSource = birimler;
        // Id 0 marks "not selected"; Topla turns it back into a null TedarikciId.
        tedarikci.ItemsSource = new List<Cari> { new() { Id = 0, Ad = "— Seçilmedi —" } }.Concat(tedarikciG.Result).ToList();

        if (_id.HasValue)
        {
            // A missing product throws here, which ends Yukle before _yukleniyor is cleared, so
            // the price handlers stay inactive.
            _urun = urunG.Result ?? throw new IxriRa.Kasa.Core.Rpc.IslemHatasi("Ürün bulunamadı.");
            barkod.Text = _urun.Barkod;
            ad.Text = _urun.Ad;
            stokKodu.Text = _urun.StokKodu;
            rafNo.Text = _urun.RafNo;
            alis.Text = Metin.Para(_urun.AlisFiyati);
            satis1.Text = Metin.Para(_urun.SatisFiyati1);
            // A zero second or third price is shown as an empty box rather than 0.
            satis2.Text = _urun.SatisFiyati2 > 0 ? Metin.Para(_urun.SatisFiyati2) : "";
            satis3.Text = _urun.SatisFiyati3 > 0 ? Metin.Para(_urun.SatisFiyati3) : "";
            kdv.Text = Metin.Miktar(_urun.KdvOrani);
            stok.Text = Metin.Miktar(_urun.Stok);
            asgari.Text = _urun.AsgariStok > 0 ? Metin.Miktar(_urun.AsgariStok) : "";
            aktif.IsChecked = _urun.Aktif;
            stokTakibi.IsChecked = _urun.StokTakibi;
            tartili.IsChecked = _urun.Tartili;
            teraziKodu.Text = _urun.TeraziKodu?.ToString();
            aciklama.Text = _urun.Aciklama;
            foreach (var e in _urun.EkBarkodlar)
            {
                _ekler.Add(e);
            }
            ortMaliyet.Text = Metin.ParaTl(_urun.Maliyet);
            Title = _urun.Ad;
            AltBaslik = $"Son güncelleme: {_urun.GuncellemeTarihi:dd.MM.yyyy HH:mm}";
            if (_urun.ResimVar)
            {
                resim.Source = await Resimler.Urun(_id.Value);
            }
            // Stock can only be edited on existing products by users with the StokSayim
            // permission.
            stok.IsReadOnly = !Durum.Yetkili(Yetki.StokSayim);
        }
        else
        {
            // For a new product _urun is an empty Urun, so every id below is null and the
            // placeholders get selected.
            kdv.Text = Metin.Miktar(Durum.Ayarlar.Satis.VarsayilanKdv);
            ortMaliyet.Text = "—";
            if (Durum.Ayarlar.Satis.StokKoduOtomatik)
            {
                HintAssist.SetHint(stokKodu, "Stok kodu (otomatik)");
                stokKodu.ToolTip = "Boş bırakırsanız kaydederken sıradaki kod verilir. Kendi kodunuzu da yazabilirsiniz.";
            }
        }
        // Null ids map to 0, which selects the placeholder entry added by Bosluklu.
        grup.SelectedItem = ((List<Tanim>)grup.ItemsSource).FirstOrDefault(t => t.Id == (_urun.GrupId ?? 0));
        marka.SelectedItem = ((List<Tanim>)marka.ItemsSource).FirstOrDefault(t => t.Id == (_urun.MarkaId ?? 0));
        // Fallback chain: the stored unit, then a unit named "ADET", then the first unit; a null
        // BirimId maps to -1 so it falls through to the next step. The result is null only when
        // the list is empty.
        birim.SelectedItem = birimler.FirstOrDefault(t => t.Id == (_urun.BirimId ?? -1))
                             ?? birimler.FirstOrDefault(t => t.Ad == "ADET") ?? birimler.FirstOrDefault();
        tedarikci.SelectedItem = ((List<Cari>)tedarikci.ItemsSource).FirstOrDefault(c => c.Id == (_urun.TedarikciId ?? 0));
        ResimGoster();
        // Cleared only after every field is set, so KarlariHesapla runs once on complete data
        // instead of once per field.
        _yukleniyor = false;
        KarlariHesapla();
        if (_id.HasValue)
        {
            ad.Focus();
        }
        else if (!IsKeyboardFocusWithin)
        {
            (string.IsNullOrEmpty(barkod.Text) ? barkod : ad).Focus();
        }
    }

    /// <summary>
    /// Returns a new list with the Id 0 placeholder first; the input list is left unchanged.
    /// </summary>
    private static List<Tanim> Bosluklu(List<Tanim> l)
    {
        var y = new List<Tanim> { new() { Id = 0, Ad = "— Belirtilmedi —" } };
        y.AddRange(l);
        return y;
    }

    private void ResimGoster()
    {
        resimYok.Visibility = resim.Source == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Parsed from the VAT box, with 20 passed as Metin.Sayi's fallback value; used both for margin
    /// display and for the saved KdvOrani.
    /// </summary>
    private decimal Kdv => Metin.Sayi(kdv.Text, 20m);

    private void Fiyat_Degisti(object sender, RoutedEventArgs e)
    {
        if (_yukleniyor || _karGuncelleniyor)
        {
            return;
        }
        KarlariHesapla();
    }

    /// <summary>
    /// Forward direction: cost and prices produce margins, unit profit and VAT amount. The flag
    /// stays set throughout, so writing the margin boxes doesn't trigger Kar_Degisti.
    /// </summary>
    private void KarlariHesapla()
    {
        _karGuncelleniyor = true;
        var a = Metin.Sayi(alis.Text, 0);
        var k = Kdv;
        alisHaric.Text = a > 0 ? "KDV hariç: " + Metin.ParaTl(Hesap.KdvHaric(a, k)) : "";
        foreach (var (f, karKutu) in new[] { (satis1, kar1), (satis2, kar2), (satis3, kar3) })
        {
            var s = Metin.Sayi(f.Text, 0);
            // Kar kutusu odaktayken (kullanıcı oradan yönetiyorsa) dokunma.
            if (!karKutu.IsKeyboardFocusWithin)
            {
                // A margin shows only when both cost and price are positive, formatted with up to
                // two decimals, for example 25.5.
                karKutu.Text = a > 0 && s > 0 ? Hesap.KarYuzdesi(a, s).ToString("0.##") : "";
            }
        }
        var s1 = Metin.Sayi(satis1.Text, 0);
        // Unit profit comes from price 1 only, for example 12.50 − 10.00 = 2.50.
        birimKar.Text = s1 > 0 && a > 0 ? Metin.ParaTl(s1 - a) : "—";
        kdvTutar.Text = s1 > 0 ? Metin.ParaTl(Hesap.KdvTutari(s1, k)) : "—";
        _karGuncelleniyor = false;
    }

    /// <summary>
    /// Reverse direction: a typed margin sets the matching price. It only acts while the user is
    /// typing in that margin box and the cost is positive.
    /// </summary>
    private void Kar_Degisti(object sender, TextChangedEventArgs e)
    {
        if (_yukleniyor || _karGuncelleniyor)
        {
            return;
        }
        var kutu = (TextBox)sender;
        if (!kutu.IsKeyboardFocusWithin)
        {
            return;
        }
        var a = Metin.Sayi(alis.Text, 0);
        if (a <= 0 || !Metin.SayiCoz(kutu.Text, out decimal kar))
        {
            return;
        }
        // The box's Tag selects the target price: "2" or "3"; any other value, including null,
        // targets price 1.
        var hedef = kutu.Tag?.ToString() switch { "2" => satis2, "3" => satis3, _ => satis1 };
        _karGuncelleniyor = true;
        // Example: cost 10 and margin 25 gives 10 × 1.25 = 12.5, passed through Hesap.Yuvarla
        // before it is written.
        hedef.Text = Metin.Para(Hesap.Yuvarla(a * (1m + kar / 100m)));
        _karGuncelleniyor = false;
        var s1 = Metin.Sayi(satis1.Text, 0);
        // Only the unit profit is refreshed here; the other margins and the VAT amount update on
        // the next KarlariHesapla.
        birimKar.Text = s1 > 0 ? Metin.ParaTl(s1 - a) : "—";
    }

    private void Birim_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_yukleniyor)
        {
            return;
        }
        // Yeni üründe ölçü birimi KG seçilince terazi desteği otomatik açılır.
        if (birim.SelectedItem is Tanim t && t.Ad == "KG" && tartili.IsChecked != true && !_id.HasValue)
        {
            tartili.IsChecked = true;
        }
    }

    private void Tartili_Degisti(object sender, RoutedEventArgs e)
    {
        teraziKodu.Visibility = tartili.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OtomatikBarkod_Click(object sender, RoutedEventArgs e)
    {
        // The weighed flag is sent with the request; a null result means no code was obtained and
        // the form is left as it was.
        var kod = await Guvenli.Getir(() => Api.Urun.YeniBarkod(tartili.IsChecked == true));
        if (kod == null)
        {
            return;
        }
        barkod.Text = kod;
        // For a weighed product with a 7-character code starting with "27", the last five digits
        // become the scale code, for example "2700042" gives 42.
        if (tartili.IsChecked == true && kod.Length == 7 && kod.StartsWith("27"))
        {
            teraziKodu.Text = int.Parse(kod[2..]).ToString();
        }
        ad.Focus();
    }

    private async void OtomatikStokKodu_Click(object sender, RoutedEventArgs e)
    {
        var yazdigi = stokKodu.Text.Trim();
        var eski = _urun.StokKodu?.Trim() ?? "";
        // Asks first only when the user typed their own code, meaning it differs from both the
        // saved code and the last automatic one.
        if (yazdigi.Length > 0 && yazdigi != eski && yazdigi != _sonOtomatikKod
            && !Mesaj.Sor($"Yazdığınız \"{yazdigi}\" kodunun yerine sıradaki otomatik kod yazılsın mı?",
                "Stok kodu", "Değiştir", "Vazgeç"))
        {
            return;
        }
        // Replacing an existing product's saved code needs a second confirmation. For a new
        // product the saved code is "", so this check never applies.
        if (yazdigi.Length > 0 && yazdigi == eski
            && !Mesaj.Sor($"Bu ürünün stok kodu \"{eski}\". Etiketlerde ve kayıtlarda bu kod geçiyor olabilir. Yine de yeni kod verilsin mi?",
                "Stok kodu", "Yeni kod ver", "Vazgeç"))
        {
            return;
        }
        // The button stays disabled during the request, and the finally block re-enables it on
        // every exit, including the early return.
        stokKoduDugme.IsEnabled = false;
        try
        {
            var kod = await Guvenli.Getir(() => Api.Urun.YeniStokKodu());
            if (kod == null)
            {
                return;
            }
            stokKodu.Text = _sonOtomatikKod = kod;
            stokKodu.Focus();
            stokKodu.SelectAll();
        }
        finally
        {
            stokKoduDugme.IsEnabled = true;
        }
    }

    private async void TanimEkle_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the TanimTur value as an integer string.
        var tur = (TanimTur)int.Parse(((FrameworkElement)sender).Tag.ToString());
        var baslik = tur switch { TanimTur.Grup => "Yeni kategori", TanimTur.Marka => "Yeni marka", _ => "Yeni ölçü birimi" };
        var adi = Girdi.Yazi(baslik, "Ad");
        if (string.IsNullOrWhiteSpace(adi))
        {
            return;
        }
        await Guvenli.Calistir(async () =>
        {
            var id = await Api.Urun.TanimKaydet(new Tanim
            {
                Tur = tur,
                Ad = adi,
                Ondalikli = tur == TanimTur.Birim && Mesaj.Sor("Bu birimde küsuratlı miktar (ör. 1,250) kullanılacak mı?",
                    "Ölçü birimi", "Evet, küsuratlı", "Hayır, tam sayı")
            });
            var l = await Api.Urun.Tanimlar(tur);
            var combo = tur switch { TanimTur.Grup => grup, TanimTur.Marka => marka, _ => birim };
            // The list is reloaded and the new entry selected by its returned id; category and
            // brand get their placeholder back, units do not.
            var y = tur == TanimTur.Birim ? l : Bosluklu(l);
            combo.ItemsSource = y;
            combo.SelectedItem = y.FirstOrDefault(t => t.Id == id);
        });
    }

    private static bool ResimYetkisi()
    {
        if (Durum.Yetkili(Yetki.UrunResmi))
        {
            return true;
        }
        Mesaj.Uyari("Ürünlere fotoğraf ekleme yetkiniz yok.\n" +
                    "Yöneticiniz Kullanıcılar ekranından \"Ürünlere Fotoğraf Ekleme\" yetkisini verebilir.", "Yetki yok");
        return false;
    }

    private void Resim_Click(object sender, MouseButtonEventArgs e)
    {
        if (!ResimYetkisi())
        {
            return;
        }
        // The dialog receives the current image, and a null Resim after OK means the user removed
        // it. Nothing is uploaded until Kaydet runs.
        var p = new ResimSecPenceresi(ad.Text.Trim(), barkod.Text.Trim(), resim.Source != null, resim.Source)
        {
            Owner = this
        };
        if (p.ShowDialog() != true)
        {
            return;
        }
        _yeniResim = p.Resim;
        _resimDegisti = true;
        resim.Source = _yeniResim == null ? null : Resimler.Coz(_yeniResim);
        ResimGoster();
    }

    private void ResimKaldir_Click(object sender, RoutedEventArgs e)
    {
        if (!ResimYetkisi())
        {
            return;
        }
        // Removal only marks the change; Kaydet sends the null image on the next save.
        _yeniResim = null;
        _resimDegisti = true;
        resim.Source = null;
        ResimGoster();
    }

    private void EkBarkodEkle_Click(object sender, RoutedEventArgs e)
    {
        // A new extra-barcode row starts with a multiplier of 1 and opens straight into editing
        // its first column.
        var yeni = new EkBarkod { Carpan = 1 };
        _ekler.Add(yeni);
        ekBarkodlar.SelectedItem = yeni;
        ekBarkodlar.CurrentCell = new DataGridCellInfo(yeni, ekBarkodlar.Columns[0]);
        ekBarkodlar.BeginEdit();
    }

    private void EkBarkodSil_Click(object sender, RoutedEventArgs e)
    {
        // The row to remove is the DataContext of the clicked button.
        if (((FrameworkElement)sender).DataContext is EkBarkod b)
        {
            _ekler.Remove(b);
        }
    }

    private async void Hareketler_Click(object sender, RoutedEventArgs e)
    {
        if (_id.HasValue)
        {
            new UrunDetayPenceresi(_id.Value).ShowDialog();
        }
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private Urun Topla()
    {
        // Commits a half-edited grid row first, so a barcode still being typed is included in
        // _ekler.
        ekBarkodlar.CommitEdit(DataGridEditingUnit.Row, true);
        if (string.IsNullOrWhiteSpace(barkod.Text))
        {
            Mesaj.Uyari("Barkod numarası girin veya \"Otomatik\" ile üretin.", "Dikkat");
            barkod.Focus();
            return null;
        }
        if (string.IsNullOrWhiteSpace(ad.Text))
        {
            Mesaj.Uyari("Ürün adını yazın.", "Dikkat");
            ad.Focus();
            return null;
        }
        // Required fields are checked in order: barcode, name, price 1. Each failure warns,
        // focuses the field and returns null. A price of 0 passes; only a negative or unparsable
        // one fails.
        if (!Metin.SayiCoz(satis1.Text, out decimal satis) || satis < 0)
        {
            Mesaj.Uyari("Satış fiyatını girin.", "Dikkat");
            satis1.Focus();
            return null;
        }
        int? terazi = null;
        // A scale code is read only for weighed products with a non-empty box, and must parse as a
        // positive integer.
        if (tartili.IsChecked == true && !string.IsNullOrWhiteSpace(teraziKodu.Text))
        {
            if (!int.TryParse(teraziKodu.Text.Trim(), out var t) || t <= 0)
            {
                Mesaj.Uyari("Terazi kodu pozitif tam sayı olmalı.", "Dikkat");
                teraziKodu.Focus();
                return null;
            }
            terazi = t;
        }
        // Barcode and name are trimmed while stock code and shelf number are kept as typed. Id 0
        // placeholder selections become null, and extra-barcode rows with a blank barcode are
        // dropped.
        var u = new Urun
        {
            Id = _id ?? 0,
            Barkod = barkod.Text.Trim(),
            Ad = ad.Text.Trim(),
            StokKodu = stokKodu.Text,
            RafNo = rafNo.Text,
            GrupId = (grup.SelectedItem as Tanim) is { Id: > 0 } g ? g.Id : null,
            MarkaId = (marka.SelectedItem as Tanim) is { Id: > 0 } mk ? mk.Id : null,
            BirimId = (birim.SelectedItem as Tanim)?.Id,
            TedarikciId = (tedarikci.SelectedItem as Cari) is { Id: > 0 } td ? td.Id : null,
            AlisFiyati = Metin.Sayi(alis.Text, 0),
            SatisFiyati1 = satis,
            SatisFiyati2 = Metin.Sayi(satis2.Text, 0),
            SatisFiyati3 = Metin.Sayi(satis3.Text, 0),
            KdvOrani = Kdv,
            AsgariStok = Metin.Sayi(asgari.Text, 0),
            Stok = Metin.Sayi(stok.Text, 0),
            Tartili = tartili.IsChecked == true,
            TeraziKodu = terazi,
            StokTakibi = stokTakibi.IsChecked == true,
            Aktif = aktif.IsChecked == true,
            Aciklama = aciklama.Text,
            EkBarkodlar = _ekler.Where(x => !string.IsNullOrWhiteSpace(x.Barkod)).ToList()
        };
        // Selling below cost needs confirmation, but a price of 0 skips this check.
        if (u.SatisFiyati1 > 0 && u.AlisFiyati > u.SatisFiyati1 && !Mesaj.Sor(
                $"Satış fiyatı ({Metin.ParaTl(u.SatisFiyati1)}) alış fiyatından ({Metin.ParaTl(u.AlisFiyati)}) düşük. Yine de kaydedilsin mi?",
                "Zararına satış", "Kaydet", "Vazgeç"))
        {
            return null;
        }
        return u;
    }

    /// <summary>
    /// Set for the whole save, so repeated shortcuts or clicks can't start a second save and Kapat
    /// refuses to close.
    /// </summary>
    private bool _kaydediliyor;
    /// <summary>
    /// Stock code the server assigned during the last save, shown by KodNotu; reset at the start of
    /// each save.
    /// </summary>
    private string _verilenKod;

    /// <returns>Kaydolduysa true.</returns>
    private async System.Threading.Tasks.Task<bool> Kaydet()
    {
        if (_kaydediliyor)
        {
            return false;
        }
        var u = Topla();
        if (u == null)
        {
            return false;
        }
        _kaydediliyor = true;
        kaydetYeni.IsEnabled = false;
        var basarili = false;
        _verilenKod = null;
        try
        {
            await Guvenli.Calistir(async () =>
            {
                KaydedilenId = await Api.Urun.Kaydet(u);
                basarili = true;
                KaydedilenSayisi++;
                // For a new product saved with a blank code while automatic codes are on, the
                // product is re-read to learn its code. A failure here is ignored, so the save
                // still counts as successful.
                if (!_id.HasValue && string.IsNullOrWhiteSpace(u.StokKodu) && Durum.Ayarlar.Satis.StokKoduOtomatik)
                {
                    try
                    {
                        _verilenKod = (await Api.Urun.Getir(KaydedilenId))?.StokKodu;
                    }
                    catch
                    {
                    }
                }
            }, kaydetDugme);
            // The image goes up after the product save because it needs KaydedilenId. An upload
            // failure only warns, and _resimDegisti stays true, so the next save tries again.
            if (basarili && _resimDegisti)
            {
                try
                {
                    await Api.Urun.ResimKaydet(KaydedilenId, _yeniResim);
                    Resimler.Unut(KaydedilenId);
                    _resimDegisti = false;
                }
                catch (Exception ex)
                {
                    Gunluk.Yaz(ex);
                    Mesaj.Uyari($"\"{u.Ad}\" kaydedildi ama resmi kaydedilemedi:\n{ex.Message}\n\n" +
                                "Resmi ürün kartını açıp yeniden ekleyebilirsiniz.", "Resim kaydedilemedi");
                }
            }
        }
        finally
        {
            // Runs even if saving throws, so the window never stays locked in the saving state.
            _kaydediliyor = false;
            kaydetYeni.IsEnabled = true;
        }
        return basarili;
    }

    private string KodNotu => _verilenKod != null ? $" — stok kodu {_verilenKod}" : "";

    private async void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        if (await Kaydet())
        {
            Bildirim.Basari("Ürün kaydedildi" + KodNotu);
            Tamam();
        }
    }

    private async void KaydetYeni_Click(object sender, RoutedEventArgs e)
    {
        // F2 reaches here through the shortcut even when the button is hidden (editing, or serial
        // entry off), so visibility is checked before saving.
        if (kaydetYeni.Visibility != Visibility.Visible || !await Kaydet())
        {
            return;
        }
        Bildirim.Basari(ad.Text.Trim() + " kaydedildi" + KodNotu);
        _sonOtomatikKod = null;
        _barkodOnerisi = null;
        // Fields are cleared with _yukleniyor set so handlers skip them. Category, brand, unit,
        // supplier, VAT and the checkboxes keep their values for the next product.
        _yukleniyor = true;
        foreach (var kutu in new[] { barkod, ad, stokKodu, rafNo, alis, satis1, satis2, satis3, stok, asgari, teraziKodu, aciklama })
        {
            kutu.Clear();
        }
        _ekler.Clear();
        resim.Source = null;
        _yeniResim = null;
        _resimDegisti = false;
        ResimGoster();
        _yukleniyor = false;
        KarlariHesapla();
        barkod.Focus();
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e)
    {
        Kapat();
    }

    /// <summary>Yeni ürün girilirken yazı varken sessizce kapatmayalım.</summary>
    private bool YarimKaldi()
    {
        // Only new products can be unfinished; closing an edit never asks.
        if (_id != null)
        {
            return false;
        }
        var b = barkod.Text.Trim();
        // A barcode counts as input only when it differs from the caller's suggestion, so a window
        // opened with just a suggested barcode closes silently.
        return ad.Text.Trim().Length > 0 || alis.Text.Trim().Length > 0 || satis1.Text.Trim().Length > 0
               || (b.Length > 0 && b != _barkodOnerisi);
    }

    protected override void Kapat()
    {
        // Closing is ignored while a save is running.
        if (_kaydediliyor)
        {
            return;
        }
        if (YarimKaldi() && !Mesaj.Sor("Bu ürün henüz kaydedilmedi. Yazdıklarınız silinsin ve pencere kapatılsın mı?",
                "Ürün kaydedilmedi", "Kapat", "Geri dön"))
        {
            return;
        }
        base.Kapat();
    }

    /// <summary>Enter: form sırasına göre bir sonraki kutuya; odak düzeni sürprizsiz kalsın.</summary>
    private void SonrakiAlan(DependencyObject kaynak)
    {
        // Fixed order for the main boxes. After stok, or from any box not in this list, focus
        // moves by normal tab order instead.
        var sira = new TextBox[] { barkod, ad, alis, satis1, stok };
        var i = Array.IndexOf(sira, kaynak);
        if (i >= 0 && i < sira.Length - 1)
        {
            sira[i + 1].Focus();
            return;
        }
        // Tab-order moves skip buttons, stopping at the first non-button, when a move fails, or
        // after 12 attempts.
        for (var d = 0; d < 12; d++)
        {
            if (Keyboard.FocusedElement is not UIElement el || !el.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)))
            {
                return;
            }
            if (Keyboard.FocusedElement is not ButtonBase)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Walks up the visual tree starting at d itself and returns the first T found, or null if
    /// there is none.
    /// </summary>
    private static T Ata<T>(DependencyObject d) where T : DependencyObject
    {
        for (; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is T t)
            {
                return t;
            }
        }
        return null;
    }

    /// <summary>Barkod kutusundan çıkınca aynı barkod başka üründe var mı bakar.</summary>
    private async System.Threading.Tasks.Task BarkodOnayla()
    {
        // An empty barcode skips the check and moves on to the name box.
        var b = barkod.Text.Trim();
        if (b.Length > 0)
        {
            Urun sahibi = null;
            var kayitli = false;
            try
            {
                // The product's own id is excluded, so re-entering an existing product's barcode
                // isn't a duplicate. On any error the failure is logged and the barcode is treated
                // as free.
                kayitli = await Api.Urun.BarkodKullaniliyor(b, _id ?? 0);
                if (kayitli)
                {
                    sahibi = (await Api.Urun.BarkodCoz(b))?.Urun;
                }
            }
            catch (Exception ex)
            {
                Gunluk.Yaz(ex);
            }
            if (barkod.Text.Trim() != b)
            {
                return; // sorgu sürerken oynanmışsa bayat sonuca göre pencere açma
            }
            if (kayitli)
            {
                Ses.HataSesi();
                var kime = sahibi != null ? $"\"{sahibi.Ad}\" ürününde" : "başka bir üründe";
                // Offering to open the owner needs a new product, a known owner and the Stoklar
                // permission; choice 0 opens that card and then clears the barcode.
                if (!_id.HasValue && sahibi != null && Durum.Yetkili(Yetki.Stoklar))
                {
                    if (Mesaj.Secenek("Barkod zaten kayıtlı",
                            $"{b} barkodu zaten {kime} kayıtlı.\n\nAynı barkodla ikinci ürün eklenemez.",
                            "Kayıtlı ürünü aç", "Barkodu değiştir") == 0)
                    {
                        new UrunPenceresi(sahibi.Id) { Owner = this }.ShowDialog();
                        barkod.Clear();
                    }
                }
                else
                {
                    Mesaj.Uyari($"{b} barkodu zaten {kime} kayıtlı.\nAynı barkod iki üründe olamaz.",
                        "Barkod zaten kayıtlı");
                }
                // After either message the barcode is focused and selected for correction.
                barkod.Focus();
                barkod.SelectAll();
                return;
            }
        }
        ad.Focus();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Kaydet kısayolları: F1, F2 ve Ctrl+S.
        if (e.Key == Key.F1 || e.Key == Key.F2 || (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control))
        {
            // Handled is set even for key repeats, so holding F1 neither saves twice nor passes
            // the key on. F1 and Ctrl+S save and close; F2 saves and starts a new entry.
            e.Handled = true;
            if (!e.IsRepeat)
            {
                if (e.Key == Key.F2)
                {
                    KaydetYeni_Click(this, e);
                }
                else
                {
                    Kaydet_Click(this, e);
                }
            }
            return;
        }
        // Enter kutuları sırayla gezdirir: barkod → ad → alış → satış → stok.
        // Grid ve çok satırlı kutularda Enter olduğu gibi kalır.
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None
            && e.OriginalSource is TextBox tk && !tk.AcceptsReturn && Ata<DataGrid>(tk) == null)
        {
            e.Handled = true;
            if (tk == barkod)
            {
                // Started without awaiting; BarkodOnayla moves focus to the name box itself once
                // the barcode is accepted.
                _ = BarkodOnayla();
            }
            else
            {
                SonrakiAlan(tk);
            }
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
