/*
 * Five message kinds; Bilgi is first, so it is the default.
 */
namespace IxriRa.Kasa.Pencereler;

public enum MesajTuru
{
    Bilgi,
    Basari,
    Uyari,
    Hata,
    Soru
}
