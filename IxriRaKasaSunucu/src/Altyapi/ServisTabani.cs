/*
 * Base class for services. O reads the current request's session from OturumBaglami, YetkiGerekli
 * rejects a call that lacks a permission, IzinIadeli wraps work so that a failure returns the
 * permissions it used, and Logla writes an audit row.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Altyapi;

/// <summary>Servislerin ortak yardımcıları: oturum, yetki, denetim izi.</summary>
public abstract class ServisTabani
{
    protected ServisTabani(SunucuBaglami b) => B = b;
    protected SunucuBaglami B { get; }
    protected Vt Vt => B.Vt;

    /// <summary>
    /// Throws OturumHatasi when no session was set for this async flow, so any service member that
    /// reads O requires a logged-in request.
    /// </summary>
    protected static Oturum O => OturumBaglami.Mevcut ?? throw new OturumHatasi("Oturum açılmamış.");

    protected static void YetkiGerekli(Yetki y)
    {
        if (!O.Yetkili(y)) throw new YetkiHatasi("Bu işlem için \"" + SabitMetinler.Ad(y) + "\" yetkiniz yok.");
    }

    /// <summary>İşi yürütür; iş hatayla biterse bu oturumda kullanılan
    /// izinleri oturuma geri verir ve hatayı yeniden fırlatır.</summary>
    protected static async Task<T> IzinIadeli<T>(Func<Task<T>> islem)
    {
        try { return await islem(); }
        catch
        {
            var o = OturumBaglami.Mevcut;
            var kullanilan = OturumBaglami.KullanilanIzinler;
            // Permissions go back only when there is a session and at least one permission was
            // recorded. The original exception is then rethrown unchanged.
            if (o is not null && kullanilan is { Count: > 0 }) o.IzinleriGeriVer(kullanilan);
            throw;
        }
    }

    /// <summary>Denetim izi kaydı.</summary>
    protected static Task Logla(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? t,
        string islem, string? detay = null) =>
        c.ExecuteAsync("INSERT INTO IslemLogu(Tarih,KullaniciId,KasaId,Islem,Detay) VALUES(@Tarih,@K,@Ka,@Islem,@Detay)",
            new { Tarih = Vt.Simdi(), K = OturumBaglami.Mevcut?.KullaniciId, Ka = OturumBaglami.Mevcut?.KasaId, Islem = islem, Detay = detay }, t);

    protected static IslemHatasi Hata(string mesaj) => new(mesaj);
}
