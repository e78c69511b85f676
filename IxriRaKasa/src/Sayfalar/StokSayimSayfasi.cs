/*
 * Builds a stock-count page where products become rows in an editable grid that compares the
 * system quantity with the counted one. Text entered in the barcode box goes through Okut, which
 * resolves the barcode through the API, falls back to a product search dialog, and adds to that
 * product's counted quantity. GrupYukle adds whole product groups with a count of zero. Row
 * additions, removals and cell edits refresh the summary line through Ozetle. Uygula commits any
 * pending edit, asks for confirmation, sends every row to the API and then clears the list.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi; using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Core.Modeller; using IxriRa.Kasa.Core.Yardimcilar;using IxriRa.Kasa.Pencereler; using IxriRa.Kasa.Satis;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Sayım satırı: sistemdeki miktar (beklenen) ile sayılan (gerçek) miktar.</summary>
public sealed class SayimSatiri : Gozlemlenebilir
{
    public int UrunId { get; init; }
    public string Barkod { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Birim { get; init; }
    public decimal Beklenen { get; init; }
    public decimal Maliyet { get; init; }
    private decimal _sayilan;
    /// <summary>
    /// Fark and FarkTutari are computed, so a count change must also notify the grid about them;
    /// these notifications go out only when Ata returns true.
    /// </summary>
    public decimal Sayilan { get => _sayilan; set { if (Ata(ref _sayilan, value)) { Bildir(nameof(Fark)); Bildir(nameof(FarkTutari)); } } }
    public decimal Fark => Sayilan - Beklenen;
    /// <summary>
    /// The difference is valued at cost and rounded; for example, counted 8, expected 10 and cost
    /// 2.5 give a Fark of -2 and a FarkTutari of -5.
    /// </summary>
    public decimal FarkTutari => Hesap.Yuvarla(Fark * Maliyet);
}

public sealed class StokSayimSayfasi : TabloSayfasi
{
    public override async Task Yenile()
    {
        List<Tanim> gruplar = await Altyapi.Api.Urun.Tanimlar(TanimTur.Grup);
        // The Id 0 entry stands for all products, because GrupYukle sends no group filter when the
        // selected Id is 0.
        gruplar.Insert(0, new Tanim { Id = 0, Ad = "Tüm ürünler" });
        _grup.ItemsSource = gruplar;
        Ozetle();
        _barkod.Focus();
    }

    private readonly ObservableCollection<SayimSatiri> _satirlar = new();
    private readonly System.Windows.Controls.TextBox _barkod = new();
    private readonly System.Windows.Controls.ComboBox _grup = new() { DisplayMemberPath = "Ad" };

    public StokSayimSayfasi()
    {
        AltBaslik = "Rafları sayın: her okutma 1 adet ekler (12*barkod = 12 adet)";
        Filtre(_grup, 220);
        HintAssist.SetHint(_grup, "Gruba göre listeye ekle");
        var grupButonu = new Kontroller.IkonButon
        {
            Metin = "Grubu listeye al", Ikon = MaterialDesignThemes.Wpf.PackIconKind.Plus, Style = (System.Windows.Style)FindResource("BtnAcik"),
        };
        grupButonu.Click += async (_, _) => await Guvenli.Calistir(GrupYukle);
        Filtreler.Children.Add(grupButonu);
        Dugme("Temizle", MaterialDesignThemes.Wpf.PackIconKind.DeleteSweep, async () =>
        {
            if (Mesaj.Sor("Sayım listesi temizlensin mi?")) _satirlar.Clear();
            await Task.CompletedTask;
        }, "BtnIkincil");
        ExcelDugmesi("StokSayimi");
        Dugme("Sayımı stoklara işle", MaterialDesignThemes.Wpf.PackIconKind.Check, Uygula, "BtnBasari");

        HintAssist.SetHint(_barkod, "Barkod okutun");
        TextFieldAssist.SetHasLeadingIcon(_barkod, true);
        TextFieldAssist.SetLeadingIcon(_barkod, MaterialDesignThemes.Wpf.PackIconKind.Barcode);
        _barkod.FontSize = 17; _barkod.Margin = new System.Windows.Thickness(0, 14, 0, 0);
        _barkod.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Guvenli.Calistir(Okut); };
        UstAlan.Content = _barkod;

        Tablo.IsReadOnly = false;
        Tablo.ItemsSource = _satirlar;
        Tablo.Kolon("Barkod", "Barkod", 140, null, Altyapi.Tablo.Hiza.Sol).IsReadOnly = true;
        Tablo.Kolon("Ürün", "Ad", 0, null, Altyapi.Tablo.Hiza.Sol, true).IsReadOnly = true;
        Tablo.Kolon("Birim", "Birim", 70, null, Altyapi.Tablo.Hiza.Sol).IsReadOnly = true;
        Tablo.Kolon("Sistemdeki", "Beklenen", 100, "#,0.###", Altyapi.Tablo.Hiza.Sag).IsReadOnly = true;
        Tablo.Kolon("Sayılan", "Sayilan", 100, "#,0.###", Altyapi.Tablo.Hiza.Sag, true);
        Tablo.Kolon("Fark", "Fark", 90, "+#,0.###;-#,0.###;0", Altyapi.Tablo.Hiza.Sag).IsReadOnly = true;
        Tablo.Kolon("Fark tutarı", "FarkTutari", 110, "N2", Altyapi.Tablo.Hiza.Sag).IsReadOnly = true;
        // CellEditEnding fires before the edited value reaches Sayilan, so the summary is queued
        // on the dispatcher to run after the commit.
        Tablo.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Ozetle));
        DoluKutu.DuzenlemedeTumunuSec(Tablo);
        // Adds, removals and Clear refresh the summary here; count changes inside a row are
        // covered by Okut and the cell edit handler.
        _satirlar.CollectionChanged += (_, _) => Ozetle();
    }

    private void Ozetle()
    {
        int farkli = _satirlar.Count(s => s.Fark != 0);
        Ozet.Text = $"{_satirlar.Count} ürün sayıldı   •   Farklı: {farkli}   •   Fark tutarı (maliyet): {Metin.ParaTl(_satirlar.Sum(s => s.FarkTutari))}";
    }

    private SayimSatiri SatirEkle(Urun u)
    {
        // Each product id has at most one row, so a repeat scan or group load reuses the existing
        // row and keeps its count.
        var mevcut = _satirlar.FirstOrDefault(x => x.UrunId == u.Id);
        if (mevcut != null) return mevcut;
        var satir = new SayimSatiri
        {
            UrunId = u.Id, Barkod = u.Barkod, Ad = u.Ad, Birim = u.BirimAdi,
            Beklenen = u.Stok, Maliyet = u.Maliyet
        };
        _satirlar.Add(satir);
        return satir;
    }

    private async Task Okut()
    {
        string girdi = _barkod.Text.Trim();
        // The box is cleared before the await, so the next scan starts from an empty box.
        _barkod.Clear();
        if (girdi.Length == 0) return;

        decimal miktar = 1;
        // The input is split only at the first '*'. If the left part parses as a number it becomes
        // the multiplier; otherwise the whole input is kept as the barcode.
        string[] parca = girdi.Split('*', 2);
        if (parca.Length == 2 && Metin.SayiCoz(parca[0], out decimal m)) { miktar = m; girdi = parca[1].Trim(); }

        BarkodSonuc? sonuc = await Altyapi.Api.Urun.BarkodCoz(girdi);
        var u = sonuc?.Urun;
        // For example, typing 12* before a pack barcode whose result carries Miktar 6 adds 72 to
        // the count.
        if (sonuc != null) miktar *= sonuc.Miktar;   // koli/paket barkodu: içindeki adet kadar

        if (u == null)
        {
            // Digit-only input opens the search with no preset text. If the dialog is cancelled or
            // nothing is selected, the error sound plays and nothing is added.
            var ara = new UrunAraPenceresi(girdi.All(char.IsDigit) ? null : girdi);
            if (ara.ShowDialog() != true || ara.Secilen == null) { Ses.HataSesi(); return; }
            u = ara.Secilen;
        }
        SayimSatiri satir = SatirEkle(u);
        satir.Sayilan += miktar;
        Tablo.SelectedItem = satir;
        Tablo.ScrollIntoView(satir);
        Ses.Bip();
        Ozetle();
    }

    private async Task GrupYukle()
    {
        List<Urun> urunler = await Altyapi.Api.Urun.Ara(new UrunFiltre { GrupId = _grup.SelectedItem is Tanim g && g.Id > 0 ? g.Id : null });
        // Only products with stock tracking get rows. Rows that already exist keep their counted
        // amounts.
        foreach (Urun u in urunler.Where(u => u.StokTakibi)) SatirEkle(u);
        Bildirim.Bilgi($"{urunler.Count} ürün listeye eklendi (sayılan 0). Sayılmayanlar 0 olarak işlenir.");
    }

    private async Task Uygula()
    {
        // Pending cell edits are committed first, so the confirmation and the request use the
        // value the user just typed.
        Tablo.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        if (_satirlar.Count == 0) return;
        int farkli = _satirlar.Count(s => s.Fark != 0);
        if (!Mesaj.Sor($"{_satirlar.Count} üründen {farkli} tanesinin stoğu sayılan miktara eşitlenecek.\n"
                + $"Fark tutarı: {Metin.ParaTl(_satirlar.Sum(s => s.FarkTutari))}\n\nDevam edilsin mi?", "Sayımı işle", "Stoklara işle", "Vazgeç")) return;
        string aciklama = Girdi.Yazi("Stok sayımı", "Açıklama", $"Sayım {DateTime.Now:dd.MM.yyyy}");
        // Every row is sent, including rows with no difference. The number the API returns is what
        // the success message reports.
        int n = await Altyapi.Api.Urun.SayimUygula(
            _satirlar.Select(s => new SayimSatir { UrunId = s.UrunId, Beklenen = s.Beklenen, Sayilan = s.Sayilan })
            .ToList(), aciklama);
        Mesaj.Basari($"Sayım işlendi. {n} ürünün stoğu güncellendi.");
        _satirlar.Clear();
    }
}
