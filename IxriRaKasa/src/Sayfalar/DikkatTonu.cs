/*
 * Four attention tones; Uyari is first, so it is the default.
 */
namespace IxriRa.Kasa.Sayfalar;

public enum DikkatTonu
{
    Uyari,
    Bilgi,
    Tehlike,
    Iyi
}
