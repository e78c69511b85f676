/*
 * Shows one sale by id as a receipt preview with a column of action buttons for printing,
 * e-documents, returns and cancelling. The sale loads when the window's Loaded event fires and is
 * stored in _d, and each action does nothing until that load has finished. A negative sale id
 * marks an offline sale not yet sent to the main register, and cancelling or issuing an e-document
 * is refused for it. After a successful cancel or e-document the sale is reloaded and _degisti is
 * set, so closing the window reports DialogResult true to the opener.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Yazdirma;
using Mesaj = IxriRa.Kasa.Altyapi.Mesaj;
using Durum = IxriRa.Kasa.Altyapi.Durum;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Bir fişin ayrıntısı — yazdırma önizlemesi, fişi yeniden basma, e-Belge ve fiş iptali.</summary>
public sealed class FisDetayPenceresi : SsPencere
{
    private readonly int _id;
    /// <summary>
    /// Null until Yukle finishes, and each action checks it first.
    /// </summary>
    private SatisDetay? _d;
    /// <summary>
    /// Set only after a successful cancel or e-document, and read when the window closes.
    /// </summary>
    private bool _degisti;
    private readonly ScrollViewer _onizleme = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _dugmeler = new() { Margin = new Thickness(18, 0, 0, 0), Width = 220 };

    public FisDetayPenceresi(int satisId)
    {
        _id = satisId;
        Title = "Fiş detayı"; Ikon = PackIconKind.ReceiptTextOutline;
        Width = 640; Height = 760; ResizeMode = ResizeMode.NoResize;

        var izgara = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(_dugmeler, Dock.Right);
        izgara.Children.Add(_dugmeler);
        izgara.Children.Add(new Border
        {
            Background = Brushes.White, BorderBrush = (Brush)FindResource("Kenar"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Child = _onizleme
        });
        Content = izgara;

        Dugme("Yazdır", PackIconKind.PrinterOutline, null, async () => { if (_d != null) await FisYazdirici.Yazdir(_d, false); });
        // Permissions are checked once here, so the e-document and return buttons are built or
        // left out for the window's whole lifetime.
        if (Durum.Yetkili(Yetki.EBelge))
        {
            Dugme("e-Arşiv fatura", PackIconKind.FileDocumentOutline, "BtnAcik", () => EBelge(EBelgeTur.EArsiv));
            Dugme("e-Fatura", PackIconKind.FileDocumentMultipleOutline, "BtnAcik", () => EBelge(EBelgeTur.EFatura));
        }
        if (Durum.Yetkili(Yetki.IadeAlma))
            Dugme("Bu fişten iade al", PackIconKind.KeyboardReturn, "BtnIkincil", async () =>
            {
                Mesaj.Bilgi("Satış ekranında F9 ile iade moduna geçip ürünleri okutun. Müşteri seçiliyse ödeme şeklini (nakit / hesaptan düş) seçebilirsiniz.", "Bilgi");
                await Task.CompletedTask;
            });
        Dugme("Fişi iptal et", PackIconKind.TrashCanOutline, "BtnTehlikeAcik", IptalEt);

        Loaded += async (_, _) => await Guvenli.Calistir(Yukle);
        // Setting DialogResult throws when the window was not opened with ShowDialog, so the catch
        // keeps closing from failing in that case.
        Closing += (_, _) => { try { if (_degisti) DialogResult = true; } catch { } };
    }

    private void Dugme(string metin, PackIconKind ikon, string? stil, Func<Task> f)
    {
        var b = new IkonButon { Metin = metin, Ikon = ikon, Margin = new Thickness(0, 0, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Left };
        if (stil != null) b.Style = (Style)FindResource(stil);
        // Each action runs through Guvenli.Calistir, so the buttons share one way of running async
        // work.
        b.Click += async (_, _) => await Guvenli.Calistir(f);
        _dugmeler.Children.Add(b);
    }

    /// <summary>
    /// Runs on load and again after each successful change, so the subtitle and preview show the
    /// current status; a missing sale throws IslemHatasi.
    /// </summary>
    private async Task Yukle()
    {
        _d = await Cevrimdisi.SatisGetir(_id) ?? throw new IslemHatasi("Fiş bulunamadı.");
        AltBaslik = $"{_d.FisNo}  •  {_d.Tarih:dd.MM.yyyy HH:mm}  •  {Metin.ParaTl(_d.Toplam)}" + (_d.EBelgeDurum is { } eDurum ? "  •  e-Belge: " + SabitMetinler.Ad(eDurum) : "");
        _onizleme.Content = FisYazdirici.Onizleme(_d);
    }

    private async Task IptalEt()
    {
        // The checks run from cheapest to most involved: already cancelled, offline, permission
        // approval with the amount, then a reason; a blank reason stops before any API call.
        if (_d == null) return;
        if (_d.Durum == SatisDurum.Iptal) { Mesaj.Bilgi("Bu fiş zaten iptal edilmiş.", "Bilgi"); return; }
        if (_d.Id < 0) { Mesaj.Bilgi("Bu çevrimdışı satış henüz ana kasaya aktarılmadı. Aktarıldıktan sonra \"Son fişler\"den açıp iptal edebilirsiniz.", "Çevrimdışı satış"); return; }
        if (!Onay.Al(Yetki.FisIptal, "Fiş iptali", "Fiş " + _d.FisNo, _d.Toplam)) return;
        var neden = Girdi.Yazi("Fiş iptali", "İptal nedeni", aciklama: _d.FisNo + " — " + Metin.ParaTl(_d.Toplam) + ". Stoklar ve müşteri hesabı geri alınır.");
        if (string.IsNullOrWhiteSpace(neden)) return;
        await Api.Satis.Iptal(_d.Id, neden!);
        // Reached only if the cancel call did not throw.
        _degisti = true; Bildirim.Basari("Fiş iptal edildi");
        await Yukle();
    }

    private async Task EBelge(EBelgeTur tur)
    {
        if (_d == null) return;
        if (_d.Id < 0) { Mesaj.Bilgi("Bu çevrimdışı satış henüz ana kasaya aktarılmadı. e-Belge, satış aktarıldıktan sonra oluşturulabilir.", "Çevrimdışı satış"); return; }
        var pen = new EBelgeAliciPenceresi(_d, tur);
        // Closing the buyer dialog without confirming stops before anything is created.
        if (pen.ShowDialog() != true) return;
        var kayit = await Api.EBelge.Olustur(_d.Id, tur, pen.Alici);
        // Marked as changed before the status check, because a record is created whether it comes
        // back sent or as a draft.
        _degisti = true;
        // Approved and sent records get a success message, while any other status is shown as a
        // draft that can be sent later.
        if (kayit.Durum is EBelgeDurum.Onaylandi or EBelgeDurum.Gonderildi)
            Mesaj.Basari($"{kayit.TurAdi} {kayit.BelgeNo} oluşturuldu ve gönderildi.\n{kayit.Mesaj}", "İşlem tamamlandı");
        else
            Mesaj.Bilgi($"{kayit.TurAdi} {kayit.BelgeNo} taslak olarak oluşturuldu.\n{kayit.Mesaj}\n\ne-Fatura / e-Arşiv sayfasından gönderebilirsiniz.", "Bilgi");
        await Yukle();
    }
}
