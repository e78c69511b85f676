/*
 * Handles three kinds of request from the boss's phone. The first queues a short message for one
 * register or for all registers in the shared in-memory list _mesajlar. The second builds a 30-day
 * expense summary with expense categories and active registers. The third polls the central server
 * for the answer to a remote approval request stored in _onaylar. Before any polling, the approval
 * record must already exist under the caller's session token. Once a final answer is cached on
 * that record, it is returned without contacting the server again.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Sunucu.Altyapi;
using IxriRa.Kasa.Sunucu.Servisler;

namespace IxriRa.Kasa.Sunucu.Merkez;

/// <summary>
/// Patronun telefondan gelen isteklerini işler.
/// </summary>
public sealed partial class PatronIstekleri : IDisposable
{
    // ------------------------------------------------------------------------
    // Mesaj: patrondan kasalara kısa mesaj
    // ------------------------------------------------------------------------

    private async Task<object> MesajAsync(Action<bool, string> izin, TelefonKaydi tel, JsonObject v, string cihaz)
    {
        izin(tel.Yetkiler.Mesaj, "mesaj gönderme");
        // A missing "metin" field becomes an empty string, so it is rejected by the same check as
        // blank text.
        var metin = (v["metin"]?.ToString() ?? "").Trim();
        if (metin.Length == 0)
        {
            throw new IslemHatasi("Mesajı yazın.");
        }
        if (metin.Length > 500)
        {
            // Longer text is cut, not rejected: a 620-character message keeps only its first 500
            // characters.
            metin = metin[..500];
        }
        // Zero or a negative id means "all registers", which is stored as a null KasaId below.
        var kasaId = (int)Sayi(v["kasa_id"]);
        // A positive id must match an active register, otherwise the request fails before anything
        // is queued.
        var kasaAd = kasaId > 0
            ? await _baglam.Vt.Oku(c => c.QueryFirstOrDefaultAsync<string>("SELECT Ad FROM Kasa WHERE Id=@id AND Aktif=1", new { id = kasaId })) ?? throw new IslemHatasi("Kasa bulunamadı.")
            : "tüm kasalar";
        lock (_mesajlar)
        {
            // Messages older than 12 hours are pruned only here, each time a new message is added,
            // while the lock is held.
            _mesajlar.RemoveAll(m => m.Mesaj.Tarih < DateTime.Now.AddHours(-12));
            _mesajlar.Add(new BekleyenMesaj
            {
                KasaId = kasaId > 0 ? kasaId : null,
                Mesaj = new KasaMesaji { Id = Guid.NewGuid().ToString("N")[..12], Tarih = DateTime.Now, Gonderen = "Patron", Metin = metin },
            });
        }
        await Logla("Patrondan mesaj", $"{kasaAd}: {metin} — {cihaz}");
        return new { mesaj = $"Mesaj {kasaAd} için gönderildi. Kasa ekranında en geç 15 saniye içinde görünür." };
    }

    // ------------------------------------------------------------------------
    // Gider özeti: son 30 günün giderleri, gider kategorileri ve kasalar
    // ------------------------------------------------------------------------

    public async Task<object> GelirGiderTanimlarAsync()
    {
        var gider = await _baglam.Vt.Oku(async c => (await c.QueryAsync<string>(
            "SELECT Ad FROM GelirGiderKategori WHERE Tur=@tur ORDER BY Ad", new { tur = (int)GelirGiderTur.Gider })).ToList());
        var servis = new GelirGiderServisi(_baglam);
        // The window runs from midnight 30 days ago to one second before tomorrow, which covers
        // all of today.
        var kayitlar = await servis.Liste(new GelirGiderFiltre
        {
            Baslangic = DateTime.Today.AddDays(-30),
            Bitis = DateTime.Today.AddDays(1).AddSeconds(-1),
            Tur = GelirGiderTur.Gider,
        });
        var kasalar = await _baglam.Vt.Oku(async c => (await c.QueryAsync<(long Id, string Ad)>(
            "SELECT Id, Ad FROM Kasa WHERE Aktif=1 ORDER BY Id")).ToList());
        // toplam sums every expense in the window, but satirlar carries only the first 15 in the
        // order Liste returns them.
        return new
        {
            giderKategorileri = gider,
            kasalar = kasalar.Select(k => new { KasaId = k.Id, Ad = k.Ad }),
            toplam = kayitlar.Sum(x => x.Tutar),
            satirlar = kayitlar.Take(15).Select(g => new
            {
                g.Id,
                Tarih = Z(g.Tarih),
                g.KategoriAdi,
                g.Tutar,
                g.Aciklama,
                g.OdemeAdi,
                g.BelgeVar,
            }),
        };
    }

    // ------------------------------------------------------------------------
    // Yanıtlı onay (uzak yönetici izni akışı)
    // ------------------------------------------------------------------------

    public async Task<OnayDurumu> OnayDurumAsync(string id, Oturum o)
    {
        // A record created under another session's token gets the same "not found" error as a
        // missing id.
        if (!_onaylar.TryGetValue(id, out var kayit) || kayit.Token != o.Token)
        {
            throw new IslemHatasi("Onay isteği bulunamadı.");
        }
        // Any final result cached earlier is returned as-is, so the server is asked only while the
        // request is still open.
        if (kayit.Son != null)
        {
            return kayit.Son;
        }
        var merkez = _baglam.Merkez ?? throw new IslemHatasi("CYTAREX merkez bağlantısı kapalı.");
        var d = await merkez.Istek("onay_durum", new() { ["id"] = id }, true);
        // A reply without "durum" is treated as still pending.
        var durum = d["durum"]?.ToString() ?? "bekliyor";
        OnayDurumu sonuc;
        if (durum == "onaylandi" || durum == "reddedildi")
        {
            // Yanıt merkez üzerinden geldiği için telefon, imza ve yetki burada yeniden doğrulanır.
            var cihaz = d["cihaz_ad"]?.ToString() ?? "Telefon";
            var karar = d["karar"];
            try
            {
                var tel = await Telefon(d["cihaz_kod"]?.ToString())
                    ?? throw new IslemHatasi("Yanıt veren telefon bu kasada tanımlı değil (yeniden eşleştirin).");
                // The signed decision must agree with the reported status. For example, status
                // "onaylandi" with a decision other than "onay" is inconsistent.
                if ((karar?["karar"]?.ToString() == "onay") != (durum == "onaylandi"))
                {
                    throw new IslemHatasi("Onay yanıtı tutarsız.");
                }
                // The verified text joins the request id, the decision, this record's random value
                // and its summary with newlines.
                await Dogrula(tel, karar, $"onay\n{id}\n{karar?["karar"]}\n{kayit.Rastgele}\n{kayit.Ozet}");
                if (!tel.Yetkiler.Onay)
                {
                    throw new IslemHatasi($"\"{cihaz}\" telefonunun onay isteklerine yanıt verme izni yok.");
                }
            }
            catch (IslemHatasi ex)
            {
                // Any validation failure is cached as a final "hata" result, so later polls repeat
                // the same error.
                sonuc = new OnayDurumu { Durum = "hata", Mesaj = ex.Message };
                await Logla("Telefondan onay geçersiz", $"{kayit.Islem} ({kayit.Kullanici}, {kayit.Kasa}) — {ex.Message}");
                kayit.Son = sonuc;
                return sonuc;
            }
            if (durum == "onaylandi")
            {
                // Only an approval grants the requested permission to the waiting session.
                o.GeciciIzinVer(kayit.Yetki);
                await Logla("Telefondan yönetici onayı", $"{cihaz} → {kayit.Ozet}");
            }
            else
            {
                await Logla("Telefondan onay reddedildi", $"{cihaz} → {kayit.Ozet}");
            }
            sonuc = new OnayDurumu { Durum = durum, Onaylayan = cihaz };
        }
        else if (durum == "zaman_asimi")
        {
            sonuc = new OnayDurumu { Durum = durum, Mesaj = "5 dakika içinde yanıt gelmedi." };
        }
        else if (durum == "iptal")
        {
            sonuc = new OnayDurumu { Durum = durum };
        }
        else
        {
            // Pending or unknown statuses return an empty result that is not cached, so the next
            // poll asks the server again.
            return new OnayDurumu();
        }
        // Approval, rejection, timeout and cancellation are all cached as final.
        kayit.Son = sonuc;
        return sonuc;
    }
}
