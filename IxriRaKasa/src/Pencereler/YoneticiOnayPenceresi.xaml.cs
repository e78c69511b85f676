/*
 * Gets manager approval in one of two ways. The first is a typed user name and password checked by
 * Oturum.YoneticiOnayi. The second is a request sent through Canli to a phone, which a
 * DispatcherTimer then polls every two seconds until it reports a final state. Either success
 * calls Tamam. Closing the window stops polling and cancels any request that is still pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxriRa.Kasa.Altyapi;
using static IxriRa.Kasa.Altyapi.Api;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Yetkili bir işlem için yönetici kullanıcı adı + şifresi (ya da patronun telefonundan
/// gelen anlık onay) isteyen küçük pencere.
/// </summary>
public partial class YoneticiOnayPenceresi
{
    private readonly Yetki _yetki;
    private readonly string _islem;
    private readonly string? _detay;
    private readonly decimal? _tutar;
    /// <summary>
    /// The five-minute deadline in _bitis only drives the countdown text; polling continues until
    /// the server returns a final state.
    /// </summary>
    private readonly DispatcherTimer _zaman = new() { Interval = TimeSpan.FromSeconds(2) };
    private string? _onayId;
    private DateTime _bitis;
    /// <summary>
    /// Prevents overlapping polls when a status call takes longer than the two-second tick.
    /// </summary>
    private bool _denetleniyor;

    public YoneticiOnayPenceresi(Yetki yetki, string islem, string? detay = null, decimal? tutar = null)
    {
        InitializeComponent();
        _yetki = yetki;
        _islem = islem;
        _detay = detay;
        _tutar = tutar;
        aciklama.Text = $"\"{islem}\" işlemi için \"{SabitMetinler.Ad(yetki)}\" yetkisi gerekiyor. " +
                        $"Yetkili bir kullanıcının bilgilerini girin.";

        // Çevrimdışıyken telefon kutusu gereksiz — gizlensin.
        if (Cevrimdisi.Acik) telefonKutu.Visibility = Visibility.Collapsed;

        _zaman.Tick += async (_, _) => await Denetle();
        Loaded += (_, _) => kullanici.Focus();
        // _onayId is cleared once a request ends, so only a still-pending request is cancelled
        // here.
        Closed += (_, _) =>
        {
            _zaman.Stop();
            if (_onayId is { } id) Canli.OnayIptal(id);
        };
    }

    // — Klasik: kullanıcı adı + şifre —
    private async void Onayla_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the check runs so repeated clicks cannot send it twice; finally
        // re-enables it on every path.
        onayDugme.IsEnabled = false;
        try
        {
            if (await Oturum.YoneticiOnayi(kullanici.Text.Trim(), sifre.Password, _yetki))
            {
                Tamam();
                return;
            }
            hata.Text = "Bilgiler hatalı ya da bu kullanıcının yetkisi yok.";
            hata.Visibility = Visibility.Visible;
            // A failed attempt clears only the password; the user name stays.
            sifre.Clear();
            Ses.HataSesi();
        }
        catch (Exception ex) { Mesaj.Hata(ex); }
        finally { onayDugme.IsEnabled = true; }
    }

    // — Telefondan anlık onay —
    private async void Telefon_Click(object sender, RoutedEventArgs e)
    {
        // Stays disabled while a request is pending; it is enabled again only when the request
        // call fails or Bitti runs.
        telefonDugme.IsEnabled = false;
        try { _onayId = await Canli.OnayIste(_yetki, _islem, _detay, _tutar); }
        catch (Exception ex)
        {
            telefonDugme.IsEnabled = true;
            Mesaj.Hata(ex);
            return;
        }
        _bitis = DateTime.Now.AddMinutes(5);
        DurumYaz("Patronun telefonuna gönderildi. Onay bekleniyor… (5:00)", false);
        _zaman.Start();
    }

    private async Task Denetle()
    {
        if (_denetleniyor || _onayId is null) return;
        _denetleniyor = true;
        try
        {
            var d = await Canli.OnayDurum(_onayId);
            switch (d.Durum)
            {
                case "onaylandi":
                    _zaman.Stop();
                    // Cleared before Tamam so the Closed handler does not cancel an approval that
                    // has already arrived.
                    _onayId = null;
                    Bildirim.Basari($"{d.Onaylayan} telefondan onayladı");
                    Tamam();
                    break;
                case "reddedildi":
                    Bitti($"{d.Onaylayan} isteği reddetti.");
                    Ses.HataSesi();
                    break;
                case "zaman_asimi": case "iptal": case "hata":
                    Bitti(d.Mesaj ?? "Telefondan yanıt gelmedi.");
                    break;
                default:
                    // Remaining time for the label, clamped at zero and shown as m:ss; for
                    // example, 4:58 two seconds after sending.
                    var kalan = _bitis - DateTime.Now;
                    if (kalan < TimeSpan.Zero) kalan = TimeSpan.Zero;
                    DurumYaz($"Patronun telefonuna gönderildi. Onay bekleniyor… ({kalan:m\\:ss})" +
                             (d.Mesaj != null ? "\n" + d.Mesaj : ""), false);
                    break;
            }
        }
        catch (Exception ex) { Bitti(ex.Message); }
        finally { _denetleniyor = false; }
    }

    private void Bitti(string mesaj)
    {
        _zaman.Stop();
        _onayId = null;
        DurumYaz(mesaj, true);
        telefonDugme.IsEnabled = true;
    }

    private void DurumYaz(string metin, bool hataMi)
    {
        telefonDurum.Text = metin;
        telefonDurum.Visibility = Visibility.Visible;
        // A resource reference, so the text colour follows later changes to the Tehlike or
        // MetinIkincil resource.
        telefonDurum.SetResourceReference(TextBlock.ForegroundProperty,
            hataMi ? "Tehlike" : "MetinIkincil");
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat();
}
