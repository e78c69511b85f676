using System.Collections.Concurrent;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.Altyapi;

public sealed class Oturum
{
    public string Token { get; init; } = "";
    public int KullaniciId { get; init; }
    public string AdSoyad { get; init; } = "";
    public Yetki Yetkiler { get; set; }
    public int KasaId { get; init; }
    public string KasaAdi { get; init; } = "";
    public string IpAdresi { get; set; }
    public DateTime SonErisim { get; set; } = DateTime.Now;
    public DateTime Baslangic { get; init; } = DateTime.Now;

    /// <summary>Geçici izinler: yetki → son kullanma anı.</summary>
    private readonly ConcurrentDictionary<Yetki, DateTime> _izinler = new();
    /// <summary>Ayrılan izinler: (izin, çağrı listesi) → (son kullanma, ayrılma anı).</summary>
    private readonly ConcurrentDictionary<(Yetki Izin, List<Yetki> Odunc), (DateTime Son, DateTime Ayrilma)> _ayrilan = new();

    /// <summary>Süpervizör onayıyla geçici olarak verilebilecek yetkiler.</summary>
    public static readonly IReadOnlySet<Yetki> OnaylanabilirYetkiler = new HashSet<Yetki>
    {
        Yetki.FisIptal,
        Yetki.IadeAlma,
        Yetki.VeresiyeSatis,
        Yetki.SatisIndirim,
        Yetki.FiyatDegistirme,
    };

    public void GeciciIzinVer(Yetki y)
    {
        // Yalnız onaylanabilir yetkiler geçici olarak verilir.
        if (!OnaylanabilirYetkiler.Contains(y)) return;
        // A grant lasts 10 minutes; granting again resets the expiry.
        _izinler[y] = DateTime.Now.AddMinutes(10);
    }

    /// <summary>Oturumun bu yetkisi var mı. Çağrı bağlamı varsa geçici izin o çağrı için ayrılır.</summary>
    public bool Yetkili(Yetki y)
    {
        // A zero permission always passes, Yonetici grants everything, and a combined flag
        // passes only when all its bits are held.
        if (y == 0 || (Yetkiler & Yetki.Yonetici) != 0 || (Yetkiler & y) == y) return true;
        var cagri = OturumBaglami.KullanilanIzinler;
        // Without a call context the grant is only checked, not used up.
        if (cagri == null) return _izinler.TryGetValue(y, out var to) && to > DateTime.Now;
        // A call that has already reserved this permission may check it again without taking a
        // second grant.
        if (cagri.Contains(y)) return true;
        // Uzun süredir sahipsiz kalan ayrılmış izinler önce geri alınır
        SahipsizleriGeriVer();
        // Removing the grant before recording it lets only one concurrent call reserve it.
        if (!_izinler.TryRemove(y, out var son)) return false;
        if (son <= DateTime.Now) return false;
        // The key is the call's list object; List compares by reference, so each call has its own
        // entries.
        _ayrilan[(y, cagri)] = (son, DateTime.Now);
        cagri.Add(y);
        return true;
    }

    /// <summary>Çağrı tamamlandı: kullanılan izinler harcanır.</summary>
    public void IzinleriTuket(IEnumerable<Yetki> kullanilan)
    {
        // A List is taken as a call context and only its reservations are dropped; any other
        // sequence removes live grants directly.
        if (kullanilan is List<Yetki> cagri)
        {
            foreach (var y in cagri) _ayrilan.TryRemove((y, cagri), out _);
        }
        else
        {
            foreach (var y in kullanilan) _izinler.TryRemove(y, out _);
        }
    }

    /// <summary>Çağrı tamamlanmadı: ayrılan izinler süresi dolmamışsa geri verilir.</summary>
    public void IzinleriGeriVer(List<Yetki> cagri)
    {
        // The list is copied before iterating because it is cleared at the end.
        foreach (var y in cagri.ToList())
        {
            if (_ayrilan.TryRemove((y, cagri), out var kayit) && kayit.Son > DateTime.Now)
                _izinler.TryAdd(y, kayit.Son);
        }
        cagri.Clear();
    }

    private void SahipsizleriGeriVer()
    {
        foreach (var (anahtar, kayit) in _ayrilan)
        {
            // Reservations held for more than 5 minutes go back into the pool if they have not
            // expired yet.
            if (kayit.Ayrilma < DateTime.Now.AddMinutes(-5) && _ayrilan.TryRemove(anahtar, out _) && kayit.Son > DateTime.Now)
                _izinler.TryAdd(anahtar.Izin, kayit.Son);
        }
    }
}
