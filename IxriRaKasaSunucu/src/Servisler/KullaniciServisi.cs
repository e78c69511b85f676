/*
 * Manages user accounts and reads the activity log through the database helper Vt. Liste and Basit
 * read users that are not soft-deleted. Kaydet checks the input and the caller's permissions
 * before it inserts or updates inside a write transaction, and Sil soft-deletes. Both write paths
 * take the caller from O before entering Vt.Yaz and record an entry through Logla in the same
 * transaction. Sil always passes the account's new state to B.Oturumlar, and Kaydet does so only
 * when a password is set.
 */
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class KullaniciServisi : ServisTabani, IKullaniciServisi
{
    public KullaniciServisi(SunucuBaglami b) : base(b) { }

    /// <summary>
    /// Rows that Sil marked with Silindi=1 are left out, and each KullaniciSatiri is mapped to a
    /// model through Model().
    /// </summary>
    public Task<List<Kullanici>> Liste() => Vt.Oku(async c =>
        (await c.QueryAsync<KullaniciSatiri>("SELECT * FROM Kullanici WHERE Silindi=0 ORDER BY AdSoyad"))
            .Select(k => k.Model()).ToList());

    /// <summary>
    /// Reads the same filtered list as Liste, but only four columns, mapped straight onto
    /// GirisKullanicisi.
    /// </summary>
    public Task<List<GirisKullanicisi>> Basit() => Vt.Oku(async c =>
        (await c.QueryAsync<GirisKullanicisi>("SELECT Id, AdSoyad, KullaniciAdi, Renk FROM Kullanici WHERE Silindi=0 ORDER BY AdSoyad")).ToList());

    /// <summary>
    /// An empty yeniSifre keeps the stored hash on update, and it is refused only when k.Id is 0,
    /// which marks a new user.
    /// </summary>
    public Task<int> Kaydet(Kullanici k, string yeniSifre)
    {
        // Names are trimmed in place on the caller's object before they are checked, so "  ab "
        // counts as length 2.
        k.AdSoyad = (k.AdSoyad ?? "").Trim();
        k.KullaniciAdi = (k.KullaniciAdi ?? "").Trim();
        if (k.AdSoyad.Length == 0) throw Hata("Ad soyad boş olamaz.");
        if (k.KullaniciAdi.Length < 2) throw Hata("Kullanıcı adı en az 2 karakter olmalı.");
        if (k.Id == 0 && string.IsNullOrWhiteSpace(yeniSifre))
            throw Hata("Yeni kullanıcı için şifre belirlemelisiniz.");
        if (!string.IsNullOrEmpty(yeniSifre) && yeniSifre.Length < 4)
            throw Hata("Şifre en az 4 karakter olmalı.");
        var ben = O;
        bool benYonetici = ben.Yetkiler.HasFlag(Yetki.Yonetici);
        // This blocks only an administrator from removing the Yonetici flag from their own record;
        // a non-administrator is stopped by the checks below.
        if (k.Id == ben.KullaniciId && !k.Yetkiler.HasFlag(Yetki.Yonetici) && benYonetici)
            throw Hata("Kendi yönetici yetkinizi kaldıramazsınız.");
        if (k.Yetkiler.HasFlag(Yetki.Yonetici) && !benYonetici)
            throw Hata("Yönetici yetkisini yalnızca yöneticiler verebilir.");
        // Sahip olmadığı bir yetkiyi veremez (yani yetki zinciri yalnızca düşülür).
        if (!benYonetici && (k.Yetkiler & ~ben.Yetkiler) != 0)
        {
            // Example: the caller holds A|B and requests A|C, so k.Yetkiler & ~ben.Yetkiler leaves
            // C, and only C's display name goes into the error.
            var yok = SabitMetinler.TekliYetkiler.Where(y => (k.Yetkiler & y) != 0 && !ben.Yetkiler.HasFlag(y))
                .Select(y => SabitMetinler.Ad(y));
            throw Hata("Sizde olmayan yetkileri veremezsiniz: " + string.Join(", ", yok));
        }

        return Vt.Yaz<int>(async (c, t) =>
        {
            string? hash = null, eski = null;
            if (!string.IsNullOrEmpty(yeniSifre))
                hash = SifreYardimci.Hashle(yeniSifre);
            if (k.Id > 0)
            {
                // The old name is read so the log can mention a rename. The stored row is then
                // checked so that a non-administrator cannot edit an account whose saved flags
                // include Yonetici, whatever flags were submitted.
                eski = await c.ExecuteScalarAsync<string>("SELECT AdSoyad FROM Kullanici WHERE Id=@Id", k, t);
                var mevcut = await c.QuerySingleOrDefaultAsync<KullaniciSatiri>("SELECT * FROM Kullanici WHERE Id=@Id", new { k.Id }, t);
                if (!benYonetici && mevcut != null && mevcut.Model().Yetkiler.HasFlag(Yetki.Yonetici))
                    throw Hata("Yönetici hesabını yalnızca yöneticiler değiştirebilir.");
            }

            long id;
            if (k.Id == 0)
            {
                // last_insert_rowid() in the same command returns the new key, which becomes the
                // method's result.
                id = await c.ExecuteScalarAsync<long>(
                    "INSERT INTO Kullanici (AdSoyad,KullaniciAdi,SifreHash,Yetkiler,Aktif,Renk,OlusturmaTarihi) VALUES " +
                    "(@AdSoyad,@KullaniciAdi,@SifreHash,@Yetkiler,@Aktif,@Renk,@t);SELECT last_insert_rowid();",
                    new { k.AdSoyad, k.KullaniciAdi, SifreHash = hash, k.Yetkiler, k.Aktif, k.Renk, t = Vt.Simdi() }, t);
            }
            else
            {
                var sql = "UPDATE Kullanici SET AdSoyad=@AdSoyad, KullaniciAdi=@KullaniciAdi, Yetkiler=@Yetkiler, Aktif=@Aktif, Renk=@Renk";
                // SifreHash is overwritten only when a new password was supplied.
                if (hash != null) sql += ", SifreHash=@hash";
                await c.ExecuteAsync(sql + " WHERE Id=@Id", new { k.AdSoyad, k.KullaniciAdi, k.Yetkiler, k.Aktif, k.Renk, hash, k.Id }, t);
                id = k.Id;
            }
            // k.Id still holds the submitted value here, so 0 still means an insert even though id
            // is now set.
            await Logla(c, t, "Kullanıcı " + (k.Id == 0 ? "eklendi" : "güncellendi"),
                k.KullaniciAdi + " (" + k.AdSoyad + ")" + (k.Id > 0 && eski != k.AdSoyad ? ", eski ad: " + eski : ""));
            // The session registry hears about this user only when a password was set, and it is
            // passed aktif false.
            if (hash != null) B.Oturumlar.YetkiGuncelle((int)id, k.Yetkiler, aktif: false);
            return (int)id;
        });
    }

    public Task Sil(int id)
    {
        // The caller cannot delete their own account; this is checked before the transaction
        // opens.
        if (id == O.KullaniciId) throw Hata("Kendi hesabınızı silemezsiniz.");
        var ben = O;
        return Vt.Yaz(async (c, t) =>
        {
            var k = await c.QuerySingleOrDefaultAsync<KullaniciSatiri>("SELECT * FROM Kullanici WHERE Id=@id", new { id }, t)
                ?? throw Hata("Kullanıcı bulunamadı.");
            if (!ben.Yetkiler.HasFlag(Yetki.Yonetici) && k.Model().Yetkiler.HasFlag(Yetki.Yonetici))
                throw Hata("Yönetici hesabını yalnızca yöneticiler silebilir.");
            // The row is kept: Silindi hides it from Liste and Basit, and Aktif is cleared as
            // well.
            await c.ExecuteAsync("UPDATE Kullanici SET Silindi=1, Aktif=0 WHERE Id=@id", new { id }, t);
            B.Oturumlar.YetkiGuncelle(id, Yetki.Yok, aktif: false);
            await Logla(c, t, "Kullanıcı silindi", k.KullaniciAdi + " (" + k.AdSoyad + ")");
        });
    }

    public Task<List<IslemLogu>> Loglar(DateTime baslangic, DateTime bitis, string? arama) => Vt.Oku(async c =>
        (await c.QueryAsync<IslemLogu>(@"SELECT l.Id, l.Tarih, k.AdSoyad AS KullaniciAdi, ka.Ad AS KasaAdi, l.Islem, l.Detay
FROM IslemLogu l LEFT JOIN Kullanici k ON k.Id = l.KullaniciId LEFT JOIN Kasa ka ON ka.Id = l.KasaId
WHERE l.Tarih BETWEEN @baslangic AND @bitis
  AND (@arama IS NULL OR tr_normal(l.Islem || ' ' || COALESCE(l.Detay,'') || ' ' || COALESCE(k.AdSoyad,'')) LIKE @arama)
ORDER BY l.Id DESC LIMIT 5000",
            new { baslangic, bitis, arama = string.IsNullOrWhiteSpace(arama) ? null : "%" + Metin.Normal(arama) + "%" })).ToList());
}
