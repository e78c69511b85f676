/*
 * Stores passwords as PBKDF2-SHA256 strings in "pbkdf2$iterations$salt$hash" form and checks a
 * candidate password against such a string.
 */
using System.Security.Cryptography;

namespace IxriRa.Kasa.Sunucu.Altyapi;

/// <summary>PBKDF2 ile şifre saklama — "pbkdf2$yineleme$tuz$hash".</summary>
public static class SifreYardimci
{
    private const int Tekrar = 120_000;

    public static string Hashle(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tekrar, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Tekrar}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(hash)}";
    }

    public static bool Dogrula(string sifre, string kayit)
    {
        var p = kayit.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2") return false;
        // The iteration count is read from the stored record, so records hashed with a different
        // count still verify.
        var tekrar = int.Parse(p[1]);
        var tuz = Convert.FromBase64String(p[2]);
        var hash = Convert.FromBase64String(p[3]);
        var test = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, tekrar, HashAlgorithmName.SHA256, hash.Length);
        // A constant-time comparison keeps the timing from revealing how many bytes match.
        return CryptographicOperations.FixedTimeEquals(test, hash);
    }
}
