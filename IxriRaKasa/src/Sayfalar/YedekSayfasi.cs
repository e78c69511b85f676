/*
 * Builds the backup screen: database facts, a table of local backups, cloud backup status and the
 * automatic and second-copy settings, all read and written through the Api.Yedek and Api.Ayar
 * calls. Yenile loads the database info, settings and backup list, then starts BulutYenile without
 * awaiting it. BulutYenile stores the latest cloud status in _bulut, rebuilds the cloud text and
 * buttons, and keeps a two-second timer running only while a cloud operation is in progress. Each
 * cloud result is shown once, tracked through _gorulenSonuc. Folder choices only fill the text
 * box; nothing is stored until "Ayarı kaydet" writes the settings.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Veritabanı yedek/geri yükleme ekranı.</summary>
public sealed class YedekSayfasi : TabloSayfasi
{
    private readonly TextBlock _bilgi;
    private readonly CheckBox _otomatik, _cikista;
    private readonly TextBox _aralik, _sakla, _ekKlasor;
    private readonly TextBlock _bulutBilgi;
    private readonly ProgressBar _bulutIlerleme;
    private readonly IkonButon _bulutYedekle, _bulutGeri;
    private readonly System.Windows.Threading.DispatcherTimer _bulutYoklama;
    /// <summary>
    /// Last cloud status from a successful BulutYenile; null until then, which BuluttanGeriYukle
    /// checks for.
    /// </summary>
    private BulutDurumu _bulut;
    /// <summary>
    /// Result number already handled; null until the first successful poll, so a result that
    /// already exists when the page opens is recorded but never shown.
    /// </summary>
    private long? _gorulenSonuc;
    /// <summary>
    /// Set by Yenile from the database path; null before the first Yenile, which KlasoruAc, Norm
    /// and KlasorSec all tolerate.
    /// </summary>
    private string _yedekKlasoru;

    public YedekSayfasi()
    {
        _bilgi = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
        _otomatik = new CheckBox { Content = "Otomatik yedek al" };
        _cikista = new CheckBox { Content = "Programdan her çıkışta veritabanını yedekle", Margin = new Thickness(0, 16, 0, 0) };
        _aralik = new TextBox();
        _sakla = new TextBox();
        _ekKlasor = new TextBox();
        _bulutBilgi = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 21, Text = "Bulut yedek durumu alınıyor…" };
        _bulutIlerleme = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _bulutYedekle = new IkonButon { Metin = "Şimdi buluta yedekle", Ikon = PackIconKind.CloudUpload, Margin = new Thickness(0, 10, 10, 0), Visibility = Visibility.Collapsed };
        _bulutGeri = new IkonButon { Metin = "Buluttan geri yükle…", Ikon = PackIconKind.CloudDownload, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        // Not started here; BulutYenile starts it only while the status reports a running
        // operation and stops it otherwise.
        _bulutYoklama = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        AltBaslik = "Veritabanı yedekleri (yedekler ana kasada tutulur)";
        Dugme("Şimdi yedek al", PackIconKind.DatabaseExport, async () =>
        {
            // The "elle" tag marks a manually taken backup; the cloud backup picker turns the same
            // tag into the "elle alınan" label.
            var y = await Api.Yedek.YedekAl("elle");
            Bildirim.Basari($"Yedek alındı: {y.Ad}");
            await Yenile();
        }, "BtnBasari");
        Dugme("Dışarı kaydet (USB)", PackIconKind.UsbFlashDrive, DisariKaydet, "BtnIkincil");
        // Restore and maintenance buttons exist only for users with the Yonetici permission.
        if (Durum.Yetkili(Yetki.Yonetici))
        {
            Dugme("Geri yükle", PackIconKind.BackupRestore, GeriYukle, "BtnTehlikeAcik");
            Dugme("Bakım", PackIconKind.Wrench, async () =>
            {
                if (!Mesaj.Sor("Veritabanı kontrol edilip sıkıştırılacak (önce yedek alınır). Devam edilsin mi?",
                           "Bakım", "Başlat", "Vazgeç")) return;
                await Api.Yedek.Bakim();
                Mesaj.Basari("Veritabanı bakımı tamamlandı.");
                await Yenile();
            }, "BtnIkincil");
        }

        Tablo.SelectionMode = DataGridSelectionMode.Single;
        Tablo.Kolon("Yedek dosyası", nameof(YedekBilgi.Ad), 0, null, Altyapi.Tablo.Hiza.Sol, true);
        Tablo.Kolon("Tarih", nameof(YedekBilgi.Tarih), 160, "dd.MM.yyyy HH:mm:ss");
        Tablo.Kolon("Boyut", nameof(YedekBilgi.BoyutMetin), 100, null, Altyapi.Tablo.Hiza.Sag);

        // On the main register the database and backup folder are local, so folder buttons and an
        // editable second-copy path appear only in that mode.
        bool anaKasa = Durum.Yerel.Mod == KasaModu.AnaKasa;

        var sol = new StackPanel();
        sol.Children.Add(new TextBlock { Text = "Veritabanı", Style = (Style)FindResource("KartBaslik"), Margin = new Thickness(0, 0, 0, 10) });
        sol.Children.Add(_bilgi);
        if (anaKasa)
        {
            var klasor = new IkonButon
            {
                Metin = "Yedek klasörünü aç", Ikon = PackIconKind.FolderOpenOutline,
                Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The lambda reads _yedekKlasoru at click time, so it uses the folder set by the most
            // recent Yenile rather than the null value present during construction.
            klasor.Click += (_, _) => KlasoruAc(_yedekKlasoru);
            sol.Children.Add(klasor);
        }

        sol.Children.Add(new TextBlock
        {
            Text = "BULUT YEDEK", Style = (Style)FindResource("BolumBaslik"), Margin = new Thickness(0, 20, 0, 6)
        });
        sol.Children.Add(_bulutBilgi);
        sol.Children.Add(_bulutIlerleme);
        _bulutYedekle.Style = (Style)FindResource("BtnBasari");
        _bulutGeri.Style = (Style)FindResource("BtnIkincil");
        _bulutYedekle.Click += async (_, _) => await Guvenli.Calistir(BulutaYedekle);
        _bulutGeri.Click += async (_, _) => await Guvenli.Calistir(BuluttanGeriYukle);
        sol.Children.Add(new WrapPanel { Children = { _bulutYedekle, _bulutGeri } });
        // Each tick re-polls the status; BulutYenile itself decides whether the timer keeps
        // running.
        _bulutYoklama.Tick += async (_, _) => await BulutYenile();
        // Stops polling when the page leaves the visual tree; a later BulutYenile that sees a
        // running operation restarts it.
        Unloaded += (_, _) => _bulutYoklama.Stop();

        sol.Children.Add(new TextBlock
        {
            Text = "OTOMATİK YEDEK", Style = (Style)FindResource("BolumBaslik"), Margin = new Thickness(0, 20, 0, 8)
        });
        sol.Children.Add(_otomatik);
        Alan(_aralik, "Kaç saatte bir");
        sol.Children.Add(_cikista);
        sol.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Etiket"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Text = anaKasa
                ? "Program kapatılırken bir yedek alınır (otomatik yedek kapalı olsa da). Dosya adı \"…-cikis.db\" olur."
                : "Ana kasa programı kapatılırken alınır (veritabanı ana kasadadır)."
        });
        Alan(_sakla, "Saklanacak yedek sayısı");
        HintAssist.SetHelperText(_sakla, "Otomatik ve çıkış için ayrı; elle alınanlar silinmez");

        sol.Children.Add(new TextBlock
        {
            Text = "İKİNCİ KOPYA", Style = (Style)FindResource("BolumBaslik"), Margin = new Thickness(0, 22, 0, 6)
        });
        sol.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Etiket"), TextWrapping = TextWrapping.Wrap,
            Text = anaKasa
                ? "Her yedek bu klasöre de kopyalanır: USB bellek, ikinci disk ya da Google Drive / OneDrive klasörü. Boş bırakılırsa yalnızca yedek klasöründe tutulur."
                : "Her yedek ana kasa bilgisayarındaki bu klasöre de kopyalanır. Klasör, ana kasada Yedekleme ekranından seçilir."
        });
        Alan(_ekKlasor, "Klasör yolu");
        // On other registers the path belongs to the main register's machine, so it is
        // display-only here.
        _ekKlasor.IsReadOnly = !anaKasa;

        if (anaKasa)
        {
            var klasorSec = new IkonButon
            {
                Metin = "Klasör seç…", Ikon = PackIconKind.FolderSearchOutline,
                Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 10, 10, 0)
            };
            klasorSec.Click += (_, _) => KlasorSec();
            var bulutBul = new IkonButon
            {
                Metin = "Google Drive / OneDrive klasörünü bul", Ikon = PackIconKind.GoogleDrive,
                Style = (Style)FindResource("BtnIkincil"), Margin = new Thickness(0, 10, 0, 0)
            };
            bulutBul.Click += (_, _) => BulutSec();
            sol.Children.Add(new WrapPanel { Children = { klasorSec, bulutBul } });
        }

        var kaydet = new IkonButon
        {
            Metin = "Ayarı kaydet", Ikon = PackIconKind.ContentSaveOutline,
            Style = (Style)FindResource("BtnAcik"), Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        kaydet.Click += async (_, _) =>
        {
            await Guvenli.Calistir(async () =>
            {
                var a = await Api.Ayar.Getir();
                a.Yedek.OtomatikYedek = _otomatik.IsChecked == true;
                a.Yedek.CikistaYedek = _cikista.IsChecked == true;
                // Clamps the hour interval to 1–168: "0" is stored as 1 and "200" as 168.
                a.Yedek.SaatAraligi = (int)Math.Clamp(Metin.Sayi(_aralik.Text, 6), 1, 168);
                // Clamps the kept-backup count to 5–500: "2" is stored as 5 and "1000" as 500.
                a.Yedek.SaklanacakSayi = (int)Math.Clamp(Metin.Sayi(_sakla.Text, 30), 5, 500);
                // A blank or whitespace-only path is saved as null, which turns the second copy
                // off; other paths are trimmed.
                a.Yedek.EkKlasor = string.IsNullOrWhiteSpace(_ekKlasor.Text) ? null : _ekKlasor.Text.Trim();
                await Api.Ayar.Kaydet(a);
                // Verification runs only on the main register, because File.Exists checks the
                // local disk and elsewhere the folder lives on the main register's computer.
                if (a.Yedek.EkKlasor != null && Durum.Yerel.Mod == KasaModu.AnaKasa)
                {
                    // Takes a fresh backup so the copy into the new folder can be tested right
                    // away; success is judged by whether a file with that backup's name now exists
                    // there.
                    var ilk = await Api.Yedek.YedekAl("ilk-kopya");
                    if (File.Exists(Path.Combine(a.Yedek.EkKlasor, ilk.Ad)))
                        Mesaj.Basari($"Ayar kaydedildi ve ilk yedek ek klasöre kopyalandı:\n{a.Yedek.EkKlasor}");
                    else
                        Mesaj.Uyari($"Ayar kaydedildi ama yedek şu klasöre kopyalanamadı:\n{a.Yedek.EkKlasor}\n\n" +
                                    "Klasörün yazılabilir olduğunu (USB takılı, bulut uygulaması açık) kontrol edin.");
                    // Reloads so the extra backup appears in the table.
                    await Yenile();
                }
                else
                    Bildirim.Basari("Yedek ayarları kaydedildi");
            });
        };
        sol.Children.Add(kaydet);

        var sag = new System.Windows.Controls.Border
        {
            Style = (Style)FindResource("DuzKart"),
            Padding = new Thickness(20, 20, 8, 20),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 12, 0),
                Content = sol
            }
        };
        // Places the scrolling settings card in the side panel.
        SagPanelGoster(sag, 400);

        // Local helper that captures sol: sets the hint and top margin and appends the box, so the
        // order of Alan calls sets the order of the fields in the panel.
        void Alan(TextBox t, string ipucu)
        {
            HintAssist.SetHint(t, ipucu);
            t.Margin = new Thickness(0, 12, 0, 0);
            sol.Children.Add(t);
        }
    }

    public override async Task Yenile()
    {
        var b = await Api.Yedek.Bilgi();
        // The backup folder is taken as a "Yedekler" folder next to the database file; if the path
        // has no directory part, the "" fallback leaves just "Yedekler".
        _yedekKlasoru = Path.Combine(Path.GetDirectoryName(b.Yol) ?? "", "Yedekler");
        // Bytes are divided twice by 1024, so 5,242,880 bytes shows as "5.0 MB"; a missing last
        // backup shows "yok".
        _bilgi.Text = $"Konum: {b.Yol}\nYedek klasörü: {_yedekKlasoru}\nBoyut: {b.Boyut / 1024.0 / 1024.0:N1} MB\n" +
            $"Ürün: {b.UrunSayisi:N0}   Satış: {b.SatisSayisi:N0}   Cari: {b.CariSayisi:N0}\n" +
            $"Son yedek: {b.SonYedek?.ToString("dd.MM.yyyy HH:mm") ?? "yok"}";
        var ayar = await Api.Ayar.Getir();
        _otomatik.IsChecked = ayar.Yedek.OtomatikYedek;
        _cikista.IsChecked = ayar.Yedek.CikistaYedek;
        _aralik.Text = ayar.Yedek.SaatAraligi.ToString();
        _sakla.Text = ayar.Yedek.SaklanacakSayi.ToString();
        _ekKlasor.Text = ayar.Yedek.EkKlasor;
        Tablo.ItemsSource = await Api.Yedek.Yedekler();
        // Runs without awaiting, so a slow cloud call does not hold up the table; BulutYenile
        // handles failure of the status request itself.
        _ = BulutYenile();
    }

    private async Task BulutYenile()
    {
        // Only the status request is inside the try; a failure stops polling and puts the screen
        // into a "no cloud" state.
        try { _bulut = await Api.Yedek.BulutDurum(); }
        catch (Exception h)
        {
            _bulutYoklama.Stop();
            // IslemHatasi messages are shown as they are; any other exception gets a generic text.
            _bulutBilgi.Text = h is IslemHatasi ? h.Message : "Bulut yedek durumu alınamadı.";
            _bulutBilgi.SetResourceReference(TextBlock.ForegroundProperty, "MetinIkincil");
            _bulutYedekle.Visibility = _bulutGeri.Visibility = _bulutIlerleme.Visibility = Visibility.Collapsed;
            return;
        }
        // Görülmemiş bulut sonuçlarını bir kez göster.
        if (_gorulenSonuc is long g && _bulut.SonucNo != g && _bulut.Sonuc != null)
        {
            // Recorded before the awaited Yenile below, because Yenile calls BulutYenile again and
            // would otherwise show the same result a second time.
            _gorulenSonuc = _bulut.SonucNo;
            if (_bulut.SonucHata) Mesaj.Uyari(_bulut.Sonuc, "Bulut yedek");
            else if (_bulut.Sonuc.Contains("geri yüklendi"))
            {
                Mesaj.Basari(_bulut.Sonuc);             // veritabanı değişti: sayfayı yenile
                await Yenile();
            }
            else Bildirim.Basari(_bulut.Sonuc);
        }
        _gorulenSonuc = _bulut.SonucNo;

        // A non-null Islem means an upload or download is running; it drives the timer, the
        // progress bar and the disabled buttons.
        bool calisiyor = _bulut.Islem != null;
        if (calisiyor) _bulutYoklama.Start(); else _bulutYoklama.Stop();
        _bulutIlerleme.Visibility = calisiyor ? Visibility.Visible : Visibility.Collapsed;
        _bulutIlerleme.Value = _bulut.Yuzde;
        _bulutYedekle.Visibility = _bulut.Aktif ? Visibility.Visible : Visibility.Collapsed;
        // Restoring needs an active service, at least one cloud backup and the Yonetici
        // permission; uploading needs only Aktif.
        _bulutGeri.Visibility = _bulut.Hizmet && _bulut.Yedekler.Count > 0 && Durum.Yetkili(Yetki.Yonetici)
            ? Visibility.Visible : Visibility.Collapsed;
        // Both buttons stay disabled while an operation runs, so a second request cannot be
        // started from this page.
        _bulutYedekle.IsEnabled = _bulutGeri.IsEnabled = !calisiyor;

        // Clears old runs and any foreground left by the error path, so colours come only from the
        // Ekle calls below.
        _bulutBilgi.Inlines.Clear();
        _bulutBilgi.ClearValue(TextBlock.ForegroundProperty);
        // Without the service only promotional text is shown; the buttons were already hidden by
        // the visibility rules above.
        if (!_bulut.Hizmet)
        {
            Ekle("Verileriniz her gün otomatik olarak CYTAREX bulutuna şifreli yedeklensin: bilgisayar bozulsa, çalınsa ya da format atılsa bile ürünleriniz, resimleriniz ve satışlarınız kaybolmaz.\n",
                "MetinIkincil");
            Ekle("Bu ek hizmet için CYTAREX: +90 500 000 00 00 (WhatsApp)", "Birincil", true);
        }
        else
        {
            // Active service shows its end date, or "süresiz" when Bitis is null; inactive service
            // shows the status message in the danger colour.
            Ekle(_bulut.Aktif ? $"● Açık{(_bulut.Bitis is { } e ? $" — bitiş {e:dd.MM.yyyy}" : " — süresiz")}" : $"● {_bulut.Mesaj}",
                _bulut.Aktif ? "Basari" : "Tehlike", true);
            Ekle($"\nKullanılan alan: {BulutDurumu.Boyut(_bulut.Kullanilan)} / {BulutDurumu.Boyut(_bulut.Kota)} · son {_bulut.Saklama} yedek saklanır");
            // The percent is Kullanilan * 100 / Kota: 950 used of 1000 shows "%95".
            if (_bulut.AlanDolu)
                Ekle($"\n⚠ Bulut alanınızın %{_bulut.Kullanilan * 100 / _bulut.Kota}'i dolu: yeni yedeklere yer açmak için en eski yedekler siliniyor. Alanı yükseltmek için CYTAREX: +90 500 000 00 00 (WhatsApp)", "Uyari", true);
            // Takes the first entry of Yedekler as the latest cloud backup; an empty list shows
            // "henüz yok".
            Ekle($"\nSon bulut yedeği: {_bulut.Yedekler.FirstOrDefault()?.Tarih.ToString("dd.MM.yyyy HH:mm") ?? "henüz yok"}");
            if (calisiyor) Ekle($"\n{_bulut.Islem}… %{_bulut.Yuzde}", "Birincil", true);
            else if (_bulut.Aktif) Ekle("\nHer gün otomatik yedeklenir (akşam 20:00'den sonra).", "MetinIkincil");
            else if (_bulut.Yedekler.Count > 0) Ekle("\nYeni yedek alınamaz; mevcut yedeklerinizi geri yükleyebilirsiniz.", "MetinIkincil");
            // The last error is hidden while an operation runs, since that run may still succeed.
            if (_bulut.SonHata is not null && !calisiyor) Ekle($"\n⚠ Son deneme başarısız: {_bulut.SonHata}", "Tehlike");
        }

        // Appends one run to the cloud text; colours are bound as resource references, so they
        // follow theme changes.
        void Ekle(string metin, string? renk = null, bool kalin = false)
        {
            var r = new System.Windows.Documents.Run(metin) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal };
            if (renk is not null) r.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, renk);
            _bulutBilgi.Inlines.Add(r);
        }
    }

    /// <summary>
    /// Only asks the server to start; the returned status has Islem set, so BulutYenile starts the
    /// timer that then follows progress.
    /// </summary>
    private async Task BulutaYedekle()
    {
        await Api.Yedek.BulutaYedekle();
        Bildirim.Bilgi("Bulut yedeği hazırlanıyor ve gönderiliyor…");
        await BulutYenile();   // ilerleme göründükçe otomatik yenilenir
    }

    private async Task BuluttanGeriYukle()
    {
        // Does nothing if no status has been loaded yet or the cloud holds no backups.
        if (_bulut?.Yedekler is null || _bulut.Yedekler.Count == 0) return;
        var liste = _bulut.Yedekler;
        // Each entry shows date, size, whether it was manual ("elle") or automatic, and the
        // company name when one is present.
        int i = Mesaj.Secenek("Buluttan geri yükle", "Geri yüklenecek bulut yedeğini seçin:",
            liste.Select(y => $"{y.Tarih:dd.MM.yyyy HH:mm}  ·  {y.BoyutMetin}  ·  {(y.Aciklama == "elle" ? "elle alınan" : "otomatik")}"
                + (string.IsNullOrEmpty(y.Firma) ? "" : "  ·  " + y.Firma)).Append("Vazgeç").ToArray());
        // "Vazgeç" is appended at index liste.Count, so choosing it or closing the dialog falls
        // outside the range and returns.
        if (i < 0 || i >= liste.Count) return;
        var secili = liste[i];
        if (!Mesaj.Sor($"{secili.Tarih:dd.MM.yyyy HH:mm} tarihli bulut yedeği indirilip geri yüklenecek.\n\n" +
                       "Bu bilgisayardaki şu anki TÜM kayıtların yerini alır (öncesinde güncel durumun yedeği otomatik alınır). " +
                       "Bu bilgisayarın lisansı ve CYTAREX bağlantısı değişmez.\nDevam edilsin mi?",
                       "Buluttan geri yükle", "Geri yükle", "Vazgeç", true)) return;
        // Starts the download by Id; completion arrives later through polling as a result text
        // containing "geri yüklendi", which makes BulutYenile reload the page.
        await Api.Yedek.BuluttanGeriYukle(secili.Id);
        Bildirim.Bilgi("Bulut yedeği indiriliyor…");
        await BulutYenile();
    }

    /// <summary>
    /// Opens the folder in Explorer, quoting the path so spaces survive; shows a warning when the
    /// folder is unknown or not yet created.
    /// </summary>
    private static void KlasoruAc(string klasor)
    {
        if (string.IsNullOrEmpty(klasor) || !Directory.Exists(klasor))
        {
            Mesaj.Uyari("Yedek klasörü henüz oluşmamış. Önce \"Şimdi yedek al\" ile bir yedek alın.");
            return;
        }
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + klasor + "\"") { UseShellExecute = true });
    }

    private void KlasorSec()
    {
        var dlg = new OpenFolderDialog { Title = "Yedeklerin ikinci kopyasının kaydedileceği klasörü seçin" };
        // Starts the dialog in the current second-copy folder when it exists.
        if (Directory.Exists(_ekKlasor.Text)) dlg.InitialDirectory = _ekKlasor.Text;
        if (dlg.ShowDialog() != true) return;
        string secilen = dlg.FolderName;
        // Compares normalised full paths without regard to case, so the backup folder typed with a
        // trailing backslash or different case is still rejected.
        if (string.Equals(Norm(secilen), Norm(_yedekKlasoru), StringComparison.OrdinalIgnoreCase))
        {
            Mesaj.Uyari("Bu klasör zaten asıl yedek klasörü. İkinci kopya için başka bir yer seçin (ör. USB bellek ya da ikinci disk).");
            return;
        }
        // Kök dizin seçilirse ana diskin köküne karışmasın
        string? kok = Path.GetPathRoot(secilen);
        // For example, choosing "E:\" stores "E:\IxriRa Kasa Yedekleri", so backups do not pile
        // up in the drive root.
        if (kok != null && Norm(kok) == Norm(secilen))
            secilen = Path.Combine(secilen, "IxriRa Kasa Yedekleri");
        // The text box is filled even when the same-disk warning follows, so the user can still
        // save this choice.
        _ekKlasor.Text = secilen;

        // Compares drive roots; before Yenile has run, the "" fallback has no root and matches
        // nothing, so no warning appears.
        if (string.Equals(Path.GetPathRoot(secilen), Path.GetPathRoot(_yedekKlasoru ?? ""), StringComparison.OrdinalIgnoreCase))
        {
            Mesaj.Uyari("Seçtiğiniz klasör asıl yedeklerle aynı diskte. Disk bozulursa iki kopya birden kaybolur.\n" +
                        "Mümkünse USB bellek, ikinci disk ya da Google Drive / OneDrive klasörü seçin.\n\n" +
                        "Yine de bu klasörü kullanmak için \"Ayarı kaydet\"e basın.", "Aynı disk");
            // Returns early only to skip the success toast; the chosen path stays in the box.
            return;
        }
        Bildirim.Bilgi("Klasör seçildi. \"Ayarı kaydet\" ile kaydedin.");
    }

    private void BulutSec()
    {
        // Collects the synced cloud folders found on this computer; an empty result shows setup
        // instructions.
        var bulunan = Altyapi.BulutKlasoru.Bul();
        if (bulunan.Count == 0)
        {
            Mesaj.Bilgi("Bu bilgisayarda Google Drive, OneDrive veya Dropbox klasörü bulunamadı.\n\n" +
                "Google Drive için: google.com/drive/download adresinden \"Masaüstü için Drive\" uygulamasını " +
                "kurup Google hesabınızla giriş yapın, sonra bu düğmeye tekrar basın.", "Bulut klasörü bulunamadı");
            return;
        }
        // With exactly one folder it is chosen without a dialog; otherwise the appended "Vazgeç"
        // sits at index Count and is rejected by the check below.
        int i = bulunan.Count == 1 ? 0 : Mesaj.Secenek("Bulut klasörü", "Yedeklerin kopyalanacağı klasörü seçin:",
            bulunan.Select(x => x.ToString()).Append("Vazgeç").ToArray());
        if (i < 0 || i >= bulunan.Count) return;
        // Backups go into a dedicated subfolder rather than the cloud folder's root.
        _ekKlasor.Text = Path.Combine(bulunan[i].Yol, "IxriRa Kasa Yedekleri");
        Bildirim.Bilgi($"{bulunan[i].Ad} seçildi. \"Ayarı kaydet\" ile kaydedin.");
    }

    /// <summary>
    /// Copies the selected backup out through the API as bytes, so it works on any register even
    /// though the file is stored on the main register.
    /// </summary>
    private async Task DisariKaydet()
    {
        if (Secili<YedekBilgi>() is not { } y)
        {
            Mesaj.Uyari("Listeden bir yedek seçin.");
            return;
        }
        var kayit = new SaveFileDialog { FileName = y.Ad, Filter = "Yedek|*.db" };
        if (kayit.ShowDialog() != true) return;
        var veri = await Api.Yedek.YedekIndir(y.Ad);
        // Writes the file, replacing an existing one at the chosen path.
        await File.WriteAllBytesAsync(kayit.FileName, veri);
        Mesaj.Basari("Yedek kaydedildi:\n" + kayit.FileName);
    }

    /// <summary>
    /// Restores the selected local backup by file name, then reloads the info, settings and list.
    /// </summary>
    private async Task GeriYukle()
    {
        if (Secili<YedekBilgi>() is not { } y)
        {
            Mesaj.Uyari("Listeden geri yüklenecek yedeği seçin.");
            return;
        }
        if (!Mesaj.Sor($"{y.Tarih:dd.MM.yyyy HH:mm} tarihli yedek geri yüklenecek.\n\n" +
                       "Bu tarihten sonraki TÜM kayıtlar kaybolur (öncesinde güncel durumun yedeği otomatik alınır).\nDevam edilsin mi?",
                       "Yedekten geri yükle", "Geri yükle", "Vazgeç", true)) return;
        await Api.Yedek.GeriYukle(y.Ad);
        Mesaj.Basari("Geri yükleme tamamlandı. Tüm kasalarda programı yeniden başlatmanız önerilir.");
        await Yenile();
    }

    /// <summary>
    /// Turns a path into its full form without trailing backslashes, so "C:\X\" and "C:\X" compare
    /// equal and a root "E:\" becomes "E:"; null or empty gives "".
    /// </summary>
    internal static string Norm(string yol)
    {
        if (!string.IsNullOrEmpty(yol))
            return Path.GetFullPath(yol).TrimEnd('\\');
        return "";
    }
}
