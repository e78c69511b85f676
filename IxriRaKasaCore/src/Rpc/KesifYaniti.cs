namespace IxriRa.Kasa.Core.Rpc;

/// <summary>UDP keşif sorusuna ana kasanın verdiği yanıt.</summary>
public class KesifYaniti
{
    public string FirmaAdi { get; set; } = "";
    public string MakineAdi { get; set; } = "";
    public int Port { get; set; }
    /// <summary>İstemcide, yanıtın geldiği adresten doldurulur.</summary>
    public string? Adres { get; set; }
}
