/*
 * Computes EAN check digits. EAN-13 weights its first twelve digits 1,3,1,… and EAN-8 weights its
 * first seven 3,1,3,…. In both cases the check digit is (10 − sum mod 10) mod 10.
 */
namespace IxriRa.Kasa.Core.Yardimcilar;

public static class BarkodYardimci
{
    /// <summary>
    /// Needs at least twelve leading digit characters; shorter input throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static int Ean13KontrolHanesi(string ilk12)
    {
        int t = 0;
        for (int i = 0; i < 12; i++) { int r = ilk12[i] - '0'; t += i % 2 == 0 ? r : r * 3; }
        return (10 - t % 10) % 10;
    }

    public static bool Ean13Gecerli(string? b)
        => b is not null && b.Length == 13 && b.All(char.IsDigit) && Ean13KontrolHanesi(b) == b[12] - '0';

    public static bool Ean8Gecerli(string? b)
    {
        if (b is null || b.Length != 8 || !b.All(char.IsDigit)) return false;
        int t = 0; for (int i = 0; i < 7; i++) { int r = b[i] - '0'; t += i % 2 == 0 ? r * 3 : r; }
        return (10 - t % 10) % 10 == b[7] - '0';
    }

    public static string Ean13Tamamla(string ilk12)
        => ilk12 + Ean13KontrolHanesi(ilk12);
}
