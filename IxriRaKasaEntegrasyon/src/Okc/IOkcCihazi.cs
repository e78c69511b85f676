/*
 * Contract every fiscal cash register driver implements: identity and readiness properties, plus
 * async connect, receipt, X report, Z report and drawer operations that each take OkcAyarlari.
 */
namespace IxriRa.Kasa.Entegrasyon.Okc;

/// <summary>ÖKC (yazarkasa) cihazı.</summary>
public interface IOkcCihazi
{
    string Kod { get; }
    string Ad { get; }
    bool Hazir { get; }
    string Aciklama { get; }
    Task<OkcSonuc> Baglan(OkcAyarlari ayar);
    Task<OkcSonuc> FisKes(OkcFis fis, OkcAyarlari ayar);
    Task<OkcSonuc> XRaporu(OkcAyarlari ayar);
    Task<OkcSonuc> ZRaporu(OkcAyarlari ayar);
    Task<OkcSonuc> CekmeceAc(OkcAyarlari ayar);
}
