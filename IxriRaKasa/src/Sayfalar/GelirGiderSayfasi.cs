/*
 * Lists non-sales income and expense entries for a date range and lets the user add, delete and
 * view receipt photos. Yenile builds a GelirGiderFiltre from the dates and the type box, loads the
 * rows and writes the income, expense and difference totals. Ekle loads the categories for one
 * type, shows the entry dialog, saves the result and reloads. Fotograf downloads the selected
 * entry's image into a temporary file and opens it with the system's default program. Sil asks for
 * confirmation, deletes the entry and reloads.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;
using MaterialDesignThemes.Wpf;
using Tablo = IxriRa.Kasa.Altyapi.Tablo;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Satış dışı gelir ve gider hareketleri: kira, fatura, maaş vb.</summary>
public sealed class GelirGiderSayfasi : TabloSayfasi
{
    private readonly ComboBox _tur;

    public GelirGiderSayfasi()
    {
        AltBaslik = "Kira, fatura, maaş gibi satış dışı gelir ve giderler";
        // The default range runs from the first day of the current month to today, so on the 17th
        // it covers days 1 to 17.
        var ilk = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        TarihAraligi(ilk, DateTime.Today);
        _tur = SecimKutusu("Tür", 120, new[] { "Tümü", "Gelir", "Gider" }, null);
        _tur.SelectedIndex = 0;

        Dugme("Gelir ekle", PackIconKind.PlusBoxMultipleOutline, () => Ekle(GelirGiderTur.Gelir), "BtnBasari");
        Dugme("Gider ekle", PackIconKind.MinusBoxMultipleOutline, () => Ekle(GelirGiderTur.Gider), "BtnUyari");
        Dugme("Fiş fotoğrafı", PackIconKind.Image, Fotograf, "BtnIkincil");
        Dugme("Sil", PackIconKind.DeleteOutline, Sil, "BtnTehlikeAcik");
        ExcelDugmesi("GelirGider");

        Tablo.Kolon("Tarih", nameof(GelirGider.Tarih), 140, "dd.MM.yyyy HH:mm");
        Tablo.Kolon("Tür", nameof(GelirGider.TurAdi), 70);
        Tablo.Kolon("Kategori", nameof(GelirGider.KategoriAdi), 160, null, Altyapi.Tablo.Hiza.Sol, true);
        Tablo.Kolon("Açıklama", nameof(GelirGider.Aciklama));
        Tablo.Kolon("Belge", nameof(GelirGider.BelgeNo), 100);
        Tablo.Kolon("Foto", nameof(GelirGider.FotoMetni), 60);
        Tablo.Kolon("Ödeme", nameof(GelirGider.OdemeAdi), 100);
        Tablo.Para("Tutar", nameof(GelirGider.Tutar), 120);
        Tablo.Kolon("Kasa", nameof(GelirGider.KasaAdi), 100);
        Tablo.Kolon("Kullanıcı", nameof(GelirGider.KullaniciAdi), 130);
    }

    public override async Task Yenile()
    {
        var filtre = new GelirGiderFiltre
        {
            Baslangic = Bas,
            Bitis = Son,
            Tur = _tur.SelectedIndex == 1 ? GelirGiderTur.Gelir : _tur.SelectedIndex == 2 ? GelirGiderTur.Gider : null
        };
        var liste = await Api.GelirGider.Liste(filtre);
        Tablo.ItemsSource = liste;

        // The totals include every row returned. For example, 1,000 TL of income and 750 TL of
        // expenses give a difference of 250 TL.
        var gelir = liste.Where(x => x.Tur == GelirGiderTur.Gelir).Sum(x => x.Tutar);
        var gider = liste.Where(x => x.Tur == GelirGiderTur.Gider).Sum(x => x.Tutar);
        Ozet.Text = $"{liste.Count} kayıt   •   Gelir: {Metin.ParaTl(gelir)}   •   Gider: {Metin.ParaTl(gider)}   •   Fark: {Metin.ParaTl(gelir - gider)}";
    }

    private async Task Ekle(GelirGiderTur tur)
    {
        // The categories are fetched on each call and filtered here to the requested type.
        var kategoriler = (await Api.GelirGider.Kategoriler()).Where(k => k.Tur == tur).ToList();
        var pen = new GelirGiderPenceresi(tur, kategoriler);
        // If the dialog is cancelled, nothing is saved.
        if (pen.ShowDialog() != true) return;

        await Api.GelirGider.Kaydet(pen.Kayit);
        Bildirim.Basari("Kaydedildi");
        await Yenile();
    }

    private async Task Fotograf()
    {
        // Unlike Sil, this warns the user when no row is selected.
        if (Secili<GelirGider>() is not { } secili) { Mesaj.Uyari("Listeden bir kayıt seçin."); return; }
        // The BelgeVar check avoids a download when the entry has no photo.
        if (!secili.BelgeVar) { Mesaj.Bilgi("Bu kayda fotoğraf eklenmemiş."); return; }

        var icerik = await Api.GelirGider.Belge(secili.Id);
        if (icerik is null) return;

        // The file name depends only on the record id, so opening the same entry again overwrites
        // the same temporary file.
        var yol = Path.Combine(Path.GetTempPath(), $"ixrira-gider-{secili.Id}.jpg");
        await File.WriteAllBytesAsync(yol, icerik);
        // UseShellExecute is needed so the operating system opens the .jpg with its default
        // program.
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
    }

    private async Task Sil()
    {
        if (Secili<GelirGider>() is not { } k) return;
        // The confirmation shows the entry's type, amount and description, and the delete runs
        // only if the user agrees.
        if (!Mesaj.Sor($"{k.TurAdi}: {Metin.ParaTl(k.Tutar)} {k.Aciklama} silinsin mi?", "Sil", "Sil", tehlikeli: true)) return;
        await Api.GelirGider.Sil(k.Id);
        await Yenile();
    }
}
