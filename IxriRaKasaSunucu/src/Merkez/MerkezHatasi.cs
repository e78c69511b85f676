using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// Merkez RPC çağrılarında fırlatılan, makine-okunur hata kodu taşıyan
/// <see cref="IslemHatasi"/> türeyicisi.
/// </summary>
public sealed class MerkezHatasi : IslemHatasi
{
    /// <summary>
    /// Callers branch on kod rather than mesaj, so the mesaj text may change freely.
    /// </summary>
    public MerkezHatasi(string mesaj, string kod)
        : base(mesaj)
    {
        Kod = kod;
    }

    public string Kod { get; }
}
