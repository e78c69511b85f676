using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Core.Servisler;

/// <summary>
/// Şubeler arası zincir (merkez + şubeler): kurulum, şube daveti/katılımı, ayrılma,
/// kurtarma, eşitleme ve rapor.
/// </summary>
public interface IZincirServisi
{
    /// <summary>
    /// Has no Yetki attribute, so any session can read chain status; Esitle is likewise
    /// unrestricted.
    /// </summary>
    Task<ZincirDurumu> Durum();

    [Yetki(Modeller.Yetki.Ayarlar)]
    Task<ZincirKurulumSonucu> Kur(string zincirAdi, bool merkezSatisYapar, string merkezSubeAdi);

    /// <summary>
    /// Merkez: şube davet eder.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task<SubeDaveti> SubeDavetEt(string subeKodu, string subeAdi, bool yenidenBagla);

    [Yetki(Modeller.Yetki.Ayarlar)]
    Task DavetSil(string kod);

    /// <summary>
    /// onay decides whether the join request is accepted or rejected.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task KatilimiOnayla(string kod, bool onay);

    /// <summary>
    /// The branch side calls this with the invite code and waits for head office approval.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task<KatilimBeklemesi> Katil(string kod);

    [Yetki(Modeller.Yetki.Ayarlar)]
    Task KatilimdanVazgec();

    /// <summary>
    /// Merkez: şubeyi zincirden çıkarır.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task SubeCikar(string subeKodu);

    /// <summary>
    /// Şube: zincirden ayrılır.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task Ayril();

    /// <summary>
    /// A new recovery code is issued; Kurtar needs it together with the chain id.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task<string> YeniKurtarmaKodu();

    /// <summary>
    /// Zincir kimliği ve kurtarma kodu ile geri dönüş.
    /// </summary>
    [Yetki(Modeller.Yetki.Ayarlar)]
    Task Kurtar(string zincirId, string kurtarmaKodu);

    Task<ZincirDurumu> Esitle();

    /// <summary>Merkez: şube raporu.</summary>
    [Yetki(Modeller.Yetki.Raporlar)]
    Task<SubeRaporu> Rapor(DateTime baslangic, DateTime bitis);
}
