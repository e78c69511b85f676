/*
 * Builds a supplier purchase or return document on a WPF page and posts it to the purchase API.
 * Scanned codes or search picks fill an editable grid bound to one shared row collection. The
 * barcode handler, the Delete key, cell edits and the save action all work on that collection. Any
 * change to it refreshes the summary line. Saving commits pending edits, checks the payment and
 * supplier pair, asks for confirmation, sends every row in one record, then clears the rows.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;
using Api = IxriRa.Kasa.Altyapi.Api;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// Faturalı mal girişi / iade. Belge toplanır, kaydedilince stok, maliyet ve tedarikçi hesabı birlikte güncellenir. Fiyat değiştiren ürünler etiket listesine aktarılır.
/// </summary>
public sealed class MalKabulSayfasi : TabloSayfasi
{
    /// <summary>
    /// Shared state for the grid, summary and save. BarkodEkle merges repeated products, so
    /// scanning keeps one row per product id.
    /// </summary>
    private readonly ObservableCollection<MalKabulSatiri> _satirlar = [];
    private readonly ComboBox _tedarikci = new() { DisplayMemberPath = nameof(Cari.Ad) };
    private readonly TextBox _belgeNo = new();
    private readonly TextBox _barkod = new();
    private readonly TextBox _aciklama = new();
    private readonly DatePicker _tarih = new() { SelectedDate = DateTime.Today };
    /// <summary>
    /// The item order is significant: Kaydet maps indexes 1, 2 and 3 to cash, card and transfer,
    /// and any other index, including 0, to open account.
    /// </summary>
    private readonly ComboBox _odeme = new() { ItemsSource = new[] { "Açık hesap (borç)", "Nakit", "Kredi kartı", "Havale / EFT" }, SelectedIndex = 0 };
    private readonly CheckBox _iade = new() { Content = "Tedarikçiye iade", VerticalAlignment = VerticalAlignment.Center };

    public MalKabulSayfasi()
    {
        AltBaslik = "Faturalı ürün girişi — stok, maliyet ve tedarikçi hesabı birlikte güncellenir";

        Dugme("Geçmiş belgeler", PackIconKind.ClipboardList, async () => { new AlisListesiPenceresi().ShowDialog(); await Task.CompletedTask; }, "BtnIkincil");
        Dugme("Temizle", PackIconKind.Broom, async () => { if (_satirlar.Count == 0 || Mesaj.Sor("Belge temizlensin mi?")) { Temizle(); } await Task.CompletedTask; }, "BtnIkincil");
        Dugme("Belgeyi kaydet", PackIconKind.ContentSave, Kaydet, "BtnBasari");

        Filtre(_tedarikci, genislik: 260); HintAssist.SetHint(_tedarikci, "Tedarikçi");
        Filtre(_belgeNo, genislik: 150); HintAssist.SetHint(_belgeNo, "Fatura / irsaliye no");
        Filtre(_tarih, genislik: 140); HintAssist.SetHint(_tarih, "Belge tarihi");
        Filtre(_odeme, genislik: 170); HintAssist.SetHint(_odeme, "Ödeme");
        Filtreler.Children.Add(_iade);

        HintAssist.SetHint(_barkod, "Barkod okutun ya da ürün adı yazıp Enter (miktar için: 12*barkod)");
        TextFieldAssist.SetHasLeadingIcon(_barkod, true);
        TextFieldAssist.SetLeadingIcon(_barkod, PackIconKind.Barcode);
        _barkod.FontSize = 17;
        _barkod.Margin = new Thickness(0, 14, 0, 0);
        // Only Enter starts a lookup; other keys just edit the text.
        _barkod.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { await Guvenli.Calistir(BarkodEkle); } };
        UstAlan.Content = _barkod;

        Tablo.IsReadOnly = false;
        Tablo.ItemsSource = _satirlar;
        Tablo.Kolon("Barkod", nameof(MalKabulSatiri.Barkod), 130, null, Altyapi.Tablo.Hiza.Sol, false, null).IsReadOnly = true;
        Tablo.Kolon("Ürün", nameof(MalKabulSatiri.Ad), 0, null, Altyapi.Tablo.Hiza.Sol, true, null).IsReadOnly = true;
        Tablo.Kolon("Miktar", nameof(MalKabulSatiri.Miktar), 90, "#,0.###", Altyapi.Tablo.Hiza.Sag, true, null);
        Tablo.Kolon("Alış fiyatı (KDV dahil)", nameof(MalKabulSatiri.BirimFiyat), 140, "N2", Altyapi.Tablo.Hiza.Sag, false, null);
        Tablo.Kolon("İsk. %", nameof(MalKabulSatiri.IskontoOrani), 70, "0.##", Altyapi.Tablo.Hiza.Sag, false, null);
        Tablo.Kolon("KDV %", nameof(MalKabulSatiri.KdvOrani), 65, "0.##", Altyapi.Tablo.Hiza.Sag, false, null);
        Tablo.Kolon("Eski satış", nameof(MalKabulSatiri.EskiSatis), 95, "N2", Altyapi.Tablo.Hiza.Sag, false, null).IsReadOnly = true;
        Tablo.Kolon("Yeni satış fiyatı", nameof(MalKabulSatiri.YeniSatisFiyati), 125, "N2", Altyapi.Tablo.Hiza.Sag, false, null);
        Tablo.Kolon("Kâr", nameof(MalKabulSatiri.KarYuzdesi), 70, null, Altyapi.Tablo.Hiza.Sag, false, null).IsReadOnly = true;
        Tablo.Kolon("Tutar", nameof(MalKabulSatiri.Tutar), 115, "N2", Altyapi.Tablo.Hiza.Sag, true, null).IsReadOnly = true;
        // WPF raises CellEditEnding before the edited value reaches the bound row, so the refresh
        // is queued to run after the commit.
        Tablo.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(OzetGuncelle);
        Altyapi.DoluKutu.DuzenlemedeTumunuSec(Tablo);
        Tablo.PreviewKeyDown += (_, e) =>
        {
            // The TextBox check lets Delete erase text inside a cell being edited instead of
            // removing the whole row.
            if (e.Key == Key.Delete && Tablo.SelectedItem is MalKabulSatiri s && e.OriginalSource is not TextBox)
            { _satirlar.Remove(s); OzetGuncelle(); e.Handled = true; }
        };
        // This covers adds, removes and clears only; a quantity change on an existing row raises
        // nothing here, which is why BarkodEkle calls OzetGuncelle itself.
        _satirlar.CollectionChanged += (_, _) => OzetGuncelle();
    }

    public override async Task Yenile()
    {
        var cariler = await Api.Cari.Liste(new CariFiltre { Tur = CariTur.Tedarikci });
        // Kaydet treats any Id not above zero as no supplier, so this placeholder means a document
        // without a supplier.
        cariler.Insert(0, new Cari { Id = 0, Ad = "— Tedarikçisiz —" });
        _tedarikci.ItemsSource = cariler;
        _tedarikci.SelectedIndex = 0;
        OzetGuncelle();
        _barkod.Focus();
    }

    private void OzetGuncelle()
    {
        var toplam = _satirlar.Sum(s => s.Tutar);
        // VAT is computed per row from its own amount and rate, then summed, since rows can carry
        // different rates.
        var kdv = _satirlar.Sum(s => Hesap.KdvTutari(s.Tutar, s.KdvOrani));
        Ozet.Text = $"{_satirlar.Count} kalem   •   Toplam miktar: {_satirlar.Sum(s => s.Miktar).Miktar()}   •   KDV: {kdv.ParaTl()}   •   BELGE TOPLAMI: {toplam.ParaTl()}" +
                    "      (Satırı silmek için seçip Delete; hücreleri çift tıklayıp düzenleyebilirsiniz)";
    }

    private async Task BarkodEkle()
    {
        var okunan = _barkod.Text.Trim();
        if (okunan.Length == 0) { return; }

        var miktar = 1m;
        // Splitting at most once at the first '*' turns "12*code" into a quantity of 12 and the
        // code "code". If the part before '*' is not a number, the whole text, star included, is
        // looked up with quantity 1.
        var parca = okunan.Split('*', 2);
        if (parca.Length == 2 && parca[0].SayiCoz(out var c)) { miktar = c; okunan = parca[1].Trim(); }

        var sonuc = await Api.Urun.BarkodCoz(okunan);
        var u = sonuc?.Urun;
        // A resolved code multiplies the typed quantity by its own quantity; a scale barcode's own
        // weight is used as is. For example, 3*code with a resolved quantity of 6 adds 18.
        if (sonuc is not null) { miktar = sonuc.TeraziBarkodu ? sonuc.Miktar : miktar * sonuc.Miktar; }
        if (u is null)
        {
            // All-digit text is treated as an unknown barcode, so the search opens empty; any
            // other text is passed as the search query.
            var ara = new UrunAraPenceresi(okunan.All(char.IsDigit) ? null : okunan);
            // On cancel the text is selected so the next scan overwrites it.
            if (ara.ShowDialog() != true || ara.Secilen is null) { _barkod.SelectAll(); return; }
            u = ara.Secilen;
        }

        // Scanning an existing product adds to its row, so 2*X followed by X gives one row with
        // quantity 3.
        var satir = _satirlar.FirstOrDefault(x => x.UrunId == u.Id);
        if (satir is not null) { satir.Miktar += miktar; }
        else
        {
            // The unit price starts at the product's current purchase price, and the old prices
            // are kept for comparison in the grid.
            satir = new MalKabulSatiri { UrunId = u.Id, Barkod = u.Barkod, Ad = u.Ad, EskiAlis = u.AlisFiyati, EskiSatis = u.SatisFiyati1, Miktar = miktar, BirimFiyat = u.AlisFiyati, KdvOrani = u.KdvOrani };
            _satirlar.Add(satir);
        }
        Tablo.SelectedItem = satir; Tablo.ScrollIntoView(satir);
        Ses.Bip();
        _barkod.Clear();
        OzetGuncelle();
    }

    private void Temizle()
    {
        _satirlar.Clear();
        // Supplier, payment method and the description box keep their values for the next
        // document.
        _belgeNo.Clear(); _iade.IsChecked = false;
        _tarih.SelectedDate = DateTime.Today;
        _barkod.Focus();
    }

    private async Task Kaydet()
    {
        // Pushes any cell still being edited into its row, so the count, total and saved values
        // include it.
        Tablo.CommitEdit(DataGridEditingUnit.Row, true);
        if (_satirlar.Count == 0) { Mesaj.Uyari("Belgeye ürün ekleyin."); return; }
        var odeme = _odeme.SelectedIndex switch { 1 => OdemeTipi.Nakit, 2 => OdemeTipi.Kart, 3 => OdemeTipi.Havale, _ => OdemeTipi.Veresiye };
        var ted = _tedarikci.SelectedItem as Cari;
        var secilenTed = ted is { Id: > 0 } ? ted : null;
        // An open account entry needs a real supplier to charge.
        if (odeme == OdemeTipi.Veresiye && secilenTed is null) { Mesaj.Uyari("Açık hesap için tedarikçi seçin ya da ödeme şeklini değiştirin."); return; }
        var toplam = _satirlar.Sum(s => s.Tutar);
        if (!Mesaj.Sor($"{(_iade.IsChecked == true ? "İade" : "Giriş")} belgesi kaydedilsin mi?\n\n{_satirlar.Count} kalem — {toplam.ParaTl()}\n{secilenTed?.Ad}", "Belgeyi kaydet", "Kaydet", "Vazgeç"))
        { return; }

        var tarih = _tarih.SelectedDate ?? DateTime.Today;
        await Api.Alis.Kaydet(new AlisKayit
        {
            TedarikciId = secilenTed?.Id,
            BelgeNo = _belgeNo.Text,
            Tarih = tarih.Date == DateTime.Today ? DateTime.Now : tarih.Date.AddHours(12),
            Iade = _iade.IsChecked == true,
            OdemeTipi = odeme,
            Aciklama = _aciklama.Text,
            Satirlar = [.. _satirlar.Select(s => new AlisSatirKayit { UrunId = s.UrunId, Miktar = s.Miktar, BirimFiyat = s.BirimFiyat, IskontoOrani = s.IskontoOrani, KdvOrani = s.KdvOrani, YeniSatisFiyati = s.YeniSatisFiyati, AlisFiyatiniGuncelle = true })]
        });
        // The message checks the rows before Temizle empties them.
        Mesaj.Basari("Belge kaydedildi. Stoklar güncellendi." + (_satirlar.Any(s => s.YeniSatisFiyati > 0) ? "\nFiyatı değişen ürünler etiket listesine eklendi." : ""));
        Temizle();
    }
}
