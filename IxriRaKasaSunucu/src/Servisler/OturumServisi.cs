/*
 * Handles the server side of sessions: reporting server status, listing users for the login
 * screen, logging in, first-time setup, logout, password change and manager approval. Reads go
 * through Vt.Oku and writes through Vt.Yaz, which passes each query a connection c and a
 * transaction t. Three static DenemeSiniri instances keep attempt counters that every instance of
 * the service shares. Giris checks these counters before touching the database and records
 * failures. It then validates the license and registers or updates the cash register in one write,
 * and only after that adds the in-memory session whose token it returns.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class OturumServisi(SunucuBaglami b) : ServisTabani(b), IOturumServisi
{
    public async Task<SunucuBilgi> Bilgi()
    {
        // Settings are read before the database call. KurulumGerekli is true only when there are
        // zero undeleted users, which tells the client to run Kur.
        var ayar = await B.Ayarlar();
        return await Vt.Oku(async c => new SunucuBilgi
        {
            FirmaAdi = ayar.Firma.FirmaAdi,
            Surum = B.Surum,
            KurulumGerekli = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Kullanici WHERE Silindi=0") == 0,
            SunucuSaati = DateTime.Now,
            KasaSayisi = (int)await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Kasa WHERE Aktif=1"),
            MakineAdi = Environment.MachineName,
        });
    }

    /// <summary>
    /// Only active, undeleted users are listed, and only display columns are selected, so no
    /// password hash leaves the server here.
    /// </summary>
    public Task<List<GirisKullanicisi>> GirisKullanicilari() => Vt.Oku(async c =>
        (await c.QueryAsync<GirisKullanicisi>(
            "SELECT Id, AdSoyad, KullaniciAdi, Renk FROM Kullanici WHERE Aktif=1 AND Silindi=0 ORDER BY AdSoyad")).ToList());

    // IP sınırı, hesap sınırını atlatmak için farklı kullanıcı adları denenmesin diye
    // onun üzerine gelir.
    private static readonly DenemeSiniri _girisSiniri = new(10, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15));
    private static readonly DenemeSiniri _ipSiniri    = new(30, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15));
    // Yönetici onayı için deneme bütçesi daha sıkı.
    private static readonly DenemeSiniri _onaySiniri  = new(5, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

    /// <summary>
    /// Rounds the remaining time up to whole minutes, with a floor of 1. For example, 90 seconds
    /// gives 1.5, which becomes 2, and 10 seconds or zero gives 1.
    /// </summary>
    private static string KilitMesaji(TimeSpan kalan) =>
        $"Çok fazla hatalı deneme. {Math.Max(1, (int)Math.Ceiling(kalan.TotalMinutes))} dakika sonra yeniden deneyin.";

    public async Task<OturumSonuc> Giris(string kullaniciAdi, string sifre, string kasaKodu, string kasaAdi, string makineAdi)
    {
        if (string.IsNullOrWhiteSpace(kasaKodu)) throw Hata("Kasa kodu eksik.");

        // Deneme sınırı IP ve kullanıcı adı çifti başına, ayrıca IP başına tutulur.
        string ip = OturumBaglami.IstemciIp;
        // The name is trimmed and lower-cased, so "Admin " and "admin" share one counter. Clients
        // without an IP are grouped under "?".
        string anahtar = (ip ?? "?") + "|" + (kullaniciAdi ?? "").Trim().ToLowerInvariant();
        // The IP-and-name lock is checked first. The IP lock is consulted only when that one
        // returns null and an IP is known, and whichever lock returns a remaining time raises the
        // error.
        if ((_girisSiniri.Kilitli(anahtar) ?? (ip is not null ? _ipSiniri.Kilitli(ip) : null)) is { } kalan)
            throw Hata(KilitMesaji(kalan));

        var satir = await Vt.Oku(c => c.QuerySingleOrDefaultAsync<KullaniciSatiri>(
            "SELECT * FROM Kullanici WHERE KullaniciAdi=@kullaniciAdi AND Silindi=0", new { kullaniciAdi }));
        // An unknown user and a wrong password take the same path and produce the same message.
        if (satir is null || !SifreYardimci.Dogrula(sifre ?? "", satir.SifreHash))
        {
            // Both counters are charged on a failure. The log row has no user id, so the typed
            // name, machine and IP are put in the detail instead.
            _girisSiniri.Hatali(anahtar);
            if (ip is not null) _ipSiniri.Hatali(ip);
            await Vt.Yaz((c, t) => c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Hatalı giriş',@D)",
                new { T = Vt.Simdi(), D = kullaniciAdi + " / " + makineAdi + (ip is not null ? " / " + ip : "") }, t));
            throw Hata("Kullanıcı adı veya şifre hatalı.");
        }
        // A success clears only the IP-and-name counter. The IP counter is left as it is.
        _girisSiniri.Basarili(anahtar);

        // This check runs after the password has been verified, so only someone who knows the
        // password sees the inactive message.
        if (!satir.Aktif) throw Hata("Bu kullanıcı pasif durumda. Yöneticinize başvurun.");

        // The license status is read once, before the write, and then used inside it.
        var lisans = await B.Lisans.Durum();
        var (kullanici, kasa) = await Vt.Yaz(async (c, t) =>
        {
            var kasa = await c.QuerySingleOrDefaultAsync<KasaBilgi>(
                "SELECT * FROM Kasa WHERE Kod=@kasaKodu", new { kasaKodu }, t);

            // Kasa sınırı: bu kasadan önce açılmış etkin kasalar sayılır.
            if (lisans.Tur == LisansTuru.Lisansli && lisans.KasaSiniri > 0)
            {
                // Counts active registers whose Id is lower than this one, or all active registers
                // when the register is new (@Id is NULL). For example, with a limit of 2 and
                // active Ids 1, 2 and 3, Id 3 counts 2 and is refused, while Id 2 counts 1 and is
                // allowed. This runs before the inactive check.
                if (await c.ExecuteScalarAsync<long>(
                        "SELECT COUNT(*) FROM Kasa WHERE Aktif=1 AND (@Id IS NULL OR Id < @Id)",
                        new { Id = kasa?.Id }, t) >= lisans.KasaSiniri)
                    throw Hata($"Lisansınız {lisans.KasaSiniri} kasa ile sınırlı. " +
                               "Ek kasa için lisansınızı yükseltin ya da Ayarlar > Ağ ve kasalar " +
                               "bölümünden kullanılmayan bir kasayı pasif yapın.");
            }

            if (kasa is null)
            {
                string ad = string.IsNullOrWhiteSpace(kasaAdi) ? "Kasa" : kasaAdi.Trim();
                // The insert and last_insert_rowid run in one command inside the same transaction,
                // so the new Id belongs to this row.
                long kasaId = await c.ExecuteScalarAsync<long>(
                    "INSERT INTO Kasa(Kod,Ad,MakineAdi,SonGorulme) VALUES(@kasaKodu,@ad,@makineAdi,@T); " +
                    "SELECT last_insert_rowid();", new { kasaKodu, ad, makineAdi, T = Vt.Simdi() }, t);
                kasa = new KasaBilgi { Id = (int)kasaId, Kod = kasaKodu, Ad = ad, MakineAdi = makineAdi };
            }
            else
            {
                // An existing register that is inactive blocks the login. An active one gets its
                // last-seen time and machine name refreshed.
                if (!kasa.Aktif)
                    throw Hata("Bu kasa pasif duruma alınmış. Ana kasadan Ayarlar > Kasalar bölümünden açabilirsiniz.");
                await c.ExecuteAsync("UPDATE Kasa SET SonGorulme=@T, MakineAdi=@makineAdi WHERE Id=@Id",
                    new { T = Vt.Simdi(), makineAdi, kasa.Id }, t);
            }

            await c.ExecuteAsync("UPDATE Kullanici SET SonGiris=@T WHERE Id=@Id",
                new { T = Vt.Simdi(), satir.Id }, t);
            // The client version is appended to the login log only when the session context has
            // one.
            string istemciSurumu = OturumBaglami.IstemciSurumu;
            await c.ExecuteAsync(
                "INSERT INTO IslemLogu(Tarih,KullaniciId,KasaId,Islem,Detay) VALUES(@T,@K,@Ka,'Giriş',@D)",
                new
                {
                    T = Vt.Simdi(),
                    K = satir.Id,
                    Ka = kasa.Id,
                    D = istemciSurumu is not null ? makineAdi + " • sürüm " + istemciSurumu : makineAdi,
                }, t);

            var kullanici = satir.Model();
            // The row was read before SonGiris was updated, so the returned model is given the new
            // time here.
            kullanici.SonGiris = Vt.Simdi();
            return (kullanici, kasa);
        });

        // The session is created only after the write succeeds, so a refused license or an
        // inactive register never leaves a token behind.
        var oturum = B.Oturumlar.Ekle(
            kullanici.Id, kullanici.AdSoyad, kullanici.Yetkiler, kasa.Id, kasa.Ad);

        // Bilgi runs again as a separate read to attach current server info to the result.
        return new OturumSonuc
        {
            Token = oturum.Token,
            Kullanici = kullanici,
            Kasa = kasa,
            Sunucu = await Bilgi(),
        };
    }

    public async Task Kur(KurulumBilgi bilgi)
    {
        if (string.IsNullOrWhiteSpace(bilgi.FirmaAdi)) throw Hata("Firma adı boş olamaz.");
        if (string.IsNullOrWhiteSpace(bilgi.YoneticiSifre) || bilgi.YoneticiSifre.Length < 4)
            throw Hata("Yönetici şifresi en az 4 karakter olmalı.");

        await Vt.Yaz(async (c, t) =>
        {
            // Counts all users, including deleted ones, so any existing row blocks a second setup.
            var sayi = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Kullanici", transaction: t);
            if (sayi > 0) throw Hata("Kurulum daha önce yapılmış.");

            // Firma adı genel ayarlara yazılır.
            var ayar = new GenelAyarlar();
            ayar.Firma.FirmaAdi = bilgi.FirmaAdi.Trim();
            // Only the firm name comes from the input. Every other general setting is written with
            // the defaults of a new GenelAyarlar, and an existing 'genel' row is replaced.
            await c.ExecuteAsync(
                "INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES('genel',@D)",
                new { D = System.Text.Json.JsonSerializer.Serialize(
                    ayar, IxriRa.Kasa.Core.Rpc.RpcSabitleri.Json) }, t);

            // Tüm yetkiler.
            await c.ExecuteAsync(
                "INSERT INTO Kullanici(AdSoyad,KullaniciAdi,SifreHash,Yetkiler,Renk,OlusturmaTarihi) " +
                "VALUES(@A,@K,@S,@Y,'#2563EB',@T)",
                new
                {
                    A = string.IsNullOrWhiteSpace(bilgi.YoneticiAdSoyad) ? "Yönetici" : bilgi.YoneticiAdSoyad.Trim(),
                    K = string.IsNullOrWhiteSpace(bilgi.YoneticiKullaniciAdi) ? "admin" : bilgi.YoneticiKullaniciAdi.Trim(),
                    S = SifreYardimci.Hashle(bilgi.YoneticiSifre),
                    Y = (long)Yetki.Tumu,
                    T = Vt.Simdi(),
                }, t);

            // Base data, and sample data when it is requested, are added in the same write as the
            // admin user.
            await TemelVeri.Ekle(c, t);
            if (bilgi.OrnekVeri) await TemelVeri.OrnekVeriEkle(c, t);

            await c.ExecuteAsync("INSERT INTO IslemLogu(Tarih,Islem,Detay) VALUES(@T,'Kurulum',@D)",
                new { T = Vt.Simdi(), D = bilgi.FirmaAdi }, t);
        });

        // Settings are refreshed only after the write has returned.
        B.AyarlariYenile();
    }

    public async Task Cikis()
    {
        // The session is captured first because the fields below are still needed after its token
        // is removed.
        var o = O;
        B.Oturumlar.Sil(o.Token);
        B.Canli?.Olay(o.KasaAdi, o.AdSoyad, "cikis", $"{o.AdSoyad} çıkış yaptı");
        // The live tracker forgets the register only when no other active session still uses it.
        if (!B.Oturumlar.Aktifler.Any(x => x.KasaId == o.KasaId)) B.Canli?.Unut(o.KasaId);
        // Any logging failure is swallowed, so the session is removed even then.
        try { await Vt.Yaz((c, t) => Logla(c, t, "Çıkış", null)); } catch { }
    }

    public async Task SifreDegistir(string eskiSifre, string yeniSifre)
    {
        if (string.IsNullOrWhiteSpace(yeniSifre) || yeniSifre.Length < 4)
            throw Hata("Yeni şifre en az 4 karakter olmalı.");
        int id = O.KullaniciId;
        await Vt.Yaz(async (c, t) =>
        {
            var mevcut = await c.ExecuteScalarAsync<string>(
                "SELECT SifreHash FROM Kullanici WHERE Id=@id", new { id }, t);
            // A missing user row and a wrong old password give the same error.
            if (mevcut is null || !SifreYardimci.Dogrula(eskiSifre ?? "", mevcut))
                throw Hata("Mevcut şifreniz hatalı.");
            await c.ExecuteAsync("UPDATE Kullanici SET SifreHash=@S WHERE Id=@id",
                new { S = SifreYardimci.Hashle(yeniSifre), id }, t);
            await Logla(c, t, "Şifre değiştirildi", null);
        });
    }

    /// <summary>Yetkisiz bir işlemi yapılamadan önce yöneticinin kendi bilgisiyle onaylar.</summary>
    public async Task<bool> YoneticiOnayi(string kullaniciAdi, string sifre, Yetki gereken)
    {
        // Deneme sınırı oturumdaki kullanıcı ve IP başına tutulur.
        string anahtar = $"{O.KullaniciId}|{O.IpAdresi ?? OturumBaglami.IstemciIp ?? "?"}";
        // The key is the session user plus the session IP, falling back to the request IP and then
        // "?". Five failures under this key lock further approvals.
        if (_onaySiniri.Kilitli(anahtar) is { } kalan) throw Hata(KilitMesaji(kalan));

        // Only active, undeleted users can approve.
        var satir = await Vt.Oku(c => c.QuerySingleOrDefaultAsync<KullaniciSatiri>(
            "SELECT * FROM Kullanici WHERE KullaniciAdi=@kullaniciAdi AND Silindi=0 AND Aktif=1",
            new { kullaniciAdi }));
        if (satir is null || !SifreYardimci.Dogrula(sifre ?? "", satir.SifreHash))
        {
            // A failure returns false instead of throwing, after charging the counter and logging
            // the typed name and the permission that was needed.
            _onaySiniri.Hatali(anahtar);
            await Vt.Yaz(async (c, t) => await Logla(c, t, "Yönetici onayı hatalı", kullaniciAdi + " → " + SabitMetinler.Ad(gereken)));
            return false;
        }
        var k = satir.Model();
        // A correct password without the needed permission still returns false and leaves the
        // counter as it is.
        bool ok = k.Yetkili(gereken);
        // The counter is reset only by a granted approval from a user other than the session user.
        if (ok && k.Id != O.KullaniciId) _onaySiniri.Basarili(anahtar);
        if (ok)
        {
            // The permission is granted temporarily on the current session, not on the approving
            // user's.
            O.GeciciIzinVer(gereken);
            await Vt.Yaz(async (c, t) => await Logla(c, t, "Yönetici onayı", k.AdSoyad + " → " + SabitMetinler.Ad(gereken)));
        }
        return ok;
    }
}

/// <summary>
/// Maps a full Kullanici row read with SELECT *, including the password hash that login and
/// approval check.
/// </summary>
internal sealed class KullaniciSatiri
{
    public int Id { get; set; }
    public string AdSoyad { get; set; } = "";
    public string KullaniciAdi { get; set; } = "";
    public string SifreHash { get; set; } = "";
    public string? Telefon { get; set; }
    public string? Adres { get; set; }
    public string? Not { get; set; }
    public long Yetkiler { get; set; }
    public bool Aktif { get; set; }
    public string? Renk { get; set; }
    public DateTime? SonGiris { get; set; }
    public DateTime OlusturmaTarihi { get; set; }

    /// <summary>
    /// Copies every field except SifreHash and casts the stored long to Yetki flags, so the hash
    /// stays on the server.
    /// </summary>
    public Kullanici Model() => new()
    {
        Id = Id, AdSoyad = AdSoyad, KullaniciAdi = KullaniciAdi,
        Telefon = Telefon, Adres = Adres, Not = Not, Yetkiler = (Yetki)Yetkiler,
        Aktif = Aktif, Renk = Renk, SonGiris = SonGiris, OlusturmaTarihi = OlusturmaTarihi,
    };
}
