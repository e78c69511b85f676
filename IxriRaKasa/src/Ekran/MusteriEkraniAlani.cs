/*
 * Holds the settings of one customer-display field. These are its kind; its placement and size as
 * X, Y, G and H, which the renderer passes together as one Rect to YuzdePanel.SetAlan; its own
 * text; and its colour and font choices.
 */
namespace IxriRa.Kasa.Ekran;

public class MusteriEkraniAlani
{
    public MusteriAlanTuru Tur { get; set; }
    public double X { get; set; }          // tuvalin yüzde konumu (0-100)
    public double Y { get; set; }
    public double G { get; set; } = 30;    // yüzde boyut
    public double H { get; set; } = 10;
    public string? Metin { get; set; }
    // renk/yazı ayarları
    public string? Zemin { get; set; } = "#FFFFFF";
    public string? Renk { get; set; } = "#111111";
    /// <summary>
    /// Clamped to 0.15–0.95 when the renderer derives the font size and list row height from it.
    /// </summary>
    public double YaziOrani { get; set; } = 0.5;   // kutu yüksekliğine oranı
    public bool Kalin { get; set; } = true;
    public int Hiza { get; set; } = 1;             // 0 sol 1 orta 2 sağ
    public string YaziTipi { get; set; } = "Segoe UI";
}
