using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Tablo (DataGrid) yardımcıları.</summary>
public static class Tablo
{
    public enum Hiza { Sol, Orta, Sag }

    /// <summary>
    /// Metin sütunu ekler. Genişlik 0 ise ya da dolgu istenirse sütun kalan yeri paylaşır (genişlik
    /// o zaman en az genişliktir). Düzenlenebilirlik verilmezse tablonun kendi ayarı geçerlidir.
    /// </summary>
    public static DataGridTextColumn Kolon(this DataGrid tablo, string baslik, string yol, double genislik = 0, string? bicim = null,
        Hiza hiza = Hiza.Sol, bool kalin = false, bool? duzenlenebilir = null, bool dolgu = false, bool kaydirma = false)
    {
        var kolon = new DataGridTextColumn
        {
            Header = baslik,
            Binding = new Binding(yol) { StringFormat = bicim },
            Width = genislik <= 0 || dolgu ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(genislik),
        };
        if (dolgu && genislik > 0) kolon.MinWidth = genislik;
        if (duzenlenebilir is { } d) kolon.IsReadOnly = !d;
        var hucre = new Style(typeof(TextBlock));
        hucre.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        if (hiza != Hiza.Sol)
        {
            var yatay = hiza == Hiza.Sag ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            hucre.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, yatay));
            var ust = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            ust.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, yatay));
            kolon.HeaderStyle = ust;
        }
        if (kalin) hucre.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        if (kaydirma) hucre.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        kolon.ElementStyle = hucre;
        tablo.Columns.Add(kolon);
        return kolon;
    }

    /// <summary>Sağa yaslı, iki ondalıklı para sütunu; <paramref name="ozelRenk"/> ise tutar işaretine
    /// göre renklenir (<see cref="IsaretRengi"/>: eksi → Tehlike).</summary>
    public static DataGridTextColumn Para(this DataGrid tablo, string baslik, string yol, double genislik = 100, bool kalin = false, bool ozelRenk = true)
    {
        var kolon = tablo.Kolon(baslik, yol, genislik, "N2", Hiza.Sag, kalin);
        if (ozelRenk)
            kolon.ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(yol) { Converter = new IsaretRengi() }));
        return kolon;
    }

    /// <summary>Tablonun görünen sütunlarını ekrandaki sırasıyla, bütün satırlarıyla Excel'e yazar
    /// ve kaydedilen dosyayı açar.</summary>
    public static void ExceleAktar(this DataGrid tablo, string dosyaAdi)
    {
        // Each column is read through its binding path, so rows scrolled out of view are written
        // too; columns without a path (buttons, templates without SortMemberPath) are left out.
        var sutunlar = tablo.Columns.Where(k => k.Visibility == Visibility.Visible).OrderBy(k => k.DisplayIndex)
            .Select(k => (Baslik: k.Header?.ToString() ?? "", Yol: ((k as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path ?? k.SortMemberPath))
            .Where(k => !string.IsNullOrEmpty(k.Yol))
            .Select(k => new ExcelAktarim.Sutun<object>(k.Baslik, [], o => Deger(o, k.Yol), (_, _) => { })).ToArray();
        ExcelAktarim.Kaydet(sutunlar, tablo.Items.Cast<object>().Where(o => o != CollectionView.NewItemPlaceholder), dosyaAdi, "Liste");
    }

    /// <summary>Noktalı bağlama yolunu ("Cari.Ad") nesnede izler; bulunamayan parça null verir.</summary>
    private static object? Deger(object? nesne, string yol)
    {
        foreach (var ad in yol.Split('.'))
            nesne = nesne?.GetType().GetProperty(ad)?.GetValue(nesne);
        return nesne;
    }
}
