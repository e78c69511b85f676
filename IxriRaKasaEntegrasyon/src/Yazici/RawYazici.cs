namespace IxriRa.Kasa.Entegrasyon.Yazici;

public enum YaziciBaglantisi { Windows, Ag, Seri }

/// <summary>
/// Pc857 and Win1254 are code pages for Turkish characters; Duz means plain text.
/// </summary>
public enum EscKarakter { Pc857, Win1254, Duz }

/// <summary>Ham baytların gideceği yazıcı: Windows kuyruğu, ağ (TCP) ya da seri port.</summary>
public sealed record YaziciHedefi(YaziciBaglantisi Baglanti, string? YaziciAdi, string? AgAdresi, int AgPortu, string? SeriPort, int SeriHiz)
{
    /// <summary>Fiş satırına ve hata mesajına sığan kısa tanım.</summary>
    public override string ToString() => Baglanti switch
    {
        YaziciBaglantisi.Ag => $"Ağ {AgAdresi}:{AgPortu}",
        YaziciBaglantisi.Seri => $"{SeriPort} ({SeriHiz} baud)",
        _ => "Windows: " + (string.IsNullOrWhiteSpace(YaziciAdi) ? "varsayılan yazıcı" : YaziciAdi)
    };
}

/// <summary>Yazıcı durumu (ESC/POS DLE EOT yanıtı ya da Windows kuyruğu).</summary>
public sealed record YaziciDurumu(bool Erisilebilir, bool Cevrimdisi, bool KagitBitti, bool KagitAz, bool CekmeceAcik, bool Hata, string Aciklama)
{
    /// <summary>Kâğıt azalması ve çekmece yalnız bilgi içindir; basmayı engellemez.</summary>
    public bool Hazir => Erisilebilir && !Cevrimdisi && !KagitBitti && !Hata;

    public string Mesaj => string.Join("\n", new[]
    {
        !Erisilebilir ? "Yazıcıya ulaşılamadı." : Hazir ? "Yazıcı hazır." : "Yazıcı hazır değil.",
        Cevrimdisi ? "Yazıcı çevrimdışı." : null,
        KagitBitti ? "Kâğıt bitti." : KagitAz ? "Kâğıt azaldı." : null,
        CekmeceAcik ? "Kapak / çekmece açık." : null,
        Hata ? "Yazıcı hata bildiriyor." : null,
        string.IsNullOrWhiteSpace(Aciklama) ? null : Aciklama
    }.Where(s => s != null));
}
