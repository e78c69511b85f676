/*
 * Moves product (Urun) and account (Cari) lists between memory and .xlsx files using ClosedXML,
 * driven by one column table per type. Each Sutun entry holds a canonical header, accepted
 * alternative headers, a getter used when writing and a string setter used when reading. Saving
 * asks for a path, writes a bold header row plus one row per object, then tries to open the file.
 * Reading takes a chosen or given path, matches first-row headers to columns by a normalized key,
 * throws when required headers are missing, and builds one object per non-empty row. Product reads
 * can also report which columns were present, so EksikSutunlariDoldur can keep stored values for
 * columns the file lacked.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using ClosedXML.Excel;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Excel'e dışarı/içeri aktarma — ClosedXML. Başlıklar tek yerden yönetilir.</summary>
public static class ExcelAktarim
{
    /// <summary>
    /// Array order is the column order of written sheets. Baslik strings double as identifiers in
    /// UrunleriOku, EksikSutunlariDoldur and OkuDosya, so renaming one must be mirrored there.
    /// Barkod and Ad keep the trimmed string as is, other text fields turn blank into null, and
    /// numbers default to 0 except KDV, which defaults to 20.
    /// </summary>
    private static readonly Sutun<Urun>[] UrunSutunlari =
    [
        new("Barkod", ["barkod no", "barkodu"], u => u.Barkod, (u, v) => u.Barkod = v),
        new("Ürün adı", ["ad", "urun", "ürün", "urun adi", "stok adi", "stok adı"], u => u.Ad, (u, v) => u.Ad = v),
        new("Stok kodu", ["kod"], u => u.StokKodu, (u, v) => u.StokKodu = Bos(v)),
        new("Raf no", ["raf"], u => u.RafNo, (u, v) => u.RafNo = Bos(v)),
        new("Grup", ["ürün grubu", "urun grubu", "kategori"], u => u.GrupAdi, (u, v) => u.GrupAdi = Bos(v)),
        new("Marka", [], u => u.MarkaAdi, (u, v) => u.MarkaAdi = Bos(v)),
        new("Birim", ["ölçü birimi", "olcu birimi"], u => u.BirimAdi, (u, v) => u.BirimAdi = Bos(v)),
        new("Alış fiyatı", ["alis", "alış", "alis fiyati"], u => u.AlisFiyati, (u, v) => u.AlisFiyati = Sayi(v)),
        new("Satış fiyatı 1", ["satis fiyati", "satış fiyatı", "fiyat", "satis", "satış"], u => u.SatisFiyati1, (u, v) => u.SatisFiyati1 = Sayi(v)),
        new("Satış fiyatı 2", ["toptan fiyat"], u => u.SatisFiyati2, (u, v) => u.SatisFiyati2 = Sayi(v)),
        new("Satış fiyatı 3", [], u => u.SatisFiyati3, (u, v) => u.SatisFiyati3 = Sayi(v)),
        new("KDV %", ["kdv", "kdv orani", "kdv oranı"], u => u.KdvOrani, (u, v) => u.KdvOrani = Sayi(v, 20)),
        new("Stok", ["miktar", "mevcut stok"], u => u.Stok, (u, v) => u.Stok = Sayi(v)),
        new("Kritik stok", ["asgari stok", "min stok"], u => u.AsgariStok, (u, v) => u.AsgariStok = Sayi(v)),
    ];

    /// <summary>
    /// Tur has no column; it is never written, and CarileriOku sets it after reading.
    /// </summary>
    private static readonly Sutun<Cari>[] CariSutunlari =
    [
        new("Ad", ["ad soyad", "adı", "musteri", "müşteri", "tedarikci", "tedarikçi", "firma"], c => c.Ad, (c, v) => c.Ad = v),
        new("Ünvan", ["unvan"], c => c.Unvan, (c, v) => c.Unvan = Bos(v)),
        new("Telefon", ["telefon 1", "tel", "gsm", "cep"], c => c.Telefon1, (c, v) => c.Telefon1 = Bos(v)),
        new("Telefon 2", [], c => c.Telefon2, (c, v) => c.Telefon2 = Bos(v)),
        new("E-posta", ["eposta", "email", "e-mail", "mail"], c => c.Eposta, (c, v) => c.Eposta = Bos(v)),
        new("Vergi dairesi", ["vd"], c => c.VergiDairesi, (c, v) => c.VergiDairesi = Bos(v)),
        new("Vergi no / TC", ["vergi no", "tc", "tckn", "vkn"], c => c.VergiNo, (c, v) => c.VergiNo = Bos(v)),
        new("Adres", [], c => c.Adres, (c, v) => c.Adres = Bos(v)),
        new("İl", ["il", "şehir", "sehir"], c => c.Il, (c, v) => c.Il = Bos(v)),
        new("İlçe", ["ilce", "ilçe"], c => c.Ilce, (c, v) => c.Ilce = Bos(v)),
        new("Not", ["açıklama", "aciklama"], c => c.Not, (c, v) => c.Not = Bos(v)),
        new("Bakiye", ["borç", "borc", "açılış bakiyesi", "acilis bakiyesi"], c => c.Bakiye, (c, v) => c.Bakiye = Sayi(v)),
    ];

    /// <summary>
    /// The suggested file name gets a yyyyMMdd-HHmm suffix in Kaydet because sablon is false.
    /// </summary>
    public static void UrunleriKaydet(IEnumerable<Urun> urunler, string dosyaAdi) =>
        Kaydet(UrunSutunlari, urunler, dosyaAdi, "Ürünler");

    /// <summary>Boş ürün yükleme şablonu: bütün sütun başlıkları + 2 örnek satır.</summary>
    public static void UrunSablonuKaydet() =>
        Kaydet(UrunSutunlari, new[]
        {
            new Urun { Barkod = "8690000000001", Ad = "ÖRNEK ÜRÜN 1 LT", StokKodu = "STK-001", GrupAdi = "MARKET",
                MarkaAdi = "ÖRNEK", BirimAdi = "ADET", AlisFiyati = 40, SatisFiyati1 = 55.5m, KdvOrani = 20, Stok = 24, AsgariStok = 5 },
            new Urun { Barkod = "2700001", Ad = "KAŞAR PEYNİRİ", GrupAdi = "ŞARKÜTERİ", BirimAdi = "KG",
                AlisFiyati = 380, SatisFiyati1 = 469, KdvOrani = 1, Stok = 10 },
        }, "urun-yukleme-sablonu", "Ürünler", sablon: true);

    /// <summary>
    /// Only the header order and the sheet name "Liste" are shared with the template; the account
    /// kind is not written.
    /// </summary>
    public static void CarileriKaydet(IEnumerable<Cari> cariler, string dosyaAdi) =>
        Kaydet(CariSutunlari, cariler, dosyaAdi, "Liste");

    /// <summary>
    /// Both the sample row's name and the suggested file name depend on tur, and the template flag
    /// keeps the file name without a timestamp.
    /// </summary>
    public static void CariSablonuKaydet(CariTur tur) => Kaydet(CariSutunlari, new[]
        {
            new Cari { Tur = tur, Ad = tur == CariTur.Musteri ? "MEHMET DEMİR" : "ÖZ GIDA TOPTAN",
                Telefon1 = "05551234567", Il = "Şırnak", Ilce = "Cizre", Bakiye = 150 },
        }, tur == CariTur.Musteri ? "musteri-yukleme-sablonu" : "tedarikci-yukleme-sablonu", "Liste", sablon: true);

    /// <summary>Kullanıcıya yüklenecek Excel dosyasını seçtirip ürünleri okur. <c>null</c>: iptal.</summary>
    public static List<Urun>? UrunleriOku(out string? dosya) => UrunleriOku(out dosya, out _);

    /// <summary>Ürünleri okur; dosyada bulunan sütun başlıklarını da döner.</summary>
    public static List<Urun>? UrunleriOku(out string? dosya, out HashSet<string> sutunlar)
    {
        // Stays empty if the dialog is cancelled, because OkuDosya is never reached.
        var bulunan = new HashSet<string>();
        // Barcode and name are required; when either header is missing, OkuDosya throws
        // IslemHatasi before any row is read.
        var okunan = Oku(UrunSutunlari, out dosya, bulunan, "Barkod", "Ürün adı");
        sutunlar = bulunan;
        return okunan;
    }

    /// <summary>Bir kısmı (ör. barkod + ad + fiyat) verilmiş dosyanın eksik sütunlarını, aynı barkodun
    /// kayıtlı değerleriyle doldurur — "fiyatı gelmeyen üründe fiyat sıfır girilmesin".
    /// Hiç eşleşme yoksa Excel'deki gibi davranır (boş hücre = varsayılan).</summary>
    public static void EksikSutunlariDoldur(List<Urun> urunler, HashSet<string> sutunlar, IEnumerable<Urun> kayitli)
    {
        // Lookup by trimmed barcode. Blank barcodes are skipped, and for duplicates the first
        // stored product wins.
        var index = kayitli.Where(u => !string.IsNullOrWhiteSpace(u.Barkod))
            .GroupBy(u => u.Barkod.Trim()).ToDictionary(g => g.Key, g => g.First());
        foreach (var urun in urunler)
        {
            // Unmatched products keep what was parsed, so their missing numeric columns stay at
            // the setter defaults. Example: a file with only Barkod, Ürün adı and Satış fiyatı 1
            // keeps the new sale price but copies the purchase price, KDV and stock from the
            // stored product. Only these seven numeric fields are refilled; text fields such as
            // Grup stay null.
            if (!index.TryGetValue((urun.Barkod ?? "").Trim(), out var eski)) continue;
            if (!sutunlar.Contains("Alış fiyatı")) urun.AlisFiyati = eski.AlisFiyati;
            if (!sutunlar.Contains("Satış fiyatı 1")) urun.SatisFiyati1 = eski.SatisFiyati1;
            if (!sutunlar.Contains("Satış fiyatı 2")) urun.SatisFiyati2 = eski.SatisFiyati2;
            if (!sutunlar.Contains("Satış fiyatı 3")) urun.SatisFiyati3 = eski.SatisFiyati3;
            if (!sutunlar.Contains("KDV %")) urun.KdvOrani = eski.KdvOrani;
            if (!sutunlar.Contains("Stok")) urun.Stok = eski.Stok;
            if (!sutunlar.Contains("Kritik stok")) urun.AsgariStok = eski.AsgariStok;
        }
    }

    public static List<Cari>? CarileriOku(CariTur tur, out string? dosya)
    {
        // Only the name header is required for accounts.
        var liste = Oku(CariSutunlari, out dosya, "Ad");
        // The kind is applied to every row here because the sheet has no column for it; a
        // cancelled dialog yields null and is skipped.
        liste?.ForEach(c => c.Tur = tur);
        return liste;
    }

    /// <summary>
    /// Blank or whitespace becomes null; anything else is trimmed.
    /// </summary>
    private static string? Bos(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Blank input returns the default without calling Metin.Sayi; otherwise the same default is
    /// passed on for unparsable text.
    /// </summary>
    private static decimal Sayi(string v, decimal varsayilan = 0) => string.IsNullOrWhiteSpace(v) ? varsayilan : Metin.Sayi(v, varsayilan);
    /// <summary>
    /// After Metin.Normal, spaces, dots and percent signs are removed, so "Satış fiyatı 1" and
    /// "Satış fiyatı1" give the same key.
    /// </summary>
    private static string Anahtar(string s) => Metin.Normal(s).Replace(" ", "").Replace(".", "").Replace("%", "");


    /// <summary>Ürünleri iç formatta (Excel ile aynı sütunlar) verilen yola yazar.</summary>
    public static void UrunleriDosyayaYaz(string yol, IEnumerable<Urun> urunler) => Yaz(UrunSutunlari, urunler, yol, "Ürünler");


    /// <summary>İç formattaki (aynı sütun başlıklarıyla) bir Excel'den ürünleri okur.
    /// Kullanıcıdan dosya sormaz; verilen yolu okur.</summary>
    public static List<Urun>? UrunleriDosyadanOku(string yol) => OkuDosya(UrunSutunlari, yol, "Barkod", "Ürün adı");

    /// <summary>
    /// Templates keep the fixed name; exports get a timestamp so repeated saves suggest different
    /// files.
    /// </summary>
    internal static void Kaydet<T>(Sutun<T>[] sutunlar, IEnumerable<T> satirlar, string dosyaAdi, string sayfaAdi, bool sablon = false)
    {
        var dilog = new SaveFileDialog
        {
            FileName = sablon ? dosyaAdi + ".xlsx" : $"{dosyaAdi}-{DateTime.Now:yyyyMMdd-HHmm}.xlsx",
            Filter = "Excel|*.xlsx",
        };
        // A cancelled dialog writes nothing.
        if (dilog.ShowDialog() != true) return;
        Yaz(sutunlar, satirlar, dilog.FileName, sayfaAdi);
        // The file is already saved, so failure to open it with the shell is ignored.
        try { Process.Start(new ProcessStartInfo(dilog.FileName) { UseShellExecute = true }); } catch { }
    }

    private static void Yaz<T>(Sutun<T>[] sutunlar, IEnumerable<T> satirlar, string yol, string sayfaAdi)
    {
        using var wb = new XLWorkbook();
        var sayfa = wb.Worksheets.Add(sayfaAdi);
        // Row 1 holds the canonical headers, which are exactly what OkuDosya matches on when the
        // file is read back.
        for (var c = 0; c < sutunlar.Length; c++)
        {
            var hucre = sayfa.Cell(1, c + 1);
            hucre.Value = sutunlar[c].Baslik;
            hucre.Style.Font.Bold = true;
            hucre.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8F0FE");
        }
        // Data starts on row 2, under the header row.
        var satir = 2;
        foreach (var nesne in satirlar)
        {
            for (var c = 0; c < sutunlar.Length; c++)
            {
                var deger = sutunlar[c].Oku(nesne);
                var hucre = sayfa.Cell(satir, c + 1);
                // Decimals are stored as numbers with two decimals shown; other values go in as
                // text cells, so a barcode is not turned into a number. Null leaves the cell
                // empty.
                if (deger is decimal d) { hucre.Value = d; hucre.Style.NumberFormat.Format = "#,##0.00"; }
                else if (deger != null) { hucre.Value = deger.ToString(); hucre.Style.NumberFormat.Format = "@"; }
            }
            satir++;
        }
        // Keeps the header visible while scrolling; column widths are clamped between 8 and 60.
        sayfa.SheetView.FreezeRows(1);
        sayfa.Columns().AdjustToContents(8, 60);
        wb.SaveAs(yol);
    }

    /// <summary>Dosya seçtirir ve zorunlu sütunları kontrol ederek okur. <c>null</c>: iptal.</summary>
    private static List<T>? Oku<T>(Sutun<T>[] sutunlar, out string? dosya, params string[] zorunlu) where T : new() =>
        Oku(sutunlar, out dosya, null, zorunlu);

    private static List<T>? Oku<T>(Sutun<T>[] sutunlar, out string? dosya, HashSet<string>? bulunan, params string[] zorunlu) where T : new()
    {
        dosya = null;
        // Macro-enabled .xlsm is accepted for reading, though writing always produces .xlsx.
        var dilog = new OpenFileDialog { Filter = "Excel|*.xlsx;*.xlsm", Title = "Yüklenecek Excel dosyasını seçin" };
        if (dilog.ShowDialog() != true) return null;
        // dosya is set only after the user confirms, so it is null whenever the method returns
        // null.
        dosya = dilog.FileName;
        return OkuDosya(sutunlar, dilog.FileName, bulunan, zorunlu);
    }

    private static List<T>? OkuDosya<T>(Sutun<T>[] sutunlar, string yol, params string[] zorunlu) where T : new() =>
        OkuDosya(sutunlar, yol, null, zorunlu);

    private static List<T>? OkuDosya<T>(Sutun<T>[] sutunlar, string yol, HashSet<string>? bulunan, params string[] zorunlu) where T : new()
    {
        using var wb = new XLWorkbook(yol);
        // Only the first worksheet is read; other sheets are ignored.
        var sayfa = wb.Worksheets.First();
        // An empty sheet gives 0 columns, so nothing matches and any required header is reported
        // missing.
        var sonKolon = sayfa.LastColumnUsed()?.ColumnNumber() ?? 0;
        var eslesme = new Dictionary<int, Sutun<T>>();
        for (var c = 1; c <= sonKolon; c++)
        {
            var baslik = Anahtar(sayfa.Cell(1, c).GetString());
            if (baslik.Length == 0) continue;
            // The first table entry whose header or alias has the same key is chosen.
            var sutun = sutunlar.FirstOrDefault(x => Anahtar(x.Baslik) == baslik || x.Takma.Any(t => Anahtar(t) == baslik));
            // If two sheet columns map to the same entry, only the leftmost is used. Example:
            // "Fiyat" in C and "Satış fiyatı" in D both mean Satış fiyatı 1, so D is ignored.
            if (sutun != null && !eslesme.ContainsValue(sutun)) eslesme[c] = sutun;
        }
        // Hangi sütunların bulunduğu çağırana bildirilir: ör. fiyat hiç verilmediyse, boş gelen ürünün
        // 0 diye kaydedilmesi yerine mevcut fiyat korunabilir.
        bulunan?.UnionWith(eslesme.Values.Select(s => s.Baslik));
        // Required names are compared with canonical headers, so aliases that matched count as
        // present.
        var eksik = zorunlu.Where(z => !eslesme.Values.Any(s => s.Baslik == z)).ToList();
        if (eksik.Count > 0)
            throw new IslemHatasi("Excel'in ilk satırında şu sütun başlıkları bulunamadı: " + string.Join(", ", eksik) + ".\n\nBoş şablonu kaydedip onu doldurmanız önerilir.");

        var liste = new List<T>();
        // With no used rows this is 1 and the loop does not run, giving an empty list rather than
        // null.
        var sonSatir = sayfa.LastRowUsed()?.RowNumber() ?? 1;
        for (var s = 2; s <= sonSatir; s++)
        {
            // Blank rows in the middle of the data are skipped instead of producing empty objects.
            if (sayfa.Row(s).IsEmpty()) continue;
            var nesne = new T();
            // Properties without a matched column keep the defaults of new T().
            foreach (var (kolon, sutun) in eslesme)
            {
                var hucre = sayfa.Cell(s, kolon);
                // Numeric cells are formatted without grouping or exponent, so a barcode stored as
                // the number 8690000000001 comes back as "8690000000001" before the setter parses
                // or keeps it.
                var deger = hucre.DataType == XLDataType.Number ? hucre.GetDouble().ToString("0.############", Metin.Tr) : hucre.GetString();
                sutun.Yaz(nesne, deger.Trim());
            }
            liste.Add(nesne);
        }
        return liste;
    }

    /// <summary>
    /// Oku returns the value written to a cell; Yaz receives the trimmed cell text and applies the
    /// column's parsing.
    /// </summary>
    internal sealed record Sutun<T>(string Baslik, string[] Takma, Func<T, object?> Oku, Action<T, string> Yaz);
}
