using System.Text.Json;

namespace IxriRa.Kasa.Core.Rpc;

/// <summary>İstemci ve sunucunun paylaştığı RPC ayarları.</summary>
public static class RpcSabitleri
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>IOturumServisi → "Oturum": baştaki I ve sondaki "Servisi" atılır.</summary>
    public static string ServisAdi(Type arayuz)
    {
        var ad = arayuz.Name;
        if (ad.Length > 1 && ad[0] == 'I' && char.IsUpper(ad[1])) ad = ad[1..];
        return ad.EndsWith("Servisi") ? ad[..^"Servisi".Length] : ad;
    }
}
