using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// Merkez (CYTAREX) ile ilgili kullanıcıya açık işlem hataları.
/// </summary>
public sealed class MerkezeUlasilamadi : IslemHatasi
{
    /// <summary>
    /// Takes no arguments, so every failure to reach the central service shows this fixed message.
    /// </summary>
    public MerkezeUlasilamadi()
        : base("CYTAREX merkezine ulaşılamadı. İnternet bağlantısını kontrol edin.")
    {
    }
}
