using System.Windows;
using System.Windows.Controls;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>
/// The settings half of AyarArama: it reads AyarlarSayfasi, so it is built together with that page.
/// </summary>
public static partial class AyarArama
{
    static partial void AyarlarEkle(List<AyarKaydi> l, IReadOnlyList<KutucukTanimi> kutucuklar)
    {
        var ayar = kutucuklar.FirstOrDefault(k => k.Baslik == "Ayarlar");
        if (ayar is not null)
        {
            var taranan = new HashSet<string>();
            // A fresh settings page is built only to read its controls; it is never shown.
            foreach (var (ad, _, sekme, bolum) in Ogeler(new AyarlarSayfasi()))
            {
                var sekmeAd = (sekme?.Header as string);
                var tam = "Ayarlar" + (sekmeAd is not null ? "  ›  " + sekmeAd : "") + (bolum is not null && bolum != ad ? "  ›  " + bolum : "");
                // The same label can be found more than once on the same path; the key joins name
                // and full path so only the first occurrence is indexed.
                if (!taranan.Add(ad + "|" + tam)) continue;
                // Copy the loop values into locals so each closure sends the settings page to its
                // own tab and item.
                var s = ad; var m = sekmeAd;
                l.Add(new(ad, tam, MaterialDesignThemes.Wpf.PackIconKind.CogOutline, Sade($"{ad} {sekmeAd} {bolum}"),
                    () => { AyarlarSayfasi.Hedef = (m, s); ayar.Eylem(); }, false));
            }
        }
    }

    /// <summary>Ayarlar sayfasındaki etiketli ögeleri, ait oldukları sekme ve üstlerindeki bölüm başlığıyla birlikte toplar.</summary>
    internal static List<(string Aranan, FrameworkElement Element, TabItem? Sekme, string? Bolum)> Ogeler(AyarlarSayfasi s)
    {
        var l = new List<(string, FrameworkElement, TabItem?, string?)>();
        var bolumStili = s.TryFindResource("Bolum");
        string? bolum = null;

        void Tara(DependencyObject d, TabItem? sekme)
        {
            // Entering a tab resets the section heading so a heading from the previous tab is not
            // carried over.
            if (d is TabItem t) { sekme = t; bolum = null; }
            if (d is FrameworkElement fe && Etiket(fe) is { } a)
            {
                // Only TextBlocks that pass Etiket (those styled as section headings) become the
                // current section for the controls that follow.
                if (d is TextBlock) bolum = a;
                l.Add((a, fe, sekme, bolum));
            }
            // Walks the logical tree, so controls in tabs that have not been shown yet are still
            // reached.
            foreach (var ce in LogicalTreeHelper.GetChildren(d))
                if (ce is DependencyObject dep) Tara(dep, sekme);
        }
        Tara(s, null);
        return l;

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
            // Labels shorter than three characters and the common Kaydet/Vazgeç buttons are left
            // out of the index.
            return string.IsNullOrEmpty(a) || a.Length < 3 || a is "Kaydet" or "Vazgeç" ? null : a;
        }
    }
}
