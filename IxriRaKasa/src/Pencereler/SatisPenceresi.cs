/*
 * Runs the till's touch sales screen. It keeps two independent carts, turns scanned or typed input
 * and quick-key presses into cart rows, and takes payment in a fixed order: card terminal, fiscal
 * register, sale record, then receipt or drawer. Input flows from BarkodIsle or a quick key into
 * UrunEkle, which adds to the shown cart and notifies the customer display and live feed;
 * Sepet_PropertyChanged then calls Guncelle to redraw totals. The flags _islemde and _odemede,
 * together with the cart's Yarim record of a taken-but-unsaved payment, gate edits through
 * SepetKilitli. Quick-key groups are rebuilt from the API after every change, and closing is
 * refused while a payment runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Ekran;
using IxriRa.Kasa.Entegrasyon.Okc;
using IxriRa.Kasa.Entegrasyon.Pos;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Satis;
using IxriRa.Kasa.Yazdirma;

namespace IxriRa.Kasa.Pencereler
{
    /// <summary>
    /// Parmakla kullanılan satış ekranı; içerik 1520x830 tasarım alanında ölçeklenir.
    /// </summary>
    public partial class SatisPenceresi : Window
    {
        /// <summary>
        /// Parses a colour text through BrushConverter and freezes the result, so it can be shared
        /// and never raises change notifications; each call builds a new brush, while the static
        /// fields hold one instance reused everywhere.
        /// </summary>
        private static Brush Firca(string renk)
        {
            var b = (Brush)new BrushConverter().ConvertFromString(renk)!;
            b.Freeze();
            return b;
        }

        // Paylaşılan fırçalar ve tuş şablonu
        private static readonly Brush Yesil = Firca("#13A313");
        private static readonly Brush KoyuYesil = Firca("#0E8A0E");
        /// <summary>
        /// Splits a quantity prefix from the rest of the input: "2*8690504308296" gives group 1 "2"
        /// and group 2 the code, and "1,5x ELMA" gives "1,5" and "ELMA"; the separator may be *, x,
        /// X or ×, and a dot or comma decimal is accepted.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MiktarDeseni = new(@"^\s*(\d+(?:[.,]\d+)?)\s*[*xX×]\s*(.+)$");
        /// <summary>
        /// Palette picked by position in GrupFircasi; the eleventh group wraps back to the first
        /// colour.
        /// </summary>
        private static readonly string[] GrupRenkleri = { "#E53935", "#1E88E5", "#43A047", "#8E24AA", "#FB8C00", "#00ACC1", "#D81B60", "#3949AB", "#7CB342", "#F4511E" };
        /// <summary>
        /// Minimum cell count of the group panel, which has five cells per row, so at least two
        /// rows are drawn.
        /// </summary>
        private const int GrupHucresi = 10; // 2x5
        /// <summary>
        /// Button template parsed once and shared by every quick key; it draws only a border around
        /// the content and lowers its opacity on hover and press.
        /// </summary>
        private static readonly ControlTemplate TusSablonu = (ControlTemplate)XamlReader.Parse(
            @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
            @"<Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' ClipToBounds='True'>" +
            @"<ContentPresenter/></Border>" +
            @"<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.9'/></Trigger>" +
            @"<Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.7'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");

        // Kasada aynı anda iki satış sayfası
        private readonly Sepet[] _sepetler = { new("1. Satış Sayfası"), new("2. Satış Sayfası") };
        /// <summary>
        /// The cart currently shown, always one of the two in _sepetler; it is changed only through
        /// SepetSec, so the change handler follows it.
        /// </summary>
        private Sepet _sepet;
        /// <summary>
        /// Products by Id, filled when a product is added or fetched for a price-level change, and
        /// read by FiyatSeviyesiUygula and quick-key clicks; both carts share it and SepetBitti
        /// empties it after each finished or cancelled sale.
        /// </summary>
        private readonly Dictionary<int, Urun> _urunOnbellek = new();
        /// <summary>
        /// Quick-key groups as last loaded from the API; the whole list is replaced on every
        /// reload.
        /// </summary>
        private List<HizliTusGrup> _gruplar = new();
        /// <summary>
        /// Group whose keys are drawn; it survives reloads so the same group can be reselected by
        /// Id.
        /// </summary>
        private HizliTusGrup? _aktifGrup;
        /// <summary>
        /// Text box that last took keyboard focus; the on-screen numpad types into it.
        /// </summary>
        private TextBox _aktifKutu;
        /// <summary>
        /// Result of the last sale saved from this window, used for reprinting and e-invoice before
        /// falling back to the server's latest receipt.
        /// </summary>
        private SatisSonuc? _sonSatis;
        /// <summary>
        /// Set while a barcode lookup or a payment runs, so a second Enter or payment key is
        /// ignored until it finishes.
        /// </summary>
        private bool _islemde;
        /// <summary>
        /// Cleared only in the finally block of OdemeyiTamamla.
        /// </summary>
        private bool _odemede; // ödeme akışı sürerken kapatmayı/değiştirmeyi engelle

        public SatisPenceresi()
        {
            InitializeComponent();
            DoluKutu.TumunuSec(miktar); // odaklanınca içerik seçili gelsin

            // İçeriği 1520x830 sanal sahneye kur, ekran büyüklüğüne göre ölçekle
            var icerik = (UIElement)Content;
            // The original content must leave the window first, because a WPF element can't have
            // two logical parents at once.
            Content = null;
            Content = new OlcekliAlan { TasarimGenislik = 1520, TasarimYukseklik = 830, Child = icerik };

            // Tells Mesgul the window opened and, on Closed, that it closed; these handlers are
            // added before the later Loaded and Closed handlers, so they run first.
            Loaded += (_, _) => IxriRa.Kasa.Altyapi.Mesgul.PencereAcildi(this);
            Closed += (_, _) => IxriRa.Kasa.Altyapi.Mesgul.PencereKapandi(this);
            // Pencere konumu kapanırken saklanır
            Closing += (_, _) => IxriRa.Kasa.Altyapi.EkranHafizasi.Sakla(this, "Satış ekranı");

            _aktifKutu = barkod;
            // Profit display is offered only to users with the reports right, and the saved
            // preference is ignored for everyone else.
            var karYetkisi = Durum.Yetkili(Yetki.Raporlar);
            karGoster.Visibility = karYetkisi ? Visibility.Visible : Visibility.Collapsed;
            karGoster.IsChecked = Durum.Yerel.KarGoster && karYetkisi;
            barkodSesi.IsChecked = Durum.Yerel.BarkodSesi;
            // Selecting the first cart wires its change handler and draws its totals before the
            // window appears.
            SepetSec(_sepetler[0]);

            // The second Loaded handler focuses the scan box, opens the customer display with the
            // first cart, brings this window forward again with Activate, and loads the quick keys
            // last because that step awaits the API.
            Loaded += async (_, _) =>
            {
                barkod.Focus();
                // Müşteri ekranı otomatik açılır
                MusteriEkrani.Ac(false);
                MusteriEkrani.SepetDegisti(_sepet);
                Activate();
                MusteriEkraniDurumu();
                await HizliTuslariYukle();
            };

            // MusteriEkrani statiktir; ekran durumundaki değişiklikler UI iş parçacığında gösterilir.
            void durum() => Dispatcher.BeginInvoke(MusteriEkraniDurumu);
            // Both events are static, so the same handlers are removed on Closed; otherwise the
            // static events would keep this window reachable after it closes.
            MusteriEkrani.DurumDegisti += durum;
            Cevrimdisi.Degisti += CevrimdisiGoster;
            // Draws the offline badge once at start, so it is right before the first change event
            // arrives.
            CevrimdisiGoster();
            Closed += (_, _) =>
            {
                MusteriEkrani.DurumDegisti -= durum;
                Cevrimdisi.Degisti -= CevrimdisiGoster;
                MusteriEkrani.Bosalt(); // müşteri ekranı satış ekranıyla birlikte boşalır
                CanliBildirim.SatisEkraniKapandi();
            };
            // Added after the constructor's handler that saves the window position, so the
            // position is saved even when SatisPenceresi_Closing cancels the close.
            Closing += SatisPenceresi_Closing;
        }

        /// <summary>
        /// Switches the shown cart. The change handler moves from the old cart to the new one, so
        /// only the shown cart redraws the screen; the grid binds to the new cart's rows, and the
        /// title and badge mark which page it is. Quick keys are redrawn because their prices
        /// follow the cart's price level.
        /// </summary>
        private void SepetSec(Sepet s)
        {
            // _sepet is null only on the first call, made from the constructor.
            if (_sepet is not null)
                _sepet.PropertyChanged -= Sepet_PropertyChanged;
            _sepet = s;
            _sepet.PropertyChanged += Sepet_PropertyChanged;
            sepetTablo.ItemsSource = s.Satirlar;
            var birinci = s == _sepetler[0];
            Title = birinci ? "SATIŞ SAYFASI" : "2. SATIŞ SAYFASI";
            sayfaYazi.Text = birinci ? "1. SATIŞ SAYFASI" : "2. SATIŞ SAYFASI";
            sayfaRozet.Background = birinci ? Yesil : Firca("#F57C00");
            Guncelle();
            // Skipped until the groups have loaded, when there is nothing to redraw.
            if (_gruplar.Count > 0)
                GrupGoster(_aktifGrup);
            barkod.Focus();
        }

        /// <summary>
        /// The cart not shown; with two carts this is simply the other array element.
        /// </summary>
        private Sepet DigerSepet => _sepet == _sepetler[0] ? _sepetler[1] : _sepetler[0];

        /// <summary>
        /// Redraws only for the listed properties, so other notifications from the cart don't
        /// rebuild the screen.
        /// </summary>
        private void Sepet_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(Sepet.Toplam) or nameof(Sepet.AlinanPara) or nameof(Sepet.Musteri)
                or nameof(Sepet.Tur) or nameof(Sepet.UrunAdedi))
                Guncelle();
        }

        /// <summary>
        /// Copies the shown cart's totals, mode, customer and price level onto the screen, then
        /// pushes the cart to the customer display and the live feed. Checking the price-level
        /// button here can raise FiyatSeviyesi_Checked; that handler stops because the level
        /// already matches the cart.
        /// </summary>
        private void Guncelle()
        {
            var s = _sepet;
            toplam.Text = Metin.Para(s.Toplam);
            toplamEtiket.Text = s.Iade ? "İADE" : "TUTAR";
            toplamEtiket.Foreground = s.Iade ? Brushes.Red : (Brush)FindResource("Lacivert");
            adet.Text = Metin.Para(s.UrunAdedi);
            // A null received amount is shown as zero.
            alinan.Text = Metin.Para(s.AlinanPara ?? 0);
            paraUstu.Text = Metin.Para(s.ParaUstu);
            var karGoruluyor = karGoster.IsChecked == true;
            kar.Text = karGoruluyor ? Metin.Para(s.Kar) : "";
            // Hidden rather than Collapsed, so the profit box keeps its space and the layout does
            // not shift when profit is toggled.
            karEtiket.Visibility = karKutu.Visibility = karGoruluyor ? Visibility.Visible : Visibility.Hidden;
            satisModu.IsChecked = !s.Iade;
            iadeModu.IsChecked = s.Iade;
            var m = s.Musteri;
            // Builds the customer line from the balance, then adds only the parts that are set: a
            // customer with a limit, price level 2 and a discount shows balance, limit, "2. fiyat"
            // and the discount, separated by bullets.
            if (m is not null)
            {
                musteriAd.Text = m.Ad;
                musteriBilgi.Text = $"Bakiye: {Metin.ParaTl(m.Bakiye)}" +
                    (m.KrediLimiti > 0 ? $"  •  Limit: {Metin.ParaTl(m.KrediLimiti)}" : "") +
                    (m.FiyatSeviyesi > 1 ? $"  •  {m.FiyatSeviyesi}. fiyat" : "") +
                    (s.IskontoToplam > 0 ? $"  •  İndirim: {Metin.ParaTl(s.IskontoToplam)}" : "");
                musteriPanel.Visibility = Visibility.Visible;
            }
            else if (s.IskontoToplam > 0)
            {
                // Without a customer, the panel still appears when a discount is applied, with an
                // empty name line.
                musteriAd.Text = "";
                musteriBilgi.Text = $"Uygulanan indirim: {Metin.ParaTl(s.IskontoToplam)}";
                musteriPanel.Visibility = Visibility.Visible;
            }
            else musteriPanel.Visibility = Visibility.Collapsed;
            // The remove-customer button shows only for a real customer, not for the discount-only
            // panel.
            musteriKaldir.Visibility = s.Musteri is null ? Visibility.Collapsed : Visibility.Visible;
            // Fiyat seviyesi düğmesi sepetle uyumlu olsun
            (s.FiyatSeviyesi switch { 2 => fs2, 3 => fs3, _ => fs1 }).IsChecked = true;

            // Diğer satış sayfasının durumu
            var digeri = DigerSepet;
            var digerAd = _sepet == _sepetler[0] ? "2." : "1.";
            // The other page's button invites a switch when that cart is empty, or shows its
            // running total when it holds items.
            ikinciSayfaYazi.Text = digeri.Bos
                ? $"{digerAd} Sayfaya\nGeç"
                : $"{digerAd} Sayfa\n({Metin.Para(digeri.Toplam)})";
            ikinciSayfaDugme.Background = digeri.Bos ? Brushes.White : Firca("#FFF3A0");
            // The customer display and live feed receive the cart on every redraw, not only when
            // items are added.
            MusteriEkrani.SepetDegisti(s);
            CanliBildirim.Sepet(s);
        }

        /// <summary>
        /// The row that row commands act on: the grid selection, or else the last row; null when
        /// nothing is selected and the cart is empty.
        /// </summary>
        private SepetSatiri? Secili => sepetTablo.SelectedItem as SepetSatiri ?? _sepet.Satirlar.LastOrDefault();

        /// <summary>
        /// Ödemesi alınıp kaydedilemeyen satışta sepet kilitlenir: kayıt aynı ödemeyle yenilenebilsin diye
        /// sepet değiştirilemez. Ödeme sürerken de sepet değiştirilemez.
        /// </summary>
        private bool SepetKilitli()
        {
            // Returns true to block the caller; the running-payment check comes first and shows
            // only a short notice.
            if (_odemede)
            { Bildirim.Uyari("Ödeme sürüyor: sepet ödeme bitince değiştirilebilir."); return true; }
            // Yarim holds a payment already taken but not saved; while it exists, any edit would
            // make the saved sale differ from what was charged.
            var yarim = _sepet.Yarim;
            if (yarim is null) return false;
            Ses.HataSesi();
            Mesaj.Uyari(
                $"Bu satışın ödemesi alındı ({yarim.Aciklama}) ama satış kaydedilemedi.\n\n" +
                "Ödeme ile kayıt aynı kalsın diye sepet değiştirilemez. Herhangi bir ödeme düğmesine basarak " +
                "satışı aynı ödemeyle yeniden kaydedin ya da İptal ile satışı iptal edin (kart çekimini / yazarkasa fişini cihazdan ayrıca iptal etmeniz gerekir).",
                "Sepet kilitli");
            return true;
        }

        /// <summary>
        /// Handles one scanned or typed entry. It strips an optional quantity prefix, asks the API
        /// to resolve the code, and falls back to a name search or to registering a new product.
        /// The finally block empties the scan box, resets the quantity to 1 and refocuses after any
        /// return or error inside the try.
        /// </summary>
        private async Task BarkodIsle(string girdi)
        {
            girdi = girdi.Trim();
            // Empty or blank input does nothing and leaves both boxes as they are.
            if (girdi.Length == 0) return;
            if (SepetKilitli()) { barkod.Clear(); barkod.Focus(); return; }
            // A second scan that arrives while one is being resolved is dropped, not queued.
            if (_islemde) return;
            // Takes the quantity from the box, replacing zero or a negative value with 1; a prefix
            // in the input overrides it.
            var carpan = Metin.Sayi(miktar.Text, 1);
            if (carpan <= 0) carpan = 1;

            // "2*8690504308296" — miktar*barkod
            var carpimVar = MiktarDeseni.Match(girdi);
            // With "3*8690504308296" and 5 in the quantity box, the quantity is 3, not 15.
            if (carpimVar.Success)
            {
                carpan = Metin.Sayi(carpimVar.Groups[1].Value, 1);
                girdi = carpimVar.Groups[2].Value.Trim();
            }

            _islemde = true;
            try
            {
                // A null result means the text did not resolve to any product.
                var sonuc = await Api.Urun.BarkodCoz(girdi);
                if (sonuc is null)
                {
                    // barkod değil yazı → isimle ara
                    if (!girdi.All(char.IsDigit))
                    {
                        var ara = new UrunAraPenceresi(girdi) { Owner = this };
                        if (ara.ShowDialog() == true && ara.Secilen is not null)
                            await UrunEkle(ara.Secilen, carpan);
                        // Returns whether or not a product was picked in the search.
                        return;
                    }
                    Ses.HataSesi();
                    // Only users with the product-entry right are offered to register the code.
                    // Other users just get a not-found warning.
                    if (Durum.Yetkili(Yetki.UrunGirisi) && Mesaj.Sor($"{girdi} barkodlu ürün kayıtlı değil.\n\nYeni ürün olarak kaydetmek ister misiniz?",
                        "Ürün bulunamadı", evet: "Ürünü kaydet", hayir: "Vazgeç"))
                    {
                        var yeni = new UrunPenceresi(null, girdi) { Owner = this };
                        if (yeni.ShowDialog() == true)
                        {
                            var kayitli = await Api.Urun.Getir(yeni.KaydedilenId);
                            if (kayitli is not null)
                                await UrunEkle(kayitli, carpan);
                        }
                    }
                    else if (!Durum.Yetkili(Yetki.UrunGirisi))
                        Mesaj.Uyari($"{girdi} barkodlu ürün bulunamadı.", "Ürün bulunamadı");
                    return;
                }
                // Scale barcodes carry their own quantity, so the quantity box is ignored for
                // them: a label quantity of 1.250 stays 1.250 even if 3 was typed.
                var miktarDeger = sonuc.Miktar * (sonuc.TeraziBarkodu ? 1 : carpan);
                decimal? fiyat = null;
                // When the code carries an amount, the unit price is derived from it: 25.00 over
                // quantity 1.250 gives 20.0000, rounded to four places; the quantity check avoids
                // dividing by zero.
                if (sonuc.Tutar is { } tutar && miktarDeger > 0)
                    fiyat = Math.Round(tutar / miktarDeger, 4);
                await UrunEkle(sonuc.Urun, miktarDeger, fiyat, sonuc.OkunanBarkod, sonuc.TeraziBarkodu);
            }
            catch (Exception ex) { Mesaj.Hata(ex); }
            finally { _islemde = false; barkod.Clear(); miktar.Text = "1"; barkod.Focus(); }
        }

        /// <summary>
        /// Adds a product to the shown cart after checking that it is active, weighing it when
        /// needed and asking for a price when it has none. Every product passed in is cached first,
        /// even an inactive one, so price-level changes can reprice rows from the cache. The lock
        /// check is left to its callers; it ends by selecting the new row and notifying the display
        /// and the live feed.
        /// </summary>
        private async Task UrunEkle(Urun u, decimal miktarDegeri, decimal? fiyat = null, string? okunan = null, bool teraziBarkodu = false)
        {
            _urunOnbellek[u.Id] = u;
            if (!u.Aktif) { Mesaj.Uyari($"\"{u.Ad}\" satışa kapalı (pasif).", "Dikkat"); return; }

            // Tartılı ürün terazi barkoduyla gelmediyse ağırlık teraziden okunur; okunamazsa el ile sorulur.
            if (u.Tartili && !teraziBarkodu && miktarDegeri == 1 && Metin.Sayi(miktar.Text, 1) == 1)
            {
                var tartildi = false; string? teraziNotu = null;
                var ct = Durum.Yerel.CanliTerazi;
                // Canlı terazi açıksa önce ondan kararlı okuma alınır.
                if (ct.Aktif)
                {
                    try
                    {
                        // Runs the scale read on a worker thread so the screen keeps responding
                        // while it waits.
                        var okuma = await Task.Run(() => IxriRa.Kasa.Entegrasyon.Terazi.CanliTerazi.KararliOku(ct, 3000));
                        // An overload, an empty pan or an unsettled reading each leave a note for
                        // the manual prompt instead of giving a quantity.
                        if (okuma.Asiri) teraziNotu = "Terazi aşırı yük bildiriyor.";
                        else if (okuma.Kg <= 0) teraziNotu = "Terazide ürün yok.";
                        else if (!okuma.Kararli) teraziNotu = $"Terazi sabitlenmedi ({okuma.Metin}).";
                        else
                        {
                            var birim = (u.BirimAdi ?? "").Trim().ToUpperInvariant();
                            var gramMi = birim is "GR" or "G" or "GRAM";
                            // A product sold in grams gets whole grams, any other unit kilograms
                            // to three places: a reading of 0.4567 kg gives 457 for "GR" and 0.457
                            // otherwise.
                            miktarDegeri = gramMi ? Math.Round(okuma.Kg * 1000, 0) : Math.Round(okuma.Kg, 3);
                            tartildi = true;
                        }
                    }
                    catch (Exception ex) { teraziNotu = "Terazi okunamadı: " + ex.Message.Split('\n')[0]; }
                }
                if (!tartildi)
                {
                    // Terazi okunamadıysa el ile miktar sor
                    var notlar = (teraziNotu is not null ? teraziNotu + "\n" : "") + "Birim fiyat: " + Metin.ParaTl(u.Fiyat(_sepet.FiyatSeviyesi));
                    // The prompt shows the scale's note, if any, and the unit price at the cart's
                    // level; cancelling adds nothing.
                    var s = Girdi.Sayi(u.Ad, $"Miktar ({u.BirimAdi ?? "KG"})", varsayilan: null, aciklama: notlar);
                    if (s is null) return; miktarDegeri = s.Value;
                }
            }
            // Asks for a price only when the barcode gave none and the product has no positive
            // price at the cart's level; cancelling adds nothing.
            if (fiyat is null && u.Fiyat(_sepet.FiyatSeviyesi) <= 0)
            {
                var f = Girdi.Sayi(u.Ad, "Satış fiyatı (₺)", varsayilan: null, aciklama: "Bu ürünün fiyatı girilmemiş.");
                if (f is null) return; fiyat = f;
            }
            // A sales setting passed here decides whether a repeated product merges into its
            // existing row.
            var satir = _sepet.Ekle(u, miktarDegeri, fiyat, okunan, Durum.Ayarlar.Satis.AyniUrunuBirlestir);
            sepetTablo.SelectedItem = satir; sepetTablo.ScrollIntoView(satir);
            // The low-stock notice is only a warning; OdemeOncesiEngel blocks the sale later when
            // negative stock is not allowed.
            if (satir.StokYetersiz && !Durum.Ayarlar.Satis.EksiStokIzin)
                Bildirim.Uyari($"{u.Ad}: stok yetersiz ({Metin.Miktar(u.Stok)})");
            Ses.Bip();
            MusteriEkrani.UrunEklendi(u, satir, _sepet);
            CanliBildirim.Sepet(_sepet);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the group panel: an add button first for users with the product-entry right,
        /// then one radio per group, then dashed filler cells up to a whole number of five-cell
        /// rows. It then reselects the previously active group by Id, or else the first group, and
        /// that draws its keys through GrupGoster.
        /// </summary>
        private async Task HizliTuslariYukle()
        {
            // A failed load gives an empty list, so the panel shows only filler cells.
            _gruplar = await Guvenli.Getir(() => Api.HizliTus.Gruplar()) ?? new();
            gruplar.Children.Clear();
            var yetkili = Durum.Yetkili(Yetki.UrunGirisi);
            if (yetkili)
            {
                var ekle = new Button { Style = (Style)FindResource("GrupEkleDugmesi") };
                AutomationProperties.SetName(ekle, "Yeni tuş grubu ekle");
                ekle.Click += async (_, _) => await GrupEkle();
                gruplar.Children.Add(ekle);
            }
            RadioButton? ilkRadyo = null;
            for (var i = 0; i < _gruplar.Count; i++)
            {
                var g = _gruplar[i];
                var dugme = new RadioButton
                {
                    Style = (Style)FindResource("GrupDugmesi"),
                    GroupName = "htg",
                    Content = g.Ad.ToUpper(Metin.Tr),
                    Background = GrupFircasi(i),
                };
                // Each radio captures its own group, so checking it draws that group's keys.
                dugme.Checked += (_, _) => GrupGoster(g);
                // Marking the right-click handled stops it from going further, and GrupMenusu
                // decides whether a menu appears.
                dugme.MouseRightButtonUp += (_, e) => { e.Handled = true; GrupMenusu(g, dugme); };
                gruplar.Children.Add(dugme);
                // Matches the active group by Id, since the reloaded groups are new objects; with
                // no active group the first radio is taken. If the active group was deleted,
                // nothing matches here and the first radio is picked after the loop.
                if (g.Id == _aktifGrup?.Id || (ilkRadyo is null && _aktifGrup is null))
                    ilkRadyo = dugme;
            }
            // boş hücreler de yeni grup eklemeye açık olsun
            var hucreSayisi = Math.Max(GrupHucresi, (int)Math.Ceiling(gruplar.Children.Count / 5.0) * 5);
            gruplar.Rows = hucreSayisi / 5;
            while (gruplar.Children.Count < hucreSayisi)
            {
                var bos = new Grid { Margin = new Thickness(5), Background = Brushes.Transparent };
                bos.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    RadiusX = 9, RadiusY = 9,
                    Fill = Firca("#59FFFFFF"), Stroke = Firca("#E08A00"), StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                });
                if (yetkili)
                {
                    bos.Children.Add(new PackIcon { Kind = PackIconKind.Plus, Width = 26, Height = 26, Foreground = Firca("#C77700"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                    bos.Cursor = Cursors.Hand;
                    bos.ToolTip = "Yeni tuş grubu ekle";
                    bos.MouseLeftButtonUp += async (_, _) => await GrupEkle();
                }
                gruplar.Children.Add(bos);
            }
            if (ilkRadyo is null)
                ilkRadyo = gruplar.Children.OfType<RadioButton>().FirstOrDefault();
            if (ilkRadyo is not null)
            {
                // Setting IsChecked on a radio that is already checked raises no Checked event, so
                // in that case the keys are drawn directly; otherwise checking the radio draws
                // them through its handler.
                if (ilkRadyo.IsChecked == true) GrupGoster(_gruplar.FirstOrDefault(g => g.Id == _aktifGrup?.Id) ?? _gruplar[0]);
                else ilkRadyo.IsChecked = true;
            }
            else GrupGoster(null);
        }

        /// <summary>
        /// Gives a group a diagonal gradient from a lighter tint of its palette colour to the
        /// colour itself; index 12 with ten colours uses the third colour.
        /// </summary>
        private static Brush GrupFircasi(int sira)
        {
            var renk = (Color)ColorConverter.ConvertFromString(GrupRenkleri[sira % GrupRenkleri.Length]);
            // Moves each channel 22% of the way toward white: a channel of 100 becomes 100 + 155 ×
            // 0.22 = 134.1, truncated to 134.
            Color Ac(double oran) => Color.FromRgb((byte)(renk.R + (255 - renk.R) * oran), (byte)(renk.G + (255 - renk.G) * oran), (byte)(renk.B + (255 - renk.B) * oran));
            var b = new LinearGradientBrush(Ac(0.22), renk, new Point(0, 0), new Point(0.4, 1));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Redraws the key grid for one group, or a grid of empty slots for null. Column and row
        /// counts come from local settings clamped to 2–8 and 2–10, so a stored 12 columns draws 8.
        /// Slot i shows the key whose Sira equals i, so keys with a Sira outside the grid are not
        /// drawn.
        /// </summary>
        private void GrupGoster(HizliTusGrup? g)
        {
            _aktifGrup = g;
            tuslarGrid.Children.Clear();
            var sutun = Math.Clamp(Durum.Yerel.HizliTusSutun, 2, 8);
            var satir = Math.Clamp(Durum.Yerel.HizliTusSatir, 2, 10);
            tuslarGrid.Columns = sutun; tuslarGrid.Rows = satir;
            for (var i = 0; i < sutun * satir; i++)
            {
                var t = g?.Tuslar.FirstOrDefault(t => t.Sira == i);
                tuslarGrid.Children.Add(TusOlustur(g, i, t));
            }
        }

        /// <summary>
        /// Builds one quick-key button. An empty slot shows a placeholder that opens the assign
        /// dialog for entitled users. A filled slot shows its name and the price at the cart's
        /// level, optionally with an image, adds the product on click, and gets a context menu and
        /// a hover image button according to the user's rights.
        /// </summary>
        private FrameworkElement TusOlustur(HizliTusGrup? g, int sira, HizliTus? t)
        {
            // Clearing Style keeps theme styles from overriding the shared template and the sizes
            // set here; Focusable false keeps keyboard focus in the scan box when a key is tapped.
            var hedef = new Button { Style = null!, Template = TusSablonu, Margin = new Thickness(3), Focusable = false, Cursor = Cursors.Hand, Padding = new Thickness(0), Height = double.NaN, MinHeight = 0, BorderThickness = new Thickness(1.5), VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            if (t is null)
            {
                hedef.Background = Firca("#FFFF99");
                hedef.BorderBrush = Firca("#D9D97A");
                hedef.Content = new TextBlock { Text = "HIZLI TUŞ SEÇ", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Firca("#9A9A55"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
                AutomationProperties.SetName(hedef, "Hızlı tuş seç");
                // Only an empty slot inside a real group, for a user with the product-entry
                // right, opens the assign dialog.
                if (g is not null && Durum.Yetkili(Yetki.UrunGirisi)) hedef.Click += async (_, _) => await TusAta(g, sira);
                else hedef.Cursor = Cursors.Arrow;
                return hedef;
            }
            // hızlı tuşun fiyatı sepetin fiyat seviyesine göre gösterilir
            var fiyat = Metin.Para(_sepet.FiyatSeviyesi switch { 2 => t.SatisFiyati2 > 0 ? t.SatisFiyati2 : t.SatisFiyati1, 3 => t.SatisFiyati3 > 0 ? t.SatisFiyati3 : t.SatisFiyati1, _ => t.SatisFiyati1 })
                + (t.Tartili ? " /kg" : "");
            hedef.Background = Brushes.White;
            hedef.BorderBrush = Yesil;
            AutomationProperties.SetName(hedef, t.UrunAdi);
            // Sütun sayısına göre yazı boyutu
            var sutunSayisi = tuslarGrid.Columns;
            // Narrower keys get smaller text: 8 columns use size 10 and 5 columns size 13, with
            // the price one point larger.
            var fontKok = sutunSayisi switch { >= 8 => 10, 7 => 11, 6 => 12, _ => 13 };
            var yazi = new TextBlock
            {
                Text = t.UrunAdi, Foreground = KoyuYesil,
                FontWeight = FontWeights.Bold, FontSize = fontKok,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // DownOnly lets a long price shrink to fit but never grow.
            var fiyatKutu = new Viewbox { StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Center, Child = new TextBlock { Text = fiyat, Foreground = KoyuYesil, FontWeight = FontWeights.Bold, FontSize = fontKok + 1 } };
            if (t.ResimVar)
            {
                // resimli tuş: üstte resim, altta ad+fiyat
                var izgara = new Grid();
                izgara.RowDefinitions.Add(new RowDefinition());
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var resim = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(4, 4, 4, 0) };
                izgara.Children.Add(resim);
                yazi.FontSize = fontKok - 1.5;
                yazi.MaxHeight = 30;
                var altKutu = new StackPanel { Margin = new Thickness(3, 1, 3, 3) };
                altKutu.Children.Add(yazi);
                altKutu.Children.Add(fiyatKutu);
                Grid.SetRow(altKutu, 1);
                izgara.Children.Add(altKutu);
                hedef.Content = izgara;
                // The image loads on a worker thread and is assigned through the Dispatcher, since
                // an Image can only be changed on the UI thread; the key works before its picture
                // arrives.
                _ = Task.Run(async () =>
                {
                    var source = await Resimler.Urun(t.UrunId);
                    await Dispatcher.InvokeAsync(() => resim.Source = source);
                });
            }
            else
            {
                // resimsiz tuş: ad ve fiyat ortalanır
                yazi.MaxHeight = 70;
                hedef.Content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(sutunSayisi >= 7 ? 2 : 4), Children = { yazi, fiyatKutu } };
            }
            // Tek tık ürünü miktar kutusundaki adetle sepete ekler.
            hedef.Click += async (_, _) =>
            {
                if (SepetKilitli()) return;
                // Uses the cached product when there is one, otherwise fetches it; a failed fetch
                // leaves the cart unchanged.
                if (!_urunOnbellek.TryGetValue(t.UrunId, out var urun))
                {
                    urun = await Guvenli.Getir(() => Api.Urun.Getir(t.UrunId));
                    if (urun is null) return;
                }
                // Follows the same quantity rule as scanning: zero or a negative value becomes 1,
                // and the box is reset to 1 afterwards.
                var carpan = Metin.Sayi(miktar.Text, 1);
                await UrunEkle(urun, carpan <= 0 ? 1 : carpan);
                miktar.Text = "1";
                barkod.Focus();
            };
            var resimYetkisi = Durum.Yetkili(Yetki.UrunResmi);
            // The menu appears only inside a real group and only with the product-entry or
            // product-image right; each item is added under its own right.
            if (g is not null && (Durum.Yetkili(Yetki.UrunGirisi) || resimYetkisi))
            {
                var menu = new ContextMenu();
                if (resimYetkisi)
                {
                    var resimMenu = new MenuItem { Header = t.ResimVar ? "Resmi değiştir…" : "Resim ekle…" };
                    resimMenu.Icon = new PackIcon { Kind = PackIconKind.ImageEdit };
                    resimMenu.Click += async (_, _) => await TusResmi(t);
                    menu.Items.Add(resimMenu);
                }
                if (Durum.Yetkili(Yetki.UrunGirisi))
                {
                    var atama = new MenuItem { Header = "Bu tuşa başka ürün ata" };
                    atama.Icon = new PackIcon { Kind = PackIconKind.SwapHorizontal }; atama.Click += async (_, _) => await TusAta(g!, sira);
                    var bosalt = new MenuItem { Header = "Tuşu boşalt" };
                    bosalt.Icon = new PackIcon { Kind = PackIconKind.CloseBoxOutline }; bosalt.Click += async (_, _) =>
                    {
                        // Passing null as the product empties the slot on the server, after which
                        // all keys are reloaded.
                        await Guvenli.Calistir(() => Api.HizliTus.TusAta(g!.Id, sira, null));
                        await HizliTuslariYukle();
                        barkod.Focus();
                    };
                    menu.Items.Add(atama);
                    menu.Items.Add(bosalt);
                }
                hedef.ContextMenu = menu;
            }
            // tuşun üstünde doğrudan resim düğmesi
            if (g is not null && resimYetkisi)
            {
                // A small overlay button for the image dialog, invisible and unclickable until the
                // pointer enters the key.
                var kamera = new Button
                {
                    Style = null!, Focusable = false, Cursor = Cursors.Hand,
                    Width = 26, Height = 26, Margin = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Opacity = 0, IsHitTestVisible = false,
                    ToolTip = t.ResimVar ? "Resmi değiştir" : "Bu tuşa resim ekle",
                    Template = (ControlTemplate)XamlReader.Parse(
                        @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border CornerRadius='13' Background='#CC1F2937'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>"),
                    Content = new PackIcon { Kind = t.ResimVar ? PackIconKind.ImageEdit : PackIconKind.ImagePlus, Width = 16, Height = 16, Foreground = Brushes.White },
                };
                AutomationProperties.SetName(kamera, "Tuş resmi");
                // Marking Click handled stops it from bubbling to the enclosing key button, which
                // would also add the product.
                kamera.Click += async (_, e) => { e.Handled = true; await TusResmi(t); };
                // düğme yalnız fare tuşun üstündeyken görünür ve tıklanır
                hedef.MouseEnter += (_, _) => { kamera.Opacity = 1; kamera.IsHitTestVisible = true; };
                hedef.MouseLeave += (_, _) => { kamera.Opacity = 0; kamera.IsHitTestVisible = false; };
                // The existing content is taken out before it goes into a Grid with the overlay,
                // since an element can belong to only one parent.
                var icerik = hedef.Content as UIElement;
                hedef.Content = null;
                var ust = new Grid();
                ust.Children.Add(icerik!);
                ust.Children.Add(kamera);
                hedef.Content = ust;
            }
            return hedef;
        }

        /// <summary>Hızlı tuşa ürün resmi yükler/kaldırır.</summary>
        private async Task TusResmi(HizliTus t)
        {
            // Opens the image dialog, passing the current picture when the product has one. After
            // a save, the cached image and the cached product are dropped, so the reloaded keys
            // show the new state.
            var pencere = new ResimSecPenceresi(t.UrunAdi, t.Barkod, t.ResimVar,
                t.ResimVar ? await Resimler.Urun(t.UrunId) : null) { Owner = this };
            // Cancelling returns focus to the scan box without reloading.
            if (pencere.ShowDialog() != true) { barkod.Focus(); return; }
            await Guvenli.Calistir(async () =>
            {
                await Api.Urun.ResimKaydet(t.UrunId, pencere.Resim);
                Resimler.Unut(t.UrunId);
                _urunOnbellek.Remove(t.UrunId);
                Bildirim.Basari(pencere.Resim is null ? "Resim kaldırıldı" : "Resim kaydedildi");
            });
            await HizliTuslariYukle();
            barkod.Focus();
        }

        /// <summary>
        /// Lets the user pick a product for one slot and refuses it if the same product already
        /// sits on another key of this group; otherwise it saves the slot and reloads all keys.
        /// </summary>
        private async Task TusAta(HizliTusGrup g, int sira)
        {
            var pencere = new UrunAraPenceresi(null) { Owner = this, Title = "Hızlı tuşa ürün ata" };
            if (pencere.ShowDialog() != true || pencere.Secilen is null) return;
            // aynı ürün bu grupta başka tuşta varsa uyar
            var ad = Metin.Normal(pencere.Secilen.Ad);
            // Duplicates match by product Id or by normalised name, and the target slot itself is
            // excluded, so putting a product back on its own slot is allowed.
            var zaten = g.Tuslar.FirstOrDefault(x => (x.UrunId == pencere.Secilen.Id || Metin.Normal(x.UrunAdi) == ad) && x.Sira != sira);
            if (zaten is not null)
            {
                // Slots are shown counting from 1, so Sira 0 reads as key 1.
                Mesaj.Uyari($"\"{pencere.Secilen.Ad}\" bu grupta zaten var ({zaten.Sira + 1}. tuş).\n\nAynı ürünü başka bir tuş grubuna ekleyebilirsiniz.", "Ürün zaten ekli");
                barkod.Focus();
                return;
            }
            await Guvenli.Calistir(() => Api.HizliTus.TusAta(g.Id, sira, pencere.Secilen.Id));
            await HizliTuslariYukle();
            barkod.Focus();
        }

        /// <summary>
        /// Asks for a name, saves a new group with a colour chosen from the current group count,
        /// and reloads; a blank name does nothing.
        /// </summary>
        private async Task GrupEkle()
        {
            var ad = Girdi.Yazi("Yeni tuş grubu", "Grup adı");
            if (string.IsNullOrWhiteSpace(ad)) return;
            var renkler = new[] { "#2563EB", "#16A34A", "#DC2626", "#D97706", "#7C3AED", "#0891B2", "#DB2777", "#EA580C" };
            // With 9 existing groups the index is 9 % 8 = 1, the second colour.
            await Guvenli.Calistir(() => Api.HizliTus.GrupKaydet(new HizliTusGrup { Ad = ad, Renk = renkler[_gruplar.Count % renkler.Length] }));
            await HizliTuslariYukle();
        }

        /// <summary>
        /// Opens a rename and delete menu at the group's radio; each action saves through the API
        /// and then rebuilds the whole panel.
        /// </summary>
        private void GrupMenusu(HizliTusGrup g, FrameworkElement hedef)
        {
            // Right-click on a group does nothing for users without the product-entry right.
            if (!Durum.Yetkili(Yetki.UrunGirisi)) return;
            var menu = new ContextMenu { PlacementTarget = hedef };
            var adlandir = new MenuItem { Header = "Yeniden adlandır" };
            adlandir.Click += async (_, _) =>
            {
                var yeniAd = Girdi.Yazi("Grup adı", "Ad", g.Ad);
                if (string.IsNullOrWhiteSpace(yeniAd)) return;
                // The name changes on the loaded object before saving; the reload then replaces
                // the object with the freshly loaded groups.
                g.Ad = yeniAd;
                await Guvenli.Calistir(() => Api.HizliTus.GrupKaydet(g));
                await HizliTuslariYukle();
            };
            var sil = new MenuItem { Header = "Grubu sil" };
            sil.Click += async (_, _) =>
            {
                if (!Mesaj.Sor($"\"{g.Ad}\" tuş grubu silinsin mi?", "Grubu sil", "Sil", "Vazgeç", tehlikeli: true)) return;
                await Guvenli.Calistir(() => Api.HizliTus.GrupSil(g.Id));
                await HizliTuslariYukle();
            };
            menu.Items.Add(adlandir);
            menu.Items.Add(sil);
            menu.IsOpen = true;
        }

        // ======== Olaylar ========

        private void MiktarDegistir()
        {
            // Edits the quantity of the selected row, or the last row; a cancelled prompt keeps
            // the old value.
            var s = Secili;
            if (s is null || SepetKilitli()) { barkod.Focus(); return; }
            var yeni = Girdi.Sayi(s.Ad, "Miktar", s.Miktar);
            if (yeni is not null)
                s.Miktar = yeni.Value;
            barkod.Focus();
        }

        /// <summary>
        /// Remembers which box last took focus, so the numpad writes into it.
        /// </summary>
        private void Kutu_Odak(object sender, KeyboardFocusChangedEventArgs e)
        {
            _aktifKutu = (TextBox)sender;
            // miktar kutusuna odaklanınca değer seçili olur, yazılan üstüne gelir
            if (ReferenceEquals(_aktifKutu, miktar)) miktar.SelectAll();
        }

        // ekran numpad'i (Tag'lerdeki tuşlar: rakamlar, X, -, SIL, ENTER)
        private async void NumTus_Click(object sender, RoutedEventArgs e)
        {
            // Each numpad key carries its action in Tag: digits and other text are typed, while X,
            // -, SIL and ENTER are commands.
            var tus = (string)((FrameworkElement)sender).Tag;
            var kutu = _aktifKutu;
            switch (tus)
            {
                case "X": // barkod kutusundaki sayı miktar olarak alınır
                    // Turns a number typed into the scan box into the quantity: typing 4 then X
                    // sets the quantity to 4 and empties the scan box; zero or non-numeric text
                    // changes nothing.
                    if (Metin.SayiCoz(barkod.Text, out var yazilan) && yazilan > 0)
                    {
                        miktar.Text = Metin.Miktar(yazilan);
                        barkod.Clear();
                    }
                    barkod.Focus();
                    break;
                case "-":
                    var satir = Secili;
                    if (satir is not null && !SepetKilitli())
                    {
                        // Unlike the keyboard minus, this key removes the row when its quantity is
                        // 1 or less.
                        if (satir.Miktar > 1) satir.Miktar -= 1;
                        else SatirSil(satir);
                    }
                    barkod.Focus();
                    break;
                case "SIL":
                    // Deletes the selection, or else the character before the caret: caret 3 in
                    // "1234" gives "124" with the caret at 2.
                    if (kutu.SelectionLength > 0) kutu.SelectedText = "";
                    else if (kutu.CaretIndex > 0) { var p = kutu.CaretIndex; kutu.Text = kutu.Text.Remove(p - 1, 1); kutu.CaretIndex = p - 1; }
                    kutu.Focus();
                    break;
                case "ENTER":
                    // Enter in the quantity box only moves focus to the scan box; from any other
                    // box it processes the scan box text.
                    if (kutu == miktar) barkod.Focus();
                    else await BarkodIsle(barkod.Text);
                    break;
                default:
                    // Replaces any selection with the key text and puts the caret after it, so a
                    // selected quantity is overwritten.
                    kutu.SelectedText = tus;
                    kutu.CaretIndex = kutu.SelectionStart + kutu.SelectionLength;
                    kutu.Focus();
                    break;
            }
        }

        /// <summary>
        /// Keyboard handling for the scan box. Plus, minus and Delete act on rows only when the box
        /// is empty, so they can still be typed into a code. The arrow keys move the row selection
        /// whenever the cart has rows.
        /// </summary>
        private async void Barkod_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    await BarkodIsle(barkod.Text);
                    break;
                case Key.Multiply: // numpad * → yazılan sayı miktar olur
                    if (Metin.SayiCoz(barkod.Text, out var m) && m > 0)
                    { e.Handled = true; miktar.Text = Metin.Miktar(m); barkod.Clear(); }
                    break;
                case Key.Up:
                case Key.Down:
                    if (_sepet.Satirlar.Count > 0)
                    {
                        e.Handled = true;
                        // With no selection the last row is chosen; otherwise the index moves by
                        // one and is clamped, so Up on the first row stays there.
                        var sira = sepetTablo.SelectedIndex < 0 ? _sepet.Satirlar.Count - 1
                            : sepetTablo.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                        sepetTablo.SelectedIndex = Math.Clamp(sira, 0, _sepet.Satirlar.Count - 1);
                        sepetTablo.ScrollIntoView(sepetTablo.SelectedItem);
                    }
                    break;
                case Key.Add:
                case Key.OemPlus: // + → seçili ürüne bir ekle
                    if (barkod.Text.Length == 0 && Secili is { } artirilacak)
                    { e.Handled = true; if (!SepetKilitli()) { artirilacak.Miktar += 1; Ses.Bip(); } }
                    break;
                case Key.Subtract:
                case Key.OemMinus: // - → seçili üründen bir eksilt
                    if (barkod.Text.Length == 0 && Secili is { } eksiltilecek)
                    { e.Handled = true; if (!SepetKilitli() && eksiltilecek.Miktar > 1) eksiltilecek.Miktar -= 1; }
                    break;
                case Key.Delete: // satırı sil
                    if (barkod.Text.Length == 0) { e.Handled = true; SatirSil(Secili); }
                    break;
            }
        }

        /// <summary>
        /// Enter in the quantity box returns to the scan box instead of submitting anything.
        /// </summary>
        private void Miktar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            barkod.Focus();
        }

        /// <summary>
        /// Window-wide shortcuts, skipped when an earlier handler already handled the key. While
        /// the sale-complete overlay is visible, P prints the receipt, Enter or Esc only close the
        /// overlay, and any other key closes it and is then handled normally. F1 to F12, Esc,
        /// Ctrl+B and Ctrl+Q are mapped below.
        /// </summary>
        protected override async void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled) return;
            if (tamamKatman.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.P)
                {
                    e.Handled = true;
                    TamamFis_Click(this, e);
                    return;
                }
                if (e.Key is Key.Enter or Key.Escape)
                {
                    e.Handled = true;
                    KatmaniKapat();
                    return;
                }
                KatmaniKapat();
            }
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // F10 and Alt combinations arrive as Key.System, so the real key is read from
            // SystemKey.
            var tus = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (tus)
            {
                case Key.F1:
                    e.Handled = true;
                    MusteriSec_Click(this, e);
                    break;
                case Key.F2:
                    e.Handled = true;
                    await Odeme(OdemeSecimi.Nakit);
                    break;
                case Key.F3:
                    e.Handled = true;
                    await Odeme(OdemeSecimi.Kart);
                    break;
                case Key.F4:
                    e.Handled = true;
                    await Odeme(OdemeSecimi.Parcali);
                    break;
                case Key.F5:
                    e.Handled = true;
                    await Odeme(OdemeSecimi.Veresiye);
                    break;
                case Key.F6:
                    e.Handled = true;
                    await Odeme(OdemeSecimi.NakitVeresiye);
                    break;
                case Key.F7:
                    e.Handled = true;
                    await Odeme(OdemeSecimi.Havale);
                    break;
                case Key.F8:
                    e.Handled = true;
                    UrunAra_Click(this, e);
                    break;
                case Key.F9:
                    e.Handled = true;
                    ModDegistir(!_sepet.Iade);
                    break;
                case Key.F10:
                    e.Handled = true;
                    Cekmece_Click(this, e);
                    break;
                case Key.F11:
                    e.Handled = true;
                    // Passes null event args, which Alinan_Click does not read.
                    Alinan_Click(this, null!);
                    break;
                case Key.F12:
                    e.Handled = true;
                    miktar.Focus();
                    miktar.SelectAll();
                    break;
                case Key.Escape:
                    e.Handled = true;
                    Iptal_Click(this, e);
                    break;
                case Key.B:
                    if (ctrl)
                    {
                        e.Handled = true;
                        IkinciSayfa_Click(this, e);
                    }
                    break;
                case Key.Q:
                    if (ctrl)
                    {
                        e.Handled = true;
                        Close();
                    }
                    break;
            }
        }

        /// <summary>
        /// Removes a row unless the cart is locked; removals in sale mode are reported to the live
        /// feed with name, quantity, amount and the number of rows left.
        /// </summary>
        private void SatirSil(SepetSatiri? s)
        {
            if (s is null || SepetKilitli()) return;
            _sepet.Satirlar.Remove(s);
            if (!_sepet.Iade) CanliBildirim.Olay("satir_sil", JsonSerializer.Serialize(new { urun = s.Ad, miktar = s.Miktar, tutar = s.Tutar, kalan = _sepet.SatirSayisi }));
            barkod.Focus();
        }

        private void SeciliSatirSil_Click(object sender, RoutedEventArgs e) => SatirSil(Secili);

        private void MiktarDegistir_Click(object sender, RoutedEventArgs e) => MiktarDegistir();
        private void Sepet_MouseDoubleClick(object sender, MouseButtonEventArgs e) => MiktarDegistir();

        /// <summary>
        /// A price edit needs FiyatDegistirme approval, given the row name and current price for
        /// context; a cancelled prompt keeps the price.
        /// </summary>
        private void FiyatDegistir_Click(object sender, RoutedEventArgs e)
        {
            var s = Secili;
            if (s is null || SepetKilitli()) { barkod.Focus(); return; }
            if (!Onay.Al(Yetki.FiyatDegistirme, "Satışta fiyat değiştirme", s.Ad + " · şu an " + Metin.ParaTl(s.BirimFiyat))) return;
            var yeni = Girdi.Sayi(s.Ad, "Yeni birim fiyat (₺)", s.BirimFiyat);
            if (yeni is not null) s.BirimFiyat = yeni.Value;
            barkod.Focus();
        }

        /// <summary>
        /// Opens the discount dialog for the cart and the selected row after SatisIndirim approval;
        /// tutarla is true from Indirim_Click and false from Iskonto_Click. The screen is refreshed
        /// once the dialog closes, whatever it changed.
        /// </summary>
        private void IndirimPenceresi(bool tutarla)
        {
            if (_sepet.Bos || SepetKilitli()) { barkod.Focus(); return; }
            if (!Onay.Al(Yetki.SatisIndirim, "Satışta indirim", $"Sepet {_sepet.UrunAdedi:0.###} ürün", _sepet.Toplam)) return;
            new IskontoPenceresi(_sepet, sepetTablo.SelectedItem as SepetSatiri, tutarla) { Owner = this }.ShowDialog();
            Guncelle();
            barkod.Focus();
        }

        private void Iskonto_Click(object sender, RoutedEventArgs e) => IndirimPenceresi(false);
        private void Indirim_Click(object sender, RoutedEventArgs e) => IndirimPenceresi(true);

        /// <summary>
        /// Adds a free-text item with an amount, the quantity from the box and the default VAT rate
        /// from the settings; the prompt suggests "ÇEŞİTLİ" as the name.
        /// </summary>
        private void Stoksuz_Click(object sender, RoutedEventArgs e)
        {
            if (SepetKilitli()) return;
            var ad = Girdi.Yazi("Stoksuz ürün", "Ürün / açıklama", "ÇEŞİTLİ");
            if (string.IsNullOrWhiteSpace(ad)) return;
            var tutar = Girdi.Sayi(ad, "Tutar (₺)");
            if (tutar is null) return;
            // stoksuz ürün adı büyük harfle kaydedilir
            _sepet.StoksuzEkle(Metin.BuyukHarf(ad), tutar.Value, Metin.Sayi(miktar.Text, 1), Durum.Ayarlar.Satis.VarsayilanKdv);
            miktar.Text = "1";
            Ses.Bip();
            barkod.Focus();
        }

        /// <summary>
        /// Handles Esc and the cancel button: the first press clears a typed code and a later press
        /// asks before emptying the cart. An empty cart with no customer does nothing. A half-paid
        /// cart gets a stronger warning and a log line with its card, approval and register data.
        /// </summary>
        private void Iptal_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(barkod.Text)) { barkod.Clear(); return; }
            if (_sepet.Bos && _sepet.Musteri is null) return;
            // Esc tuşu da bu metottan geçer — ödeme sürerken sepet silinmesin
            if (_odemede)
            { Bildirim.Uyari("Ödeme sürüyor: satış ödeme bitince iptal edilebilir."); return; }
            var yarim = _sepet.Yarim;
            if (!Mesaj.Sor(yarim is not null
                    ? $"Bu satış için ödeme alınmıştı ({yarim.Aciklama}) ama satış kaydedilememişti.\n\n" +
                      "İptal ederseniz kart çekimini POS cihazından, yazarkasa fişini yazarkasadan ayrıca iptal etmeniz gerekir.\n\nSepet silinsin mi?"
                    : "Sepetteki tüm ürünler silinsin mi?",
                "Satışı iptal et", "Evet, iptal et", "Vazgeç", tehlikeli: true)) return;
            if (yarim is not null)
                Gunluk.Yaz($"Ödemesi alınıp kaydedilemeyen satış iptal edildi: kart {yarim.Kart} onay {yarim.Onay} ÖKC {yarim.OkcFisNo}");
            // Only non-empty sales are reported to the live feed; returns are not.
            if (!_sepet.Bos && !_sepet.Iade)
                CanliBildirim.Olay("sepet_iptal", JsonSerializer.Serialize(new { urun = _sepet.UrunAdedi, kalem = _sepet.SatirSayisi, tutar = _sepet.Toplam }));
            // Temizle followed by SepetBitti resets the screen, the product cache and the
            // quick-key prices.
            _sepet.Temizle();
            SepetBitti();
        }

        /// <summary>
        /// Switches between sale and return. Each refusal calls Guncelle, so the mode buttons snap
        /// back to the cart's real mode; entering return mode needs IadeAlma approval, while
        /// leaving it needs none.
        /// </summary>
        private void ModDegistir(bool iade)
        {
            if (iade != _sepet.Iade && SepetKilitli()) { Guncelle(); return; } // yarım ödemede satış/iade türü değişmesin
            if (iade && !_sepet.Iade && !Onay.Al(Yetki.IadeAlma, "İade alma"))
            { Guncelle(); return; }
            _sepet.Tur = iade ? SatisTur.Iade : SatisTur.Satis;
            Guncelle();
            barkod.Focus();
        }

        private void SatisModu_Click(object sender, RoutedEventArgs e) => ModDegistir(false);
        private void IadeModu_Click(object sender, RoutedEventArgs e) => ModDegistir(true);

        /// <summary>
        /// Applies the chosen price level to the cart's rows using cached products, then redraws
        /// the quick keys with the new prices.
        /// </summary>
        private void FiyatSeviyesi_Checked(object sender, RoutedEventArgs e)
        {
            // ilk yükleme / sayfa değiştirme sırasında da tetiklenir, o an sepet henüz atanmamış olabilir
            if (!IsLoaded || _sepet is null) return;
            var seviye = fs3.IsChecked == true ? 3 : (fs2.IsChecked == true ? 2 : 1);
            // When Guncelle checks the button for the cart's own level, the levels match here and
            // nothing more happens.
            if (seviye == _sepet.FiyatSeviyesi) return;
            if (SepetKilitli()) { Guncelle(); return; }
            _sepet.FiyatSeviyesiUygula(seviye, _urunOnbellek);
            GrupGoster(_aktifGrup);
            barkod.Focus();
        }

        /// <summary>
        /// Saves the profit preference and redraws; during construction _sepet can still be null.
        /// </summary>
        private void KarGoster_Degisti(object sender, RoutedEventArgs e)
        {
            Durum.Yerel.KarGoster = karGoster.IsChecked == true;
            if (_sepet is not null) Guncelle();
        }

        private void BarkodSesi_Click(object sender, RoutedEventArgs e)
        {
            Durum.Yerel.BarkodSesi = barkodSesi.IsChecked == true;
            barkod.Focus();
        }

        /// <summary>
        /// Shows the other cart; both carts keep their contents.
        /// </summary>
        private void IkinciSayfa_Click(object sender, RoutedEventArgs e)
        {
            SepetSec(DigerSepet);
            Bildirim.Bilgi(_sepet == _sepetler[0] ? "1. satış sayfası" : "2. satış sayfası");
        }

        /// <summary>
        /// Sets the cart's customer. If the customer's price level differs, products of rows
        /// missing from the cache are fetched one at a time, each Id once, before repricing; a
        /// failed fetch is skipped. A positive customer discount rate becomes the cart's general
        /// discount.
        /// </summary>
        private async void MusteriSec_Click(object sender, RoutedEventArgs e)
        {
            if (SepetKilitli()) return; // yarım ödemede müşteri değişmesin
            var cari = new CariSecPenceresi(CariTur.Musteri) { Owner = this };
            if (cari.ShowDialog() != true || cari.Secilen is null) { barkod.Focus(); return; }
            _sepet.Musteri = cari.Secilen;
            // müşterinin fiyat seviyesi farklıysa önbellekte olmayan ürünler çekilip fiyatlar yeniden uygulanır
            if (cari.Secilen.FiyatSeviyesi != _sepet.FiyatSeviyesi)
            {
                foreach (var id in _sepet.Satirlar.Where(s => s.UrunId.HasValue && !_urunOnbellek.ContainsKey(s.UrunId!.Value)).Select(s => s.UrunId!.Value).Distinct().ToList())
                {
                    var u = await Guvenli.Getir(() => Api.Urun.Getir(id));
                    if (u is not null) _urunOnbellek[id] = u;
                }
                _sepet.FiyatSeviyesiUygula(cari.Secilen.FiyatSeviyesi, _urunOnbellek);
            }
            // cari kartındaki indirim oranı sepete genel indirim olarak uygulanır
            if (cari.Secilen.IskontoOrani > 0)
                _sepet.GenelIskontoOrani = cari.Secilen.IskontoOrani;
            Guncelle();
            barkod.Focus();
        }

        /// <summary>Müşteri ekranı düğmesi: aç/kapa, durum yerel ayarlarda saklanır.</summary>
        private void MusteriEkraniDugme_Click(object sender, RoutedEventArgs e)
        {
            // The preference is saved only when it changed, and a save failure is only logged.
            var aciyor = !MusteriEkrani.Acik;
            if (aciyor)
            {
                MusteriEkrani.Ac(true);
                MusteriEkrani.SepetDegisti(_sepet);
                Activate();
            }
            else MusteriEkrani.Kapat();
            if (Durum.Yerel.MusteriEkrani != aciyor)
            {
                Durum.Yerel.MusteriEkrani = aciyor;
                try { Durum.Yerel.Kaydet(); } catch (Exception ex) { Gunluk.Yaz(ex); }
            }
            MusteriEkraniDurumu();
            barkod.Focus();
        }

        /// <summary>
        /// Shows the offline badge while offline, with the number of sales waiting to be sent, or a
        /// note that selling goes on when none are waiting.
        /// </summary>
        private void CevrimdisiGoster()
        {
            var acik = Cevrimdisi.Acik;
            var bekleyen = acik ? Cevrimdisi.BekleyenSayisi : 0;
            cevrimdisiRozet.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
            cevrimdisiYazi.Text = bekleyen > 0 ? $"{bekleyen} satış bekliyor" : "satış sürüyor";
        }

        /// <summary>
        /// Styles the customer-display button for the open or closed state; it runs at start, after
        /// toggling, and from the static status event through the Dispatcher.
        /// </summary>
        private void MusteriEkraniDurumu()
        {
            var acik = MusteriEkrani.Acik;
            musteriEkraniYazi.Text = acik ? "Müşteri Ekranı\nAÇIK" : "Müşteri Ekranı\nKAPALI";
            musteriEkraniYazi.Foreground = acik ? Firca("#0B6B0B") : Firca("#555555");
            musteriEkraniIkon.Kind = acik ? PackIconKind.MonitorEye : PackIconKind.MonitorOff;
            musteriEkraniIkon.Foreground = acik ? Yesil : Firca("#888888");
            musteriEkraniDugme.Background = acik ? Firca("#DDF7DD") : Brushes.White;
            musteriEkraniDugme.BorderBrush = acik ? Yesil : Firca("#222222");
            musteriEkraniDugme.BorderThickness = new Thickness(acik ? 2 : 1);
            AutomationProperties.SetName(musteriEkraniDugme, acik ? "Müşteri ekranı açık" : "Müşteri ekranı kapalı");
        }

        private void MusteriKaldir_Click(object sender, RoutedEventArgs e)
        {
            if (SepetKilitli()) return; // yarım ödemede müşteri kaldırılmasın
            _sepet.Musteri = null;
            Guncelle();
            barkod.Focus();
        }

        /// <summary>
        /// Text that is not all digits becomes the search's starting query; a numeric code or an
        /// empty box opens an empty search. The product is added without awaiting.
        /// </summary>
        private void UrunAra_Click(object sender, RoutedEventArgs e)
        {
            if (SepetKilitli()) return;
            // barkod kutusundaki metin sayı değilse aramaya taşınır
            var w = new UrunAraPenceresi(barkod.Text.All(char.IsDigit) ? null : barkod.Text) { Owner = this };
            if (w.ShowDialog() == true && w.Secilen is not null)
                _ = UrunEkle(w.Secilen, Metin.Sayi(miktar.Text, 1));
            barkod.Clear();
            miktar.Text = "1";
            barkod.Focus();
        }

        private void FiyatGor_Click(object sender, RoutedEventArgs e)
        {
            new FiyatGorPenceresi { Owner = this }.ShowDialog();
            barkod.Focus();
        }

        /// <summary>
        /// Opens the receipt detail for the last sale from this window, or else for the server's
        /// latest receipt; the EBelge right is required.
        /// </summary>
        private async void EFatura_Click(object sender, RoutedEventArgs e)
        {
            if (!Durum.Yetkili(Yetki.EBelge))
            {
                Mesaj.Uyari("e-Fatura düzenleme yetkiniz yok.", "Dikkat");
                return;
            }

            var satisId = _sonSatis?.Id ?? (await Guvenli.Getir(() => Api.Satis.SonFisler(1)))?.FirstOrDefault()?.Id;
            if (satisId is null)
            {
                Mesaj.Bilgi("Fatura kesilecek satış yok. Önce satışı tamamlayın, sonra E Fatura'ya basın.", "Bilgi");
                return;
            }

            new FisDetayPenceresi(satisId.Value) { Owner = this }.ShowDialog();
            barkod.Focus();
        }

        /// <summary>
        /// Lets the cashier enter the cash received. The quick choices start with the total rounded
        /// up, then up to four notes not below the total: 137.40 offers 138, 200, 500 and 1000,
        /// while 50 offers 50, 100, 200 and 500 once Distinct drops the repeated 50.
        /// </summary>
        private void Alinan_Click(object sender, MouseButtonEventArgs e)
        {
            if (_sepet.Bos) return;
            var yeni = Girdi.Sayi("Müşteriden alınan para", "Alınan (₺)", aciklama: "Toplam: " + Metin.ParaTl(_sepet.Toplam),
                hizli: new[] { 50m, 100, 200, 500, 1000 }.Where(x => x >= _sepet.Toplam).Take(4).Prepend(Math.Ceiling(_sepet.Toplam)).Distinct());
            if (yeni is not null) _sepet.AlinanPara = yeni;
            Guncelle();
            barkod.Focus();
        }

        /// <summary>
        /// Opens the drawer without a sale and reports it to the live feed.
        /// </summary>
        private async void Cekmece_Click(object sender, RoutedEventArgs e)
        {
            await Guvenli.Calistir(IxriRa.Kasa.Yazdirma.Yazicilar.CekmeceAc);
            CanliBildirim.Olay("cekmece", "Satışsız çekmece açıldı");
            barkod.Focus();
        }

        private void SonFisler_Click(object sender, RoutedEventArgs e)
        {
            new SonFislerPenceresi { Owner = this }.ShowDialog();
            barkod.Focus();
        }

        /// <summary>
        /// Reprints the last sale from this window, or else the server's latest receipt, reading it
        /// through Cevrimdisi.SatisGetir and printing only if it is found.
        /// </summary>
        private async void SonFisYazdir_Click(object sender, RoutedEventArgs e)
        {
            var son = _sonSatis?.Id ?? (await Guvenli.Getir(() => Api.Satis.SonFisler(1)))?.FirstOrDefault()?.Id;
            if (son is null)
            {
                Mesaj.Bilgi("Bu kasada henüz satış yok.", "Bilgi");
                return;
            }
            await Guvenli.Calistir(async () =>
            {
                var fis = await Cevrimdisi.SatisGetir(son.Value);
                if (fis is not null)
                    await FisYazdirici.Yazdir(fis);
            });
            barkod.Focus();
        }

        /// <summary>
        /// Payment choices; F2 to F7 map to them in declaration order.
        /// </summary>
        private enum OdemeSecimi { Nakit, Kart, Parcali, Veresiye, NakitVeresiye, Havale }
        private async void Nakit_Click(object sender, RoutedEventArgs e) => await Odeme(OdemeSecimi.Nakit);
        private async void Kart_Click(object sender, RoutedEventArgs e) => await Odeme(OdemeSecimi.Kart);
        private async void Parcali_Click(object sender, RoutedEventArgs e) => await Odeme(OdemeSecimi.Parcali);
        private async void Veresiye_Click(object sender, RoutedEventArgs e) => await Odeme(OdemeSecimi.Veresiye);
        private async void NakitVeresiye_Click(object sender, RoutedEventArgs e) => await Odeme(OdemeSecimi.NakitVeresiye);
        private async void Havale_Click(object sender, RoutedEventArgs e) => await Odeme(OdemeSecimi.Havale);

        /// <summary>
        /// Returns true when the cart has a customer or gets one now; cancelling the picker returns
        /// false and abandons the payment.
        /// </summary>
        private bool MusteriGerekli()
        {
            if (_sepet.Musteri is not null) return true;
            var cari = new CariSecPenceresi(CariTur.Musteri) { Owner = this, AltBaslik = "Veresiye için müşteri seçin" };
            if (cari.ShowDialog() != true || cari.Secilen is null) return false;
            _sepet.Musteri = cari.Secilen;
            Guncelle();
            return true;
        }

        /// <summary>
        /// Turns a payment choice into amounts on a fresh sale record, checks the record, and
        /// passes it to OdemeyiTamamla. A cart with a taken-but-unsaved payment skips all this and
        /// resaves with the earlier record, so the card and the register are not used twice.
        /// </summary>
        private async Task Odeme(OdemeSecimi secim)
        {
            // Ignored while another scan or payment is running.
            if (_islemde) return;
            var onceki = _sepet.Yarim;
            if (onceki is not null)
            {
                // Ödeme alınmış, satış kaydedilememişti: bu kez kart çekimini ve yazarkasa fişini
                // yinelemeden aynı ödemeyle kaydı yenile.
                barkod.Clear();
                if (!Mesaj.Sor(
                    $"Bu satışın ödemesi alınmıştı ({onceki.Aciklama}) ama satış kaydedilememişti.\n\n" +
                    $"Satış aynı ödemeyle ({Metin.ParaTl(onceki.Toplam)}) yeniden kaydedilsin mi? " +
                    "Kart ikinci kez çekilmez, yazarkasa fişi ikinci kez kesilmez.",
                    "Satışı yeniden kaydet", evet: "Yeniden kaydet", hayir: "Vazgeç"))
                { barkod.Focus(); return; }
                // Rebuilds the record from the stored payment and passes the stored state, so
                // steps already done are skipped.
                await OdemeyiTamamla(_sepet, onceki.Kayit(), onceki);
                return;
            }
            // A code left in the scan box is added before paying, so typing a code and pressing F2
            // sells it too.
            if (!string.IsNullOrWhiteSpace(barkod.Text))
            {
                await BarkodIsle(barkod.Text); // kutuda bekleyen barkod önce okutulur
            }
            // Also covers a cart that is still empty because the pending code was not found.
            if (_sepet.Bos) { barkod.Focus(); return; }
            var s = _sepet;
            var toplam = s.Toplam;
            // The record is built from the cart now; the branches below only fill in the payment
            // amounts.
            var kayit = s.KayitOlustur();
            switch (secim)
            {
                case OdemeSecimi.Nakit:
                    // Without a typed amount the exact total is assumed; 100 received on a 120
                    // sale is refused, but a return accepts any amount.
                    var alinan = s.AlinanPara ?? toplam;
                    if (alinan < toplam && !s.Iade)
                    {
                        Mesaj.Uyari($"Alınan para ({Metin.ParaTl(alinan)}) toplamdan az. Kalan için parçalı ödeme (F4) kullanın.", "Dikkat");
                        return;
                    }
                    // Cash is booked as the full total while AlinanPara keeps what was handed
                    // over, such as 150 received on a 120 sale.
                    kayit.Nakit = toplam;
                    kayit.AlinanPara = alinan;
                    break;
                case OdemeSecimi.Kart:
                    kayit.Kart = toplam;
                    break;
                case OdemeSecimi.Havale:
                    kayit.Havale = toplam;
                    break;
                case OdemeSecimi.Veresiye:
                    if (!Onay.Al(Yetki.VeresiyeSatis, "Veresiye satış", s.Musteri?.Ad, toplam)) return;
                    // The record is rebuilt after this, so it reflects any customer just chosen.
                    if (!MusteriGerekli()) return; // müşteri seçildiyse kayıt yeniden oluşturulur
                    kayit = s.KayitOlustur();
                    kayit.Veresiye = toplam;
                    break;
                case OdemeSecimi.NakitVeresiye:
                    if (!Onay.Al(Yetki.VeresiyeSatis, "Veresiye satış", s.Musteri?.Ad, toplam)) return;
                    if (!MusteriGerekli()) return;
                    // The cash part cannot exceed the total; with a total of 300 and 100 paid now,
                    // 200 goes on the customer's account.
                    var peşin = Girdi.Sayi("Nakit + veresiye", "Peşin alınan nakit (₺)", aciklama: $"Toplam {Metin.ParaTl(toplam)} — kalanı müşterinin hesabına yazılır.", max: toplam);
                    if (peşin is null) return;
                    kayit = s.KayitOlustur();
                    kayit.Nakit = peşin.Value;
                    kayit.AlinanPara = peşin.Value;
                    kayit.Veresiye = toplam - peşin.Value;
                    break;
                case OdemeSecimi.Parcali:
                    var pencere = new OdemePenceresi(toplam, s.Musteri, s.Iade, s.AlinanPara) { Owner = this };
                    if (pencere.ShowDialog() != true) { barkod.Focus(); return; }
                    // Approval is asked only when the split includes a credit part, and for that
                    // part's amount.
                    if (pencere.Veresiye > 0 && !Onay.Al(Yetki.VeresiyeSatis, "Veresiye satış", s.Musteri?.Ad, pencere.Veresiye)) return;
                    kayit.Nakit = pencere.Nakit;
                    kayit.Kart = pencere.Kart;
                    kayit.Veresiye = pencere.Veresiye;
                    kayit.Havale = pencere.Havale;
                    kayit.YemekKarti = pencere.YemekKarti;
                    kayit.AlinanPara = pencere.AlinanPara;
                    break;
            }
            // Ödemeden önce son denetim
            var engel = OdemeOncesiEngel(s, kayit);
            if (engel is not null)
            {
                Mesaj.Uyari(engel, "Satış tamamlanamaz");
                barkod.Focus();
                return;
            }
            await OdemeyiTamamla(s, kayit, null);
        }

        /// <summary>
        /// Ödeme kararları verildikten sonra kasaya gider (kart → yazarkasa → satış kaydı → fiş/çekmece).
        /// Yarım ödeme durumunda önceki ödeme olduğu gibi kullanılır (kart ikinci kez çekilmez).
        /// </summary>
        private async Task OdemeyiTamamla(Sepet s, SatisKayit kayit, YarimOdeme? onceki)
        {
            // Steps finished in an earlier attempt are marked done from the stored payment and
            // skipped.
            var kartAlindi = onceki?.KartAlindi == true;
            var okcKesildi = onceki?.OkcKesildi == true;
            // Both flags stay set until the finally block, which locks the cart, Esc and window
            // closing for the whole run.
            _islemde = true; _odemede = true;
            try
            {
                // 1) Kart POS'u — onay kodu satışa yazılır
                if (kayit.Kart > 0 && !kartAlindi)
                {
                    // The card is charged through the configured terminal only when it is
                    // automatic; otherwise the card amount goes into the record with no device
                    // call.
                    var pos = PosTerminalleri.Bul(Durum.Yerel.Pos.Saglayici);
                    if (pos.Otomatik)
                    {
                        // Gives the terminal two minutes; the token source is disposed when this
                        // block ends.
                        using var iptal = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
                        Bildirim.Bilgi("POS cihazına " + Metin.ParaTl(kayit.Kart) + " gönderildi, kart bekleniyor...");
                        // A return calls Iade and a sale calls Odeme on the same terminal.
                        var pos_sonuc = s.Iade
                            ? await pos.Iade(kayit.Kart, null, Durum.Yerel.Pos, iptal.Token)
                            : await pos.Odeme(kayit.Kart, 1, Durum.Yerel.Pos, iptal.Token);
                        // A declined card ends the payment with nothing saved and no stored
                        // payment.
                        if (!pos_sonuc.Onaylandi)
                        {
                            Mesaj.Hata(pos_sonuc.Mesaj ?? "Kart ödemesi onaylanmadı.", "POS");
                            return;
                        }
                        kayit.PosOnayKodu = pos_sonuc.OnayKodu;
                        kartAlindi = true;
                        // The payment is stored right after approval, so any later failure, even
                        // at the register, cannot lead to charging the card again.
                        s.Yarim = new YarimOdeme(kayit, kartAlindi, okcKesildi);
                    }
                }

                // 2) Yazarkasa fişi
                if (!okcKesildi && Durum.Yerel.Okc.Saglayici != "YOK")
                {
                    // The register receipt lists each row with name, code, quantity, unit price,
                    // discount and VAT rate; cash and card are sent as separate amounts, while
                    // credit, transfer and meal card are summed as other.
                    var okc = OkcCihazlari.Bul(Durum.Yerel.Okc.Saglayici);
                    OkcSonuc sonuc = await okc.FisKes(new OkcFis
                    {
                        Iade = s.Iade,
                        Nakit = kayit.Nakit,
                        Kart = kayit.Kart,
                        Diger = kayit.Veresiye + kayit.Havale + kayit.YemekKarti,
                        Satirlar = kayit.Satirlar.Select(x => new OkcSatir
                        {
                            Ad = x.UrunAdi,
                            Barkod = x.Barkod,
                            Miktar = x.Miktar,
                            BirimFiyat = x.BirimFiyat,
                            Indirim = x.IskontoTutari,
                            KdvOrani = x.KdvOrani,
                            Birim = x.Birim ?? "ADET"
                        }).ToList(),
                    }, Durum.Yerel.Okc);
                    // A register failure stops here; if the card was already charged, the message
                    // says a retry will not charge it again.
                    if (!sonuc.Basarili)
                    {
                        var okcEngeli = sonuc.Mesaj ?? "Yazarkasa fişi kesilemedi.";
                        if (s.Yarim is { } kartlı)
                            okcEngeli = $"Ödeme alındı ({kartlı.Aciklama}) ama yazarkasa fişi kesilemedi:\n{okcEngeli}\n\nSorunu giderip bir ödeme düğmesine yeniden basın: kart ikinci kez çekilmez.";
                        Mesaj.Hata(okcEngeli, "Yazarkasa POS");
                        return;
                    }
                    kayit.OkcFisNo = sonuc.FisNo;
                    okcKesildi = true;
                }

                // kart / yazarkasa fişi alındıysa satış kaydı tutmazsa yarım ödeme olarak kalır
                if (kartAlindi || okcKesildi)
                    s.Yarim = new YarimOdeme(kayit, kartAlindi, okcKesildi);

                // 3) Satış kaydı
                var satisSonucu = await Api.Satis.Kaydet(kayit);
                // Cleared only after the record is saved; if the save throws, the stored payment
                // stays and the catch tells the cashier to retry.
                s.Yarim = null;
                _sonSatis = satisSonucu;
                Ses.Tamam();
                // The customer display shows the total and change from the save result, not the
                // screen values.
                MusteriEkrani.SatisBitti(satisSonucu.Toplam, satisSonucu.ParaUstu);

                // Yazarkasa bağlıyken fiş yerel yazıcıdan çıkmaz; nakit alındıysa çekmece açılır.
                // A local receipt prints only when printing is on and no fiscal register is
                // configured, because the register already prints the receipt.
                var yerelYaz = Durum.Yerel.Yazici.Yazdirma == FisYazdirmaSecenegi.HerZaman && Durum.Yerel.Okc.Saglayici == "YOK";
                if (yerelYaz)
                {
                    try
                    {
                        var fis = await Cevrimdisi.SatisGetir(satisSonucu.Id);
                        if (fis is not null)
                            await FisYazdirici.Yazdir(fis, cekmeceAc: kayit.Nakit > 0 && Durum.Yerel.Yazici.CekmeceAc);
                    }
                    catch (Exception ex) { Bildirim.Hata("Fiş yazdırılamadı: " + ex.Message); }
                }
                else if (kayit.Nakit > 0 && Durum.Yerel.Yazici.CekmeceAc)
                {
                    // With no local print, the drawer opens here only when cash was taken, drawer
                    // opening is on, and a printer name or a register is configured; a drawer
                    // error is ignored.
                    if (!string.IsNullOrWhiteSpace(Durum.Yerel.Yazici.YaziciAdi) || Durum.Yerel.Okc.Saglayici != "YOK")
                    {
                        try { await IxriRa.Kasa.Yazdirma.Yazicilar.CekmeceAc(); }
                        catch { /* çekmece açılamazsa satış etkilenmez */ }
                    }
                }

                // The completion overlay shows the receipt number, total, customer and change; its
                // print button is hidden when the receipt was already printed locally.
                tamamBaslik.Text = s.Iade ? "İade tamamlandı" : "Satış tamamlandı";
                tamamBilgi.Text = $"Fiş No {satisSonucu.FisNo}  •  Toplam {Metin.ParaTl(satisSonucu.Toplam)}" +
                                  (s.Musteri is not null ? "\n" + s.Musteri.Ad : "");
                tamamUstu.Text = Metin.ParaTl(satisSonucu.ParaUstu);
                tamamParaUstu.Visibility = satisSonucu.ParaUstu > 0 ? Visibility.Visible : Visibility.Collapsed;
                fisYazdirDugme.Visibility = yerelYaz ? Visibility.Collapsed : Visibility.Visible;
                tamamKatman.Visibility = Visibility.Visible;
                s.Temizle(); // ödeme tamamlandı; sepet hemen sıfırlanır
                // SepetBitti then empties the cache and redraws with the cleared cart.
                SepetBitti();
            }
            catch (Exception ex)
            {
                // The catch message depends on whether a payment was already taken: if so, the
                // cart stays locked and the error is also logged; otherwise a plain error is
                // shown.
                var yarim = s.Yarim;
                if (yarim is not null)
                {
                    Mesaj.Hata($"Ödeme alındı: {yarim.Aciklama}, ancak satış kaydedilemedi.\n\n{ex.Message}\n\n" +
                               "Sepet duruyor ve değiştirilemez. Sorunu giderip bir ödeme düğmesine yeniden basın: " +
                               "satış aynı ödemeyle kaydedilir, kart ikinci kez çekilmez, yazarkasa fişi ikinci kez kesilmez.",
                        "Satış kaydedilemedi");
                    Gunluk.Yaz($"Ödeme alındı ama satış kaydedilemedi ({yarim.Aciklama}): {ex}");
                }
                else Mesaj.Hata(ex);
            }
            finally { _islemde = false; _odemede = false; barkod.Focus(); }
        }

        /// <summary>Ödeme alınmadan önce son denetim: tutar tutarlılığı, çevrimdışı kısıtlar,
        /// lisans, eksi stok ve indirim sınırı. Engel yoksa null döner.</summary>
        private static string? OdemeOncesiEngel(Sepet s, SatisKayit k)
        {
            // Recomputes the total from the record's rows: quantity 3 at 9.99 is 29.97, a row
            // discount is clamped to 0..29.97 and rounded, and the sum must equal the cart total
            // exactly.
            var satirToplami = k.Satirlar.Sum(x =>
            {
                var brut = Hesap.Yuvarla(x.Miktar * x.BirimFiyat);
                return brut - Hesap.Yuvarla(Math.Clamp(x.IskontoTutari, 0, brut));
            });
            var odenen = k.Nakit + k.Kart + k.Veresiye + k.Havale + k.YemekKarti;
            // The payments may differ from the row sum by at most 0.01; 100.00 paid against 100.02
            // blocks the sale.
            if (satirToplami != s.Toplam || Math.Abs(odenen - satirToplami) > 0.01m)
            {
                Gunluk.Yaz($"Satış tutarı tutarsız: ekran {s.Toplam}, satırlar {satirToplami}, ödeme {odenen}, genel indirim {s.GenelIskonto}");
                return "Satış tutarı hesaplanırken tutarsızlık bulundu (ekranda " + Metin.ParaTl(s.Toplam) +
                       ", satırların toplamı " + Metin.ParaTl(satirToplami) + ").\n\n" +
                       "Ödeme alınmadı. İndirimi kaldırıp yeniden uygulayın; sorun sürerse CYTAREX destekten yardım isteyin.";
            }
            var ayarlar = Durum.Ayarlar.Satis;
            // The discount's share of the gross total: 15 off 100 is 15%, above a 10% limit even
            // with the 0.01 tolerance; a gross total of zero never counts as too much.
            var istemcideIndirimFazla = s.BrutToplam > 0 && (s.IskontoToplam / s.BrutToplam * 100) > ayarlar.MaksimumIndirimYuzdesi + 0.01m;
            var indirimYasagiMesaji = $"İndirim oranı izin verilen en yüksek değeri (%{ayarlar.MaksimumIndirimYuzdesi:N0}) aşıyor.";
            // Offline, credit sales and returns are refused and the discount limit still applies,
            // while the license and stock checks are skipped.
            if (Cevrimdisi.Acik)
            {
                if (k.Veresiye > 0)
                    return "Ana kasaya ulaşılamıyor: veresiye satış ana kasa açılınca yapılabilir.\n" +
                           "Bu satışı nakit, kart, havale ya da yemek kartıyla alabilirsiniz.";
                if (s.Iade)
                    return "Ana kasaya ulaşılamıyor: iade, ana kasa açılınca alınabilir.";
                if (istemcideIndirimFazla) return indirimYasagiMesaji;
                return null;
            }
            if (!Durum.Lisans.SatisAcik) return Durum.Lisans.Mesaj;
            if (!s.Iade && !ayarlar.EksiStokIzin)
            {
                // Rows of the same product are summed and compared with the first row's stock: 2
                // plus 3 against a stock of 4 is listed as short. Rows without stock tracking or a
                // product Id are ignored, and returns skip this check.
                var yetersiz = s.Satirlar.Where(x => x.StokTakibi && x.UrunId.HasValue)
                    .GroupBy(x => x.UrunId)
                    .Select(g => (Satir: g.First(), Istek: g.Sum(x => x.Miktar)))
                    .Where(x => x.Istek > x.Satir.Stok)
                    .ToList();
                if (yetersiz.Count > 0)
                    return "Stok yetersiz (ayarlarda eksi stoğa satış kapalı):\n\n" +
                           string.Join("\n", yetersiz.Select(x => $"• {x.Satir.Ad}: mevcut {Metin.Miktar(x.Satir.Stok)}, satılan {Metin.Miktar(x.Istek)}"));
            }
            if (istemcideIndirimFazla) return indirimYasagiMesaji;
            return null;
        }

        private void SepetBitti()
        {
            // The cache is shared by both carts, so finishing one sale also empties it for the
            // other page.
            _urunOnbellek.Clear();
            Guncelle(); // ekran toplamlarını sıfırla
            GrupGoster(_aktifGrup); // fiyat seviyesi 1'e dönmüş olabilir, hızlı tuş fiyatları güncellensin
        }

        /// <summary>
        /// Hides the completion overlay and returns focus to scanning.
        /// </summary>
        private void KatmaniKapat() { tamamKatman.Visibility = Visibility.Collapsed; barkod.Focus(); }
        private void TamamKatman_Click(object sender, RoutedEventArgs e) => KatmaniKapat();

        /// <summary>
        /// Prints the receipt of the last sale and closes the overlay; does nothing if no sale has
        /// been saved from this window.
        /// </summary>
        private async void TamamFis_Click(object sender, RoutedEventArgs e)
        {
            if (_sonSatis is null) return;
            await Guvenli.Calistir(async () =>
            {
                var fis = await Cevrimdisi.SatisGetir(_sonSatis.Id);
                if (fis is not null)
                    await FisYazdirici.Yazdir(fis);
            });
            KatmaniKapat();
        }

        /// <summary>
        /// Guards closing. The close is refused while a payment runs; with any non-empty cart it
        /// asks first, using a stronger message that lists half-paid carts. Once confirmed, each
        /// half-paid cart is logged with its card, approval and register data, and local settings
        /// are saved.
        /// </summary>
        private void SatisPenceresi_Closing(object? sender, CancelEventArgs e)
        {
            // Ödeme sürerken pencere kapatılamaz
            if (_odemede)
            {
                Bildirim.Uyari("Ödeme sürüyor: satış ekranı ödeme bitince kapatılabilir.");
                e.Cancel = true;
                return;
            }
            // Counts the carts that hold items; when none do, the window closes without asking.
            var dolu = _sepetler.Count(s => !s.Bos);
            // Yarım ödeme: ödeme alındı ama satış kaydedilemedi; sessizce silinirse hem ödesiz hem kayıtsız kalırdı
            var kilitliler = _sepetler.Where(s => s.Yarim is not null).Select(s => "• " + s.Ad + ": " + s.Yarim!.Aciklama).ToList();
            // With only one page holding items the single-cart message is used, and with both the
            // two-cart one; half-paid carts take precedence over either.
            var soru = kilitliler.Count > 0
                ? "Ödemesi alınmış ama kaydedilememiş satış var:\n" + string.Join("\n", kilitliler) +
                  "\n\nSatış ekranı kapatılırsa bu satış kaydedilmez ve sepet silinir; kart çekimini POS cihazından, yazarkasa fişini yazarkasadan ayrıca iptal etmeniz gerekir.\n\n" +
                  "Kaydetmek için Vazgeç'e basıp ödeme düğmesiyle yeniden deneyin."
                : dolu == 1
                ? "Sepette ürün var. Satış ekranı kapatılırsa sepet silinir."
                : "İki satış sayfasında da ürün var. Satış ekranı kapatılırsa sepetler silinir.";
            if (dolu > 0 && !Mesaj.Sor(soru, "Satış ekranını kapat", "Kapat", "Vazgeç", tehlikeli: true))
            { e.Cancel = true; return; }
            foreach (var s in _sepetler.Where(s => s.Yarim is not null))
                Gunluk.Yaz($"Satış ekranı kapatıldı: ödemesi alınıp kaydedilemeyen satış silindi ({s.Ad}: kart {s.Yarim!.Kart} onay {s.Yarim.Onay} ÖKC {s.Yarim.OkcFisNo})");
            Durum.Yerel.Kaydet();
        }
    }
}
