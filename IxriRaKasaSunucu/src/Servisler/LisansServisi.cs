/*
 * Exposes license status, activation and update entitlement by passing each call to B.Lisans;
 * Durum calls its Durum with false.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class LisansServisi : ServisTabani, ILisansServisi
{
    public LisansServisi(SunucuBaglami b) : base(b) { }

    public Task<LisansDurum> Durum() => B.Lisans.Durum(false);

    public Task<LisansDurum> Etkinlestir(string anahtar) => B.Lisans.Etkinlestir(anahtar);

    public Task<GuncellemeYetkisi> GuncellemeYetkisi() => B.Lisans.GuncellemeYetkisi();
}
