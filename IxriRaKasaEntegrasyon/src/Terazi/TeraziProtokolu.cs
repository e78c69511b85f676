using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using IxriRa.Kasa.Core.Serileme;
using IxriRa.Kasa.Entegrasyon.Okc;

namespace IxriRa.Kasa.Entegrasyon.Terazi;

/// <summary>Terazi protokol türü.</summary>
public enum TeraziProtokolu
{
    CasEcr = 1,   // CAS ER/CL isteğe bağlı ağırlık okuma
    Surekli = 2,   // Dibal/Zest/Mettler sürekli akışlı sürüm (STX..ETX)
    /// <summary>
    /// Expects a "S" request followed by CR LF; the reply carries the sign, the value and the unit.
    /// </summary>
    Toledo = 3    // Mettler-Toledo MT-SICS (S <CR><LF> → S S +/- n.nn <unit>)
}
