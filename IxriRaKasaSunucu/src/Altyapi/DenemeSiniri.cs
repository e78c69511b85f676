using System.Collections.Concurrent;

namespace IxriRa.Kasa.Sunucu.Altyapi;

/// <summary>
/// Şifre denemelerini sınırlar: art arda yanlış denemede hesabı geçici
/// olarak kilitler; başarılı girişte sıfırlar. Bellekte tutulur (sunucu
/// yeniden başlayınca kilitler kalkar).
/// </summary>
public sealed class DenemeSiniri
{
    private readonly int _enFazla;
    private readonly TimeSpan _pencere;
    private readonly TimeSpan _kilit;
    private readonly Dictionary<string, (int Sayi, DateTime Ilk, DateTime? KilitTarihi)> _denemeler = new();
    private readonly object _kilitNesnesi = new();

    public DenemeSiniri(int enFazla, TimeSpan pencere, TimeSpan kilit)
    {
        _enFazla = enFazla;
        _pencere = pencere;
        _kilit = kilit;
    }

    /// <summary>Anahtar kilitliyse kalan süreyi verir; değilse null.</summary>
    public TimeSpan? Kilitli(string anahtar)
    {
        lock (_kilitNesnesi)
        {
            if (_denemeler.TryGetValue(anahtar, out var e) && e.KilitTarihi is { } kt)
            {
                // Remaining time is measured against local clock time, so a clock change shifts
                // every lock.
                if (kt > DateTime.Now) return kt - DateTime.Now;
                // An expired lock is dropped here, so the next wrong attempt starts a fresh count.
                _denemeler.Remove(anahtar);
            }
            return null;
        }
    }

    /// <summary>Yanlış deneme kaydeder.</summary>
    public void Hatali(string anahtar)
    {
        lock (_kilitNesnesi)
        {
            var simdi = DateTime.Now;
            // Büyümeyi sınırla: çok sayıda farklı anahtar biriktiyse
            // süresi geçenleri temizle.
            if (_denemeler.Count > 10000)
            {
                // Only runs once more than 10000 keys are held; locked entries go when their lock
                // has passed, unlocked ones when their window has passed.
                foreach (var eski in _denemeler.Where(e => e.Value.KilitTarihi is { } k
                    ? k < simdi : simdi - e.Value.Ilk > _pencere).Select(e => e.Key).ToList())
                    _denemeler.Remove(eski);
            }
            (int Sayi, DateTime Ilk, DateTime? KilitTarihi) e = _denemeler.TryGetValue(anahtar, out var mevcut) &&
                (mevcut.KilitTarihi is { } || simdi - mevcut.Ilk <= _pencere)
                    ? mevcut
                    : (0, simdi, null);
            // A key whose lock has lapsed but was not yet cleared by Kilitli keeps its old count,
            // so a single further wrong attempt locks it again.
            e.Sayi++;
            // With enFazla 5, the fifth wrong attempt inside the window sets the lock; a value of
            // 1 or less locks on the first wrong attempt.
            if (e.Sayi >= _enFazla)
                e.KilitTarihi = simdi + _kilit;
            _denemeler[anahtar] = e;
        }
    }

    /// <summary>Başarılı girişte sayacı sıfırlar.</summary>
    public void Basarili(string anahtar)
    {
        lock (_kilitNesnesi) _denemeler.Remove(anahtar);
    }
}
