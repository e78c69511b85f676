using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Aramada bulunabilen bir kutucuk ya da ayar ögesi; yolu ve açma eylemiyle birlikte.</summary>
public sealed record AyarKaydi(string Baslik, string Yol, MaterialDesignThemes.Wpf.PackIconKind Ikon, string Aranan, Action Ac, bool Ekran);

public static partial class AyarArama
{
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    /// <summary>Küçük harfe çevirip Türkçe harf aksanlarını (ı→i, ş→s, ğ→g, ü→u, ö→o, ç→c) atar.</summary>
    public static string Sade(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Lowercasing uses tr-TR so that 'I' becomes 'ı' and 'İ' becomes 'i'; both then fold to
        // 'i'.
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

    public static List<AyarKaydi> Dizin(IReadOnlyList<KutucukTanimi> kutucuklar)
    {
        var l = new List<AyarKaydi>();
        foreach (var k in kutucuklar)
            l.Add(new(k.Baslik, k.Gizli ? "Üst çubuk" : "Ana menü  ›  " + k.Grup, k.Ikon,
                Sade(k.Baslik + " " + EkKelime.GetValueOrDefault(k.Baslik)), k.Eylem, true));

        void Ekle(string kutucuk, params (string Ad, string Aranan)[] ogeler)
        {
            var b = kutucuklar.FirstOrDefault(k => k.Baslik == kutucuk);
            // A tile missing from the list (for example hidden by its own restriction) also drops
            // every sub-item registered under it.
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

        // Ayarlar penceresindeki ögeler de her sekme gezilerek dizine eklenir (AyarAramaAyarlar.cs).
        AyarlarEkle(l, kutucuklar);
        return l;
    }

    /// <summary>Ayarlar sayfasının ögelerini dizine ekler; gövdesi Ayarlar sayfasıyla birlikte derlenir.</summary>
    static partial void AyarlarEkle(List<AyarKaydi> l, IReadOnlyList<KutucukTanimi> kutucuklar);

    public static List<AyarKaydi> Ara(IEnumerable<AyarKaydi> dizin, string sorgu, int enFazla = 14)
    {
        var q = Sade(sorgu.Trim());
        // A blank or all-space query returns an empty list rather than every entry.
        if (q.Length is 0) return new();
        var kelimeler = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return dizin
            .Where(k => kelimeler.All(k.Aranan.Contains))
            .Select(k =>
            {
                var b = Sade(k.Baslik);
                // Rank 0 when the plain title starts with the whole query, 1 when it contains it,
                // 2 when it contains every word separately, 3 when the match comes only from the
                // extra search words.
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
        var katman = AdornerLayer.GetAdornerLayer(e);
        // An element with no adorner layer above it (e.g. not yet in a window) is simply left
        // unmarked.
        if (katman is null) return;
        var v = new Vurgu(e);
        katman.Add(v);
        // The frame stays fully visible for 3 seconds, then fades over 1 second and is removed
        // from the layer.
        var an = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1)) { BeginTime = TimeSpan.FromSeconds(3) };
        an.Completed += (_, _) => katman.Remove(v);
        v.BeginAnimation(UIElement.OpacityProperty, an);
    }

    /// <summary>
    /// Adorner that draws an amber rounded frame 6 px wider and 4 px taller on each side than the
    /// adorned element; it ignores hit tests so clicks still reach the control beneath it.
    /// </summary>
    sealed class Vurgu : Adorner
    {
        /// <summary>
        /// Brushes and pens are frozen so they can be shared as statics by every highlight.
        /// </summary>
        static readonly Brush Dolgu = Dondur(new SolidColorBrush(Color.FromArgb(45, 245, 158, 11)));
        static readonly Pen Kalem = Dondur(new Pen(new SolidColorBrush(Color.FromRgb(245, 158, 11)), 3));
        static T Dondur<T>(T f) where T : System.Windows.Freezable { f.Freeze(); return f; }
        public Vurgu(UIElement e) : base(e) => IsHitTestVisible = false;
        protected override void OnRender(DrawingContext dc)
        {
            var r = new Rect(AdornedElement.RenderSize);
            r.Inflate(6, 4);
            dc.DrawRoundedRectangle(Dolgu, Kalem, r, 6, 6);
        }
    }
}
