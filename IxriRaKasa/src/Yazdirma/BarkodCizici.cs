using System.Windows;
using System.Windows.Media;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Yazdirma;

/// <summary>
/// Barkod çizimi: 12-13 haneli sayı EAN-13 (13. hane denetim hanesi), geçerli 8 haneli sayı EAN-8,
/// diğer her şey Code 128 (çift sayıda rakam C kümesiyle, başka metin B kümesiyle). Çubuklar
/// verilen alanı boydan boya doldurur.
/// </summary>
public static class BarkodCizici
{
    /// <summary>Code 128 simgeleri 0-106: çubuk, boşluk, çubuk... genişlikleri (106 = Stop).</summary>
    private static readonly string[] Kod128 =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <summary>EAN L kümesi (0 = boşluk, 1 = çubuk); R kümesi bunun tersi, G kümesi R'nin aynası.</summary>
    private static readonly string[] EanL = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    /// <summary>İlk haneye göre soldaki altı hanenin L/G sırası.</summary>
    private static readonly string[] EanSira = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    public static ImageSource Cizim(string veri, double genislik, double yukseklik)
    {
        veri = (veri ?? "").Trim();
        var moduller = Ean(veri) ?? Code128(veri);
        var grup = new GeometryGroup();
        double m = genislik / moduller.Length;
        for (int i = 0; i < moduller.Length; i++)
        {
            if (!moduller[i]) continue;
            int j = i;
            while (j + 1 < moduller.Length && moduller[j + 1]) j++;
            grup.Children.Add(new RectangleGeometry(new Rect(i * m, 0, (j - i + 1) * m, yukseklik)));
            i = j;
        }
        var cizim = new DrawingGroup();
        // The white ground fixes the picture's bounds to the whole area, bars or not.
        cizim.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, genislik, yukseklik))));
        cizim.Children.Add(new GeometryDrawing(Brushes.Black, null, grup));
        var resim = new DrawingImage(cizim);
        resim.Freeze();
        return resim;
    }

    /// <summary>EAN-13 (12 haneye denetim hanesi eklenir) ya da EAN-8; geçerli değilse null.</summary>
    private static bool[]? Ean(string v)
    {
        if (v.Length == 12 && v.All(char.IsAsciiDigit)) v = BarkodYardimci.Ean13Tamamla(v);
        var ean8 = BarkodYardimci.Ean8Gecerli(v);
        if (!ean8 && !BarkodYardimci.Ean13Gecerli(v)) return null;

        static string Ters(string s) => new(s.Select(c => c == '0' ? '1' : '0').ToArray());
        // EAN-8: four L and four R digits. EAN-13: the first digit picks the L/G order of the next six.
        int bas = ean8 ? 0 : 1, yari = ean8 ? 4 : 6;
        var b = new System.Text.StringBuilder("101");
        for (int i = 0; i < yari; i++)
        {
            var l = EanL[v[bas + i] - '0'];
            b.Append(ean8 || EanSira[v[0] - '0'][i] == 'L' ? l : new string(Ters(l).Reverse().ToArray()));
        }
        b.Append("01010");
        for (int i = bas + yari; i < v.Length; i++) b.Append(Ters(EanL[v[i] - '0']));
        b.Append("101");
        return b.ToString().Select(c => c == '1').ToArray();
    }

    private static bool[] Code128(string v)
    {
        var degerler = new List<int>();
        if (v.Length >= 2 && v.Length % 2 == 0 && v.All(char.IsAsciiDigit))
        {
            degerler.Add(105);                                  // Start C: two digits a symbol
            for (int i = 0; i < v.Length; i += 2) degerler.Add((v[i] - '0') * 10 + v[i + 1] - '0');
        }
        else
        {
            degerler.Add(104);                                  // Start B: printable ASCII
            // B has no letters outside ASCII; such a character is written as '?'.
            foreach (var c in v) degerler.Add(c is >= ' ' and <= '~' ? c - ' ' : '?' - ' ');
        }
        int denetim = degerler[0];
        for (int i = 1; i < degerler.Count; i++) denetim += degerler[i] * i;
        degerler.Add(denetim % 103);
        degerler.Add(106);

        var moduller = new List<bool>();
        foreach (var d in degerler)
            for (int i = 0; i < Kod128[d].Length; i++)
                moduller.AddRange(Enumerable.Repeat(i % 2 == 0, Kod128[d][i] - '0'));
        return moduller.ToArray();
    }
}
