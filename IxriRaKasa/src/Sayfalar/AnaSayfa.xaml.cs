using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Entegrasyon.Yazici;

namespace IxriRa.Kasa.Sayfalar;

/// <summary>Dikkat gerektiren bir konu: simgesi, metni, vurgu rengi ve tıklanınca gidilecek sayfa.</summary>
public sealed record DikkatOgesi(
    MaterialDesignThemes.Wpf.PackIconKind Ikon,
    DikkatTonu Ton,
    string Baslik,
    string Deger,
    string? Git = null,
    Action? Eylem = null);

/// <summary>
/// Null Ikon shows text without an icon; null Renk keeps the default color.
/// </summary>
public sealed record DurumParcasi(MaterialDesignThemes.Wpf.PackIconKind? Ikon, string Metin, string? Renk = null);
