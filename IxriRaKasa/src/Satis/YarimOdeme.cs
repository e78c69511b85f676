using System.Text.Json;

using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Satis;

/// <summary>
/// Yarım kalmış ödeme: kart çekilmiş ya da yazarkasa fişi kesilmiş ama satış tamamlanmamış.
/// Satış kaydını ve ödemenin hangi adımlarının gerçekleştiğini taşır.
/// </summary>
public sealed class YarimOdeme
{
    // Kayıt serileştirilip saklanıyor — dışarıdaki nesne sonradan değişse de bu kopya değişmez.
    private readonly string _kayit;
    /// <summary>
    /// The record is serialized as soon as it arrives, so later changes to the caller's object do
    /// not reach the stored copy.
    /// </summary>
    public YarimOdeme(SatisKayit k, bool kartAlindi, bool okcKesildi)
    {
        _kayit = JsonSerializer.Serialize(k, RpcSabitleri.Json);
        KartAlindi = kartAlindi;
        OkcKesildi = okcKesildi;
        Kart = k.Kart;
        Onay = k.PosOnayKodu;
        OkcFisNo = k.OkcFisNo;
        // The total adds up every payment type, not only the card amount.
        Toplam = k.Nakit + k.Kart + k.Veresiye + k.Havale + k.YemekKarti;
    }

    /// <summary>POS'tan tutar çekildi mi.</summary>
    public bool KartAlindi { get; }

    /// <summary>Yazarkasa fişi kesildi mi.</summary>
    public bool OkcKesildi { get; }

    /// <summary>POS'tan çekilmiş tutar.</summary>
    public decimal Kart { get; }

    public string? Onay { get; }
    public string? OkcFisNo { get; }
    public decimal Toplam { get; }

    /// <summary>Gerçek kayıt. _kayit değişmeyen metin — her çağrı taze bir nesne döndürür.</summary>
    public SatisKayit Kayit() => JsonSerializer.Deserialize<SatisKayit>(_kayit, RpcSabitleri.Json)!;

    /// <summary>
    /// Gerçekleşmiş adımların okunur özeti — örneğin çekilen kart tutarı ve onay kodu,
    /// kesilen fişin numarası.
    /// </summary>
    public string Aciklama
    {
        // When both steps happened, the two parts are joined with " ve ". When neither happened,
        // the result is an empty string.
        get
        {
            var kart = KartAlindi ? $"kartla {Metin.ParaTl(Kart)} çekildi" + (Onay != null ? $" (onay kodu {Onay})" : "") : null;
            var fis = OkcKesildi ? "yazarkasa fişi kesildi" + (OkcFisNo != null ? $" (fiş {OkcFisNo})" : "") : null;
            return string.Join(" ve ", new[] { kart, fis }.Where(x => x != null));
        }
    }
}
