/*
 * Four tile styles; Renkli is first, so it is the default.
 */
namespace IxriRa.Kasa.Kontroller;

public enum KutucukTuru
{
    Renkli,
    Ana,
    Sade,
    Kompakt
}
