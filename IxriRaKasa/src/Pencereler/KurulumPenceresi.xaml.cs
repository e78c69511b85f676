/*
 * Runs a three-step setup wizard that either makes this computer the main register or connects it
 * to one over the network. `_adim` (1, 2 or 3) is the only step state, and `AdimGoster` redraws
 * panels, buttons and progress dots from it plus the selected mode. `Ileri_Click` moves from step
 * 1 to 2 directly. From step 2 it calls `AnaKasaKur` or `YanKasaBaglan`, and each of these writes
 * `Durum.Yerel`, saves it and moves to step 3 only on success. In connection-only mode the wizard
 * opens at step 2 with the current connection settings filled in.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

public partial class KurulumPenceresi : SsPencere
{
    /// <summary>
    /// When true, the mode choice is skipped, the back button stays hidden and a successful
    /// connection closes the window instead of showing step 3.
    /// </summary>
    readonly bool _yalnizcaBaglanti;
    int _adim = 1;

    public KurulumPenceresi(bool yalnizcaBaglanti = false)
    {
        InitializeComponent();
        Owner = null;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _yalnizcaBaglanti = yalnizcaBaglanti;

        agPaylasimi.Checked += (_, _) => AgBilgiGuncelle();
        agPaylasimi.Unchecked += (_, _) => AgBilgiGuncelle();

        // Connection-only mode forces the secondary-register panel and prefills it from the saved
        // settings, so the user edits rather than retypes them.
        if (yalnizcaBaglanti)
        {
            Title = "Ana kasa bağlantı ayarları";
            modYan.IsChecked = true;
            sunucuAdres.Text = Durum.Yerel.SunucuAdresi;
            sunucuPort.Text = Durum.Yerel.Port.ToString();
            agAnahtari.Text = Durum.Yerel.AgAnahtari;
            kasaAdiYan.Text = Durum.Yerel.KasaAdi;
            _adim = 2;
        }

        AdimGoster();
    }

    void AgBilgiGuncelle()
    {
        // The text is rebuilt on every toggle so it always shows the current local addresses and
        // pairing key.
        agBilgi.Visibility = agPaylasimi.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var adresler = string.Join(", ", AgKesif.YerelAdresler());
        agBilgi.Text = $"Bu bilgisayarın adresi: {adresler}   •   Eşleştirme anahtarı: {Durum.Yerel.AgAnahtari}\n(Windows güvenlik duvarı izin isterse \"İzin ver\" seçin.)";
    }

    void AdimGoster()
    {
        var anaMod = modAna.IsChecked == true;

        // Step 2 has two panels and exactly one is visible, chosen by the main-mode radio button.
        adim1.Visibility = _adim == 1 ? Visibility.Visible : Visibility.Collapsed;
        adim2Ana.Visibility = _adim == 2 && anaMod ? Visibility.Visible : Visibility.Collapsed;
        adim2Yan.Visibility = _adim == 2 && !anaMod ? Visibility.Visible : Visibility.Collapsed;
        adim3.Visibility = _adim == 3 ? Visibility.Visible : Visibility.Collapsed;

        // Back is offered only on step 2 outside connection-only mode, and `Geri_Click` always
        // returns to step 1.
        geriDugme.Visibility = _adim == 2 && !_yalnizcaBaglanti ? Visibility.Visible : Visibility.Collapsed;
        ileriDugme.Metin = _adim switch { 1 => "Devam", 2 => anaMod ? "Kurulumu tamamla" : "Bağlan ve tamamla", _ => "Programı başlat" };
        ileriDugme.Ikon = _adim == 3 ? PackIconKind.Rocket : PackIconKind.ArrowRight;

        var birincil = (System.Windows.Media.Brush)FindResource("Birincil");
        var sonrasi = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x41, 0x55));
        // Dots up to the current step use the primary brush and later ones the fixed grey brush.
        // At step 2, dots 1 and 2 are primary and dot 3 is grey, and dot 3 turns to the success
        // brush only at step 3.
        adim1Nokta.Background = _adim >= 1 ? birincil : sonrasi;
        adim2Nokta.Background = _adim >= 2 ? birincil : sonrasi;
        adim3Nokta.Background = _adim >= 3 ? (System.Windows.Media.Brush)FindResource("Basari") : sonrasi;

        if (_adim == 2 && anaMod) firmaAdi.Focus();
        if (_adim == 2 && !anaMod) sunucuAdres.Focus();
    }

    void Geri_Click(object sender, RoutedEventArgs e) { _adim = 1; AdimGoster(); }

    async void Ileri_Click(object sender, RoutedEventArgs e)
    {
        if (_adim == 1) { _adim = 2; AdimGoster(); return; }
        if (_adim == 3) { Tamam(); return; }

        // Step 2 does not advance here. The called method sets `_adim` to 3 itself, and only after
        // validation and saving succeed.
        if (modAna.IsChecked == true)
            await AnaKasaKur();
        else
            await YanKasaBaglan();
    }

    async Task AnaKasaKur()
    {
        // Validation stops at the first failing field and focuses it. No settings are written
        // until all three checks pass.
        if (string.IsNullOrWhiteSpace(firmaAdi.Text))
        {
            Mesaj.Uyari("İşletme adını yazın.", "Dikkat");
            firmaAdi.Focus();
            return;
        }
        if (sifre1.Password.Length < 4)
        {
            Mesaj.Uyari("Şifre en az 4 karakter olmalı.", "Dikkat");
            sifre1.Focus();
            return;
        }
        if (sifre1.Password != sifre2.Password)
        {
            Mesaj.Uyari("Şifreler aynı değil.", "Dikkat");
            sifre2.Focus();
            return;
        }

        await Guvenli.Calistir(async () =>
        {
            // The mode and related local settings are set before the server start call and the
            // session query that follows it.
            Durum.Yerel.Mod = KasaModu.AnaKasa;
            Durum.Yerel.KasaAdi = string.IsNullOrWhiteSpace(kasaAdiAna.Text) ? "Ana Kasa" : kasaAdiAna.Text.Trim();
            Durum.Yerel.AgPaylasimi = agPaylasimi.IsChecked == true;
            Durum.Yerel.SonKullanici = string.IsNullOrWhiteSpace(yoneticiKullanici.Text) ? "admin" : yoneticiKullanici.Text.Trim();
            await App.SunucuyuBaslat();

            var bilgi = await Api.Oturum.Bilgi();
            // If the database already exists, `Kur` is skipped, so the firm name, administrator
            // and password entered here are not applied to it.
            if (bilgi.KurulumGerekli)
            {
                await Api.Oturum.Kur(new()
                {
                    FirmaAdi = firmaAdi.Text.Trim(),
                    YoneticiAdSoyad = yoneticiAd.Text.Trim(),
                    YoneticiKullaniciAdi = Durum.Yerel.SonKullanici,
                    YoneticiSifre = sifre1.Password,
                    OrnekVeri = ornekVeri.IsChecked == true
                });
            }
            else
            {
                Mesaj.Bilgi("Bu bilgisayarda daha önce oluşturulmuş bir veritabanı bulundu; mevcut kayıtlarla devam edilecek.", "Bilgi");
            }

            // Clamp keeps the stored value in 0..2. An unselected list (index -1) is saved as 0,
            // which adds no branch hint to the final message.
            Durum.Yerel.SubeKurulumu = Math.Clamp(subeYapisi.SelectedIndex, 0, 2);
            Durum.Yerel.Kuruldu = true;
            Durum.Yerel.Kaydet();

            // The summary includes the pairing key only when network sharing is on, followed by
            // branch instructions that depend on the stored option.
            sonMesaj.Text = firmaAdi.Text.Trim() + " için kurulum hazır. Kullanıcı adı: " + Durum.Yerel.SonKullanici
                + (Durum.Yerel.AgPaylasimi ? "\n\nYan kasalar için eşleştirme anahtarı: " + Durum.Yerel.AgAnahtari : "")
                + Durum.Yerel.SubeKurulumu switch
                {
                    1 => "\n\nGiriş yapınca Şubeler ekranı açılır: \"Zinciri kur\" ile genel merkezi kurun, sonra her şube için katılım kodu üretin.",
                    2 => "\n\nGiriş yapınca Şubeler ekranı açılır: genel merkezden aldığınız katılım koduyla bu mağazayı zincire bağlayın.",
                    _ => ""
                };
            _adim = 3;
            AdimGoster();
        }, ileriDugme);
    }

    /// <summary>
    /// `sessiz` only suppresses the empty-address warning. Connection results always go to
    /// `testSonuc`.
    /// </summary>
    async Task<bool> BaglantiDene(bool sessiz)
    {
        var adres = sunucuAdres.Text.Trim();
        if (string.IsNullOrEmpty(adres))
        {
            if (!sessiz) Mesaj.Uyari("Ana kasa adresini yazın veya \"Ağda ara\" ile bulun.", "Dikkat");
            return false;
        }
        // A non-numeric port falls back to 5899. `YanKasaBaglan` uses the same fallback, so the
        // tested and the saved port match.
        if (!int.TryParse(sunucuPort.Text, out var port)) port = 5899;

        testSonuc.Text = "Bağlanılıyor...";
        testSonuc.Foreground = (System.Windows.Media.Brush)FindResource("MetinIkincil");

        // The test client is separate from `Durum.Istemci` and is disposed when this method
        // returns.
        using var istemci = new RpcIstemci($"http://{adres}:{port}", agAnahtari.Text.Trim());
        try
        {
            var bilgi = await istemci.Servis<Core.Servisler.IOturumServisi>().Bilgi();
            // Only `OturumHatasi` from the protected call is ignored. Any other exception reaches
            // the catch below and fails the test.
            if (bilgi.KurulumGerekli) throw new IslemHatasi("Ana kasada kurulum henüz tamamlanmamış.");

            // Anahtar doğru mu kontrol et (korumalı bir çağrı üzerinden)
            try { await istemci.Servis<Core.Servisler.IKullaniciServisi>().Basit(); } catch (OturumHatasi) { }

            testSonuc.Text = $"✓ Bağlantı başarılı: {bilgi.FirmaAdi} ({bilgi.MakineAdi}, sürüm {bilgi.Surum})";
            testSonuc.Foreground = (System.Windows.Media.Brush)FindResource("Basari");
            return true;
        }
        catch (Exception ex)
        {
            // Only the first line of the error message is shown, so it fits the one-line result
            // label.
            testSonuc.Text = "✗ " + ex.Message.Split('\n')[0];
            testSonuc.Foreground = (System.Windows.Media.Brush)FindResource("Tehlike");
            return false;
        }
    }

    async void Test_Click(object sender, RoutedEventArgs e) => await BaglantiDene(false);

    async Task YanKasaBaglan()
    {
        // A failed test returns before anything is written, so the saved settings stay unchanged.
        if (!await BaglantiDene(false)) return;

        Durum.Yerel.Mod = KasaModu.YanKasa;
        Durum.Yerel.SunucuAdresi = sunucuAdres.Text.Trim();
        Durum.Yerel.AnaKasaMakineAdi = null;
        Durum.Yerel.Port = int.TryParse(sunucuPort.Text, out var port) ? port : 5899;
        Durum.Yerel.AgAnahtari = agAnahtari.Text.Trim();
        Durum.Yerel.KasaAdi = string.IsNullOrWhiteSpace(kasaAdiYan.Text) ? "Kasa 2" : kasaAdiYan.Text.Trim();
        Durum.Yerel.Kuruldu = true;
        Durum.Yerel.Kaydet();
        // The shared client is disposed and rebuilt so that later calls use the new address, port
        // and key.
        Durum.Istemci?.Dispose();
        Durum.Istemci = new RpcIstemci(Durum.Yerel.SunucuUrl, Durum.Yerel.AgAnahtari) { KasaKodu = Durum.Yerel.KasaKodu, Surum = Durum.Surum };

        if (_yalnizcaBaglanti)
        {
            Tamam();
            return;
        }

        sonMesaj.Text = "Bu bilgisayar \"" + Durum.Yerel.KasaAdi + "\" olarak ana kasaya bağlanacak. Giriş ekranında ana kasadaki kullanıcı hesaplarınızı kullanın.";
        _adim = 3;
        AdimGoster();
    }

    /// <summary>
    /// The finally block restores the button label and enables it again even if the search throws.
    /// </summary>
    async void Ara_Click(object sender, RoutedEventArgs e)
    {
        araDugme.IsEnabled = false;
        araDugme.Metin = "Aranıyor...";
        try
        {
            var bulunan = await AgKesif.Ara(TimeSpan.FromSeconds(2));
            bulunanlar.ItemsSource = bulunan;
            bulunanlar.Visibility = Visibility.Visible;
            if (bulunan.Count == 0)
            {
                Mesaj.Uyari("Ağda ana kasa bulunamadı.\n\nAna kasada \"Ağdaki diğer kasalar bağlanabilsin\" ayarının açık olduğunu ve güvenlik duvarının izin verdiğini kontrol edin. Adresi elle de yazabilirsiniz.", "Dikkat");
            }
            else if (bulunan.Count == 1)
            {
                // A single result is selected automatically, so its address and port are filled in
                // just as a click would fill them.
                bulunanlar.SelectedIndex = 0;
            }
        }
        finally
        {
            araDugme.IsEnabled = true;
            araDugme.Metin = "Ağda ara";
        }
    }

    void Bulunan_Secildi(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes that leave no `KesifYaniti` selected, such as a cleared selection, are
        // ignored.
        if (bulunanlar.SelectedItem is not KesifYaniti seciliSunucu) return;
        sunucuAdres.Text = seciliSunucu.Adres;
        sunucuPort.Text = seciliSunucu.Port.ToString();
        agAnahtari.Focus();
    }
}
