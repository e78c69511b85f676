/*
 * Shows e-Archive and e-Invoice documents in a table filtered by date range and status. It lets
 * the user create one from a receipt, send it, query its status or save its UBL XML. Each action
 * works on the selected row and then reloads through `Yenile`, which rebuilds the rows and the
 * summary line.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// e-Belge listesi (e-Fatura / e-Arşiv — gönder, durum, XML).
/// </summary>
public sealed class EBelgeSayfasi : TabloSayfasi
{
    private readonly ComboBox _durum;

    public EBelgeSayfasi()
    {
        AltBaslik = "e-Arşiv ve e-Fatura belgeleri (UBL-TR 1.2)";
        // From 29 days ago through today gives a 30-day range, both ends included.
        TarihAraligi(DateTime.Today.AddDays(-29), DateTime.Today);
        // The order of these entries must match the index switch in `Yenile`; index 0 means no
        // status filter.
        _durum = SecimKutusu("Durum", 140, new[] { "Tümü", "Taslak", "Gönderildi", "Onaylandı", "Hata" });
        _durum.SelectedIndex = 0;
        Dugme("Fişten belge oluştur", PackIconKind.Receipt, FistenOlustur);
        Dugme("Gönder", PackIconKind.Send, async () =>
        {
            // Without a selected row the button does nothing.
            if (Secili<EBelgeKayit>() is not { } s) return;
            var sonuc = await Api.EBelge.Gonder(s.Id);
            // The send result is shown first, then the list reloads so the new status appears in
            // the table.
            Mesaj.Bilgi($"{sonuc.BelgeNo}: {sonuc.DurumAdi}\n{sonuc.Mesaj}");
            await Yenile();
        }, "BtnAcik");
        Dugme("Durum sorgula", PackIconKind.Refresh, async () =>
        {
            if (Secili<EBelgeKayit>() is not { } s) return;
            await Api.EBelge.DurumSorgula(s.Id);
            await Yenile();
        }, "BtnIkincil");
        Dugme("XML kaydet", PackIconKind.FileCode, async () =>
        {
            if (Secili<EBelgeKayit>() is not { } s) return;
            // The suggested file name comes from the document number.
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = s.BelgeNo + ".xml", Filter = "UBL XML|*.xml" };
            if (dlg.ShowDialog() != true) return;
            // The XML is fetched only after a save location has been confirmed.
            var xml = await Api.EBelge.Xml(s.Id);
            await File.WriteAllTextAsync(dlg.FileName, xml);
            Bildirim.Basari("XML kaydedildi");
        }, "BtnIkincil");
        ExcelDugmesi("EBelgeler");
        Tablo.Kolon("Tarih", nameof(EBelgeKayit.Tarih), 135, "dd.MM.yyyy HH:mm");
        Tablo.Kolon("Belge no", nameof(EBelgeKayit.BelgeNo), 150, kalin: true);
        Tablo.Kolon("Tür", nameof(EBelgeKayit.TurAdi), 80);
        Tablo.Kolon("Fiş", nameof(EBelgeKayit.FisNo), 95);
        Tablo.Kolon("Alıcı", nameof(EBelgeKayit.AliciAdi), 0);
        Tablo.Kolon("VKN/TCKN", nameof(EBelgeKayit.AliciVkn), 115);
        Tablo.Para("Tutar", nameof(EBelgeKayit.Tutar), 110, kalin: true);
        Tablo.Kolon("Durum", nameof(EBelgeKayit.DurumAdi), 100, kalin: true);
        Tablo.Kolon("Entegratör", nameof(EBelgeKayit.Saglayici), 90);
        Tablo.Kolon("Mesaj", nameof(EBelgeKayit.Mesaj), 260);
    }

    public override async Task Yenile()
    {
        // Index 1 to 4 map to a status in list order; "Tümü" and any other index send null.
        var liste = await Api.EBelge.Liste(new EBelgeFiltre
        {
            Baslangic = Bas, Bitis = Son,
            Durum = _durum.SelectedIndex switch { 1 => EBelgeDurum.Taslak, 2 => EBelgeDurum.Gonderildi, 3 => EBelgeDurum.Onaylandi, 4 => EBelgeDurum.Hata, _ => null },
        });
        Tablo.ItemsSource = liste;
        // The summary shows the row count, the sum of amounts and the configured provider; the
        // "TEST" provider adds a note that documents are stored as XML instead of sent.
        Ozet.Text = $"{liste.Count} belge   •   Toplam: {Metin.ParaTl(liste.Sum(x => x.Tutar))}   •   Entegratör: {Durum.Ayarlar.EBelge.Saglayici}"
            + (Durum.Ayarlar.EBelge.Saglayici == "TEST" ? " (test modu — belgeler gönderilmez, XML olarak saklanır)" : "");
    }

    // Çift tık: belgenin bağlı olduğu fişin detayını açar; pencere onayla kapanırsa liste yenilenir.
    protected override async void CiftTik()
    {
        if (Secili<EBelgeKayit>() is { } s)
            if (new FisDetayPenceresi(s.SatisId).ShowDialog() == true) await Guvenli.Calistir(Yenile);
    }

    private async Task FistenOlustur()
    {
        // Empty or whitespace input cancels without a server call.
        var fisNo = Girdi.Yazi("Fişten e-belge", "Fiş numarası (ör. 01-000123)");
        if (string.IsNullOrWhiteSpace(fisNo)) return;
        var fis = await Api.Satis.FisNoIleGetir(fisNo);
        if (fis is null) { Mesaj.Uyari("Fiş bulunamadı."); return; }
        // The document is created from the receipt's detail window, and the list reloads only if
        // that window closes with a true result.
        if (new FisDetayPenceresi(fis.Id).ShowDialog() == true) await Yenile();
    }
}
