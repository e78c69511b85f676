/*
 * Lists the kinds of connected device, with Bilinmiyor as the zero default.
 */
namespace IxriRa.Kasa.Entegrasyon;

/// <summary>Bağlı cihaz türü.</summary>
public enum CihazTuru
{
    Bilinmiyor = 0,
    Okc = 1,
    BankaPos = 2,
    Terazi = 3,
    UsbSeri = 4,
    Bluetooth = 5,
    YerlesikSeri = 6,
    UsbBilinmeyen = 7
}
