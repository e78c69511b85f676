/*
 * A user management page where a grid lists users and a side form edits the selected user, or a
 * new one when none is selected. Selecting a row calls Goster, which copies the user into the form
 * and remembers it in _secili. Yeni clears both. Permissions are shown as one checkbox per single
 * flag and are OR'ed back into one value on save. Saving and deleting both call the API, reload
 * the list and reset the form to a blank new user.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Kullanıcılar: yönetici kullanıcı bilgisi, yetkileri ve iş tanımları.</summary>
public sealed class KullanicilarSayfasi : TabloSayfasi
{
    private readonly TextBox _ad, _kullanici, _telefon, _not;
    private readonly PasswordBox _sifre;
    private readonly CheckBox _aktif;
    /// <summary>
    /// Maps each single permission flag from SabitMetinler.TekliYetkiler to its checkbox. It is
    /// read both to display a combined permission value and to rebuild that value on save.
    /// </summary>
    private readonly Dictionary<Yetki, CheckBox> _yetkiler = [];
    private readonly ComboBox _renk;

    /// <summary>
    /// The user being edited. Null means the next save sends Id 0 for a new user.
    /// </summary>
    private Kullanici? _secili;

    public KullanicilarSayfasi()
    {
        _ad = new TextBox();
        _kullanici = new TextBox();
        _telefon = new TextBox();
        _not = new TextBox();
        _sifre = new PasswordBox();
        _aktif = new CheckBox { Content = "Aktif (giriş yapabilir)" };
        _renk = new ComboBox();

        AltBaslik = "Kasiyerler, yöneticiler ve yetkileri";
        Dugme("Yeni kullanıcı", PackIconKind.AccountPlus, () => { Yeni(); return Task.CompletedTask; });
        Dugme("Sil", PackIconKind.AccountRemove, Sil, "BtnTehlikeAcik");
        // The log button is added only when the current user holds the Yonetici permission.
        if (Durum.Yetkili(Yetki.Yonetici))
            Dugme("İşlem günlüğü", PackIconKind.History,
                async () => { new IslemGunluguPenceresi().ShowDialog(); await Task.CompletedTask; }, "BtnIkincil");

        Tablo.SelectionMode = DataGridSelectionMode.Single;
        Altyapi.Tablo.Kolon(Tablo, "Ad soyad", "AdSoyad", dolgu: true);
        Altyapi.Tablo.Kolon(Tablo, "Kullanıcı adı", "KullaniciAdi", 130);
        Altyapi.Tablo.Kolon(Tablo, "Telefon", "Telefon", 120);
        Altyapi.Tablo.Kolon(Tablo, "Son giriş", "SonGiris", 130, "dd.MM.yyyy HH:mm");
        var ak = Altyapi.Tablo.Kolon(Tablo, "Aktif", "Aktif", 60);
        // The column's binding is replaced so that Aktif is shown through the EvetHayir converter
        // rather than as a raw boolean.
        ak.Binding = new System.Windows.Data.Binding("Aktif") { Converter = EvetHayir.Ornek };
        // Only a Kullanici selection fills the form. Clearing the selection, as Yeni does, leaves
        // the form contents alone.
        Tablo.SelectionChanged += (_, _) =>
        { if (Tablo.SelectedItem is Kullanici k) Goster(k); };

        var form = new StackPanel();
        form.Children.Add(new TextBlock { Text = "Kullanıcı bilgileri", Style = (Style)FindResource("KartBaslik"), Margin = new Thickness(0, 0, 0, 14) });
        void Alan(Control c, string ipucu)
        {
            HintAssist.SetHint(c, ipucu);
            c.Margin = new Thickness(0, 0, 0, 12);
            form.Children.Add(c);
        }
        Alan(_ad, "Ad soyad *");
        Alan(_kullanici, "Kullanıcı adı *");
        Alan(_sifre, "Şifre (değiştirmek için yazın)");
        Alan(_telefon, "Telefon");
        // The colours are stored as hex strings. The template below binds the same string both as
        // the swatch background and as its label.
        _renk.ItemsSource = new[] { "#2563EB", "#16A34A", "#DC2626", "#D97706", "#7C3AED", "#0891B2", "#DB2777", "#475569" };
        _renk.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(@"<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'><Border Width='18' Height='18' CornerRadius='9' Background='{Binding}' Margin='0,0,8,0'/><TextBlock Text='{Binding}'/></StackPanel></DataTemplate>");
        Alan(_renk, "Renk");
        Alan(_not, "Not");
        form.Children.Add(_aktif);

        form.Children.Add(new TextBlock { Text = "YETKİLER", Style = (Style)FindResource("BolumBaslik") });
        var izg = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        foreach (Yetki y in SabitMetinler.TekliYetkiler)
        {
            var cb = new CheckBox { Content = SabitMetinler.Ad(y), FontSize = 13 };
            _yetkiler[y] = cb;
            izg.Children.Add(cb);
        }
        form.Children.Add(izg);
        var bt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var sablon = new IkonButon
        {
            Metin = "Kasiyer şablonu", Style = (Style)FindResource("BtnHayalet"),
            Padding = new Thickness(6, 4, 6, 4)
        };
        sablon.Click += (_, _) => YetkileriYaz(Yetki.Kasiyer);
        var tumu = new IkonButon
        {
            Metin = "Tümünü seç", Style = (Style)FindResource("BtnHayalet"),
            Padding = new Thickness(6, 4, 6, 4)
        };
        tumu.Click += (_, _) => YetkileriYaz(Yetki.Tumu);
        bt.Children.Add(sablon);
        bt.Children.Add(tumu);
        form.Children.Add(bt);

        var kaydet = new IkonButon
        {
            Metin = "Kaydet", Ikon = PackIconKind.ContentSave, Style = (Style)FindResource("BtnBasari"),
            Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(14, 11, 14, 11)
        };
        kaydet.Click += async (_, _) => await Guvenli.Calistir(Kaydet, kaydet);
        form.Children.Add(kaydet);

        var kart = new Border { Style = (Style)FindResource("DuzKart"), Padding = new Thickness(20) };
        kart.Child = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SagPanelGoster(kart, 460);
        Yeni();
    }

    /// <summary>
    /// Ticks each box whose flag is wholly contained in y and clears the rest. This lets a combined
    /// value such as Kasiyer or Tumu tick every flag it includes.
    /// </summary>
    private void YetkileriYaz(Yetki y)
    {
        foreach ((Yetki k, CheckBox c) in _yetkiler) c.IsChecked = (y & k) == k;
    }

    /// <summary>
    /// Clearing _secili makes the next save a new user. The defaults are active, the first colour
    /// and the Kasiyer permission set.
    /// </summary>
    private void Yeni()
    {
        _secili = null;
        Tablo.SelectedItem = null;
        _ad.Text = _kullanici.Text = _telefon.Text = _not.Text = "";
        _sifre.Clear();
        _aktif.IsChecked = true;
        _renk.SelectedIndex = 0;
        YetkileriYaz(Yetki.Kasiyer);
        _ad.Focus();
    }

    /// <summary>
    /// The password box is cleared rather than filled, so it only ever holds a newly typed
    /// password. A null colour falls back to the first swatch.
    /// </summary>
    private void Goster(Kullanici k)
    {
        _secili = k;
        _ad.Text = k.AdSoyad;
        _kullanici.Text = k.KullaniciAdi;
        _telefon.Text = k.Telefon;
        _not.Text = k.Not;
        _sifre.Clear();
        _aktif.IsChecked = k.Aktif;
        _renk.SelectedItem = k.Renk ?? "#2563EB";
        YetkileriYaz(k.Yetkiler);
    }

    /// <summary>
    /// Kaydet and Sil await this reload before resetting the form.
    /// </summary>
    public override async Task Yenile() => Tablo.ItemsSource = await Api.Kullanici.Liste();

    private async Task Kaydet()
    {
        // Starts from Yetki.Yok and ORs in every checked flag. With nothing checked, the user is
        // saved with Yok.
        var yetki = Yetki.Yok;
        foreach ((Yetki y, CheckBox c) in _yetkiler)
            if (c.IsChecked == true) yetki |= y;
        var k = new Kullanici
        {
            Id = _secili?.Id ?? 0, AdSoyad = _ad.Text, KullaniciAdi = _kullanici.Text,
            Telefon = _telefon.Text, Not = _not.Text, Aktif = _aktif.IsChecked == true,
            Renk = _renk.SelectedItem as string, Yetkiler = yetki
        };
        // An empty password box sends null, so an existing user's password changes only when
        // something has been typed.
        await Api.Kullanici.Kaydet(k, string.IsNullOrEmpty(_sifre.Password) ? null : _sifre.Password);
        Bildirim.Basari("Kullanıcı kaydedildi");
        await Yenile();
        Yeni();
    }

    private async Task Sil()
    {
        // Without a selection nothing happens. The delete call runs only after the confirmation is
        // accepted.
        if (_secili is null) return;
        if (!Mesaj.Sor($"{_secili.AdSoyad} silinsin mi?", "Kullanıcı sil", "Sil", "Vazgeç", true)) return;
        await Api.Kullanici.Sil(_secili.Id);
        await Yenile();
        Yeni();
    }
}
