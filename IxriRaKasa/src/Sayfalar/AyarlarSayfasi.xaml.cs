/*
 * Settings page that loads shared settings from the server through Api.Ayar and per-machine device
 * settings from Durum.Yerel into its controls, then writes them back when the user saves. Yenile
 * fills the controls, YereliTopla copies the device controls into Durum.Yerel, and Kaydet_Click
 * saves that object locally before sending business, sales, scale, e-document and receipt design
 * settings to the server, but only when GenelYetki holds. The test buttons for receipt, drawer,
 * printer, register and scale all call YereliTopla first, so they use unsaved values. The receipt
 * preview is rebuilt from the current text boxes through a short debounce timer. A static search
 * target set before the page is built is applied once the page has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Ekran;
using IxriRa.Kasa.Entegrasyon;
using IxriRa.Kasa.Entegrasyon.Okc;
using IxriRa.Kasa.Entegrasyon.Pos;
using IxriRa.Kasa.Entegrasyon.Terazi;
using IxriRa.Kasa.Entegrasyon.Yazici;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Pencereler;
using IxriRa.Kasa.Yazdirma;

namespace IxriRa.Kasa.Sayfalar;

public partial class AyarlarSayfasi : Sayfa
{
    /// <summary>
    /// Shared settings last fetched by Yenile. Kaydet_Click changes and resends this object, and
    /// the receipt design buttons edit its Fis part directly, so a design change lives here until
    /// it is saved.
    /// </summary>
    GenelAyarlar _a = new();
    /// <summary>
    /// Current logo bytes, where null means no logo. Yenile takes it from Durum.Logo, and the two
    /// logo buttons replace or clear it without uploading it.
    /// </summary>
    byte[]? _logo;
    /// <summary>
    /// Set only by the logo buttons. Kaydet_Click uploads the logo, including a null that removes
    /// it, only when this flag is set, so an untouched logo is never resent.
    /// </summary>
    bool _logoDegisti;
    /// <summary>
    /// E-document provider list from the server, filled in Yenile and bound to ebSaglayici.
    /// </summary>
    List<EBelgeSaglayiciBilgi> _saglayicilar = [];
    /// <summary>
    /// Working copy of the live scale settings. It holds the protocol and the seven-bit flag, which
    /// have no controls of their own, so CanliTopla takes those two values from here.
    /// </summary>
    CanliTeraziAyarlari _canli = new();

    /// <summary>
    /// Debounce timer for the receipt preview. Each text change restarts it, and its Tick draws
    /// once, 150 ms after the last change.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _onizlemeGecikme = new()
        { Interval = TimeSpan.FromMilliseconds(150) };

    public AyarlarSayfasi()
    {
        // The device combos get their item lists here, before Yenile runs, so the selections
        // Yenile makes through the Bul lookups have a list to land in.
        InitializeComponent();
        AltBaslik = "İşletme, fiş, cihaz ve ağ ayarları";
        okc.ItemsSource = OkcCihazlari.Tumu;
        pos.ItemsSource = PosTerminalleri.Tumu;
        canliTerazi.ItemsSource = TeraziModelleri.Tumu;

        // Fiş önizlemesi: her değişiklikten sonra kısa bir gecikmeyle yeniden çizilir;
        // logo seçilince hemen değiştirilir.
        foreach (var kutu in new TextBox[] { firmaAdi, unvan, adres, il, ilce, telefon,
                     vergiDairesi, vergiNo })
            kutu.TextChanged += FisOnizle;
        // Paper choice changes the preview width (index 1 gives 58, anything else 80), so it goes
        // through the same debounce as the text boxes.
        kagit.SelectionChanged += FisOnizle;
        // Stop comes before the draw so the timer fires once per burst of edits instead of
        // repeating every 150 ms.
        _onizlemeGecikme.Tick += (_, _) => { _onizlemeGecikme.Stop(); FisOnizlemeCiz(); };
        // Arama uçuşu sayfayı yeniden kurunca bekleyen vurgu iptal olurdu: gezinme
        // tamamlandıktan sonra uygulanır.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(HedefiGoster),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>Arama kutusundan gelen hedef: (sekme başlığı, etiket). Bu sayfa her
    /// açılışta yeniden kurulduğundan hedef statik olarak taşınır ve sayfa kurulunca
    /// uygulanır.</summary>
    public static (string, string)? Hedef { get; set; }

    /// <summary>
    /// Applies the search target once. It clears Hedef so a later opening of the page does not
    /// highlight again, finds the element whose label and tab header both match, selects that tab,
    /// and then scrolls to, focuses and highlights the element.
    /// </summary>
    void HedefiGoster()
    {
        // Returns at once when no search brought the user here.
        if (Hedef is not { } h) return;
        Hedef = null;
        // Etiket ve sekme başlığı birlikte eşleşir: aynı etiket başka sekmede de olabilir.
        var (_, hedef, sekme, _) = AyarArama.Ogeler(this)
            .FirstOrDefault(x => x.Item1 == h.Item2 && (x.Item3?.Header as string) == h.Item1);
        // When no element matches, FirstOrDefault yields the default tuple, whose element is null,
        // so nothing happens.
        if (hedef == null) return;
        // An element outside every tab has a null tab, and tab selection is then skipped.
        if (sekme != null) sekmeler.SelectedItem = sekme;
        // The scroll is deferred again to ContextIdle so the newly selected tab has laid out its
        // content before BringIntoView runs. Otherwise the element could still be in an unrealised
        // tab.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            hedef.BringIntoView();
            // Odak alabilen ögeye odaklanılır; düğmelere odaklanılmaz.
            if (hedef is Control c && hedef.Focusable && hedef.IsEnabled && c is not Button)
                c.Focus();
            AyarArama.Vurgula(hedef);
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Shared handler for the firm text boxes and the paper combo. Typing three letters quickly
    /// restarts the timer three times and gives one redraw 150 ms after the last letter.
    /// </summary>
    void FisOnizle(object sender, RoutedEventArgs e)
    {
        _onizlemeGecikme.Stop();
        _onizlemeGecikme.Start();
    }

    /// <summary>
    /// Builds throwaway settings objects from the current controls plus _a's Fis and Satis parts,
    /// so the preview shows unsaved edits without changing _a or Durum.Yerel. Any exception is only
    /// logged, so a rendering failure does not interrupt typing.
    /// </summary>
    void FisOnizlemeCiz()
    {
        try
        {
            var y = new GenelAyarlar
            {
                Firma = new FirmaAyarlari
                {
                    FirmaAdi = firmaAdi.Text.Trim(), Unvan = unvan.Text, Adres = adres.Text,
                    Il = il.Text, Ilce = ilce.Text, Telefon = telefon.Text,
                    VergiDairesi = vergiDairesi.Text, VergiNo = vergiNo.Text.Trim(),
                },
                Fis = _a.Fis,
                Satis = _a.Satis,
            };
            // Font size is clamped to 8..18 after Metin.Sayi is called with 11 as its second
            // argument, so 25 becomes 18 and 6 becomes 8. This is the same rule YereliTopla uses,
            // so the preview matches what is stored.
            var s = new FisYaziciAyarlari
            {
                Genislik = kagit.SelectedIndex == 1 ? 58 : 80,
                YaziBoyutu = (double)Math.Clamp(Metin.Sayi(fisFont.Text, 11), 8, 18),
                LogoYazdir = logoYazdir.IsChecked == true,
            };
            // The preview draws a sample sale from FisYazdirici.OrnekSatis, not real data, with
            // the current logo bytes.
            fisOnizleme.Content = FisYazdirici.Onizleme(FisYazdirici.OrnekSatis(), s, y,
                _logo);
        }
        catch (Exception ex) { Gunluk.Yaz(ex); }
    }

    /// <summary>Genel ayarları (işletme, satış, terazi, e-belge) değiştirme yetkisi.
    /// Yazıcı/ekran gibi cihaz ayarları her kasa kendi bilgisayarında tutar;
    /// kilitlenmez.</summary>
    bool GenelYetki => Durum.Yetkili(Yetki.Ayarlar);

    /// <summary>
    /// Awaits the server settings first, then fills the firm, sales and scale fields from _a and
    /// the device fields from Durum.Yerel. It then awaits the till list, the e-document providers
    /// and the license state one after another. It ends with the permission notes and a preview
    /// draw, so the preview sees every loaded value.
    /// </summary>
    public override async Task Yenile()
    {
        _a = await Api.Ayar.Getir();
        _logo = Durum.Logo;
        var y = Durum.Yerel;
        firmaAdi.Text = _a.Firma.FirmaAdi;
        unvan.Text = _a.Firma.Unvan;
        adres.Text = _a.Firma.Adres;
        il.Text = _a.Firma.Il;
        ilce.Text = _a.Firma.Ilce;
        telefon.Text = _a.Firma.Telefon;
        eposta.Text = _a.Firma.Eposta;
        vergiDairesi.Text = _a.Firma.VergiDairesi;
        vergiNo.Text = _a.Firma.VergiNo;
        mersis.Text = _a.Firma.MersisNo;
        // The logo is decoded only when bytes exist; otherwise the image is cleared.
        logo.Source = _logo == null ? null : Resimler.Coz(_logo);

        eksiStok.IsChecked = _a.Satis.EksiStokIzin;
        birlestir.IsChecked = _a.Satis.AyniUrunuBirlestir;
        limitKontrol.IsChecked = _a.Satis.VeresiyeLimitKontrol;
        buyukHarf.IsChecked = _a.Satis.AdlariBuyukHarfYap;
        varsayilanKdv.Text = Metin.Miktar(_a.Satis.VarsayilanKdv);
        maksIndirim.Text = Metin.Miktar(_a.Satis.MaksimumIndirimYuzdesi);
        teraziAktif.IsChecked = _a.Terazi.Aktif;
        teraziOnek.Text = _a.Terazi.Onekler;
        teraziKodUz.Text = _a.Terazi.UrunKoduUzunlugu.ToString();
        teraziBolen.Text = _a.Terazi.Bolen.ToString();
        // One stored flag drives two radio buttons, so exactly one of weight or amount starts
        // checked. The same holds for the two stock-code radio buttons below.
        teraziAgirlik.IsChecked = _a.Terazi.DegerAgirlik;
        teraziTutar.IsChecked = !_a.Terazi.DegerAgirlik;
        stokKoduOto.IsChecked = _a.Satis.StokKoduOtomatik;
        stokKoduElle.IsChecked = !_a.Satis.StokKoduOtomatik;
        stokKoduOnEk.Text = _a.Satis.StokKoduOnEki;
        stokKoduHane.Text = _a.Satis.StokKoduHane.ToString();
        // Refreshes the sample stock code after both the prefix and digit boxes hold stored
        // values, since their change handler may already have run with only one of them set.
        StokKoduOrnekYaz();

        var yazicilar = Yazicilar.Liste();
        // An empty entry at position 0 stands for no printer. YereliTopla turns it back into null,
        // and both printer combos share this one list.
        yazicilar.Insert(0, "");
        fisYazici.ItemsSource = yazicilar;
        // If the stored printer is no longer installed, the empty entry is selected instead of
        // leaving the combo with no selection.
        fisYazici.SelectedItem = yazicilar.Contains(y.Yazici.YaziciAdi ?? "") ? y.Yazici.YaziciAdi ?? "" : "";
        etiketYazici.ItemsSource = yazicilar;
        etiketYazici.SelectedItem = yazicilar.Contains(y.EtiketYazici ?? "") ? y.EtiketYazici ?? "" : "";
        // Stored widths below 80 select index 1 (58 mm) and anything else index 0. YereliTopla
        // maps index 1 back to 58 and the rest to 80.
        kagit.SelectedIndex = y.Yazici.Genislik < 80 ? 1 : 0;
        // Enum values are used directly as combo indices, so the order of the combo items must
        // follow the enum order. YereliTopla casts them back the same way.
        fisSecenek.SelectedIndex = (int)y.Yazici.Yazdirma;
        yaziciBaglanti.SelectedIndex = (int)y.Yazici.Baglanti;
        agAdresi.Text = y.Yazici.AgAdresi;
        agPortu.Text = y.Yazici.AgPortu.ToString();
        seriPort.ItemsSource = HamYazici.SeriPortlar();
        seriPort.Text = y.Yazici.SeriPort ?? "";
        seriHiz.Text = y.Yazici.SeriHiz.ToString();
        escKarakter.SelectedIndex = (int)y.Yazici.Karakter;
        kodSayfasi.Text = y.Yazici.KodSayfasi.ToString();
        kucukYazi.IsChecked = y.Yazici.KucukYazi;
        // Stored values outside the three combo entries are clamped, so a stored 5 selects index 2
        // and a negative value selects index 0.
        kesmeTuru.SelectedIndex = Math.Clamp(y.Yazici.KesmeTuru, 0, 2);
        kesmeBoslugu.Text = y.Yazici.KesmeBoslugu.ToString();
        cekmecePini.SelectedIndex = Math.Clamp(y.Yazici.CekmecePini, 0, 2);
        escPos.IsChecked = y.Yazici.EscPos;
        cekmece.IsChecked = y.Yazici.CekmeceAc;
        // Runs after the connection and ESC/POS values are set, because it reads both and may
        // force ESC/POS on for network and serial printers.
        YaziciAlanlari();
        logoYazdir.IsChecked = y.Yazici.LogoYazdir;
        fisFont.Text = Metin.Miktar((decimal)y.Yazici.YaziBoyutu);
        tamEkran.IsChecked = y.SatisEkraniTamEkran;
        otomatikSatis.IsChecked = y.OtomatikSatisEkrani;
        barkodSesi.IsChecked = y.BarkodSesi;
        tusSutun.Text = y.HizliTusSutun.ToString();
        tusSatir.Text = y.HizliTusSatir.ToString();

        okc.SelectedItem = OkcCihazlari.Bul(y.Okc.Saglayici);
        okcBaglanti.Text = y.Okc.Baglanti;
        okcDepartman.Text = y.Okc.DepartmanEslemesi;
        pos.SelectedItem = PosTerminalleri.Bul(y.Pos.Saglayici);
        posBaglanti.Text = y.Pos.Baglanti;
        canliPort.ItemsSource = HamYazici.SeriPortlar();
        // Copies the saved live scale settings into _canli and the scale controls.
        CanliGoster(y.CanliTerazi);

        var monitorler = Monitorler.Liste();
        musteriMonitor.ItemsSource = monitorler;
        // Picks the stored monitor number, then the first non-primary screen, then the first
        // screen. With two screens and a stored number that is no longer present, the secondary
        // screen is chosen.
        musteriMonitor.SelectedItem = monitorler.FirstOrDefault(m => m.No == y.MusteriEkraniNo)
                                       ?? monitorler.FirstOrDefault(m => !m.Birincil)
                                       ?? monitorler.FirstOrDefault();
        // The hint text differs depending on whether more than one monitor is connected.
        musteriMonitorBilgi.Text = monitorler.Count > 1
            ? "Müşteri ekranı seçilen ekranda tam ekran açılır. Ana ekran seçilirse açılmaz (kasiyerin ekranı kapanmasın)."
            : "Şu an tek ekran bağlı. İkinci monitörü takınca burada seçin; tasarımı ve deneme görünümünü şimdiden kullanabilirsiniz.";
        musteriEkrani.IsChecked = y.MusteriEkrani;
        musteriMesaj.Text = y.MusteriEkraniMesaji;
        musteriPencere.IsChecked = y.MusteriEkraniPencere;

        kasaAdi.Text = Durum.Kasa.Ad;
        // The till mode decides the layout. Only the main till shows the network sharing fields,
        // and only a secondary till shows the connection button.
        var anaKasa = y.Mod == KasaModu.AnaKasa;
        anaKasaAlanlari.Visibility = anaKasa ? Visibility.Visible : Visibility.Collapsed;
        baglantiDugme.Visibility = anaKasa ? Visibility.Collapsed : Visibility.Visible;
        agPaylasimi.IsChecked = y.AgPaylasimi;
        agAnahtari.Text = y.AgAnahtari;
        port.Text = y.Port.ToString();

        // On the main till, the text lists this computer's local addresses and the port that
        // secondary tills must use. On a secondary till, it shows the server address and port it
        // connects to.
        agBilgi.Text = anaKasa
            ? $"Görev: ANA KASA (veritabanı bu bilgisayarda)\nBu bilgisayarın ağ adresi: {string.Join(", ", AgKesif.YerelAdresler())}\n" +
              $"Yan kasalar bu adresi, port {y.Port} ve eşleştirme anahtarını kullanarak bağlanır."
            : $"Görev: YAN KASA\nAna kasa: {y.SunucuAdresi}:{y.Port}";
        kasalar.ItemsSource = await Api.Kasa.Kasalar();

        _saglayicilar = await Api.EBelge.Saglayicilar();
        ebSaglayici.ItemsSource = _saglayicilar;
        // When the stored provider code is not in the server's list, the first provider is
        // selected.
        ebSaglayici.SelectedItem = _saglayicilar.FirstOrDefault(s => s.Kod == _a.EBelge.Saglayici)
                                    ?? _saglayicilar.FirstOrDefault();
        ebAktif.IsChecked = _a.EBelge.Aktif;
        ebKullanici.Text = _a.EBelge.KullaniciAdi;
        // PasswordBox needs a non-null string, so a missing password becomes empty.
        ebSifre.Password = _a.EBelge.Sifre ?? "";
        ebApi.Text = _a.EBelge.ApiAnahtari;
        ebEtiket.Text = _a.EBelge.GondericiEtiket;
        ebFaturaSeri.Text = _a.EBelge.EFaturaSeri;
        ebArsivSeri.Text = _a.EBelge.EArsivSeri;
        ebTest.IsChecked = _a.EBelge.TestOrtami;

        LisansGoster(await Api.Lisans.Durum());
        surum.Text = "Sürüm " + Durum.Surum + "  •  © IxriRa";
        veriYolu.Text = "Veri klasörü: " + YerelAyarlar.VeriKlasoru;
        // Without the permission, a note explains that only this till's device settings will be
        // saved.
        yetkiNotu.Text = GenelYetki ? ""
            : "Ortak ayarları değiştirme yetkiniz yok; yalnızca bu kasanın cihaz ayarları kaydedilir.";
        // The e-document tab is disabled without permission. The other shared fields stay
        // editable, but Kaydet_Click does not read them in that case.
        sekmeEBelge.IsEnabled = GenelYetki;
        // Draws the preview directly instead of through the timer, since all inputs are now
        // loaded.
        FisOnizlemeCiz();
    }

    /// <summary>
    /// Shows the selected register's description, or clears it when nothing is selected.
    /// </summary>
    void Okc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => okcBilgi.Text = (okc.SelectedItem as IOkcCihazi)?.Aciklama;

    /// <summary>
    /// Shows the selected POS terminal's description, or clears it when nothing is selected.
    /// </summary>
    void Pos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => posBilgi.Text = (pos.SelectedItem as IPosTerminali)?.Aciklama;

    /// <summary>
    /// Shows the selected provider's description, or clears it when nothing is selected.
    /// </summary>
    void EbSaglayici_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ebBilgi.Text = (ebSaglayici.SelectedItem as EBelgeSaglayiciBilgi)?.Aciklama;

    /// <summary>
    /// Lets the user pick an image file, shrinks it through Resimler.Kucult with the arguments 400
    /// and 90, and shows it. The upload waits for Kaydet_Click, which sees _logoDegisti.
    /// </summary>
    void LogoSec_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Resimler|*.png;*.jpg;*.jpeg;*.bmp",
        };
        // A cancelled dialog leaves the current logo and flag unchanged.
        if (d.ShowDialog() != true) return;
        _logo = Resimler.Kucult(d.FileName, 400, 90);
        _logoDegisti = true;
        logo.Source = Resimler.Coz(_logo);
        FisOnizlemeCiz();
    }

    /// <summary>
    /// Clears the logo locally. Because the flag is set, the next save sends null to LogoKaydet.
    /// </summary>
    void LogoKaldir_Click(object sender, RoutedEventArgs e)
    {
        _logo = null;
        _logoDegisti = true;
        logo.Source = null;
        FisOnizlemeCiz();
    }

    /// <summary>Cihaz seçeneklerini (yazıcı/yazarkasa/POS/terazi/ekran/ağ/kasa) Durum.Yerel'e toplar.
    /// İşletme ve e-belge ayarları (sunucuya gider) burada değil; onlar Kaydet_Click'te.</summary>
    void YereliTopla()
    {
        // Writes straight into the shared Durum.Yerel object, so the test buttons see the new
        // values in memory even before Kaydet persists them to the file.
        var y = Durum.Yerel;
        // The empty first entry of the printer list is stored as null.
        y.Yazici.YaziciAdi = string.IsNullOrWhiteSpace(fisYazici.SelectedItem as string) ? null : (string)fisYazici.SelectedItem;
        y.EtiketYazici = string.IsNullOrWhiteSpace(etiketYazici.SelectedItem as string) ? null : (string)etiketYazici.SelectedItem;
        y.Yazici.Genislik = kagit.SelectedIndex == 1 ? 58 : 80;
        // Math.Max turns an unselected combo (-1) into index 0, the first enum value. The same
        // guard is used for the other combos below.
        y.Yazici.Yazdirma = (FisYazdirmaSecenegi)Math.Max(0, fisSecenek.SelectedIndex);
        y.Yazici.Baglanti = (YaziciBaglantisi)Math.Max(0, yaziciBaglanti.SelectedIndex);
        y.Yazici.AgAdresi = string.IsNullOrWhiteSpace(agAdresi.Text) ? null : agAdresi.Text.Trim();
        // The port must parse and lie in 1..65535; otherwise 9100 is stored. For example, 70000 or
        // text gives 9100.
        y.Yazici.AgPortu = int.TryParse(agPortu.Text, out var ap) && ap > 0 && ap < 65536
            ? ap : 9100;
        // The port name is trimmed and upper-cased, so " com3 " is stored as COM3.
        y.Yazici.SeriPort = string.IsNullOrWhiteSpace(seriPort.Text) ? null
            : seriPort.Text.Trim().ToUpperInvariant();
        // Baud rates outside 1200..921600, or unparsable text, fall back to 9600.
        y.Yazici.SeriHiz = int.TryParse(seriHiz.Text, out var sh) && sh >= 1200 && sh <= 921600
            ? sh : 9600;
        y.Yazici.Karakter = (EscKarakter)Math.Max(0, escKarakter.SelectedIndex);
        // Code pages outside 0..255 fall back to 13.
        y.Yazici.KodSayfasi = int.TryParse(kodSayfasi.Text, out var ks) && ks is >= 0 and <= 255 ? ks : 13;
        y.Yazici.KucukYazi = kucukYazi.IsChecked == true;
        y.Yazici.KesmeTuru = Math.Max(0, kesmeTuru.SelectedIndex);
        // Parsed gaps are clamped to 0..12, so 20 becomes 12, while unparsable text gives 4.
        y.Yazici.KesmeBoslugu = int.TryParse(kesmeBoslugu.Text, out var kb)
            ? Math.Clamp(kb, 0, 12) : 4;
        y.Yazici.CekmecePini = Math.Max(0, cekmecePini.SelectedIndex);
        y.Yazici.EscPos = escPos.IsChecked == true;
        y.Yazici.CekmeceAc = cekmece.IsChecked == true;
        y.Yazici.LogoYazdir = logoYazdir.IsChecked == true;
        // Same clamp as the preview, so both use the same size.
        y.Yazici.YaziBoyutu = (double)Math.Clamp(Metin.Sayi(fisFont.Text, 11), 8, 18);
        y.SatisEkraniTamEkran = tamEkran.IsChecked == true;
        y.OtomatikSatisEkrani = otomatikSatis.IsChecked == true;
        y.BarkodSesi = barkodSesi.IsChecked == true;
        // Quick-key columns are clamped to 2..8 and rows to 2..10, with 4 and 5 passed as the
        // fallback arguments.
        y.HizliTusSutun = (int)Math.Clamp(Metin.Sayi(tusSutun.Text, 4), 2, 8);
        y.HizliTusSatir = (int)Math.Clamp(Metin.Sayi(tusSatir.Text, 5), 2, 10);
        // With nothing selected, the code YOK is stored, the same code the selection-changed
        // handlers use for no device.
        y.Okc.Saglayici = (okc.SelectedItem as IOkcCihazi)?.Kod ?? "YOK";
        y.Okc.Baglanti = okcBaglanti.Text;
        // A blank department mapping is replaced by a fixed default mapping string.
        y.Okc.DepartmanEslemesi = string.IsNullOrWhiteSpace(okcDepartman.Text)
            ? "0:4,1:1,10:2,20:3" : okcDepartman.Text.Trim();
        y.Pos.Saglayici = (pos.SelectedItem as IPosTerminali)?.Kod ?? "YOK";
        y.Pos.Baglanti = posBaglanti.Text;
        // The scale settings come from CanliTopla, which also carries the protocol and bit
        // settings held in _canli.
        y.CanliTerazi = CanliTopla();
        y.MusteriEkrani = musteriEkrani.IsChecked == true;
        y.MusteriEkraniPencere = musteriPencere.IsChecked == true;
        // When no monitor is selected, the previously stored number is kept.
        if (musteriMonitor.SelectedItem is Monitorler.Monitor seciliEkran) y.MusteriEkraniNo = seciliEkran.No;
        y.MusteriEkraniMesaji = string.IsNullOrWhiteSpace(musteriMesaj.Text)
            ? null : musteriMesaj.Text.Trim();
        // Network fields are read only on the main till, where their controls are visible.
        if (y.Mod == KasaModu.AnaKasa)
        {
            y.AgPaylasimi = agPaylasimi.IsChecked == true;
            // A key shorter than four characters is ignored, and the previous key stays.
            if (agAnahtari.Text.Trim().Length >= 4) y.AgAnahtari = agAnahtari.Text.Trim();
            // Only ports 1025..65534 are accepted; any other value keeps the previous port.
            if (int.TryParse(port.Text, out var np) && np is > 1024 and < 65535) y.Port = np;
        }
        // A blank till name keeps the stored one.
        if (!string.IsNullOrWhiteSpace(kasaAdi.Text)) y.KasaAdi = kasaAdi.Text.Trim();
    }

    /// <summary>
    /// Save order: snapshot the network and customer-screen values, collect the controls, save the
    /// local file, close the customer screen if it was turned off, then run the server part with
    /// kaydetDugme. The local save happens even if the server part fails. The receipt design
    /// buttons also call this method.
    /// </summary>
    async void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        // Kaydetmeden önceki ağ ve müşteri ekranı seçenekleri: kaydettikten sonra
        // değişen değerlerle karşılaştırılır.
        var y = Durum.Yerel;
        // The snapshot taken before YereliTopla is compared at the end to tell whether a restart
        // message is needed.
        var agOnce = (y.AgPaylasimi, y.AgAnahtari, y.Port);
        var ekranOnce = (y.MusteriEkrani, y.MusteriEkraniNo);
        YereliTopla();
        // A changed monitor clears the stored window position, so a position saved for the old
        // monitor is not reused.
        if (ekranOnce.Item2 != y.MusteriEkraniNo) y.MusteriEkraniKonum = null;
        // Saving locally before any server call keeps device settings even when the server cannot
        // be reached.
        y.Kaydet();                                            // cihaz ayarları (yerel dosya)
        // The open customer screen is closed only when the option went from on to off.
        if (ekranOnce.Item1 && !y.MusteriEkrani) MusteriEkrani.Kapat();
        await Guvenli.Calistir(async () =>
        {
            // The till is renamed on the server only when the name changed and the user has the
            // permission.
            if (kasaAdi.Text.Trim() != Durum.Kasa.Ad && GenelYetki)
                await Api.Kasa.KasaKaydet(new KasaBilgi
                    { Id = Durum.Kasa.Id, Ad = kasaAdi.Text.Trim(), Aktif = true });
            // Without the permission, _a is neither changed nor sent, and neither is the logo.
            // Only the local save above has taken effect.
            if (GenelYetki)
            {
                // Mağaza kayıt / e-belge → ortak sunucu ayarı.
                _a.Firma.FirmaAdi = firmaAdi.Text.Trim();
                _a.Firma.Unvan = unvan.Text;
                _a.Firma.Adres = adres.Text;
                _a.Firma.Il = il.Text;
                _a.Firma.Ilce = ilce.Text;
                _a.Firma.Telefon = telefon.Text;
                _a.Firma.Eposta = eposta.Text;
                _a.Firma.VergiDairesi = vergiDairesi.Text;
                _a.Firma.VergiNo = vergiNo.Text.Trim();
                _a.Firma.MersisNo = mersis.Text;
                _a.Satis.EksiStokIzin = eksiStok.IsChecked == true;
                _a.Satis.AyniUrunuBirlestir = birlestir.IsChecked == true;
                _a.Satis.VeresiyeLimitKontrol = limitKontrol.IsChecked == true;
                _a.Satis.AdlariBuyukHarfYap = buyukHarf.IsChecked == true;
                // The VAT value is not clamped, while the discount below is limited to 0..100, so
                // a discount of 150 is stored as 100.
                _a.Satis.VarsayilanKdv = Metin.Sayi(varsayilanKdv.Text, 20);
                _a.Satis.MaksimumIndirimYuzdesi = Math.Clamp(Metin.Sayi(maksIndirim.Text, 100), 0, 100);
                _a.Satis.StokKoduOtomatik = stokKoduOto.IsChecked == true;
                // The prefix goes through the same cleaning that StokKoduVer_Click uses, so saved
                // and assigned codes share a format.
                _a.Satis.StokKoduOnEki = StokKoduUretici.OnEkTemizle(stokKoduOnEk.Text);
                _a.Satis.StokKoduHane = StokKoduHanesi;
                _a.Terazi.Aktif = teraziAktif.IsChecked == true;
                _a.Terazi.Onekler = teraziOnek.Text;
                // Code length and divisor are read with 5 and 1000 as fallback arguments and cast
                // to int.
                _a.Terazi.UrunKoduUzunlugu = (int)Metin.Sayi(teraziKodUz.Text, 5);
                _a.Terazi.Bolen = (int)Metin.Sayi(teraziBolen.Text, 1000);
                _a.Terazi.DegerAgirlik = teraziAgirlik.IsChecked == true;
                _a.EBelge.Aktif = ebAktif.IsChecked == true;
                // Without a selected provider, the code TEST is stored.
                _a.EBelge.Saglayici = (ebSaglayici.SelectedItem as EBelgeSaglayiciBilgi)?.Kod ?? "TEST";
                _a.EBelge.KullaniciAdi = ebKullanici.Text;
                _a.EBelge.Sifre = ebSifre.Password;
                _a.EBelge.ApiAnahtari = ebApi.Text;
                _a.EBelge.GondericiEtiket = ebEtiket.Text;
                _a.EBelge.EFaturaSeri = ebFaturaSeri.Text;
                _a.EBelge.EArsivSeri = ebArsivSeri.Text;
                _a.EBelge.TestOrtami = ebTest.IsChecked == true;

                // Settings are saved first, then the logo only if it changed, then Durum reloads
                // the saved settings so the rest of the program sees them.
                await Api.Ayar.Kaydet(_a);
                if (_logoDegisti) await Api.Ayar.LogoKaydet(_logo);
                await Durum.AyarlariYenile();
            }
            // The success note is shown whether or not the shared part ran.
            Bildirim.Basari("Ayarlar kaydedildi");
            // Ağ seçenekleri yeniden açılmadan geçerli olmaz; beklemeden
            // söylenir ki ayar "kaydedildi ama etkisiz" sanılmasın.
            var (agEski, agEskiAnahtar, portEski) = agOnce;
            // On a secondary till these network fields are never collected, so this comparison can
            // only be true on the main till.
            if ((agEski != y.AgPaylasimi || agEskiAnahtar != y.AgAnahtari
                 || portEski != y.Port))
                Mesaj.Bilgi("Ağ ayarları programı kapatıp yeniden açtığınızda geçerli olacak.");
        }, kaydetDugme);
    }

    // Stok kodu: biçim örneği ve boş kodlu ürünlere toplu kod verme.

    /// <summary>Hane alanı (boşsa 5); StokKoduUretici geçerli aralığa getirir.</summary>
    int StokKoduHanesi => StokKoduUretici.HaneTemizle(
        (int)Metin.Sayi(stokKoduHane.Text, 5));

    /// <summary>
    /// Change handler for the prefix and digit boxes.
    /// </summary>
    void StokKoduOrnek_Degisti(object sender, TextChangedEventArgs e) => StokKoduOrnekYaz();

    /// <summary>
    /// Writes three example codes (sequence 1, 2, 3) with the current prefix and the cleaned digit
    /// count.
    /// </summary>
    void StokKoduOrnekYaz()
    {
        // TextChanged can fire while InitializeComponent is still building the page, before these
        // controls are assigned.
        if (stokKoduOrnek == null || stokKoduHane == null) return;
        var onEk = stokKoduOnEk.Text;
        stokKoduOrnek.Text = $"Biçim: {StokKoduUretici.Ornek(onEk, StokKoduHanesi, 1)}, " +
                             $"{StokKoduUretici.Ornek(onEk, StokKoduHanesi, 2)}, " +
                             $"{StokKoduUretici.Ornek(onEk, StokKoduHanesi, 3)} … " +
                             "(kayıtlı kodların devamından sürer)";
    }

    /// <summary>
    /// Asks for confirmation, then has the server assign codes to products with empty stock codes,
    /// using one prefix and one digit count for both the dialog and the call.
    /// </summary>
    async void StokKoduVer_Click(object sender, RoutedEventArgs e)
    {
        // Onayda gösterilen ve kod verirken kullanılan önek ve hane aynıdır.
        var onEk = StokKoduUretici.OnEkTemizle(stokKoduOnEk.Text);
        var hane = StokKoduHanesi;
        // Cancelling the question ends the handler without any server call.
        if (!Mesaj.Sor("Stok kodu boş olan tüm ürünlere sırayla kod verilsin mi?\n\n" +
                $"Biçim: {StokKoduUretici.Ornek(onEk, hane, 1)}, " +
                $"{StokKoduUretici.Ornek(onEk, hane, 2)} … " +
                "Kayıtlı kodlar varsa en büyüğünün devamından başlar.\n" +
                "Stok kodu dolu ürünlere dokunulmaz.", "Stok kodu ver", "Kod ver"))
            return;
        await Guvenli.Calistir(async () =>
        {
            var sonuc = await Api.Urun.StokKoduVer(onEk, hane);
            // A result of zero means no product needed a code, which is reported as information
            // instead of success.
            if (sonuc == 0) Mesaj.Bilgi("Stok kodu boş olan ürün yok; tüm ürünlerin kodu var.");
            else Bildirim.Basari($"{sonuc} ürüne stok kodu verildi");
        }, stokKoduVerDugme);
    }

    /// <summary>
    /// Prints the sample sale with the collected but unsaved device settings. The second argument
    /// is false.
    /// </summary>
    async void DenemeFisi_Click(object sender, RoutedEventArgs e)
    {
        YereliTopla();                                         // kaydetmeden de denenebilsin
        await Guvenli.Calistir(() => FisYazdirici.Yazdir(FisYazdirici.OrnekSatis(), false));
    }

    /// <summary>
    /// Opens the design window with printer settings taken from the collected Durum.Yerel values
    /// and firm data from the text boxes. On OK it copies the design into _a.Fis, copies changed
    /// firm fields back into the text boxes, redraws, and saves. Because the design is a shared
    /// server setting, it is stored only with GenelYetki.
    /// </summary>
    void FisTasarla_Click(object sender, RoutedEventArgs e)
    {
        YereliTopla();
        var ayar = new FisYaziciAyarlari
        {
            Genislik = Durum.Yerel.Yazici.Genislik,
            YaziBoyutu = Durum.Yerel.Yazici.YaziBoyutu,
            LogoYazdir = Durum.Yerel.Yazici.LogoYazdir,
        };
        var penc = new FisTasarimPenceresi(new GenelAyarlar
        {
            Firma = new FirmaAyarlari
            {
                FirmaAdi = firmaAdi.Text.Trim(), Unvan = unvan.Text, Adres = adres.Text,
                Il = il.Text, Ilce = ilce.Text, Telefon = telefon.Text,
                VergiDairesi = vergiDairesi.Text, VergiNo = vergiNo.Text.Trim(),
            },
            Fis = _a.Fis,
        }, _logo, ayar);
        // A cancelled design window leaves _a.Fis untouched.
        if (penc.ShowDialog() != true) return;
        // A null block list means the classic layout.
        _a.Fis.Tasarim = penc.Bloklar;                         // null → klasik düzen
        _a.Fis.Olcek = penc.Olcek;
        _a.Fis.GenislikOrani = penc.GenislikOrani;
        _a.Fis.Sablon = penc.Sablon;
        _a.Fis.Kayma = penc.Kayma;
        _a.Fis.ImzaYaz = penc.ImzaYaz;
        // The firm boxes are updated only when the dialog reports a firm change. Their TextChanged
        // events also restart the preview timer.
        if (penc.FirmaDegisti)                                 // kutucuklar sayfaya da taşınsın
        {
            var f = penc.Firma;
            firmaAdi.Text = f.FirmaAdi;
            unvan.Text = f.Unvan;
            adres.Text = f.Adres;
            il.Text = f.Il;
            ilce.Text = f.Ilce;
            telefon.Text = f.Telefon;
            vergiDairesi.Text = f.VergiDairesi;
            vergiNo.Text = f.VergiNo;
        }
        FisOnizlemeCiz();
        // Kaydet_Click is async void, so this call is not awaited and the handler returns while
        // the save continues.
        Kaydet_Click(this, e);                                 // tasarım ortak sunucu ayarı
    }

    /// <summary>
    /// After confirmation, resets the design fields to classic values (no blocks, scale 1, width
    /// ratio 1, no template, zero shift), redraws, and saves through Kaydet_Click.
    /// </summary>
    void FisKlasik_Click(object sender, RoutedEventArgs e)
    {
        if (!Mesaj.Sor("Fiş tasarımı klasik düzene dönsün mü?", "Klasik tasarım", "Evet"))
            return;
        _a.Fis.Tasarim = null;
        _a.Fis.Olcek = 1;
        _a.Fis.GenislikOrani = 1;
        _a.Fis.Sablon = null;
        _a.Fis.Kayma = 0;
        FisOnizlemeCiz();
        Kaydet_Click(this, e);
    }

    // ----- Müşteri ekranı (tasarım + bu kasada deneme) -----

    void MusteriTasarla_Click(object sender, RoutedEventArgs e)
        => new MusteriEkraniTasarimPenceresi().ShowDialog();

    /// <summary>
    /// Collects unsaved values first so the trial customer screen uses the current choices.
    /// </summary>
    void MusteriDene_Click(object sender, RoutedEventArgs e)
    {
        YereliTopla();                                         // kaydetmeden de denenebilsin
        MusteriEkrani.Dene();
    }

    /// <summary>
    /// Opens the drawer with the collected, unsaved settings.
    /// </summary>
    async void Cekmece_Click(object sender, RoutedEventArgs e)
    {
        YereliTopla();                                         // kaydetmeden de denenebilsin
        await Guvenli.Calistir(Yazicilar.CekmeceAc);
    }

    // ----- Fiş yazıcısı: Bağlantı türüne göre alanlar değişir, ESC/POS ayarları -----

    void YaziciAlanlari()
    {
        // The handler can fire while the page is being built, before these controls exist.
        if (fisYazici == null || escAlani == null) return;     // pencere kurulurken işaretlenirse
        // An unselected combo counts as index 0.
        var baglanti = (YaziciBaglantisi)Math.Max(0, yaziciBaglanti.SelectedIndex);
        // The Windows printer combo, network fields and serial fields are shown only for their own
        // connection type.
        fisYazici.Visibility = baglanti == YaziciBaglantisi.Windows ? Visibility.Visible : Visibility.Collapsed;
        agAlani.Visibility = baglanti == YaziciBaglantisi.Ag ? Visibility.Visible : Visibility.Collapsed;
        seriAlani.Visibility = baglanti == YaziciBaglantisi.Seri ? Visibility.Visible : Visibility.Collapsed;

        // Ağ ve seri port yazıcılar sürücü yazıcısı sayılmaz: fiş her zaman ESC/POS kodlarıyla basılır.
        if (baglanti != YaziciBaglantisi.Windows) escPos.IsChecked = true;
        // The checkbox is locked for network and serial printers, so the forced ESC/POS value
        // cannot be unchecked.
        escPos.IsEnabled = baglanti == YaziciBaglantisi.Windows;
        escPos.ToolTip = baglanti == YaziciBaglantisi.Windows ? null
            : "Ağ ve seri port yazıcılarda sürücü kullanılmaz; fiş her zaman ESC/POS komutlarıyla basılır.";
        // The ESC/POS options and test button follow the checkbox state after any forcing above.
        var escAcik = escPos.IsChecked == true;
        escAlani.Visibility = escAcik ? Visibility.Visible : Visibility.Collapsed;
        testDugme.Visibility = escAcik ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Connection changes re-run the field layout.
    /// </summary>
    void YaziciBaglanti_Degisti(object sender, SelectionChangedEventArgs e) => YaziciAlanlari();
    /// <summary>
    /// Toggling ESC/POS re-runs the field layout.
    /// </summary>
    void EscPos_Click(object sender, RoutedEventArgs e) => YaziciAlanlari();

    /// <summary>
    /// Sends a raw test page built from the collected printer settings. The logo is included only
    /// when logo printing is on.
    /// </summary>
    async void YaziciTesti_Click(object sender, RoutedEventArgs e)
    {
        YereliTopla();                                         // kaydetmeden de denenebilsin
        await Guvenli.Calistir(() => Yazicilar.HamGonder(
            FisYazdirici.TestSayfasi(Durum.Yerel.Yazici,
                Durum.Yerel.Yazici.LogoYazdir ? _logo : null)));
    }

    /// <summary>
    /// Queries printer status with the collected settings and shows a success or warning dialog
    /// based on Hazir.
    /// </summary>
    async void YaziciDurumu_Click(object sender, RoutedEventArgs e)
    {
        YereliTopla();
        await Guvenli.Calistir(async () =>
        {
            var s = await Yazicilar.DurumSorgula();
            if (s.Hazir) Mesaj.Basari(s.Mesaj, "Yazıcı durumu");
            else Mesaj.Uyari(s.Mesaj, "Yazıcı durumu");
        });
    }

    /// <summary>Yerel ağdaki ham yazıcıyı ara: bilgisayarın kendi adresleri kullanılır,
    /// girilen portu (varsayılan 9100) açık cihazlar listelenir.</summary>
    async void AgdaAra_Click(object sender, RoutedEventArgs e)
    {
        // The scan runs inside Guvenli.Calistir with agAraDugme passed in.
        await Guvenli.Calistir(async () =>
        {
            // A failed parse leaves port at 0, which the next line replaces with 9100, as it does
            // any value outside 1..65535.
            int.TryParse(agPortu.Text, out var port);
            if (port <= 0 || port >= 65536) port = 9100;
            // Scans the ranges of this computer's own addresses for the port, passing 350 as the
            // third argument.
            var bulunan = await HamYazici.AgdaAra(AgKesif.YerelAdresler(), port, 350);
            // With no result, the user gets a hint and the address box is left unchanged.
            if (bulunan.Count == 0)
            {
                Mesaj.Uyari($"Ağda {port} portu açık yazıcı bulunamadı.\n\n" +
                            "Yazıcının açık ve bu bilgisayarla aynı ağda olduğunu kontrol edin. " +
                            "IP adresini yazıcının kendi ayar fişinden (çoğunda kapağı açıkken " +
                            "besleme tuşuna basılı tutarak) öğrenebilirsiniz.", "Ağda ara");
                return;
            }
            if (bulunan.Count == 1)
            {
                agAdresi.Text = bulunan[0];
                Bildirim.Basari("Yazıcı bulundu: " + bulunan[0]);
                return;
            }
            // With several results, the first goes into the box and the full list is shown so the
            // user can pick another.
            agAdresi.Text = bulunan[0];
            Mesaj.Bilgi($"Ağda {bulunan.Count} cihaz bulundu:\n\n{string.Join("\n", bulunan)}\n\n" +
                        "İlki IP adresi kutusuna yazıldı; doğru yazıcı başkasıysa adresi değiştirin " +
                        "ve \"Yazıcı testi\" ile deneyin.", "Ağda ara");
        }, agAraDugme);
    }

    // ----- Yazarkasa (ÖKC), sanal POS, müşteri ekranı -----

    async Task OkcIslem(Func<IOkcCihazi, OkcAyarlari, Task<OkcSonuc>> f)
    {
        // Collects first so the current register choice and connection are used, even if unsaved.
        YereliTopla();
        var c = OkcCihazlari.Bul(Durum.Yerel.Okc.Saglayici);
        var sonuc = await f(c, Durum.Yerel.Okc);
        // A missing message is replaced by a generic success or failure text.
        if (sonuc.Basarili)
            Mesaj.Basari(sonuc.Mesaj ?? "İşlem tamamlandı.", "İşlem tamamlandı");
        else
            Mesaj.Hata(sonuc.Mesaj ?? "İşlem yapılamadı.", "İşlem yapılamadı");
    }

    /// <summary>
    /// Tests the register connection through Baglan.
    /// </summary>
    async void OkcDene_Click(object sender, RoutedEventArgs e) => await OkcIslem((c, a) => c.Baglan(a));
    /// <summary>
    /// Requests an X report through the register.
    /// </summary>
    async void XRaporu_Click(object sender, RoutedEventArgs e) => await OkcIslem((c, a) => c.XRaporu(a));

    /// <summary>
    /// A Z report needs explicit confirmation before it is sent.
    /// </summary>
    async void ZRaporu_Click(object sender, RoutedEventArgs e)
    {
        if (!Mesaj.Sor("Yazarkasadan Z raporu alınsın mı? (Gün sonu — geri alınamaz)", "Z raporu", "Z raporu al"))
            return;
        await OkcIslem((c, a) => c.ZRaporu(a));
    }

    /// <summary>
    /// Copies the given settings into a new _canli object, so later edits do not change the object
    /// they came from. The loading flag stops the selection handler from overwriting the saved
    /// protocol, bit setting and speed with the model's defaults.
    /// </summary>
    void CanliGoster(CanliTeraziAyarlari a)
    {
        _canli = new CanliTeraziAyarlari
        {
            Model = a.Model, Port = a.Port, Hiz = a.Hiz, YediBit = a.YediBit, Protokol = a.Protokol,
        };
        _canliYukleniyor = true;
        canliTerazi.SelectedItem = TeraziModelleri.Bul(a.Model);
        _canliYukleniyor = false;
        // Port and speed are set after the model, so the saved speed wins over the model default.
        canliPort.Text = a.Port ?? "";
        canliHiz.Text = a.Hiz.ToString();
        CanliBilgiYaz();
    }

    /// <summary>
    /// Falls back to the first model when nothing is selected. The status line stays empty for YOK
    /// and otherwise shows the protocol and 7E1 or 8N1 framing from _canli.
    /// </summary>
    void CanliBilgiYaz()
    {
        var m = canliTerazi.SelectedItem as TeraziModeli ?? TeraziModelleri.Tumu[0];
        canliTeraziBilgi.Text = m.Aciklama;
        canliDurum.Text = m.Kod == "YOK" ? ""
            : $"Protokol: {TeraziModelleri.ProtokolAdi(_canli.Protokol)} • {(_canli.YediBit ? "7E1" : "8N1")}";
    }
    /// <summary>
    /// True only while CanliGoster sets the model combo.
    /// </summary>
    bool _canliYukleniyor;

    /// <summary>
    /// Picking a known model resets the protocol, clears seven-bit and loads the model's speed.
    /// DIGER keeps the current values so hand-set parameters survive.
    /// </summary>
    void CanliTerazi_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (_canliYukleniyor || canliTerazi.SelectedItem is not TeraziModeli m) return;
        _canli.Model = m.Kod;
        if (m.Kod != "DIGER")
        {
            _canli.Protokol = m.Protokol;
            _canli.YediBit = false;
            canliHiz.Text = m.Hiz.ToString();
        }
        CanliBilgiYaz();
    }

    // ----- Canlı terazi ayarlarını toplama, port ayırma ve terazi arama -----

    CanliTeraziAyarlari CanliTopla() => new()
    {
        Model = (canliTerazi.SelectedItem as TeraziModeli)?.Kod ?? "YOK",
        Port = string.IsNullOrWhiteSpace(canliPort.Text) ? null : canliPort.Text.Trim().ToUpperInvariant(),
        Hiz = int.TryParse(canliHiz.Text, out var hz) && hz >= 1200 && hz <= 115200 ? hz : 9600,
        YediBit = _canli.YediBit,
        Protokol = _canli.Protokol,
    };

    /// <summary>Fiş yazıcısına, yazarkasaya ya da POS'a ayrılmış seri portlar; terazi
    /// aramasında bunlar denenmez.</summary>
    HashSet<string> AyrilmisPortlar()
    {
        // Ignores case, so com3 and COM3 count as the same port.
        var ayrilmis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Connection index 2 is treated as the serial printer connection, and its port is
        // reserved.
        if (yaziciBaglanti.SelectedIndex == 2 && !string.IsNullOrWhiteSpace(seriPort.Text))
            ayrilmis.Add(seriPort.Text.Trim());
        // A register or POS connection text that starts with COM reserves its first token. For
        // example, COM4:9600 reserves COM4.
        foreach (var alan in new[] { okcBaglanti.Text, posBaglanti.Text })
        {
            var d = (alan ?? "").Trim();
            if (d.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                ayrilmis.Add(d.Split(':', ',', ' ', ';')[0]);
        }
        return ayrilmis;
    }

    /// <summary>Bulunan terazinin port ve protokol bilgisini programdaki seçeneklere yazar
    /// (kayıt edilmez, Kaydet'e basılınca geçerli olur).</summary>
    void CanliUygula(TeraziBulgu b)
    {
        // Loads the found settings into _canli and the controls. They take effect only after
        // Kaydet.
        CanliGoster(b.Ayarlar());
        var portlar = HamYazici.SeriPortlar().ToList();
        // A found port missing from the enumerated list is added so the combo can show it.
        if (!portlar.Contains(b.Port)) portlar.Add(b.Port);
        canliPort.ItemsSource = portlar;
        canliPort.Text = b.Port;
    }

    /// <summary>
    /// Copies the ports into a list before switching threads, runs the scan on the thread pool, and
    /// posts each progress message back to the UI thread for canliDurum.
    /// </summary>
    Task<List<TeraziBulgu>> TeraziAra(IEnumerable<string> portlar)
    {
        var liste = portlar.ToList();
        return Task.Run(() => CanliTerazi.Tara(liste, m =>
            Dispatcher.BeginInvoke(() => canliDurum.Text = m)));
    }

    /// <summary>
    /// Probes every serial port except reserved and Bluetooth ones, then applies the first scale
    /// found, reporting one or several results.
    /// </summary>
    async void CanliBul_Click(object sender, RoutedEventArgs e)
    {
        await Guvenli.Calistir(async () =>
        {
            var ayrilmis = AyrilmisPortlar();
            // Device listing runs off the UI thread.
            var cihazlar = await Task.Run(CihazTanima.Listele);
            var bluetooth = cihazlar.Where(c => c.Tur == CihazTuru.Bluetooth)
                                    .Select(c => c.Port)
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var portlar = HamYazici.SeriPortlar()
                                   .Where(p => !ayrilmis.Contains(p) && !bluetooth.Contains(p))
                                   .ToList();
            // With nothing left to probe, the warning names the reserved ports that were skipped.
            if (portlar.Count == 0)
            {
                Mesaj.Uyari("Denenecek seri port yok.\n\n" +
                    "Teraziyi bilgisayara bağlayın (USB dönüştürücü kullanıyorsanız sürücüsünün kurulu olduğundan emin olun) ve tekrar deneyin." +
                    (ayrilmis.Count > 0 ? "\n\nFiş yazıcısına / yazarkasaya ayrılmış portlar denenmez: " + string.Join(", ", ayrilmis) : ""),
                    "Terazi bulunamadı");
                CanliBilgiYaz();
                return;
            }
            // The scan overwrites canliDurum with progress, so each outcome below restores it with
            // CanliBilgiYaz.
            var teraziler = await TeraziAra(portlar);
            if (teraziler.Count == 0)
            {
                CanliBilgiYaz();
                Mesaj.Uyari("Denenen portlarda (" + string.Join(", ", portlar) + ") yanıt veren terazi bulunamadı.\n\n" +
                    "• Terazinin açık ve kablosunun takılı olduğunu kontrol edin.\n" +
                    "• Terazinin iletişim / RS-232 ayarının ECR ya da PC moduna alınmış olması gerekir (terazinin kılavuzuna bakın).\n" +
                    "• USB dönüştürücü kullanıyorsanız Windows Aygıt Yöneticisi'nde COM portu olarak göründüğünden emin olun.",
                    "Terazi bulunamadı");
                return;
            }
            // The first scale found is applied whatever the count.
            CanliUygula(teraziler[0]);
            if (teraziler.Count == 1)
                Bildirim.Basari("Terazi bulundu: " + teraziler[0].Aciklama);
            else
                Mesaj.Bilgi($"{teraziler.Count} terazi bulundu:\n\n" +
                    string.Join("\n", teraziler.Select(b => "• " + b.Aciklama)) +
                    "\n\nİlki seçildi; başkasını kullanacaksanız portu değiştirin.", "Terazi bulundu");
        }, canliBulDugme);
    }

    /// <summary>
    /// Reads the scale with the current controls, not Durum.Yerel, and refuses when the collected
    /// settings are not Aktif. The stable read runs in the background with 2500 as its second
    /// argument.
    /// </summary>
    async void CanliTart_Click(object sender, RoutedEventArgs e)
    {
        var ayar = CanliTopla();
        if (!ayar.Aktif) { Mesaj.Uyari("Önce terazi modelini ve portunu seçin ya da \"Otomatik bul\"a basın.", "Terazi"); return; }
        await Guvenli.Calistir(async () =>
        {
            canliDurum.Text = "Tartılıyor...";
            var okuma = await Task.Run(() => CanliTerazi.KararliOku(ayar, 2500));
            // Replaces the reading message with the normal status line.
            CanliBilgiYaz();
            // Overload wins over stability; a reading that is neither shows its text as unsettled.
            if (okuma.Asiri) Mesaj.Uyari("Terazi aşırı yük bildiriyor.", "Terazi");
            else if (okuma.Kararli) Mesaj.Basari("Okunan ağırlık: " + okuma.Metin, "Terazi");
            else Mesaj.Uyari("Terazi yanıt veriyor ama ağırlık sabitlenmedi: " + okuma.Metin +
                             "\n\nÜrünü teraziye koyup sallanmayı bekleyin.", "Terazi");
        }, canliTartDugme);
    }

    // ----- Cihaz tanıma -------------------------------------

    async void CihazTara_Click(object sender, RoutedEventArgs e)
    {
        // Runs in Guvenli.Calistir with tanimaDugme passed in; the status line is updated before
        // and after.
        await Guvenli.Calistir(async () =>
        {
            tanimaDurum.Text = "Bağlı cihazlar okunuyor...";
            var cihazlar = await Task.Run(CihazTanima.Listele);

            var satirlar = new List<string>();
            // Only devices with a register or POS code, or of a USB serial or unknown type, get a
            // result line here.
            foreach (var b in cihazlar.Where(c => c.OkcKodu != null || c.PosKodu != null ||
                                                 c.Tur is CihazTuru.UsbSeri or CihazTuru.UsbBilinmeyen))
            {
                var ne = new List<string>();
                if (b.OkcKodu != null)
                {
                    var cihaz = OkcCihazlari.Bul(b.OkcKodu);
                    // An existing non-YOK register choice is left alone and only reported. The
                    // detected device and its port are filled in only when nothing or YOK is
                    // selected.
                    if (okc.SelectedItem is IOkcCihazi { Kod: not "YOK" } ) ne.Add("yazarkasa: " + cihaz.Ad + " (ayarda başka cihaz seçili, değiştirilmedi)");
                    else
                    { okc.SelectedItem = cihaz; if (b.Port != null) okcBaglanti.Text = b.Port;
                      // Hazir false adds a note that this brand needs an extra kit.
                      ne.Add("yazarkasa olarak seçildi (" + cihaz.Ad + ")" + (cihaz.Hazir ? "" : " — bu marka için üretici kiti gerekli, açıklamaya bakın")); }
                }
                if (b.PosKodu != null)
                {
                    var cihaz = PosTerminalleri.Bul(b.PosKodu);
                    // The same rule applies to POS terminals: a non-YOK selection is kept.
                    if (pos.SelectedItem is IPosTerminali { Kod: not "YOK" }) ne.Add("banka POS'u: " + cihaz.Ad + " (ayarda başka terminal seçili, değiştirilmedi)");
                    else
                    { pos.SelectedItem = cihaz; if (b.Port != null) posBaglanti.Text = b.Port;
                      ne.Add("banka POS'u olarak seçildi (" + cihaz.Ad + ")"); }
                }
                // A listed device with neither code is still reported as recognised but
                // unsupported.
                if (ne.Count == 0) ne.Add("tanındı, bu marka için programda hazır bağlantı yok");
                satirlar.Add("• " + b.Ozet + ": " + string.Join("; ", ne));
            }

            // Beyond the reserved ports, the ports of USB serial, unknown USB and Bluetooth
            // devices are excluded, so the scale scan probes only the remaining serial ports.
            var ayrilmis = AyrilmisPortlar();
            foreach (var pt in cihazlar.Where(c => c.Port != null && (c.Tur is CihazTuru.UsbSeri or CihazTuru.UsbBilinmeyen or CihazTuru.Bluetooth)))
                ayrilmis.Add(pt.Port!);
            var portlar = HamYazici.SeriPortlar().Where(p => !ayrilmis.Contains(p)).ToList();
            // With no ports left, the scan is skipped and an empty list is used.
            var teraziler = portlar.Count > 0 ? await TeraziAra(portlar) : [];
            if (teraziler.Count > 0)
            {
                // The first scale found is applied and marked as selected in the report.
                CanliUygula(teraziler[0]);
                foreach (var t in teraziler) satirlar.Add("• Terazi bulundu — " + t.Aciklama +
                                                          (t == teraziler[0] ? " → seçildi" : ""));
            }
            else CanliBilgiYaz();

            // Portu olan ama tanınmayan ve terazi çıkmayan cihazlar: neden sonuç vermediği yazılır.
            foreach (var c in cihazlar.Where(c => c.Port != null && c.OkcKodu == null &&
                                                  c.PosKodu == null && teraziler.All(t => t.Port != c.Port)))
            {
                // A reason is given for each device with a port that was not identified as a
                // register, POS or scale: Bluetooth, reserved, or no protocol answered.
                var neden = c.Tur == CihazTuru.Bluetooth ? "Bluetooth portu, denenmedi"
                            : ayrilmis.Contains(c.Port) ? "fiş yazıcısına / başka cihaza ayrılmış, denenmedi"
                            : "terazi protokollerine yanıt vermedi";
                satirlar.Add("• " + c.Ozet + ": " + neden);
            }

            // The status line records the time of day and the device and scale counts.
            tanimaDurum.Text = $"Son tarama: {DateTime.Now:HH:mm} — {cihazlar.Count} cihaz, {teraziler.Count} terazi";
            if (satirlar.Count == 0)
                Mesaj.Uyari("Bilgisayara bağlı yazarkasa, POS ya da terazi bulunamadı.\n\nAğ (Ethernet) üzerinden çalışan yazarkasalar (ör. Inpos M530) USB'de görünmez; onları listeden elle seçin.",
                    "Cihaz tanıma");
            else
                Mesaj.Bilgi(string.Join("\n", satirlar) +
                    "\n\nAyarları kontrol edip Kaydet'e basın. Ağ (Ethernet) üzerinden çalışan yazarkasalar (ör. Inpos M530) bu taramada görünmez; listeden elle seçilir.",
                    "Cihaz tanıma");
        }, tanimaDugme);
    }

    async void TeraziAktar_Click(object sender, RoutedEventArgs e)
    {
        // Vazgeç is added as the last choice, so its index equals Bicimler.Count and the bounds
        // check rejects it, along with a negative result.
        var sec = Mesaj.Secenek("Teraziye aktarım", "Dosya biçimini seçin", TeraziAktarici.Bicimler.Select(g => g.Ad).Append("Vazgeç").ToArray());
        if (sec < 0 || sec >= TeraziAktarici.Bicimler.Count) return;
        var bicim = TeraziAktarici.Bicimler[sec];
        // Fetches all products with an empty filter. A null result from Guvenli.Getir ends the
        // export.
        var urunler = await Guvenli.Getir(() => Api.Urun.Ara(new UrunFiltre()));
        if (urunler == null) return;
        var d = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "terazi-plu." + bicim.Uzanti,
            Filter = bicim.Ad + "|*." + bicim.Uzanti,
        };
        if (d.ShowDialog() != true) return;
        // Writes the generated file as UTF-8 to the chosen path.
        File.WriteAllText(d.FileName, TeraziAktarici.Olustur(urunler, bicim.Kod),
            System.Text.Encoding.UTF8);
        // The reported count includes only weighed products that have a scale code, from the same
        // list passed to Olustur.
        Mesaj.Basari($"{urunler.Count(u => u.Tartili && u.TeraziKodu.HasValue)} tartılı ürün aktarıldı.\n{d.FileName}",
            "İşlem tamamlandı");
    }

    void Baglanti_Click(object sender, RoutedEventArgs e)
    {
        // The new connection is noted for the next start only when the setup window returns true.
        if (new KurulumPenceresi(true).ShowDialog() == true)
            Mesaj.Bilgi("Yeni bağlantı, programı yeniden açtığınızda kullanılacak.");
    }

    async void KasaAd_Click(object sender, RoutedEventArgs e)
    {
        // Requires a till to be selected in the list.
        if (kasalar.SelectedItem is not KasaBilgi secili) return;
        var ad = Girdi.Yazi("Kasa adı", "Ad", secili.Ad);
        // A cancelled or blank name leaves the till unchanged.
        if (string.IsNullOrWhiteSpace(ad)) return;
        secili.Ad = ad;
        await Guvenli.Calistir(async () =>
        {
            // After saving, the list is reloaded from the server so it shows stored values.
            await Api.Kasa.KasaKaydet(secili);
            kasalar.ItemsSource = await Api.Kasa.Kasalar();
        });
    }

    async void KasaAktif_Click(object sender, RoutedEventArgs e)
    {
        if (kasalar.SelectedItem is not KasaBilgi secili) return;
        // The till in use cannot be deactivated. For any other till, the flag is toggled and
        // saved.
        if (secili.Id == Durum.Kasa.Id) { Mesaj.Uyari("Kullandığınız kasa pasif yapılamaz.", "Dikkat"); return; }
        secili.Aktif = !secili.Aktif;
        await Guvenli.Calistir(async () =>
        {
            await Api.Kasa.KasaKaydet(secili);
            kasalar.ItemsSource = await Api.Kasa.Kasalar();
        });
    }

    /// <summary>
    /// Only adds a Loaded handler, so the license tab is selected when the page loads. It must be
    /// called before loading.
    /// </summary>
    public void LisansSekmesiniAc()
        => Loaded += (_, _) => sekmeLisans.IsSelected = true;

    /// <summary>
    /// Stores the license in Durum.Lisans, then picks the title, icon and the resource keys for
    /// icon and card brushes by license type. Any type not listed gets the expired-trial look.
    /// </summary>
    void LisansGoster(LisansDurum l)
    {
        Durum.Lisans = l;
        makineKodu.Text = l.MakineKodu;
        lisansMesaj.Text = l.Mesaj;
        var (baslik, ikon, renk, zemin) = l.Tur switch
        {
            LisansTuru.Lisansli => ("Lisanslı sürüm — " + l.Musteri, PackIconKind.ShieldCheck, "Basari", "BasariAcik"),
            LisansTuru.Demo     => ($"Deneme sürümü — {l.KalanGun} gün kaldı", PackIconKind.TimerSand, "Uyari", "UyariAcik"),
            LisansTuru.SuresiDoldu => ("Lisans süresi doldu", PackIconKind.ShieldAlert, "Tehlike", "TehlikeAcik"),
            _                   => ("Deneme süresi doldu", PackIconKind.TimerSandComplete, "Tehlike", "TehlikeAcik"),
        };
        // A trial ends 15 days after the install date. For example, an install on the 1st shows
        // the 16th.
        if (l.Tur == LisansTuru.Demo)
            lisansMesaj.Text = $"Deneme süresi {l.KurulumTarihi.AddDays(15):dd.MM.yyyy} tarihinde biter. " +
                               "Süre bitince satış kapanır; kayıtlarınız ve raporlarınız silinmez.";
        // A null end date shows süresiz, a till limit of 0 or less shows sınırsız, a branch limit
        // of 0 shows sınırsız, and a null branch limit shows 2.
        if (l.Tur == LisansTuru.Lisansli)
            lisansMesaj.Text = $"Bitiş: {l.Bitis?.ToString("dd.MM.yyyy") ?? "süresiz"}   •   " +
                               $"Kasa sayısı: {(l.KasaSiniri <= 0 ? "sınırsız" : l.KasaSiniri.ToString())}   •   " +
                               $"Şube: {(l.SubeSiniri is 0 ? "sınırsız" : l.SubeSiniri?.ToString() ?? "2")}   •   " +
                               $"Anahtar no: {l.AnahtarNo}   •   Makine kodu: {l.MakineKodu}";
        lisansBaslik.Text = baslik;
        lisansIkon.Kind = ikon;
        // Colours are looked up by resource key, so the keys chosen above must exist in the
        // resources.
        lisansIkon.Foreground = (System.Windows.Media.Brush)FindResource(renk);
        lisansKart.Background = (System.Windows.Media.Brush)FindResource(zemin);
        etkinlestirDugme.IsEnabled = GenelYetki;
        // Anahtar yapıştırma alanı yalnızca lisanssızken ya da "Yeni anahtar"a basılınca.
        var lisansli = l.Tur == LisansTuru.Lisansli;
        // The key entry card is hidden while licensed. Users with the permission can reopen it
        // with the new-key button.
        etkinlestirmeKart.Visibility = lisansli ? Visibility.Collapsed : Visibility.Visible;
        yeniAnahtarDugme.Visibility = lisansli && GenelYetki ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the key entry card and focuses the key box.
    /// </summary>
    void YeniAnahtar_Click(object sender, RoutedEventArgs e)
    {
        yeniAnahtarDugme.Visibility = Visibility.Collapsed;
        etkinlestirmeKart.Visibility = Visibility.Visible;
        lisansAnahtari.Focus();
    }

    void MakineKopyala_Click(object sender, RoutedEventArgs e)
    {
        // Copies the machine code shown on the page.
        Clipboard.SetText(makineKodu.Text);
        Bildirim.Basari("Makine kodu kopyalandı");
    }

    async void Etkinlestir_Click(object sender, RoutedEventArgs e)
    {
        // A blank key is rejected before any server call.
        if (string.IsNullOrWhiteSpace(lisansAnahtari.Text))
        { Mesaj.Uyari("Lisans anahtarını yapıştırın."); return; }
        await Guvenli.Calistir(async () =>
        {
            // On success, the new state is shown, the key box is cleared, and the main window's
            // license indicator is refreshed when this page sits in AnaPencere.
            var sonuc = await Api.Lisans.Etkinlestir(lisansAnahtari.Text);
            LisansGoster(sonuc);
            lisansAnahtari.Clear();
            Mesaj.Basari(sonuc.Mesaj, "Lisans etkinleştirildi");
            (Window.GetWindow(this) as IxriRa.Kasa.Pencereler.AnaPencere)?.LisansGostergesiniGuncelle();
        }, etkinlestirDugme);
    }

    void KlasorAc_Click(object sender, RoutedEventArgs e)
    {
        // Opens the data folder through explorer.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", YerelAyarlar.VeriKlasoru) { UseShellExecute = true });
    }

    void IletisimAc_Click(object sender, RoutedEventArgs e)
    {
        // The target to open is taken from the clicked element's Tag, and failures are shown as a
        // warning.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                (string)((FrameworkElement)sender).Tag) { UseShellExecute = true }); }
        catch (Exception ex) { Mesaj.Uyari("Bağlantı açılamadı: " + ex.Message); }
    }
}
