/*
 * Exposes the branch-chain operations as a service and forwards each call to the chain manager
 * held in the server context. When that manager is null, Durum returns a closed status with a
 * branch limit of 2, and every other operation fails through Y with a user-facing error.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class ZincirServisi : ServisTabani, IZincirServisi
{
    public ZincirServisi(SunucuBaglami b) : base(b) { }

    /// <summary>Merkez bağlantısı yoksa zincir işlemleri anlaşılır bir hatayla reddedilir.</summary>
    private Sunucu.Zincir.ZincirYoneticisi Y => B.Zincir ?? throw Hata("IXRIRA merkez bağlantısı kapalı. Şube zinciri için ana kasanın internete bağlı olması gerekir.");

    public async Task<ZincirDurumu> Durum()
    {
        var y = B.Zincir;
        // Durum reads B.Zincir directly instead of going through Y, so a missing connection gives
        // a status object rather than an error.
        return y != null ? await y.Durum(true) : new ZincirDurumu { MerkezAcik = false, SubeSiniri = 2 };
    }
    public Task<ZincirKurulumSonucu> Kur(string zincirAdi, bool merkezSatisYapar, string merkezSubeAdi) => Y.Kur(zincirAdi, merkezSatisYapar, merkezSubeAdi);
    public Task<SubeDaveti> SubeDavetEt(string subeKodu, string subeAdi, bool yenidenBagla) => Y.SubeDavetEt(subeKodu, subeAdi, yenidenBagla);
    public Task DavetSil(string kod) => Y.DavetSil(kod);
    public Task KatilimiOnayla(string kod, bool onay) => Y.KatilimiOnayla(kod, onay);
    public Task<KatilimBeklemesi> Katil(string kod) => Y.Katil(kod);
    public Task KatilimdanVazgec() => Y.KatilimdanVazgec();
    public Task SubeCikar(string subeKodu) => Y.SubeCikar(subeKodu);
    public Task Ayril() => Y.Ayril();
    public Task<string> YeniKurtarmaKodu() => Y.YeniKurtarmaKodu();
    public Task Kurtar(string zincirId, string kurtarmaKodu) => Y.Kurtar(zincirId, kurtarmaKodu);
    public Task<ZincirDurumu> Esitle() => Y.Esitle();
    public Task<SubeRaporu> Rapor(DateTime baslangic, DateTime bitis) => Y.Rapor(baslangic, bitis);
}
