/*
 * Creates, sends and tracks electronic invoice records kept in the EBelge table, each tied to one
 * sale. Olustur validates the company and recipient. Inside a single write transaction it then
 * checks the sale, reserves the next number for the series and year in the Ayar table, builds the
 * UBL XML and inserts a row with status 0. When e-documents are enabled, Olustur sends the new
 * record at once. Gonder blocks concurrent sends of the same id, and every status change goes
 * through DurumYaz.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.EBelge;
using IxriRa.Kasa.Sunucu.Veri;

namespace IxriRa.Kasa.Sunucu.Servisler;

public sealed class EBelgeServisi(SunucuBaglami b) : ServisTabani(b), IEBelgeServisi
{
    /// <summary>
    /// Shared projection; callers append their own WHERE clause.
    /// </summary>
    private const string Secim = """
        SELECT e.Id, e.SatisId, s.FisNo, e.Tur, e.Uuid, e.BelgeNo, e.Tarih, e.Durum, e.AliciAdi, e.AliciVkn, e.Tutar, e.Saglayici, e.Mesaj
        FROM EBelge e JOIN Satis s ON s.Id = e.SatisId
        """;

    /// <summary>
    /// A null status filter matches every status; BETWEEN includes both ends, and results come
    /// newest id first.
    /// </summary>
    public Task<List<EBelgeKayit>> Liste(EBelgeFiltre f) => Vt.Oku(async c => (await c.QueryAsync<EBelgeKayit>(Secim + """
         WHERE e.Tarih BETWEEN @Baslangic AND @Bitis AND (@Durum IS NULL OR e.Durum=@Durum) ORDER BY e.Id DESC
        """, new { f.Baslangic, f.Bitis, Durum = (int?)f.Durum })).ToList());

    private Task<EBelgeKayit> KayitGetir(int id) =>
        Vt.Oku(async c => await c.QuerySingleOrDefaultAsync<EBelgeKayit>(Secim + " WHERE e.Id=@id", new { id })
            ?? throw Hata("e-Belge bulunamadı."));

    /// <summary>Bir fiş için e-Fatura/e-Arşiv belgesi düzenler; e-belge etkinse sağlayıcıya gönderir.</summary>
    public async Task<EBelgeKayit> Olustur(int satisId, EBelgeTur tur, EBelgeAlici alici)
    {
        var ayar = await B.Ayarlar();
        var firma = ayar.Firma;
        if (string.IsNullOrWhiteSpace(firma.VergiNo))
            throw Hata("Önce Ayarlar > Firma bölümünden firmanızın vergi numarasını girin.");
        // Strips every non-digit, treating null as empty, so "123 456 789 01" becomes an 11-digit
        // TCKN.
        alici.VknTckn = new string((alici.VknTckn ?? "").Where(char.IsDigit).ToArray());
        if (alici.VknTckn.Length is not (10 or 11))
            throw Hata("Alıcı VKN 10, TCKN 11 haneli olmalıdır. Bireysel müşteri için 11111111111 kullanılabilir.");
        if (string.IsNullOrWhiteSpace(alici.Ad) && string.IsNullOrWhiteSpace(alici.Unvan))
            throw Hata("Alıcı adı / unvanı boş olamaz.");
        // e-Fatura needs either a 10-digit VKN or a postbox label; an 11-digit TCKN alone is
        // rejected.
        if (tur == EBelgeTur.EFatura && alici.VknTckn.Length != 10 && string.IsNullOrWhiteSpace(alici.PostaKutusuEtiketi))
            throw Hata("e-Fatura için alıcının e-Fatura mükellefi olması gerekir. Bireysel müşterilere e-Arşiv düzenleyin.");

        // The sale check, sequence increment and insert share one transaction, so a failure rolls
        // back the reserved number too.
        var id = await Vt.Yaz(async (c, t) =>
        {
            var satis = await SatisServisi.DetayGetir(c, t, "s.Id = @satisId", new { satisId })
                ?? throw Hata("Satış bulunamadı.");
            if (satis.Durum == SatisDurum.Iptal) throw Hata("İptal edilmiş fiş için e-belge düzenlenemez.");
            // Rows with status 5 or 6 do not block a new document for the same sale.
            var mevcut = await c.ExecuteScalarAsync<long?>("SELECT Id FROM EBelge WHERE SatisId=@satisId AND Durum NOT IN (5,6)", new { satisId }, t);
            if (mevcut != null) throw Hata("Bu fiş için zaten bir e-belge düzenlenmiş.");

            // Belge numarası: 3 harf seri, yıl, 9 haneli sıra
            var seri = ((tur == EBelgeTur.EArsiv ? ayar.EBelge.EArsivSeri : ayar.EBelge.EFaturaSeri) ?? "SZG").ToUpperInvariant().PadRight(3, 'X')[..3];
            var yil = DateTime.Now.Year;
            // The key includes the year, so numbering restarts at 1 for each series in each new
            // year.
            var anahtar = $"ebelge_sira_{seri}_{yil}";
            var ham = await c.ExecuteScalarAsync<string?>("SELECT Deger FROM Ayar WHERE Anahtar=@anahtar", new { anahtar }, t);
            // A missing key starts at 1; a stored value that is not numeric makes long.Parse
            // throw.
            long sira = ham is null ? 1 : long.Parse(ham) + 1;
            await c.ExecuteAsync("INSERT OR REPLACE INTO Ayar(Anahtar,Deger) VALUES(@anahtar,@sira)", new { anahtar, sira = sira.ToString() }, t);
            // Series ABC with sequence 42 gives ABC, the four-digit year, then 000000042, which is
            // 16 characters.
            var belgeNo = $"{seri}{yil}{sira:000000000}";
            var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            var tarih = Vt.Simdi();

            var xml = UblOlusturucu.Olustur(satis, tur, belgeNo, uuid, firma, alici, tarih);
            var aliciAdi = string.IsNullOrWhiteSpace(alici.Unvan) ? $"{alici.Ad} {alici.Soyad}".Trim() : alici.Unvan;
            // last_insert_rowid returns a long, cast here to the int id.
            var yeniId = (int)await c.ExecuteScalarAsync<long>(
                """
                INSERT INTO EBelge(SatisId,Tur,Uuid,BelgeNo,Tarih,Durum,AliciAdi,AliciVkn,AliciJson,Tutar,Saglayici,Xml)
                VALUES(@satisId,@tur,@uuid,@belgeNo,@tarih,0,@aliciAdi,@VknTckn,@json,@Toplam,@saglayici,@xml);
                SELECT last_insert_rowid();
                """,
                new { satisId, tur = (int)tur, uuid, belgeNo, tarih, aliciAdi, alici.VknTckn,
                      json = JsonSerializer.Serialize(alici, RpcSabitleri.Json), satis.Toplam,
                      saglayici = ayar.EBelge.Saglayici, xml }, t);
            await Logla(c, t, "e-Belge oluşturuldu", $"{belgeNo} — {satis.FisNo} — {aliciAdi}");
            return yeniId;
        });

        // An IslemHatasi from sending is written as status Taslak with its message, and the saved
        // record is still returned.
        if (ayar.EBelge.Aktif)
        {
            try { return await Gonder(id); }
            catch (IslemHatasi ex) { await DurumYaz(id, EBelgeDurum.Taslak, ex.Message, null); }
        }

        return await KayitGetir(id);
    }

    /// <summary>
    /// Static, so it is shared by all instances in the process. Only the keys matter; the byte
    /// value is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<int, byte> _gonderiliyor = new();

    /// <summary>Belgenin sağlayıcıdaki durumunu sorgular ve kaydı günceller.</summary>
    public async Task<EBelgeKayit> DurumSorgula(int id)
    {
        var kayit = await KayitGetir(id);
        var ayar = await B.Ayarlar();
        // Prefers the provider stored on the record and falls back to the current setting.
        var sonuc = await EBelgeSaglayicilari.Bul(kayit.Saglayici ?? ayar.EBelge.Saglayici, B.EBelgeKlasoru)
            .DurumSorgula(kayit.Uuid, kayit.Tur, ayar.EBelge);
        await DurumYaz(id, sonuc.Durum, sonuc.Mesaj, sonuc.BelgeNo);
        return await KayitGetir(id);
    }

    /// <summary>
    /// Returns an empty string when the row or its XML is missing.
    /// </summary>
    public Task<string> Xml(int id) => Vt.Oku(async c =>
        await c.ExecuteScalarAsync<string>("SELECT Xml FROM EBelge WHERE Id=@id", new { id }) ?? "");

    // Aynı belge aynı anda iki kez gönderilmesin.
    public async Task<EBelgeKayit> Gonder(int id)
    {
        // TryAdd fails while another call holds this id. The finally block releases the id even
        // after an error, so a later retry can proceed.
        if (!_gonderiliyor.TryAdd(id, 0))
            throw Hata("Bu belge şu an gönderiliyor; biraz sonra durumunu yenileyin.");
        try { return await GonderIc(id); }
        finally { _gonderiliyor.TryRemove(id, out _); }
    }

    private async Task<EBelgeKayit> GonderIc(int id)
    {
        var ayar = await B.Ayarlar();
        var (kayit, xml, aliciJson) = await Vt.Oku(async c =>
        {
            var k = await c.QuerySingleOrDefaultAsync<EBelgeKayit>(Secim + " WHERE e.Id=@id", new { id })
                ?? throw Hata("e-Belge bulunamadı.");
            var x = await c.ExecuteScalarAsync<string>("SELECT Xml FROM EBelge WHERE Id=@id", new { id }) ?? "";
            var a = await c.ExecuteScalarAsync<string>("SELECT AliciJson FROM EBelge WHERE Id=@id", new { id }) ?? "{}";
            return (k, x, a);
        });
        // Rejects a resend once the record is already sent or approved.
        if (kayit.Durum is EBelgeDurum.Onaylandi or EBelgeDurum.Gonderildi)
            throw Hata("Bu belge zaten gönderilmiş.");

        // Uses the currently configured provider, not the one stored on the record.
        var saglayici = EBelgeSaglayicilari.Bul(ayar.EBelge.Saglayici, B.EBelgeKlasoru);
        try
        {
            var sonuc = await saglayici.Gonder(new EBelgeGonderim
            {
                Tur = kayit.Tur,
                Uuid = kayit.Uuid,
                BelgeNo = kayit.BelgeNo ?? "",
                Xml = xml,
                Alici = JsonSerializer.Deserialize<EBelgeAlici>(aliciJson, RpcSabitleri.Json) ?? new EBelgeAlici(),
            }, ayar.EBelge);
            await DurumYaz(id, sonuc.Durum, sonuc.Mesaj, sonuc.BelgeNo);
        }
        catch (IslemHatasi) { throw; }
        catch (Exception ex)
        {
            await DurumYaz(id, EBelgeDurum.Hata, ex.Message, null);
            throw Hata("e-Belge gönderilemedi: " + ex.Message);
        }
        return await KayitGetir(id);
    }

    /// <summary>
    /// COALESCE keeps the existing document number when belgeNo is null.
    /// </summary>
    private Task DurumYaz(int id, EBelgeDurum durum, string? mesaj, string? belgeNo) =>
        Vt.Yaz(async (c, t) =>
            await c.ExecuteAsync("UPDATE EBelge SET Durum=@d, Mesaj=@mesaj, BelgeNo=COALESCE(@belgeNo,BelgeNo) WHERE Id=@id",
                new { d = (int)durum, mesaj, belgeNo, id }, t));

    /// <summary>Bir VKN/TCKN'nin e-Fatura mükellefi olup olmadığını sorgular.</summary>
    public async Task<MukellefSorguSonuc> MukellefSorgula(string vknTckn)
    {
        var ayar = await B.Ayarlar();
        // The taxpayer check uses the current provider and e-document settings.
        var saglayici = EBelgeSaglayicilari.Bul(ayar.EBelge.Saglayici, B.EBelgeKlasoru);
        return await saglayici.MukellefSorgula(vknTckn, ayar.EBelge);
    }

    /// <inheritdoc />
    public Task<List<EBelgeSaglayiciBilgi>> Saglayicilar()
        => Task.FromResult(EBelgeSaglayicilari.Tumu(B.EBelgeKlasoru)
            .Select(s => new EBelgeSaglayiciBilgi { Kod = s.Kod, Ad = s.Ad, Hazir = s.Hazir, Aciklama = s.Aciklama }).ToList());
}
