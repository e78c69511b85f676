namespace IxriRa.Kasa.Core.Yardimcilar;

/// <summary>Stok kodu üreticisi: önek + hane sayısına göre sıfırla doldurulmuş
/// seri no = sonraki kod. Seri, kayıtlı kodlardaki en yüksek numaradan devam eder
/// ve geri sarmaz; kayıtlı bir koda denk gelen aday atlanır.</summary>
public sealed class StokKoduUretici
{
    public const int EnAzHane = 1;
    public const int EnCokHane = 10;
    public const int OnEkUzunlugu = 10;

    private readonly HashSet<string> _kullanilan = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the highest serial seen or issued. It only moves upward.
    /// </summary>
    private long _sira;

    public string OnEk { get; }
    public int Hane { get; }

    public StokKoduUretici(string onEk, int hane, IEnumerable<string> kayitliKodlar)
    {
        OnEk = OnEkTemizle(onEk);
        Hane = HaneTemizle(hane);
        foreach (var k in kayitliKodlar) Ekle(k);
    }

    /// <summary>Önek büyük harfe çevrilir ve 10 karaktere kırpılır.</summary>
    public static string OnEkTemizle(string? onEk)
        => Metin.BuyukHarf(onEk) is var t && t.Length > OnEkUzunlugu ? t[..OnEkUzunlugu] : t;

    public static int HaneTemizle(int hane)
        => Math.Clamp(hane, EnAzHane, EnCokHane);

    /// <summary>Boşlukları kırpar; boş kod için null döner.</summary>
    public static string? Temizle(string? kod)
        => string.IsNullOrWhiteSpace(kod) ? null : kod.Trim();

    /// <summary>Seri = kodun öneki bitince kalan sayısal kuyruk; önek tutmuyorsa,
    /// kuyruk boş, çok uzun veya sayısal değilse null.</summary>
    public static long? SiraNo(string kod, string onEk, int enCokRakam = 9)
    {
        // int yerine long: uzun kuyruklar int.Parse'ta taşmasın.
        if (kod is null || !kod.StartsWith(onEk, StringComparison.OrdinalIgnoreCase)) return null;
        var kuyruk = kod.AsSpan(onEk.Length);
        // The tail is capped at 18 digits so long.Parse cannot overflow.
        if (kuyruk.Length == 0 || kuyruk.Length > Math.Min(enCokRakam, 18)) return null;
        foreach (var c in kuyruk) if (c is < '0' or > '9') return null;
        return long.Parse(kuyruk, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Kodu kullanılmış sayar ve seriyi gerekirse ileri alır.</summary>
    public void Ekle(string? kod)
    {
        kod = Temizle(kod);
        if (kod is null) return;
        _kullanilan.Add(kod);
        // Existing codes up to the configured width, or at least 9 digits, push the series
        // forward, even codes longer than Hane.
        if (SiraNo(kod, OnEk, Math.Max(Hane, 9)) is { } s && s > _sira) _sira = s;
    }

    /// <summary>
    /// The set ignores case, so "ab001" counts as used when "AB001" is stored.
    /// </summary>
    public bool Kullaniliyor(string kod) => _kullanilan.Contains(kod.Trim());

    /// <summary>Sonraki boş kod.</summary>
    public string Sonraki()
    {
        string aday;
        // Once the serial has more digits than Hane, the code simply grows longer. For example,
        // with Hane 3, serial 1000 gives prefix + "1000".
        do aday = OnEk + (++_sira).ToString(new string('0', Hane));
        while (_kullanilan.Contains(aday));   // kayıtlı kodlar atlanır
        // The new code is reserved at once, so repeated calls never return it again.
        _kullanilan.Add(aday);
        return aday;
    }

    /// <summary>Girişte önizleme için örnek kod.</summary>
    public static string Ornek(string onEk, int hane, long sira = 1)
        => Bicimle(OnEkTemizle(onEk), sira, HaneTemizle(hane));

    private static string Bicimle(string onEk, long sira, int hane)
        => onEk + sira.ToString(new string('0', hane));
}
