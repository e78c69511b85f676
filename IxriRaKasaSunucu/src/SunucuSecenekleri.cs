namespace IxriRa.Kasa.Sunucu;

/// <summary>Sunucu başlatılırken verilen seçenekler.</summary>
public sealed class SunucuSecenekleri
{
    public required string VeriKlasoru { get; init; }
    public int Port { get; init; } = 5899;
    /// <summary>Açıkken tüm arayüzler, kapalıyken yalnız yerel döngü dinlenir.</summary>
    public bool AgPaylasimi { get; init; }
    public string? AgAnahtari { get; init; }
    public string Surum { get; init; } = "1.0.0";
    public string? MerkezAdresi { get; init; }
    /// <summary>Lisans kurulum tarihinin yazıldığı kayıt defteri yolu (HKCU altında).</summary>
    public string LisansKayitYolu { get; init; } = @"Software\IxriRa\Kasa";
}
