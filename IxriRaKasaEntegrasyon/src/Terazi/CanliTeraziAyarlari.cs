/*
 * Lists the supported scale models with their default protocol, speed and help text, and holds the
 * saved scale settings for the till. Bul maps a stored model code back to its entry, and
 * ProtokolAdi gives a display name for each protocol. CanliTeraziAyarlari is serialized as JSON,
 * and its derived Aktif flag is left out of the saved data.
 */
using System.Text.Json.Serialization;

namespace IxriRa.Kasa.Entegrasyon.Terazi;

/// <summary>Terazi model tanımı.</summary>
public sealed record TeraziModeli(string Kod, string Ad, TeraziProtokolu Protokol, int Hiz, string Aciklama);

public static class TeraziModelleri
{
    public static IReadOnlyList<TeraziModeli> Tumu { get; } = new[]
    {
        new TeraziModeli("YOK", "Kullanılmıyor (miktar elle girilir)", TeraziProtokolu.CasEcr, 9600,
            "Tartılı üründe miktar elle girilir ya da barkodlu terazi etiketi okutulur."),
        new TeraziModeli("CAS_ERJR", "CAS ER-JR / ER Plus / AP (RS-232)", TeraziProtokolu.CasEcr, 9600,
            "Program ağırlığı terazinin ECR komutuyla ister (ENQ-DC1, 9600, 8N1). Terazinin iletişim ayarı ECR / PC olmalı."),
        new TeraziModeli("ACLAS", "Aclas (PS / OS serisi) ve sürekli gönderen teraziler", TeraziProtokolu.Surekli, 9600,
            "Terazi ağırlığı sürekli gönderir; program son kararlı ağırlığı alır (9600, 8N1)."),
        new TeraziModeli("TOLEDO", "Toledo uyumlu (8217, \"W\" komutu)", TeraziProtokolu.Toledo, 9600,
            "Mettler Toledo ve Toledo protokolüne ayarlanmış teraziler: program \"W\" gönderir, terazi ağırlığı yanıtlar."),
        new TeraziModeli("DIGER", "Diğer (otomatik bulunan ayarla)", TeraziProtokolu.Surekli, 9600,
            "\"Otomatik bul\" ile tanınan terazi; bulunan protokol, hız ve veri biti kullanılır."),
    };

    /// <summary>
    /// An unknown or null code falls back to the first entry, "YOK", so a bad saved code reads as
    /// scale not used.
    /// </summary>
    public static TeraziModeli Bul(string kod) => Tumu.FirstOrDefault(m => m.Kod == kod) ?? Tumu[0];
    public static string ProtokolAdi(TeraziProtokolu p) => p switch
    {
        TeraziProtokolu.CasEcr => "CAS ECR (ENQ-DC1)",
        TeraziProtokolu.Surekli => "Sürekli gönderim",
        TeraziProtokolu.Toledo => "Toledo (W)",
        _ => p.ToString()
    };
}

public sealed class CanliTeraziAyarlari
{
    public string Model { get; set; } = "YOK";
    public string? Port { get; set; }
    public int Hiz { get; set; } = 9600;
    /// <summary>
    /// When true, SeriTeraziKanali opens the port as 7 data bits with even parity instead of 8N1.
    /// </summary>
    public bool YediBit { get; set; }
    public TeraziProtokolu Protokol { get; set; } = TeraziProtokolu.CasEcr;
    /// <summary>
    /// True only when a model other than "YOK" is chosen and a port is set. For example, Model
    /// "ACLAS" with a blank Port stays inactive.
    /// </summary>
    [JsonIgnore] public bool Aktif => Model != "YOK" && !string.IsNullOrWhiteSpace(Port);
}
