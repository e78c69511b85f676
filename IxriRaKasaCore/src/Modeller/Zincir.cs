/*
 * Models a store chain as one register sees it. ZincirDurumu gathers this register's role, codes
 * and sync state, the pending join request, the branch list and the invitations. SubeRaporu
 * compares a period with a previous one. It holds one SubeRaporSatiri per branch, a separate
 * Toplam row and per-day SubeGunDegeri values keyed by branch Kod. The status strings of
 * invitations and join requests start as "bekliyor" and "istek".
 */
namespace IxriRa.Kasa.Core.Modeller;

/// <summary>Zincirin bu kasa açısından durumu</summary>
public class ZincirDurumu
{
    public ZincirRolu Rol { get; set; }
    public string? ZincirId { get; set; }
    public string? ZincirAdi { get; set; }
    /// <summary>Şube kipindeyken bu kasanın şube kodu ve adı</summary>
    public string? SubeKodu { get; set; }
    public string? SubeAdi { get; set; }
    public bool MerkezSatisYapar { get; set; }
    /// <summary>Merkez kipi açık mı</summary>
    public bool MerkezAcik { get; set; }
    /// <summary>
    /// SonEsitleme is null until a value is set.
    /// </summary>
    public DateTime? SonEsitleme { get; set; }
    public string? Hata { get; set; }
    /// <summary>Zincirin en çok şube sayısı</summary>
    public int SubeSiniri { get; set; }
    public KatilimBeklemesi? Katilim { get; set; }
    public string? SonDurum { get; set; }
    public List<SubeBilgi> Subeler { get; set; } = new();
    public List<SubeDaveti> Davetler { get; set; } = new();
}

/// <summary>Bir şube daveti</summary>
public class SubeDaveti
{
    public string Kod { get; set; } = "";
    public string SubeKodu { get; set; } = "";
    public string SubeAdi { get; set; } = "";
    public string Durum { get; set; } = "bekliyor";
    public DateTime Bitis { get; set; }
    public string? DogrulamaNo { get; set; }
}

/// <summary>Bekleyen katılım isteği</summary>
public class KatilimBeklemesi
{
    public string Kod { get; set; } = "";
    public string ZincirAdi { get; set; } = "";
    public string SubeKodu { get; set; } = "";
    public string SubeAdi { get; set; } = "";
    public string DogrulamaNo { get; set; } = "";
    public string Durum { get; set; } = "istek";
    public string? Mesaj { get; set; }
    public DateTime Zaman { get; set; }
}

/// <summary>Zincir kurulum sonucu</summary>
public class ZincirKurulumSonucu
{
    public string ZincirId { get; set; } = "";
    public string KurtarmaKodu { get; set; } = "";
    public string? Uyari { get; set; }
}

/// <summary>Zincirdeki bir şube</summary>
public class SubeBilgi
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public bool Merkez { get; set; }
    /// <summary>Bu kasayla eşleşen şube</summary>
    public bool Ben { get; set; }
    public bool Aktif { get; set; } = true;
    public DateTime? Katilma { get; set; }
    public DateTime? SonGorulme { get; set; }
    public DateTime? SonOzet { get; set; }
    public int BekleyenPaket { get; set; }
    public decimal BugunCiro { get; set; }
    public int BugunFis { get; set; }
}

/// <summary>Zincir raporu — şube satırları, toplam ve günlük kırılım</summary>
public class SubeRaporu
{
    public DateTime Baslangic { get; set; }
    public DateTime Bitis { get; set; }
    /// <summary>
    /// The previous period bounds go with OncekiCiro and OncekiKar on each row.
    /// </summary>
    public DateTime OncekiBaslangic { get; set; }
    public DateTime OncekiBitis { get; set; }
    public List<SubeRaporSatiri> Satirlar { get; set; } = new();
    /// <summary>
    /// Toplam is created with Ad "Toplam". It lives outside Satirlar, so looping over Satirlar does
    /// not include it.
    /// </summary>
    public SubeRaporSatiri Toplam { get; set; } = new() { Ad = "Toplam" };
    public List<SubeGunDegeri> Gunluk { get; set; } = new();
}

public class SubeRaporSatiri
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public bool Merkez { get; set; }
    public decimal Ciro { get; set; }
    public decimal Iade { get; set; }
    /// <summary>
    /// NetCiro subtracts Iade from Ciro. Ciro 1200 with Iade 200 gives 1000.
    /// </summary>
    public decimal NetCiro => Ciro - Iade;
    public decimal Kar { get; set; }
    public int FisSayisi { get; set; }
    /// <summary>
    /// OrtalamaSepet divides gross Ciro, not NetCiro, and returns 0 when there are no receipts.
    /// Math.Round here uses the default to-even mode, unlike the away-from-zero rounding in
    /// Hesap.Yuvarla. Ciro 1000 over 3 receipts gives 333.33.
    /// </summary>
    public decimal OrtalamaSepet => FisSayisi == 0 ? 0 : Math.Round(Ciro / FisSayisi, 2);
    public decimal Iskonto { get; set; }
    public int IptalAdet { get; set; }
    public decimal IptalTutar { get; set; }
    public decimal Nakit { get; set; }
    public decimal Kart { get; set; }
    public decimal Veresiye { get; set; }
    public decimal Diger { get; set; }
    public decimal Gider { get; set; }
    public decimal OncekiCiro { get; set; }
    public decimal OncekiKar { get; set; }
    public DateTime? SonVeri { get; set; }
    public bool VeriEski { get; set; }
    public decimal Pay { get; set; }
}

public class SubeGunDegeri
{
    public DateTime Gun { get; set; }
    public string Kod { get; set; } = "";
    public decimal Ciro { get; set; }
    public decimal Kar { get; set; }
    public int FisSayisi { get; set; }
}
