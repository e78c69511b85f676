/*
 * Keeps open sessions in memory, keyed by a random token. Ekle issues a session, Bul looks it up
 * and slides its idle timeout, Sil ends it, and YetkiGuncelle pushes permission changes into
 * sessions already issued. The concurrent dictionary lets requests on different threads read and
 * change it without a shared lock.
 */
using System.Collections.Concurrent;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.Altyapi;

public sealed class OturumYoneticisi
{
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromHours(16);

    private readonly ConcurrentDictionary<string, Oturum> _oturumlar = new();

    public Oturum Ekle(int kullaniciId, string adSoyad, Yetki yetkiler, int kasaId, string kasaAdi)
    {
        // 24 random bytes become a 48-character uppercase hex token.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        var o = new Oturum { Token = token, KullaniciId = kullaniciId, AdSoyad = adSoyad, Yetkiler = yetkiler, KasaId = kasaId, KasaAdi = kasaAdi };
        _oturumlar[token] = o;
        return o;
    }

    public Oturum? Bul(string token)
    {
        if (string.IsNullOrEmpty(token) || !_oturumlar.TryGetValue(token, out var o)) return null;
        // A session idle longer than 16 hours is dropped by the lookup that finds it. Otherwise
        // its access time is refreshed, so active use keeps it alive.
        if (DateTime.Now - o.SonErisim > ZamanAsimi)
        {
            _oturumlar.TryRemove(token, out _);
            return null;
        }
        o.SonErisim = DateTime.Now;
        return o;
    }

    public void Sil(string token) => _oturumlar.TryRemove(token, out _);

    /// <summary>Kullanıcı yetkisi değiştiğinde / pasif edildiğinde açık
    /// oturumlarını güncellemek için.</summary>
    public void YetkiGuncelle(int kullaniciId, Yetki yetkiler, bool aktif)
    {
        foreach (var (anahtar, o) in _oturumlar)
            if (o.KullaniciId == kullaniciId)
            {
                if (!aktif) _oturumlar.TryRemove(anahtar, out _);
                else o.Yetkiler = yetkiler;
            }
    }

    public IReadOnlyCollection<Oturum> Aktifler => _oturumlar.Values.ToList();
}
