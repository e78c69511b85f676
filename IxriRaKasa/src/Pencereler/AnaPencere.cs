using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Ekran;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Sayfalar;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Ana pencere: üst çubukta açık sayfanın başlığı, lisans göstergesi ve üst çubuk kutucukları;
/// altında ana menü ya da menüden açılan sayfa. Kutucuk listesi <see cref="Kutucuklar"/>'da tek yerde durur.
/// </summary>
public sealed class AnaPencere : Window
{
    private readonly ContentControl _alan = new() { Focusable = false };
    private readonly PackIcon _ikon = new() { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBlock _baslik = new() { FontSize = 19, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _altBaslik = new() { FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly IkonButon _geri;
    private readonly IkonButon _lisans;
    private readonly List<KutucukTanimi> _kutucuklar;
    private readonly AnaMenuSayfasi _menu;
    private Sayfa? _sayfa;
    /// <summary>Set when the window closes for a user change rather than to end the program.</summary>
    private bool _kullaniciDegisiyor;
    /// <summary>Set once the exit backup has run, so the second close goes through.</summary>
    private bool _cikisHazir;

    public AnaPencere()
    {
        Title = "IxriRa Kasa — " + Durum.FirmaAdi;
        Width = 1280;
        Height = 800;
        MinWidth = 1000;
        MinHeight = 640;
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        SetResourceReference(FontFamilyProperty, "AnaFont");
        SetResourceReference(BackgroundProperty, "Zemin");

        _kutucuklar = Kutucuklar();
        // Deep links of the menu's alerts: each opens its tile's screen, then takes the page's own
        // step (the critical-stock filter, the accounts with a balance; the Lisans tile opens the
        // settings on their licence tab itself).
        _menu = new AnaMenuSayfasi(_kutucuklar, new AnaMenuEylemleri(
            KritikStok: () => { KutuAc("Ürünler"); (_sayfa as UrunlerSayfasi)?.KritikleriGoster(); },
            Guncelleme: () => _ = Guncelleyici.Denetle(true),
            Veresiye: () => { KutuAc("Müşteriler"); (_sayfa as CarilerSayfasi)?.BakiyelileriGoster(); },
            Lisans: () => KutuAc("Lisans"),
            Destek: () => KutuAc("Yardım ve Destek"),
            Yedek: () => KutuAc("Yedekleme")));

        _geri = new IkonButon { Metin = "Ana menü", Ikon = PackIconKind.ArrowLeft, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        _geri.SetResourceReference(StyleProperty, "BtnIkincil");
        _geri.Click += (_, _) => MenuyeDon();
        _lisans = new IkonButon { Ikon = PackIconKind.ShieldKey, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _lisans.SetResourceReference(StyleProperty, "BtnAcik");
        _lisans.Click += (_, _) => KutuAc("Lisans");

        var sag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        sag.Children.Add(_lisans);
        // Hidden tiles are not drawn in the menu; they sit here in the top bar.
        foreach (var t in _kutucuklar.Where(t => t.Gizli && Durum.Yetkili(t.Yetki)))
        {
            var b = new IkonButon { Metin = t.Baslik, Ikon = t.Ikon, Kisayol = t.Kisayol, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            b.SetResourceReference(StyleProperty, "BtnHayalet");
            b.Click += (_, _) => t.Eylem();
            sag.Children.Add(b);
        }
        _altBaslik.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
        _ikon.SetResourceReference(Control.ForegroundProperty, "Birincil");

        var ust = new DockPanel { Margin = new Thickness(20, 8, 16, 8) };
        DockPanel.SetDock(sag, Dock.Right);
        ust.Children.Add(sag);
        ust.Children.Add(_geri);
        ust.Children.Add(_ikon);
        ust.Children.Add(_baslik);
        ust.Children.Add(_altBaslik);
        var cubuk = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = ust };
        cubuk.SetResourceReference(Border.BackgroundProperty, "Yuzey");
        cubuk.SetResourceReference(Border.BorderBrushProperty, "Kenar");

        var kok = new DockPanel();
        DockPanel.SetDock(cubuk, Dock.Top);
        kok.Children.Add(cubuk);
        kok.Children.Add(_alan);
        Content = kok;

        SayfaGoster(_menu, _menu.Baslik, PackIconKind.Storefront);
        PreviewKeyDown += TusBasildi;
        Loaded += (_, _) =>
        {
            // The licence was read at login (Durum.AyarlariYenile).
            LisansGoster();
            // Background duties of a logged-in till, started once the main window stands.
            CanliBildirim.Baslat();
            if (Durum.Istemci is { } istemci) _ = AgKesif.KimlikSirriniGuncelle(istemci);
            Guncelleyici.Baslat();
            // The branch set-up chosen at first run (1: head office, 2: joining a chain) opens
            // the Şubeler screen after the first login, once.
            if (Durum.Yerel.SubeKurulumu is 1 or 2)
            {
                Durum.Yerel.SubeKurulumu = 0;
                Durum.Yerel.Kaydet();
                KutuAc("Şubeler");
            }
        };
    }

    /// <summary>
    /// Kutucuklar: grup, başlık, ikon, eylem, yetki. Başlıklar tekildir (menü düzeni başlıkla saklanır).
    /// Gruplar SATIŞ, STOK, CARİ, FİNANS, YARDIM ve SİSTEM; Gizli olanlar üst çubukta durur.
    /// A screen joins the menu with one line here: a window via <see cref="PencereAc{T}"/> or its
    /// dialog, a page via <see cref="SayfaKutusu"/>.
    /// </summary>
    private List<KutucukTanimi> Kutucuklar() =>
    [
        Kutu("SATIŞ", "SATIŞ", PackIconKind.CashRegister, PencereAc<SatisPenceresi>, Yetki.Satis, canliAnahtar: "satis"),
        SayfaKutusu("SATIŞ", "Kasa", PackIconKind.Cash, () => new KasaSayfasi(), Yetki.KasaIslemleri, canliAnahtar: "kasa"),
        SayfaKutusu("SATIŞ", "Fişler", PackIconKind.ReceiptTextOutline, () => new FislerSayfasi(), canliAnahtar: "fisler"),
        SayfaKutusu("SATIŞ", "Özet", PackIconKind.TimelineText, () => new HazirlaniyorSayfasi("Günün satış, kâr ve kasa özeti burada toplanacak; şimdilik bu rakamlar Raporlar ekranında."), Yetki.Raporlar, canliAnahtar: "ozet"),
        Kutu("SATIŞ", "Fiyat Gör", PackIconKind.BarcodeScan, () => new FiyatGorPenceresi { Owner = this }.ShowDialog()),
        SayfaKutusu("STOK", "Ürünler", PackIconKind.Package, () => new UrunlerSayfasi(), Yetki.Stoklar, canliAnahtar: "urunler"),
        SayfaKutusu("STOK", "Mal Kabul", PackIconKind.TruckOutline, () => new MalKabulSayfasi(), Yetki.UrunGirisi),
        SayfaKutusu("STOK", "Stok Sayım", PackIconKind.ClipboardList, () => new StokSayimSayfasi(), Yetki.StokSayim),
        SayfaKutusu("STOK", "Etiket ve Barkod", PackIconKind.Barcode, () => new EtiketSayfasi(), Yetki.UrunGirisi),
        Kutu("STOK", "Ürün kategorileri", PackIconKind.Shape, () => new KategorilerPenceresi(TanimTur.Grup) { Owner = this }.ShowDialog(), Yetki.UrunGirisi),
        SayfaKutusu("CARİ", "Müşteriler", PackIconKind.AccountBoxOutline, () => new CarilerSayfasi(CariTur.Musteri), Yetki.Musteriler, canliAnahtar: "musteriler"),
        SayfaKutusu("CARİ", "Tedarikçiler", PackIconKind.Truck, () => new CarilerSayfasi(CariTur.Tedarikci), Yetki.Tedarikciler, canliAnahtar: "tedarikciler"),
        SayfaKutusu("FİNANS", "Raporlar", PackIconKind.ChartLineVariant, () => new RaporlarSayfasi(), Yetki.Raporlar, canliAnahtar: "raporlar"),
        SayfaKutusu("FİNANS", "Gelir-Gider", PackIconKind.BankTransfer, () => new GelirGiderSayfasi(), Yetki.GelirGider),
        SayfaKutusu("FİNANS", "e-Fatura / e-Arşiv", PackIconKind.Invoice, () => new EBelgeSayfasi(), Yetki.EBelge),
        SayfaKutusu("YARDIM", "Yardım ve Destek", PackIconKind.Headset, () => new DestekSayfasi(), canliAnahtar: "destek"),
        SayfaKutusu("YARDIM", "Özellikler", PackIconKind.Sparkle, () => new OzelliklerSayfasi()),
        SayfaKutusu("SİSTEM", "Ayarlar", PackIconKind.CogOutline, () => new AyarlarSayfasi()),
        Kutu("SİSTEM", "Lisans", PackIconKind.ShieldKey, () => SayfaGoster(new AyarlarSayfasi(), "Lisans", PackIconKind.ShieldKey).LisansSekmesiniAc(), canliAnahtar: "lisans"),
        SayfaKutusu("SİSTEM", "Kullanıcılar", PackIconKind.AccountTie, () => new KullanicilarSayfasi(), Yetki.Kullanicilar),
        SayfaKutusu("SİSTEM", "Yedekleme", PackIconKind.DatabaseExport, () => new YedekSayfasi(), Yetki.Yedekleme),
        Kutu("SİSTEM", "Fiş Tasarla", PackIconKind.ReceiptText, () => _ = Guvenli.Calistir(FisTasarimPenceresi.Ac), Yetki.Ayarlar),
        Kutu("SİSTEM", "Müşteri Ekranı", PackIconKind.MonitorMultiple, () => { if (MusteriEkrani.Acik) MusteriEkrani.OneGetir(); else MusteriEkrani.Ac(true); }),
        Kutu("SİSTEM", "Müşteri Ekranı Tasarla", PackIconKind.MonitorEye, MusteriEkrani.Tasarla),
        SayfaKutusu("SİSTEM", "Şubeler", PackIconKind.OfficeBuilding, () => new SubelerSayfasi(), Yetki.Ayarlar),
        SayfaKutusu("SİSTEM", "Patron Telefonu", PackIconKind.Cellphone, () => new PatronSayfasi(), Yetki.Yonetici),
        Kutu("SİSTEM", "Kullanıcı Değiştir", PackIconKind.AccountOutline, KullaniciDegistir, gizli: true),
        Kutu("SİSTEM", "Programı Kapat", PackIconKind.Logout, Close, gizli: true),
    ];

    private static KutucukTanimi Kutu(string grup, string baslik, PackIconKind ikon, Action eylem, Yetki yetki = Yetki.Yok,
        string? canliAnahtar = null, bool gizli = false)
        => new(grup, baslik, ikon, AnaMenuSayfasi.GrupRengi(grup), eylem, yetki, CanliAnahtar: canliAnahtar!, Gizli: gizli);

    /// <summary>Bir sayfayı açan kutucuk: her tıklamada sayfa yeniden kurulur ve başlığını kutucuktan alır.</summary>
    private KutucukTanimi SayfaKutusu(string grup, string baslik, PackIconKind ikon, Func<Sayfa> sayfa, Yetki yetki = Yetki.Yok,
        string? canliAnahtar = null)
        => Kutu(grup, baslik, ikon, () => SayfaGoster(sayfa(), baslik, ikon), yetki, canliAnahtar);

    /// <summary>Başlığı verilen kutucuğun eylemini çalıştırır; kutucuk yoksa ya da kullanıcının yetkisi yoksa bir şey yapmaz.</summary>
    private void KutuAc(string baslik)
    {
        if (_kutucuklar.FirstOrDefault(k => k.Baslik == baslik) is { } k && Durum.Yetkili(k.Yetki)) k.Eylem();
    }

    /// <summary>Sayfayı pencerede gösterir; başlığı ve ikonu verilenlerdir, alt başlığı sayfanın kendisinden.</summary>
    private T SayfaGoster<T>(T sayfa, string baslik, PackIconKind ikon) where T : Sayfa
    {
        // The outgoing screen's last look is kept for support tickets (DestekEki).
        if (_sayfa is { } eski && IsLoaded) EkranHafizasi.Sakla(this, eski.Baslik);
        sayfa.Baslik = baslik;
        sayfa.Ikon = ikon;
        _sayfa = sayfa;
        _alan.Content = sayfa;
        _ikon.Kind = ikon;
        _baslik.Text = baslik;
        _altBaslik.Text = sayfa.AltBaslik;
        _geri.Visibility = ReferenceEquals(sayfa, _menu) ? Visibility.Collapsed : Visibility.Visible;
        return sayfa;
    }

    private void MenuyeDon() => SayfaGoster(_menu, _menu.Baslik, PackIconKind.Storefront);

    /// <summary>Pencere türünden açık olanı öne getirir, yoksa yenisini açar (satış ekranı gibi tek örnekli pencereler).</summary>
    private static void PencereAc<T>() where T : Window, new()
    {
        if (Application.Current.Windows.OfType<T>().FirstOrDefault() is { } acik)
        {
            if (acik.WindowState == WindowState.Minimized) acik.WindowState = WindowState.Normal;
            acik.Activate();
            return;
        }
        new T().Show();
    }

    /// <summary>Satış ekranını açar ya da öne getirir: SATIŞ kutucuğunun (canlı anahtar "satis") eylemi.</summary>
    public void SatisEkraniAc()
    {
        if (_kutucuklar.FirstOrDefault(k => k.CanliAnahtar == "satis") is { } k && Durum.Yetkili(k.Yetki)) k.Eylem();
    }

    /// <summary>Lisans durumunu sunucudan yeniden okur (<see cref="Durum.Lisans"/>) ve üst çubuktaki
    /// göstergeyi yeniler; anahtar etkinleştirildikten sonra Ayarlar sayfası çağırır.</summary>
    public void LisansGostergesiniGuncelle() => _ = LisansYenile();

    private async Task LisansYenile()
    {
        // A failed read keeps the last known state, as Durum.AyarlariYenile does.
        try { Durum.Lisans = await Api.Lisans.Durum(); }
        catch (Exception ex) { Gunluk.Yaz("Lisans durumu okunamadı: " + ex.Message); }
        LisansGoster();
    }

    private void LisansGoster()
    {
        var l = Durum.Lisans;
        (_lisans.Metin, var stil) = l.Tur switch
        {
            LisansTuru.Lisansli when l.Bitis is not null && l.KalanGun <= 30 => ($"Lisans · {l.KalanGun} gün", "BtnAcik"),
            LisansTuru.Lisansli => ("Lisanslı", "BtnHayalet"),
            LisansTuru.Demo => ($"Demo · {l.KalanGun} gün", "BtnAcik"),
            LisansTuru.Yok => ("Lisans", "BtnHayalet"),
            _ => (l.Iptal ? "Lisans iptal edildi" : l.Demo ? "Demo bitti" : "Süre doldu", "BtnTehlikeAcik"),
        };
        _lisans.SetResourceReference(StyleProperty, stil);
        _lisans.ToolTip = string.IsNullOrEmpty(l.Mesaj) ? null : l.Mesaj;
    }

    private void TusBasildi(object sender, KeyEventArgs e)
    {
        // The page gets the key first (Ctrl+F on the menu).
        if (_sayfa?.TusIsle(e) == true) e.Handled = true;
    }

    /// <summary>Diğer pencereleri kapatır; biri kapanmayı reddederse (satış sürerken) false.</summary>
    private bool DigerPencereleriKapat()
    {
        foreach (var p in Application.Current.Windows.OfType<Window>().Where(p => p != this).ToList())
            p.Close();
        return !Application.Current.Windows.OfType<Window>().Any(p => p != this && p.IsVisible);
    }

    /// <summary>Oturumu kapatır ve giriş ekranına döner (App.GirisDongusu); program açık kalır.</summary>
    private async void KullaniciDegistir()
    {
        if (!DigerPencereleriKapat()) return;
        try { await Api.Oturum.Cikis(); }
        catch (Exception ex) { Gunluk.Yaz(ex); }
        Durum.Oturum = null;
        _kullaniciDegisiyor = true;
        Close();
        App.GirisDongusu();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _kullaniciDegisiyor || _cikisHazir) return;
        if (!DigerPencereleriKapat()) { e.Cancel = true; return; }
        // Only the main till backs up on exit, and only with the setting on; otherwise the
        // window just closes and App.OnExit logs out.
        if (Durum.Sunucu is null || !Durum.Ayarlar.Yedek.CikistaYedek) return;
        e.Cancel = true;
        _cikisHazir = true;
        var alan = WindowState == WindowState.Maximized ? SystemParameters.WorkArea : new Rect(Left, Top, ActualWidth, ActualHeight);
        Hide();
        // The backup stops the server, so the session is closed first, as OnExit would.
        try { await Api.Oturum.Cikis(); }
        catch (Exception ex) { Gunluk.Yaz(ex); }
        Durum.Oturum = null;
        var bildirim = new CikisBildirimi(alan);
        bildirim.Yedekleniyor();
        try
        {
            if (await App.CikisYedegi() is { } yedek) await bildirim.Tamamlandi(yedek);
            else bildirim.Close();
        }
        catch (Exception ex)
        {
            Gunluk.Yaz(ex);
            await bildirim.Basarisiz(ex.Message);
        }
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The program runs until it is shut down explicitly; only a user change keeps it open.
        if (!_kullaniciDegisiyor) Application.Current.Shutdown();
    }
}
