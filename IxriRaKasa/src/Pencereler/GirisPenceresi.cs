/*
 * This window is the login screen. It loads the server's company name, an optional demo-licence
 * note and the user list, preselects the last user, and logs in with a password. On a side
 * register (YanKasa), a BaglantiHatasi during loading shows a waiting message and starts a
 * 5-second timer. Each tick retries the load, and every third tick first asks AgKesif to locate
 * the main register again. A successful load resets the attempt counter and restores the normal
 * connection line. A successful login stores the session and token in Durum, saves local settings,
 * refreshes settings and passes the credentials to Cevrimdisi before closing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using static IxriRa.Kasa.Altyapi.Api;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Girişte kullanıcı seçip şifreyle açılır. Yan kasada ana kasa bulunmazsa otomatik arar.</summary>
public partial class GirisPenceresi : SsPencere
{
    /// <summary>
    /// Counts retry ticks since the last successful load; Yukle resets it to 0 on success.
    /// </summary>
    private int _deneme;
    /// <summary>
    /// Used one shot at a time: the tick handler stops it first, and only another connection
    /// failure in Yukle restarts it, so retries never overlap.
    /// </summary>
    private readonly DispatcherTimer _yeniden = new() { Interval = TimeSpan.FromSeconds(5) };

    public GirisPenceresi()
    {
        InitializeComponent();
        Owner = null;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        surum.Text = "Sürüm " + Durum.Surum + "  •  © IxriRa";
        int saat = DateTime.Now.Hour;
        // The greeting is chosen by hour: below 6, below 12, below 18, otherwise evening. For
        // example, 17:59 gives hour 17 and therefore the third greeting.
        selam.Text = saat < 6 ? "İyi geceler" : saat < 12 ? "Günaydın" : saat < 18 ? "İyi günler" : "İyi akşamlar";

        // A main register keeps its database locally, so the connection settings button is hidden.
        if (Durum.Yerel.Mod == KasaModu.AnaKasa)
        {
            baglanti.Text = $"Ana kasa: {Durum.Yerel.KasaAdi}  •  Veritabanı bu bilgisayarda" +
                            (Durum.Yerel.AgPaylasimi ? "  •  Ağ paylaşımı açık" : "");
            baglantiAyar.Visibility = Visibility.Collapsed;
        }
        else
        {
            BaglantiYazisi();
        }

        _yeniden.Tick += async (_, _) =>
        {
            _yeniden.Stop();
            _deneme++;
            // Ticks 3, 6, 9 and so on re-run discovery before loading; the other ticks retry the
            // stored address.
            if (_deneme % 3 == 0) await AgKesif.AnaKasayiYenidenBul(Durum.Istemci); // eski IP farklı	ağda kalmış olabilir
            await Yukle();
        };
        // Stopping on close prevents a pending tick from calling Yukle on a closed window.
        Closed += (_, _) => _yeniden.Stop();

        Loaded += async (_, _) => await Yukle();
    }

    /// <summary>Giriş ekranındaki alt satır — bağlantı durumu.</summary>
    private void BaglantiYazisi(bool bekleniyor = false)
    {
        // This is the default line; the waiting and offline variants below overwrite it.
        baglanti.Text = $"Yan kasa: {Durum.Yerel.KasaAdi}  →  Ana kasa {Durum.Yerel.SunucuAdresi}:{Durum.Yerel.Port}";
        baglantiIkon.Kind = PackIconKind.Link;
        // The waiting text returns early, so it takes priority over the offline text.
        if (bekleniyor)
        {
            baglanti.Text = $"Yan kasa: {Durum.Yerel.KasaAdi}  •  Ana kasa bekleniyor ({Durum.Yerel.SunucuAdresi}:{Durum.Yerel.Port}). Ana kasa açılınca kullanıcılar kendiliğinden gelir; programı kapatmanıza gerek yok.";
            baglantiIkon.Kind = PackIconKind.Restart;
            return;
        }

        if (Cevrimdisi.Acik)
        {
            baglanti.Text = $"Yan kasa: {Durum.Yerel.KasaAdi}  •  ÇEVRİMDIŞI — ana kasaya ulaşılamıyor; satışlar bu kasada saklanır";
            baglantiIkon.Kind = PackIconKind.LinkOff;
        }
    }

    private async System.Threading.Tasks.Task Yukle()
    {
        try
        {
            SunucuBilgi bilgi = await Oturum.Bilgi();
            firma.Text = bilgi.FirmaAdi;
            // A failed licence lookup is swallowed, so the company name still shows and the user
            // list still loads.
            try
            {
                LisansDurum lisans = await Lisans.Durum();
                if (lisans.Demo)
                    firma.Text += "\n\n" + lisans.Mesaj;
            }
            catch
            {
            }

            var kullanicilar = await Oturum.GirisKullanicilari();
            this.kullanicilar.ItemsSource = kullanicilar;
            // Prefers the last user by case-insensitive name, otherwise the first user; with an
            // empty list, nothing is selected.
            GirisKullanicisi son = kullanicilar.FirstOrDefault(k =>
                                       string.Equals(k.KullaniciAdi, Durum.Yerel.SonKullanici,
                                           StringComparison.OrdinalIgnoreCase))
                                   ?? kullanicilar.FirstOrDefault();
            this.kullanicilar.SelectedItem = son;
            sifre.Focus();
            // After a recovery (_deneme > 0), the waiting text is replaced by the normal
            // connection line.
            if (_deneme > 0 && Durum.Yerel.Mod == KasaModu.YanKasa)
                BaglantiYazisi();
            _deneme = 0;
        }
        catch (BaglantiHatasi) when (Durum.Yerel.Mod == KasaModu.YanKasa)
        {
            // Only side registers enter the retry loop; on a main register a BaglantiHatasi falls
            // through to the generic handler below.
            BaglantiYazisi(bekleniyor: true);
            _yeniden.Start();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(ex);
        }
    }

    private void Kullanici_Secildi(object sender, SelectionChangedEventArgs e)
    {
        hata.Visibility = Visibility.Collapsed;
        sifre.Clear();
        sifre.Focus();
    }

    private async void Giris_Click(object sender, RoutedEventArgs e)
    {
        // The type pattern also rejects a null selection.
        if (kullanicilar.SelectedItem is not GirisKullanicisi k)
        {
            HataGoster("Kullanıcı seçin.");
            return;
        }

        // Disabled during the awaits so a second click cannot start another login; finally
        // re-enables it on every outcome.
        girisDugme.IsEnabled = false;
        try
        {
            OturumSonuc sonuc =
                await Oturum.Giris(k.KullaniciAdi, sifre.Password, Durum.Yerel.KasaKodu, Durum.Yerel.KasaAdi,
                    Environment.MachineName);
            Durum.Oturum = sonuc;
            // The token goes onto the shared client so later calls carry the session.
            Durum.Istemci.Token = sonuc.Token;
            Durum.Yerel.SonKullanici = k.KullaniciAdi;
            // Yan kasa, ana kasanın makine adını saklar
            if (Durum.Yerel.Mod == KasaModu.YanKasa && !string.IsNullOrEmpty(sonuc.Token) &&
                !string.IsNullOrEmpty(sonuc.Sunucu.MakineAdi))
                Durum.Yerel.AnaKasaMakineAdi = sonuc.Sunucu.MakineAdi;
            // Saved after SonKullanici and the machine name are set, so both are persisted.
            Durum.Yerel.Kaydet();
            await Durum.AyarlariYenile();
            // Receives the same password and session result after settings are refreshed, just
            // before the window closes.
            Cevrimdisi.GirisBasarili(k.KullaniciAdi, sifre.Password, sonuc);
            Tamam();
        }
        catch (IslemHatasi ex)
        {
            // Operation errors appear inline and the password is cleared for another attempt;
            // other exceptions go to Mesaj.Hata.
            HataGoster(ex.Message);
            sifre.Clear();
            sifre.Focus();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(ex);
        }
        finally
        {
            girisDugme.IsEnabled = true;
        }
    }

    private void HataGoster(string metin)
    {
        hata.Text = metin;
        hata.Visibility = Visibility.Visible;
        Ses.HataSesi();
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Kapat();

    private void BaglantiAyar_Click(object sender, RoutedEventArgs e)
    {
        var p = new KurulumPenceresi(true) { Owner = this };
        if (p.ShowDialog() == true)
        {
            // After the settings are saved: reconnect Cevrimdisi, cancel any pending retry, redraw
            // the line and reload without awaiting.
            Cevrimdisi.Baglan(Durum.Istemci);
            _yeniden.Stop();
            BaglantiYazisi();
            _ = Yukle();
        }
    }
}
