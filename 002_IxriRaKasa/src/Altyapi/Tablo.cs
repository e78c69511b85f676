using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Tablo (DataGrid) yardımcıları.</summary>
public static class Tablo
{
    /// <summary>Tablonun görünen sütunlarını ekrandaki sırasıyla, bütün satırlarıyla Excel'e yazar
    /// ve kaydedilen dosyayı açar.</summary>
    public static void ExceleAktar(this DataGrid tablo, string dosyaAdi)
    {
        // Each column is read through its binding path, so rows scrolled out of view are written
        // too; columns without a path (buttons, templates without SortMemberPath) are left out.
        var kolonlar = tablo.Columns.Where(k => k.Visibility == Visibility.Visible).OrderBy(k => k.DisplayIndex)
            .Select(k => (Baslik: k.Header?.ToString() ?? "", Yol: ((k as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path ?? k.SortMemberPath))
            .Where(k => !string.IsNullOrEmpty(k.Yol)).ToList();
        var dilog = new SaveFileDialog { FileName = $"{dosyaAdi}-{DateTime.Now:yyyyMMdd-HHmm}.xlsx", Filter = "Excel|*.xlsx" };
        if (dilog.ShowDialog() != true) return;
        using var wb = new XLWorkbook();
        var sayfa = wb.Worksheets.Add("Liste");
        for (var c = 0; c < kolonlar.Count; c++)
        {
            var hucre = sayfa.Cell(1, c + 1);
            hucre.Value = kolonlar[c].Baslik;
            hucre.Style.Font.Bold = true;
            hucre.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8F0FE");
        }
        var satir = 2;
        foreach (var oge in tablo.Items)
        {
            if (oge == CollectionView.NewItemPlaceholder) continue;
            for (var c = 0; c < kolonlar.Count; c++)
            {
                var hucre = sayfa.Cell(satir, c + 1);
                // Numbers and dates stay typed so Excel can sum and sort them; the rest is text.
                var deger = Deger(oge, kolonlar[c].Yol);
                switch (deger)
                {
                    case null: break;
                    case decimal d: hucre.Value = d; hucre.Style.NumberFormat.Format = "#,##0.00"; break;
                    case double or float or int or long or short: hucre.Value = Convert.ToDouble(deger); break;
                    case DateTime t: hucre.Value = t; break;
                    case bool b: hucre.Value = b ? "Evet" : "Hayır"; break;
                    case var x: hucre.Value = x.ToString(); hucre.Style.NumberFormat.Format = "@"; break;
                }
            }
            satir++;
        }
        sayfa.SheetView.FreezeRows(1);
        sayfa.Columns().AdjustToContents(8, 60);
        wb.SaveAs(dilog.FileName);
        // The file is already written, so a failure to open it is ignored.
        try { Process.Start(new ProcessStartInfo(dilog.FileName) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Noktalı bağlama yolunu ("Cari.Ad") nesnede izler; bulunamayan parça null verir.</summary>
    private static object? Deger(object? nesne, string yol)
    {
        foreach (var ad in yol.Split('.'))
            nesne = nesne?.GetType().GetProperty(ad)?.GetValue(nesne);
        return nesne;
    }
}
