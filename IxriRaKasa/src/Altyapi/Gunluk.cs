namespace IxriRa.Kasa.Altyapi;

/// <summary>Programın günlüğü: veri klasöründeki Loglar altında aylık bir dosyaya satır satır yazar.</summary>
public static class Gunluk
{
    private static readonly object Kilit = new();

    public static void Yaz(string metin)
    {
        try
        {
            var klasor = Path.Combine(YerelAyarlar.VeriKlasoru, "Loglar");
            // One file per month, like the server's log; the lock keeps lines from threads apart.
            lock (Kilit)
            {
                Directory.CreateDirectory(klasor);
                File.AppendAllText(Path.Combine(klasor, $"kasa-{DateTime.Now:yyyy-MM}.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {metin}{Environment.NewLine}");
            }
        }
        catch { /* günlük yazılamazsa işlem durmasın */ }
    }

    public static void Yaz(Exception hata) => Yaz("HATA " + hata);
}
