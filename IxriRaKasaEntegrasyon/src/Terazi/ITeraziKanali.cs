/*
 * Disposable scale connection contract: Yaz sends bytes, and Topla returns bytes for a millisecond
 * limit and an optional yeterli test.
 */
using System.Management;
using IxriRa.Kasa.Entegrasyon.Yazici;

namespace IxriRa.Kasa.Entegrasyon.Terazi;

/// <summary>Terazi bağlantı kanalı.</summary>
public interface ITeraziKanali : IDisposable
{
    void Yaz(params byte[] veri);
    byte[] Topla(int ms, Func<byte[], bool>? yeterli = null);
    void Bosalt();
}
