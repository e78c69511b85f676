/*
 * Contract for card payment terminals: identity, readiness and an Otomatik flag, plus a
 * cancellable async payment with an instalment count and a refund that takes an optional approval
 * code.
 */
using System.Threading;

namespace IxriRa.Kasa.Entegrasyon.Pos;

/// <summary>Banka POS terminali.</summary>
public interface IPosTerminali
{
    string Kod { get; }
    string Ad { get; }
    bool Hazir { get; }
    string Aciklama { get; }
    bool Otomatik { get; }
    Task<PosSonuc> Odeme(decimal tutar, int taksit, PosAyarlari ayar, CancellationToken iptal);
    Task<PosSonuc> Iade(decimal tutar, string? onayKodu, PosAyarlari ayar, CancellationToken iptal);
}
