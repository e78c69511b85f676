/*
 * Builds a window with two tabs, one list of product categories (groups) and one of brands, each a
 * TanimListesi that loads its items from Api.Urun.Tanimlar when shown. Typing in the search box
 * filters the loaded list locally. The add, rename and delete actions call the API and then
 * reload, reselecting the affected row. Every successful change runs a shared callback that sets
 * _degisti, and the window's close path reads that flag. Deleting an item that products still use
 * first asks what happens to those products: move them, drop them, or delete them too.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Kontroller;
using IxriRa.Kasa.Sayfalar;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Kategorileri ve markaları bir yerden yönetir: ekle, ara, adını değiştir, sil.</summary>
public sealed class KategorilerPenceresi : SsPencere
{
    /// <summary>
    /// Set by either tab's callback and never cleared, so one change in any tab is enough to close
    /// through Tamam.
    /// </summary>
    bool _degisti;

    /// <summary>Pencere açıkken bir değişiklik yapıldı (eklendi, adı değişti, silindi).</summary>
    public bool Degisti => _degisti;

    /// <summary>
    /// Any value other than TanimTur.Marka opens with the categories tab selected.
    /// </summary>
    public KategorilerPenceresi(TanimTur ilk = TanimTur.Grup)
    {
        Title = "Kategoriler ve markalar";
        AltBaslik = "Ürün kategorilerini (gruplarını) ve markaları ekleyin, adını değiştirin ya da silin";
        Ikon = PackIconKind.Tag;
        Width = 680;
        Height = 660;
        ResizeMode = ResizeMode.CanResize;

        var sekmeler = new System.Windows.Controls.TabControl { Margin = new Thickness(22, 10, 22, 0) };
        // Both tabs share the same callback, so a change in either one sets the window's single
        // flag.
        var katSekme = new System.Windows.Controls.TabItem
        {
            Header = "Kategoriler",
            Content = new TanimListesi(TanimTur.Grup, () => _degisti = true)
        };
        var markaSekme = new System.Windows.Controls.TabItem
        {
            Header = "Markalar",
            Content = new TanimListesi(TanimTur.Marka, () => _degisti = true)
        };
        sekmeler.Items.Add(katSekme);
        sekmeler.Items.Add(markaSekme);
        sekmeler.SelectedItem = ilk is TanimTur.Marka ? markaSekme : katSekme;

        var kapat = new IkonButon { Metin = "Kapat", Ikon = PackIconKind.CheckCircle, Padding = new Thickness(18, 10, 18, 10) };
        kapat.Click += (_, _) => Kapat();

        var alt = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(22, 12, 22, 18),
            Children = { kapat }
        };

        // The bottom bar is docked and added first, so the tab control, added last, fills the
        // remaining space.
        var kok = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(alt, System.Windows.Controls.Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(sekmeler);
        Content = kok;
    }

    protected override void Kapat()
    {
        // Bir değişiklik yapıldıysa pencere onayla kapanır.
        if (_degisti) Tamam();
        else base.Kapat();
    }

    /// <summary>Türe göre değişen sözcükler (kategori ya da marka).</summary>
    sealed record Sozcuk(string Tekil, string Ilgi, string Yonelme, string Bulunma, string Iyelik, string Yok)
    {
        /// <summary>"yok" metinde cümlenin başında durunca büyük yazılır (kategorisiz, markasız).</summary>
        public string YokBuyuk => char.ToUpper(Yok[0], new System.Globalization.CultureInfo("tr-TR")) + Yok[1..];
        /// <summary>
        /// The constructor arguments are, in order: Tekil, Ilgi, Yonelme, Bulunma, Iyelik and Yok,
        /// the word forms the messages below build their sentences from.
        /// </summary>
        public static readonly Sozcuk Kategori = new("kategori", "kategorinin", "kategoriye", "kategorideki", "kategorisinde", "kategorisiz");
        public static readonly Sozcuk Marka = new("marka", "markanın", "markaya", "markadaki", "markasında", "markasız");
    }

    /// <summary>
    /// Content of one tab: a search row, a read-only grid of items and a summary line, all bound to
    /// one TanimTur.
    /// </summary>
    sealed class TanimListesi : System.Windows.Controls.DockPanel
    {
        readonly TanimTur _tur;
        readonly Action _degisti;
        /// <summary>
        /// Single selection keeps SelectedItem as the one row that rename and delete act on.
        /// </summary>
        readonly System.Windows.Controls.DataGrid _liste = new()
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single,
            BorderThickness = new Thickness(0)
        };
        readonly System.Windows.Controls.TextBox _ara;
        readonly System.Windows.Controls.TextBlock _ozet = new()
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        readonly IkonButon _duzenle, _sil;
        /// <summary>
        /// Full, unfiltered result of the last load; Suz filters it for display and Sil picks move
        /// targets from it.
        /// </summary>
        List<Tanim> _tumu = [];
        readonly Sozcuk _s;

        public TanimListesi(TanimTur tur, Action degisti)
        {
            _tur = tur;
            _degisti = degisti;
            _s = tur is TanimTur.Marka ? Sozcuk.Marka : Sozcuk.Kategori;
            // Read once here, so the enabled state of the buttons stays fixed for this list's
            // lifetime, while Suz checks the permission again on each call.
            bool yetkili = Durum.Yetkili(Yetki.UrunGirisi);
            Margin = new Thickness(0, 14, 0, 0);

            // Ara
            _ara = new System.Windows.Controls.TextBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            HintAssist.SetHint(_ara, $"Ara: {_s.Tekil} adı");
            TextFieldAssist.SetHasLeadingIcon(_ara, true);
            TextFieldAssist.SetLeadingIcon(_ara, PackIconKind.Magnify);
            // Each keystroke refilters the already loaded items without calling the API.
            _ara.TextChanged += (_, _) => Suz();

            // Düğmeler
            var yeni = new IkonButon { Metin = tur is TanimTur.Marka ? "Yeni marka" : "Yeni kategori", Ikon = PackIconKind.Plus, IsEnabled = yetkili };
            // Rename and delete start disabled and are enabled only by the SelectionChanged
            // handler below.
            _duzenle = new IkonButon { Metin = "Adını değiştir", Ikon = PackIconKind.PencilOutline, Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("BtnIkincil"), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
            _sil = new IkonButon { Metin = "Sil", Ikon = PackIconKind.TrashCanOutline, Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("BtnTehlikeAcik"), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
            yeni.Click += async (_, _) => await Yeni();
            _duzenle.Click += async (_, _) => await AdDegistir();
            _sil.Click += async (_, _) => await Sil();
            var dugmeler = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = { yeni, _duzenle, _sil }
            };

            var ustSatir = new System.Windows.Controls.DockPanel();
            // The buttons are docked right and added before the search box, so the box takes the
            // leftover width.
            System.Windows.Controls.DockPanel.SetDock(dugmeler, System.Windows.Controls.Dock.Right);
            ustSatir.Children.Add(dugmeler);
            ustSatir.Children.Add(_ara);
            System.Windows.Controls.DockPanel.SetDock(ustSatir, System.Windows.Controls.Dock.Top);
            Children.Add(ustSatir);

            _ozet.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("MetinIkincil");
            // The summary is docked to the bottom before the grid's border is added, so the grid
            // fills the middle.
            System.Windows.Controls.DockPanel.SetDock(_ozet, System.Windows.Controls.Dock.Bottom);
            Children.Add(_ozet);

            _liste.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = tur is TanimTur.Marka ? "Marka" : "Kategori",
                Binding = new System.Windows.Data.Binding(nameof(Tanim.Ad)),
                Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star),
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            _liste.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = "Ürün sayısı",
                Binding = new System.Windows.Data.Binding(nameof(Tanim.KullanimSayisi)),
                Width = new System.Windows.Controls.DataGridLength(110),
                ElementStyle = (System.Windows.Style)System.Windows.Application.Current.FindResource("SagHucre"),
                HeaderStyle = (System.Windows.Style)System.Windows.Application.Current.FindResource("SagBaslik")
            });

            // Replacing ItemsSource in Suz can clear the selection, and this handler then disables
            // both buttons again.
            _liste.SelectionChanged += (_, _) =>
            {
                bool secili = _liste.SelectedItem is Tanim;
                _duzenle.IsEnabled = secili && yetkili;
                _sil.IsEnabled = secili && yetkili;
            };
            // Çift tıklayınca ya da F2 ile adı değiştirilir, Delete ile silinir.
            _liste.MouseDoubleClick += async (_, e) =>
            {
                // Checking for a DataGridRow container ignores double-clicks on the header or on
                // empty space below the rows.
                if (yetkili && e.OriginalSource is System.Windows.DependencyObject d
                    && System.Windows.Controls.ItemsControl.ContainerFromElement(_liste, d) is System.Windows.Controls.DataGridRow)
                    await AdDegistir();
            };
            _liste.PreviewKeyDown += async (_, e) =>
            {
                // Using the buttons' IsEnabled makes the keys follow the same selection and
                // permission rules; Handled stops the grid from processing the key itself.
                if (e.Key == Key.Delete && _sil.IsEnabled)
                {
                    e.Handled = true;
                    await Sil();
                }
                else if (e.Key == Key.F2 && _duzenle.IsEnabled)
                {
                    e.Handled = true;
                    await AdDegistir();
                }
            };

            var cerceve = new System.Windows.Controls.Border
            {
                Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("DuzKart"),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 14, 0, 0),
                Child = _liste
            };
            Children.Add(cerceve);

            // Suz writes the summary only for authorized users, so this notice is not overwritten
            // later.
            if (!yetkili)
                _ozet.Text = "Kategori ve marka değiştirme yetkiniz yok (\"Ürün Girişi\" yetkisi gerekir). Yöneticiniz Kullanıcılar ekranından verebilir.";

            // Loading waits until the control is in the visual tree, and the call goes through
            // Guvenli.Calistir like the other API work here.
            Loaded += async (_, _) => await Guvenli.Calistir(() => Yukle());
        }

        /// <summary>
        /// The current selection's Id is taken before fetching, and an explicit secilecek overrides
        /// it: after adding id 42, Yukle(42) selects the new row, while a plain Yukle() restores
        /// the previous row if it still exists.
        /// </summary>
        async Task Yukle(int? secilecek = null)
        {
            int? onceki = (_liste.SelectedItem as Tanim)?.Id;
            _tumu = await Api.Urun.Tanimlar(_tur);
            Suz(secilecek ?? onceki);
        }

        void Suz(int? secilecek = null)
        {
            // Both the query and every name pass through AyarArama.Sade, so the substring test
            // compares text in the same form.
            string q = AyarArama.Sade(_ara.Text.Trim());
            // An empty query shows _tumu itself rather than a copy.
            var gosterilen = q.Length == 0 ? _tumu : _tumu.Where(t => AyarArama.Sade(t.Ad).Contains(q)).ToList();
            _liste.ItemsSource = gosterilen;

            if (secilecek is { } id)
            {
                // If the wanted row is hidden by the current search, nothing is selected.
                var t = gosterilen.FirstOrDefault(x => x.Id == id);
                if (t is not null) { _liste.SelectedItem = t; _liste.ScrollIntoView(t); }
            }

            if (Durum.Yetkili(Yetki.UrunGirisi))
            {
                // Counts come from _tumu, not from the filtered rows, so the totals do not change
                // while searching; with 12 categories and 3 unused ones the line reads "12
                // kategori  •  3 tanesinde hiç ürün yok".
                int kullanilmayan = _tumu.Count(t => t.KullanimSayisi == 0);
                _ozet.Text = $"{_tumu.Count} {_s.Tekil}" +
                             (kullanilmayan > 0 ? $"  •  {kullanilmayan} tanesinde hiç ürün yok" : "") +
                             $"\nSilerken ürünlere ne olacağını seçersiniz: başka bir {_s.Yonelme} taşınır, " +
                             $"{(_tur is TanimTur.Grup ? "KATEGORİSİZLER'e düşer" : _s.Yok + " kalır")} ya da birlikte silinir. " +
                             "Adını değiştirmek için çift tıklayın ya da F2.";
            }
        }

        async Task Yeni()
        {
            // A null or blank answer counts as cancel; the name is sent untrimmed, and only the
            // notification trims it.
            string? ad = Girdi.Yazi(_tur is TanimTur.Marka ? "Yeni marka" : "Yeni kategori", "Ad");
            if (string.IsNullOrWhiteSpace(ad)) return;
            await Guvenli.Calistir(async () =>
            {
                // The returned id is passed to Yukle so that the new row gets selected.
                int id = await Api.Urun.TanimKaydet(new Tanim { Tur = _tur, Ad = ad });
                // The flag is set right after the save and before the reload, so the window still
                // counts the change if the reload throws.
                _degisti();
                await Yukle(id);
                Bildirim.Basari($"\"{ad.Trim()}\" eklendi");
            });
        }

        async Task AdDegistir()
        {
            if (_liste.SelectedItem is not Tanim t) return;
            // The note about affected products is shown only when the item is in use.
            string? ad = Girdi.Yazi("Adını değiştir", "Yeni ad", t.Ad,
                t.KullanimSayisi > 0 ? $"Bu {_s.Bulunma} {t.KullanimSayisi} ürün yeni adla görünür." : null);
            // A name that is the same as before after trimming skips the API call.
            if (string.IsNullOrWhiteSpace(ad) || ad.Trim() == t.Ad) return;
            await Guvenli.Calistir(async () =>
            {
                // Passing the existing Id makes this an update, and Renk, Ondalikli and Sira are
                // copied so they are sent back unchanged.
                await Api.Urun.TanimKaydet(new Tanim
                {
                    Id = t.Id, Tur = _tur, Ad = ad, Renk = t.Renk,
                    Ondalikli = t.Ondalikli, Sira = t.Sira
                });
                _degisti();
                await Yukle(t.Id);
                Bildirim.Basari("Adı değiştirildi");
            });
        }

        async Task Sil()
        {
            if (_liste.SelectedItem is not Tanim t) return;

            // Both delete paths below are blocked while offline.
            if (Cevrimdisi.Acik) { Mesaj.Uyari("Ana kasaya bağlı değilken kategori silinemez. Bağlantı gelince tekrar deneyin.", "Bağlantı yok"); return; }

            // An unused item needs only a yes/no confirmation.
            if (t.KullanimSayisi == 0)
            {
                if (!Mesaj.Sor($"\"{t.Ad}\" silinsin mi?", _tur is TanimTur.Marka ? "Markayı sil" : "Kategoriyi sil")) return;
                await Guvenli.Calistir(async () =>
                {
                    await Api.Urun.TanimSil(_tur, t.Id);
                    _degisti();
                    await Yukle();
                    Bildirim.Basari("Silindi");
                });
                return;
            }

            // Ürünü olanı silmek mümkün, ama ürünlere ne olacağı açık seçilir: birleştir, düşür ya da birlikte sil.
            var digerleri = _tumu.Where(x => x.Id != t.Id).ToList();
            bool kategori = _tur is TanimTur.Grup;
            // KATEGORİSİZLER'in kendisi silinirken ürünleri yine oraya düşürülemez.
            bool kategorisizde = kategori && t.Ad == "KATEGORİSİZLER";
            string birlestir = $"Ürünleri başka bir {_s.Yonelme} taşı";
            string dusur = kategori ? "Ürünler KATEGORİSİZLER'e düşsün" : "Ürünler " + _s.Yok + " kalsın";
            const string birlikteSil = "Ürünleri de sil";

            // The option list is built conditionally, so the index from Mesaj.Secenek is mapped
            // back through secenekler: for a brand with no other brands the list is [dusur,
            // birlikteSil, "Vazgeç"], and index 0 means drop.
            var secenekler = new List<string>();
            if (digerleri.Count > 0) secenekler.Add(birlestir);
            if (!kategorisizde) secenekler.Add(dusur);
            secenekler.Add(birlikteSil);
            secenekler.Add("Vazgeç");

            int secilen = Mesaj.Secenek(
                _tur is TanimTur.Marka ? "Markayı sil" : "Kategoriyi sil",
                $"\"{t.Ad}\" {_s.Iyelik} {t.KullanimSayisi} ürün var. Bu ürünler ne olsun?\n\n" +
                (digerleri.Count > 0 ? $"• Taşı: ürünler seçeceğiniz {_s.Yonelme} geçer.\n" : "") +
                (kategorisizde ? "" :
                    kategori ? "• KATEGORİSİZLER'e düşsün: ürünler satışta kalır, \"KATEGORİSİZLER\" kategorisinde toplanır (yoksa açılır).\n" :
                    $"• {_s.YokBuyuk} kalsın: ürünler satışta kalır, yalnız bu bilgi boşalır.\n") +
                $"• Ürünleri de sil: ürünler satıştan ve listelerden kalkar (geçmiş satışlar ve raporlar korunur).",
                [.. secenekler]);

            // An out-of-range index such as -1 is read as "Vazgeç", which matches no branch, so
            // the method just ends.
            string ad = secilen >= 0 && secilen < secenekler.Count ? secenekler[secilen] : "Vazgeç";
            bool birlestirSecildi = ad == birlestir, dusurSecildi = ad == dusur;
            if (ad == birlikteSil) { await UrunleriyleSil(t); return; }

            if (birlestirSecildi)
            {
                // Sec returns null when the picker is dismissed, and then nothing changes.
                var hedef = new TanimSecPenceresi($"\"{t.Ad}\" ürünleri nereye taşınsın?",
                    $"{t.KullanimSayisi} ürün seçeceğiniz {_s.Yonelme} geçer, \"{t.Ad}\" silinir.", digerleri).Sec();
                if (hedef is null) return;
                await Guvenli.Calistir(async () =>
                {
                    // The server returns how many products were moved; after reloading, the target
                    // row is selected.
                    int tasinan = await Api.Urun.TanimBirlestir(_tur, t.Id, hedef.Id);
                    _degisti();
                    await Yukle(hedef.Id);
                    Bildirim.Basari($"\"{t.Ad}\" silindi, {tasinan} ürün \"{hedef.Ad}\" altına taşındı");
                });
            }
            else if (dusurSecildi)
            {
                // The drop option asks for a second confirmation that repeats the affected product
                // count.
                if (!Mesaj.Sor(kategori
                        ? $"\"{t.Ad}\" silinsin, {t.KullanimSayisi} ürün \"KATEGORİSİZLER\" kategorisine düşsün mü?"
                        : $"\"{t.Ad}\" silinsin, {t.KullanimSayisi} ürün {_s.Yok} kalsın mı?",
                    _tur is TanimTur.Marka ? "Markayı sil" : "Kategoriyi sil")) return;
                await Guvenli.Calistir(async () =>
                {
                    await Api.Urun.TanimSil(_tur, t.Id);
                    _degisti();
                    await Yukle();
                    // After reloading, KATEGORİSİZLER is looked up by exact name, and Suz selects
                    // it only if the current search shows it.
                    if (kategori && _tumu.FirstOrDefault(x => x.Ad == "KATEGORİSİZLER") is { } hedef)
                    {
                        Suz(hedef.Id); // ürünlerin düştüğü kategoriyi seçili göster
                        Bildirim.Basari($"\"{t.Ad}\" silindi, ürünleri \"KATEGORİSİZLER\" kategorisine düştü");
                    }
                    else
                        Bildirim.Basari("Silindi");
                });
            }
        }

        async Task UrunleriyleSil(Tanim t)
        {
            // Permission is checked again here, independent of the flag captured in the
            // constructor.
            if (!Durum.Yetkili(Yetki.UrunGirisi))
            {
                Mesaj.Uyari("Ürün silmek için \"Ürün Girişi\" yetkisi gerekir.", "Yetki yok");
                return;
            }
            // Inactive products are included and the limit is large, so a single search returns
            // every product attached to this item.
            var filtre = new UrunFiltre { PasifleriDeGoster = true, Limit = 1000000 };
            if (_tur is TanimTur.Marka) filtre.MarkaId = t.Id; else filtre.GrupId = t.Id;
            // If Guvenli.Getir gives no list, the method stops without asking anything.
            if (await Guvenli.Getir(() => Api.Urun.Ara(filtre)) is not { } urunler) return;

            // Connectivity is checked again after the product search, right before any delete is
            // confirmed.
            if (Cevrimdisi.Acik) { Mesaj.Uyari("Ana kasaya bağlı değilken silinemez. Bağlantı gelince tekrar deneyin.", "Bağlantı yok"); return; }
            // Only the first five names are listed: with 8 products, five names are followed by "
            // … ve 3 ürün daha".
            string liste = string.Join(", ", urunler.Take(5).Select(u => u.Ad))
                           + (urunler.Count > 5 ? $" … ve {urunler.Count - 5} ürün daha" : "");
            if (!Mesaj.Sor($"\"{t.Ad}\" ve içindeki {urunler.Count} ürün silinsin mi?\n\n{liste}\n\nSilinen ürünler satıştan ve listelerden kalkar, hızlı tuşlardan çıkar. Geçmiş satışlar, raporlar ve stok hareketleri korunur.",
                    _tur is TanimTur.Marka ? "Markayı ürünleriyle sil" : "Kategoriyi ürünleriyle sil", $"{urunler.Count} ürünle birlikte sil"))
                return;

            // At or above the threshold the user must also type the exact count; with 250 products
            // only "250" (surrounding spaces trimmed) lets the delete continue.
            if (urunler.Count >= UrunlerSayfasi.YaziliOnaySiniri)
            {
                string? onay = Girdi.Yazi("Ürünleriyle silme", "Silinecek ürün sayısı", null,
                    $"Onaylamak için ürün sayısını ({urunler.Count}) yazın.");
                if (onay is null) return; // vazgeçildi
                if (onay.Trim() != urunler.Count.ToString())
                {
                    Mesaj.Uyari("Yazılan sayı tutmadı; hiçbir şey silinmedi.", "Ürünleriyle silme");
                    return;
                }
            }

            await Guvenli.Calistir(async () =>
            {
                // The products are deleted before the definition, and the bulk call is skipped
                // when the search found none; n is the count TopluSil returns.
                int n = urunler.Count > 0 ? await Api.Urun.TopluSil(urunler.Select(u => u.Id).ToList()) : 0;
                await Api.Urun.TanimSil(_tur, t.Id);
                _degisti();
                await Yukle();
                Bildirim.Basari($"\"{t.Ad}\" ve {n} ürün silindi");
            });
        }
    }
}
