// Part of the head-office stand-in (MerkezSunucusu.cs): the owner's phone as tests play it. It pairs
// with the code and the secret from the till's QR text, signs its requests and approval decisions
// with the pairing secret (HMAC-SHA256, as the till's PatronIstekleri checks them), and reads the
// answers and the live feed the till posts.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MerkezSunucusu;

public sealed record TelefonYaniti(string Durum, JsonNode? Sonuc, string? Mac, bool MacDogru);

public sealed class Telefon
{
    private readonly MerkezSunucusu _m;
    private readonly byte[] _sir;
    private readonly Dictionary<string, string> _nonce = [];

    public string Id { get; }

    internal Telefon(MerkezSunucusu m, string id, string sirHex)
    {
        _m = m;
        Id = id;
        _sir = Convert.FromHexString(sirHex);
    }

    private string Imzala(string metin, byte[]? anahtar = null) =>
        Convert.ToHexString(HMACSHA256.HashData(anahtar ?? _sir, Encoding.UTF8.GetBytes(metin))).ToLowerInvariant();

    private static (long T, string N) Damga() =>
        (DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());

    /// <summary>Queues a signed request ("{t}\n{n}\n{tur}\n{veri}"); returns its id. With imzaBoz the
    /// signature is made with another key.</summary>
    public string Iste(string tur, object? veri = null, bool imzaBoz = false)
    {
        var v = veri as string ?? JsonSerializer.Serialize(veri ?? new { });
        var (t, n) = Damga();
        var imza = Imzala($"{t}\n{n}\n{tur}\n{v}", imzaBoz ? RandomNumberGenerator.GetBytes(32) : null);
        var id = _m.IstekKoy(Id, tur, v, new JsonObject { ["t"] = t, ["n"] = n, ["imza"] = imza });
        _nonce[id] = n;
        return id;
    }

    /// <summary>Waits for the till's answer to a request; MacDogru tells whether its mac is the one the
    /// pairing secret gives ("yanit\n{n}\n{durum}\n{sonuc}").</summary>
    public async Task<TelefonYaniti> Yanit(string istekId, int saniye = 30)
    {
        for (var son = DateTime.Now.AddSeconds(saniye); DateTime.Now < son; await Task.Delay(100))
        {
            if (_m.IstekYaniti(istekId) is not { } y) continue;
            var durum = y["durum"]!.ToString();
            var sonuc = y["sonuc"]!.ToString();
            var mac = y["mac"]?.ToString();
            return new TelefonYaniti(durum, JsonNode.Parse(sonuc), mac,
                mac != null && mac == Imzala($"yanit\n{_nonce[istekId]}\n{durum}\n{sonuc}"));
        }
        throw new TimeoutException("Kasa " + saniye + " saniyede isteği yanıtlamadı.");
    }

    /// <summary>Signs and hands in the decision on an approval request
    /// ("{t}\n{n}\nonay\n{id}\n{karar}\n{r}\n{ozet}").</summary>
    public void Karar(string onayId, bool onay)
    {
        var veri = _m.OnayVerisi(Id, onayId);
        var karar = onay ? "onay" : "red";
        var (t, n) = Damga();
        var imza = Imzala($"{t}\n{n}\nonay\n{onayId}\n{karar}\n{veri["r"]}\n{veri["ozet"]}");
        _m.KararVer(Id, onayId, new JsonObject { ["karar"] = karar, ["t"] = t, ["n"] = n, ["imza"] = imza });
    }

    /// <summary>The live feed posts ("canli") the phone's till has sent, oldest first.</summary>
    public List<JsonNode> Akis() => _m.CanliAkisi(Id);
}
