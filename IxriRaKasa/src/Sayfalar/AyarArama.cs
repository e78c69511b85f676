/*
 * Builds a searchable index of screen tiles, of fixed sub-items under two design tiles and of
 * labelled controls on the settings page, then filters and ranks it for a query. Dizin gathers
 * AyarKaydi entries; for settings controls it walks a freshly built AyarlarSayfasi through Ogeler.
 * Ara compares queries with the indexed text after both pass through Sade. Vurgula marks a found
 * control with an amber frame that fades out on its own.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Aramada bulunabilen bir kutucuk ya da ayar ögesi; yolu ve açma eylemiyle birlikte.</summary>
public sealed record AyarKaydi(string Baslik, string Yol, MaterialDesignThemes.Wpf.PackIconKind Ikon, string Aranan, Action Ac, bool Ekran);

public static class AyarArama
{
    /// <summary>
    /// The tr-TR culture makes ToLower turn 'I' into 'ı' and 'İ' into 'i', so "IŞIK" becomes "ışık"
    /// and then "isik" once Sade folds the letters.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    /// <summary>Küçük harfe çevirip Türkçe harf aksanlarını (ı→i, ş→s, ğ→g, ü→u, ö→o, ç→c) atar.</summary>
    public static string Sade(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Lowering comes before folding, so a dotless 'ı' produced from 'I' is still mapped to
        // 'i'; circumflex vowels are folded too, e.g. "Kâr" gives "kar".
        foreach (var c in s.ToLower(Tr))
            sb.Append(c is 'ı' ? 'i' : c is 'ş' ? 's' : c is 'ğ' ? 'g' : c is 'ü' ? 'u' : c is 'ö' ? 'o' : c is 'ç' ? 'c'
                : c is 'â' ? 'a' : c is 'î' ? 'i' : c is 'û' ? 'u' : c);
        return sb.ToString();
    }

    /// <summary>Kutucuk başlıklarının aramada eşleşmesi için eklenen ek kelimeler.</summary>
    static readonly System.Collections.Generic.Dictionary<string, string> EkKelime = new()
    {
        ["SATIŞ"] = "satış ekranı kasa sat hızlı satış",
        ["Fiş Tasarla"] = "fiş tasarımı makbuz logo şablon genişlik büyüt küçült",
        ["Müşteri Ekranı"] = "ikinci ekran monitör müşteri ekranı aç",
        ["Müşteri Ekranı Tasarla"] = "müşteri ekranı tasarımı reklam resim ikinci monitör şablon sepet listesi",
        ["Etiket ve Barkod"] = "etiket tasarımı raf etiketi barkod yazdır şablon",
        ["Yedekleme"] = "yedek al geri yükle veritabanı",
        ["Lisans"] = "lisans anahtarı aktivasyon demo makine kodu",
        ["Kullanıcılar"] = "kullanıcı şifre parola yetki kasiyer",
        ["Ürünler"] = "stok ürün excel toplu fiyat zam indirim",
        ["Raporlar"] = "rapor satış raporu ciro kâr",
        ["Fiyat Gör"] = "fiyat sorgula barkod fiyat",
        ["Kullanıcı Değiştir"] = "çıkış oturumu kapat başka kullanıcı giriş",
        ["Programı Kapat"] = "kapat çıkış programdan çık",
        ["Ürün kategorileri"] = "kategori grup ürün grubu marka kategori sil kategori düzenle adını değiştir birleştir",
        ["Yardım ve Destek"] = "destek talep yardım ekran görüntüsü",
    };

    /// <summary>
    /// Each tile gives one entry with Ekran true, filed under "Üst çubuk" when hidden, otherwise
    /// under its group. Its search text is the title plus any EkKelime words; a title missing from
    /// the dictionary adds only a trailing space.
    /// </summary>
    public static List<AyarKaydi> Dizin(IReadOnlyList<KutucukTanimi> kutucuklar)
    {
        var l = new List<AyarKaydi>();
        foreach (var k in kutucuklar)
            l.Add(new(k.Baslik, k.Gizli ? "Üst çubuk" : "Ana menü  ›  " + k.Grup, k.Ikon,
                Sade(k.Baslik + " " + EkKelime.GetValueOrDefault(k.Baslik)), k.Eylem, true));

        // Sub-items reuse the tile's icon and action and get Ekran false; their search text joins
        // item name, extra words and tile title.
        void Ekle(string kutucuk, params (string Ad, string Aranan)[] ogeler)
        {
            var b = kutucuklar.FirstOrDefault(k => k.Baslik == kutucuk);
            if (b is null) return;                       // kendi kısıtıyla görünmeyen kutucuğun en altındakiler de çıkmasın
            foreach (var (ad, aranan) in ogeler)
                l.Add(new(ad, kutucuk + "  ›  " + ad, b.Ikon, Sade($"{ad} {aranan} {kutucuk}"), b.Eylem, false));
        }
        Ekle("Fiş Tasarla",
            ("Fiş genişliği (sağdan soldan daralt)", "dar kenar boşluk sığdır"),
            ("Fişin tamamını büyüt / küçült", "ölçek yazı boyutu logo"),
            ("Hazır fiş şablonları", "klasik sade kurumsal varsayılan geri dön"),
            ("Tasarlanmış fişi yazdır", "deneme fişi örnek baskı"),
            ("Fişin altındaki \"IxriRa Kasa\" yazısı", "imza alt yazı kaldır sil reklam"));
        Ekle("Müşteri Ekranı Tasarla",
            ("Reklam resimleri", "resim ekle sil reklam klasörü"),
            ("Reklam geçiş süresi", "saniye süre"),
            ("Sepet listesi", "ürün listesi canlı"),
            ("Müşteri ekranı şablonları", "varsayılan geri dön fiyat gör büyük toplam"));

        // Ayarlar penceresindeki ögeler de her sekme gezilerek dizine eklenir.
        var ayar = kutucuklar.FirstOrDefault(k => k.Baslik == "Ayarlar");
        if (ayar is not null)
        {
            var taranan = new HashSet<string>();
            // The page is created only to read its controls. Each entry's action stores (tab,
            // name) in AyarlarSayfasi.Hedef before running the Ayarlar tile's action.
            foreach (var (ad, _, sekme, bolum) in Ogeler(new AyarlarSayfasi()))
            {
                var sekmeAd = (sekme?.Header as string);
                // Example: tab "Genel", section "Yazıcı" gives "Ayarlar  ›  Genel  ›  Yazıcı". A
                // section heading's own entry leaves the section out because bolum equals ad.
                var tam = "Ayarlar" + (sekmeAd is not null ? "  ›  " + sekmeAd : "") + (bolum is not null && bolum != ad ? "  ›  " + bolum : "");
                // The same name under the same path is kept only once.
                if (!taranan.Add(ad + "|" + tam)) continue;
                l.Add(new(ad, tam, MaterialDesignThemes.Wpf.PackIconKind.CogOutline, Sade($"{ad} {sekmeAd} {bolum}"),
                    () => { AyarlarSayfasi.Hedef = (sekmeAd, ad); ayar.Eylem(); }, false));
            }
        }
        return l;
    }

    /// <summary>
    /// Every query word must appear in Aranan. Rank 0 is a normalized title starting with the whole
    /// query, 1 a title containing it, 2 a title containing every word, and 3 a match only through
    /// extra words. Ties go to tiles, then to shorter titles, and at most enFazla entries are kept.
    /// Example: "fis gen" against "Fiş genişliği…" gives "fis genisligi…", so rank 0.
    /// </summary>
    public static List<AyarKaydi> Ara(IEnumerable<AyarKaydi> dizin, string sorgu, int enFazla = 14)
    {
        var q = Sade(sorgu.Trim());
        // Without this return, an empty word list would make All true and every entry would match.
        if (q.Length is 0) return new();
        var kelimeler = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return dizin
            .Where(k => kelimeler.All(k.Aranan.Contains))
            .Select(k =>
            {
                var b = Sade(k.Baslik);
                var p = b.StartsWith(q) ? 0 : b.Contains(q) ? 1 : kelimeler.All(b.Contains) ? 2 : 3;
                return (k, p);
            })
            .OrderBy(x => x.p).ThenBy(x => x.k.Ekran ? 0 : 1)
            .ThenBy(x => x.k.Baslik.Length)        // aynı durumda kısa başlık (Tartı) aynı kelimeyi içeren uzun olandan önce
            .Take(enFazla).Select(x => x.k).ToList();
    }

    /// <summary>Öğeyi amber renkli bir çerçeveyle işaretler; çerçeve birkaç saniye sonra solarak kalkar.</summary>
    public static void Vurgula(FrameworkElement e)
    {
        // If no adorner layer exists above the element, nothing is drawn.
        var katman = AdornerLayer.GetAdornerLayer(e);
        if (katman is null) return;
        var v = new Vurgu(e);
        katman.Add(v);
        // The frame stays fully visible for 3 seconds, then fades over 1 second. Completed then
        // removes the adorner from the layer.
        var an = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1)) { BeginTime = TimeSpan.FromSeconds(3) };
        an.Completed += (_, _) => katman.Remove(v);
        v.BeginAnimation(UIElement.OpacityProperty, an);
    }

    sealed class Vurgu : Adorner
    {
        /// <summary>
        /// The brush and pen are frozen so every instance can share them: a fill at alpha 45 of 255
        /// and a 3-pixel outline.
        /// </summary>
        static readonly Brush Dolgu = Dondur(new SolidColorBrush(Color.FromArgb(45, 245, 158, 11)));
        static readonly Pen Kalem = Dondur(new Pen(new SolidColorBrush(Color.FromRgb(245, 158, 11)), 3));
        static T Dondur<T>(T f) where T : System.Windows.Freezable { f.Freeze(); return f; }
        /// <summary>
        /// Not hit-testable, so clicks still reach the highlighted control.
        /// </summary>
        public Vurgu(UIElement e) : base(e) => IsHitTestVisible = false;
        protected override void OnRender(DrawingContext dc)
        {
            var r = new Rect(AdornedElement.RenderSize);
            // The rectangle grows by 6 px left and right and 4 px top and bottom, so the frame
            // encloses the control.
            r.Inflate(6, 4);
            dc.DrawRoundedRectangle(Dolgu, Kalem, r, 6, 6);
        }
    }

    /// <summary>Ayarlar sayfasındaki etiketli ögeleri, ait oldukları sekme ve üstlerindeki bölüm başlığıyla birlikte toplar.</summary>
    internal static List<(string Aranan, FrameworkElement Element, TabItem? Sekme, string? Bolum)> Ogeler(AyarlarSayfasi s)
    {
        // A recursive walk of the logical tree. sekme is passed down the calls, while bolum is one
        // shared variable, so each control takes the latest section heading seen before it.
        var l = new List<(string, FrameworkElement, TabItem?, string?)>();
        var bolumStili = s.TryFindResource("Bolum");
        string? bolum = null;

        void Tara(DependencyObject d, TabItem? sekme)
        {
            // Entering a tab clears the section so a heading from an earlier tab does not carry
            // over.
            if (d is TabItem t) { sekme = t; bolum = null; }
            if (d is FrameworkElement fe && Etiket(fe) is { } a)
            {
                // Etiket labels a TextBlock only when it has the "Bolum" style, so only those
                // become section headings; the heading is indexed as well.
                if (d is TextBlock) bolum = a;
                l.Add((a, fe, sekme, bolum));
            }
            foreach (var ce in LogicalTreeHelper.GetChildren(d))
                if (ce is DependencyObject dep) Tara(dep, sekme);
        }
        Tara(s, null);
        return l;

        // The switch picks the first matching arm, so IkonButon is read through Metin before the
        // general Button arm is tried.
        string? Etiket(FrameworkElement e)
        {
            string? a = e switch
            {
                TabItem t => t.Header as string,
                TextBlock tb when bolumStili is not null && tb.Style == bolumStili => tb.Text,
                CheckBox c => c.Content as string,
                RadioButton r => r.Content as string,
                Kontroller.IkonButon i => i.Metin,
                Button b => b.Content as string,
                TextBox or ComboBox or PasswordBox => MaterialDesignThemes.Wpf.HintAssist.GetHint(e) as string,
                _ => null,
            };
            a = a?.Replace('\n', ' ').Trim();
            // Newlines become spaces. Labels that are empty, shorter than 3 characters, "Kaydet"
            // or "Vazgeç" are skipped.
            return string.IsNullOrEmpty(a) || a.Length < 3 || a is "Kaydet" or "Vazgeç" ? null : a;
        }
    }
}
