/*
 * Holds a named label size on an EtiketKagidi; Sutun and Satir default to 1, both spacings to 0.
 */
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Yazdirma;

/// Bir etiket boyutu tanımi.
public sealed record EtiketOlcusu(
    string Ad, EtiketKagidi Kagit,
    double Gen, double Yuk, int Sutun = 1, int Satir = 1,
    double YatayAralik = 0, double DikeyAralik = 0)
{
    /// <summary>
    /// Overrides the record's generated member listing so the text form is just Ad.
    /// </summary>
    public override string ToString() => Ad;
}
