/*
 * Bundles one SatisKayit with one SatisDetay; each property starts as a new instance rather than
 * null.
 */
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Altyapi;

public sealed class BekleyenSatis
{
    public SatisKayit Kayit { get; set; } = new();
    public SatisDetay Detay { get; set; } = new();
}
