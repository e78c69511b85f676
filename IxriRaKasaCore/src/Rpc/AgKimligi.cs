using System.Security.Cryptography;
using System.Text;

namespace IxriRa.Kasa.Core.Rpc;

/// <summary>
/// Ana kasanın ağdaki kimliği: rastgele bir sır ile istemcinin gönderdiği sayı üzerinden
/// HMAC-SHA256. Sırrın kendisi ağa çıkmaz.
/// </summary>
public static class AgKimligi
{
    public static bool SayiGecerli(string? n) => n is { Length: 64 } && n.All(Uri.IsHexDigit);

    public static bool SirGecerli(string? sir) => sir is { Length: 64 } && sir.All(Uri.IsHexDigit);

    public static string YeniSir() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    public static string Hesapla(string sir, string n) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(sir), Encoding.UTF8.GetBytes(n)));

    public static bool Dogru(string? sir, string sayi, string yanit) =>
        SirGecerli(sir) && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Hesapla(sir!, sayi)), Encoding.UTF8.GetBytes(yanit.Trim().ToLowerInvariant()));
}
