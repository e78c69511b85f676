namespace IxriRa.Kasa.Altyapi;

/// <summary>Destek talebinin konu seçenekleri (yeni talep penceresindeki sıra).</summary>
public static class DestekKategorileri
{
    public static IEnumerable<string> Hepsi { get; } = ["Genel soru", "Hata bildirimi", "Dilek-Şikayet"];
}
