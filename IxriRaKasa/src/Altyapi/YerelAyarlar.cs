/*
 * Holds this machine's settings, stored as indented JSON in a data folder that is picked once and
 * then cached. Yukle reads the file and runs numbered migrations keyed on AyarSurumu. If anything
 * fails while loading, it copies the file aside with a ".bozuk" suffix and returns defaults.
 * Kaydet writes a temporary file and moves it over the real one, under a static lock.
 * Deserialization starts from a fresh instance, so property initializers give defaults for fields
 * missing from the file, including a random network key and a new machine code.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Entegrasyon.Okc;
using IxriRa.Kasa.Entegrasyon.Pos;
using IxriRa.Kasa.Entegrasyon.Terazi;
using IxriRa.Kasa.Entegrasyon.Yazici;

namespace IxriRa.Kasa.Altyapi;

/// <summary>
/// The members have explicit values starting at 1, so the zero value of this enum matches neither
/// member.
/// </summary>
public enum KasaModu { AnaKasa = 1, YanKasa = 2 }

/// <summary>Satış sonrası fişin yazdırılıp yazdırılmayacağı.</summary>
public enum FisYazdirmaSecenegi
{
    HerZaman,
    Sor,
    Hayir
}

public enum GuncellemeAsamasi
{
    Yok,
    Var,
    Indiriliyor,
    Hazir,
    Hata
}

/// <summary>Bu makineye özel ayarlar — veri klasöründe JSON olarak saklanır.</summary>
public sealed class YerelAyarlar
{
    public const string VarsayilanMerkez = "https://merkez.ixrira.example";

    /// <summary>
    /// Copies the shared RPC serializer options and adds indentation, so loading and saving both
    /// read and write the same format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new(RpcSabitleri.Json) { WriteIndented = true };
    /// <summary>
    /// The lock is static, so it orders saves from every instance within this process, but not
    /// between processes.
    /// </summary>
    private static readonly object KayitKilidi = new();
    /// <summary>
    /// Holds the data folder chosen on the first read of VeriKlasoru, so the write probe runs only
    /// once.
    /// </summary>
    private static string? _klasor;

    public bool Kuruldu { get; set; }
    public int SubeKurulumu { get; set; }
    public string? AnaKasaMakineAdi { get; set; }
    public string? AnaKasaKimligi { get; set; }
    public bool AgPaylasimi { get; set; }
    public string? SonKullanici { get; set; }
    public string? EtiketYazici { get; set; }
    public string? SonEtiketSablonu { get; set; }
    public double EtiketKaydirmaX { get; set; }
    public double EtiketKaydirmaY { get; set; }
    public bool KarGoster { get; set; }

    /// <summary>Merkez sunucu adresi. Boşsa <see cref="VarsayilanMerkez"/> kullanılır.</summary>
    public string? MerkezAdresi { get; set; }

    /// <summary>
    /// Not serialized. Whitespace-only input falls back to the default. Otherwise the value is
    /// trimmed and every trailing slash is removed, so " abc// " becomes "abc".
    /// </summary>
    [JsonIgnore]
    public string Merkez => string.IsNullOrWhiteSpace(MerkezAdresi)
        ? VarsayilanMerkez
        : MerkezAdresi.Trim().TrimEnd('/');

    /// <summary>Yüklemede uygulanan geçişlerin sürümü.</summary>
    public int AyarSurumu { get; set; }

    public bool MusteriEkrani { get; set; }
    public double[]? MusteriEkraniKonum { get; set; }
    public List<string>? AnaMenuDuzeni { get; set; }
    public bool OtomatikSatisEkrani { get; set; }

    /// <summary>Uygulama klasöründeki "Veri"; yazılamıyorsa yerel uygulama verisi altındaki klasör.</summary>
    public static string VeriKlasoru
    {
        get
        {
            if (_klasor != null) return _klasor;

            // The folder counts as writable only if a test file can be created and then deleted
            // inside it. Any exception switches to LocalApplicationData\IxriRa\Kasa.
            string klasor = Path.Combine(AppContext.BaseDirectory, "Veri");
            try
            {
                Directory.CreateDirectory(klasor);
                string deneme = Path.Combine(klasor, ".yazma-testi");
                File.WriteAllText(deneme, "1");
                File.Delete(deneme);
                _klasor = klasor;
            }
            catch
            {
                _klasor = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriRa", "Kasa");
                Directory.CreateDirectory(_klasor);
            }
            return _klasor;
        }
    }

    private static string Dosya => Path.Combine(VeriKlasoru, "yerel-ayarlar.json");

    public static YerelAyarlar Yukle()
    {
        try
        {
            if (File.Exists(Dosya))
            {
                // A file holding the JSON literal null yields a default instance instead of null.
                var ayarlar = JsonSerializer.Deserialize<YerelAyarlar>(File.ReadAllText(Dosya), JsonAyar) ?? new YerelAyarlar();

                // The migrations run in order and each one raises AyarSurumu, so a file at version
                // 0 passes through all three. The result is not written back here; it persists
                // only when Kaydet is called.
                if (ayarlar.AyarSurumu < 1)
                {
                    // Only an exact value of 4 becomes 5, which is the current default. Any other
                    // column count is kept.
                    if (ayarlar.HizliTusSutun == 4) ayarlar.HizliTusSutun = 5;
                    ayarlar.AyarSurumu = 1;
                }
                if (ayarlar.AyarSurumu < 2)
                {
                    // Drops any saved main-menu layout.
                    ayarlar.AnaMenuDuzeni = null;
                    ayarlar.AyarSurumu = 2;
                }
                if (ayarlar.AyarSurumu < 3)
                {
                    // A null address leaves the value unchanged through the "?? false". Clearing
                    // the address makes Merkez fall back to VarsayilanMerkez.
                    if (ayarlar.MerkezAdresi?.Contains("dalritia", StringComparison.OrdinalIgnoreCase) ?? false)
                        ayarlar.MerkezAdresi = null;
                    ayarlar.AyarSurumu = 3;
                }
                return ayarlar;
            }
        }
        catch
        {
            // Read, parse and migration errors all end up here. The backup overwrites any earlier
            // ".bozuk" copy, and a failed copy is ignored so that defaults are still returned.
            try { File.Copy(Dosya, Dosya + ".bozuk", true); }
            catch { }
        }
        // Fresh defaults are marked as version 3, so the migrations are not run against them once
        // they have been saved and reloaded.
        return new YerelAyarlar { AyarSurumu = 3 };
    }

    public void Kaydet()
    {
        lock (KayitKilidi)
        {
            // Writing to ".tmp" and then moving it with overwrite means an interrupted write
            // leaves the previous file in place. Exceptions reach the caller.
            string gecici = Dosya + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(this, JsonAyar));
            File.Move(gecici, Dosya, true);
        }
    }

    public string SunucuUrl => Mod != KasaModu.AnaKasa
        ? $"http://{SunucuAdresi}:{Port}"
        : $"http://127.0.0.1:{Port}";

    public KasaModu Mod { get; set; } = KasaModu.AnaKasa;
    public string SunucuAdresi { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 5899;
    /// <summary>
    /// GetInt32 excludes its upper bound, so the key ranges from 100000 to 999998. A key loaded
    /// from the file replaces this one.
    /// </summary>
    public string AgAnahtari { get; set; } = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string KasaKodu { get; set; } = Guid.NewGuid().ToString("N");
    public string KasaAdi { get; set; } = "Kasa 1";
    /// <summary>
    /// The nested sections start as non-null objects, so a file without them still gives usable
    /// values. An explicit JSON null would replace them.
    /// </summary>
    public FisYaziciAyarlari Yazici { get; set; } = new();
    public OkcAyarlari Okc { get; set; } = new();
    public PosAyarlari Pos { get; set; } = new();
    public CanliTeraziAyarlari CanliTerazi { get; set; } = new();
    public bool BarkodSesi { get; set; } = true;
    public int HizliTusSutun { get; set; } = 5;
    public int HizliTusSatir { get; set; } = 5;
    public bool GuncellemeDenetle { get; set; } = true;
    public bool MusteriEkraniPencere { get; set; } = true;
    public int MusteriEkraniNo { get; set; } = 1;
    public bool MusteriEkraniTamEkran { get; set; } = true;
    public string MusteriEkraniMesaji { get; set; } = "Bizi tercih ettiğiniz için teşekkür ederiz";
    public bool SatisEkraniTamEkran { get; set; } = true;
    public double YaziBoyutu { get; set; } = 1;
}

/// <summary>Fiş yazıcısı ayarları.</summary>
public sealed class FisYaziciAyarlari
{
    /// <summary>Windows yazıcı adı.</summary>
    public string? YaziciAdi { get; set; }

    /// <summary>Yazıcıya ESC/POS komutlarıyla mı yazılır?</summary>
    public bool EscPos { get; set; }

    /// <summary>Yazıcıya gidiş yolu.</summary>
    public YaziciBaglantisi Baglanti { get; set; }

    /// <summary>TCP adresi.</summary>
    public string? AgAdresi { get; set; }

    /// <summary>Seri port adı — <c>COM3</c>.</summary>
    public string? SeriPort { get; set; }

    /// <summary>Fiş kağıt genişliği (milimetre).</summary>
    public int Genislik { get; set; } = 80;

    /// <summary>ESC/POS yazı tipi.</summary>
    public EscKarakter Karakter { get; set; }

    public bool KucukYazi { get; set; }

    /// <summary>Kodlama sayfası.</summary>
    public int KodSayfasi { get; set; } = 13;

    /// <summary>
    /// The default here is Sor, although HerZaman is the enum's zero value.
    /// </summary>
    public FisYazdirmaSecenegi Yazdirma { get; set; } = FisYazdirmaSecenegi.Sor;
    public bool CekmeceAc { get; set; } = true;
    public bool LogoYazdir { get; set; } = true;
    /// <summary>
    /// This is separate from YerelAyarlar.YaziBoyutu, whose default is 1.
    /// </summary>
    public double YaziBoyutu { get; set; } = 11;

    /// <summary>TCP port — termal yazıcılar için varsayılan 9100.</summary>
    public int AgPortu { get; set; } = 9100;

    /// <summary>Seri hız (baud).</summary>
    public int SeriHiz { get; set; } = 9600;

    public int KesmeBoslugu { get; set; } = 4;

    /// <summary>Ham komut gönderilir mi? EscPos açıksa ya da bağlantı varsayılan türde değilse.</summary>
    [JsonIgnore] public bool HamKomut => EscPos || Baglanti != default;

    /// <summary>Bu ayarlardan bağlantı hedefi kurar.</summary>
    public YaziciHedefi Hedef(string? windowsYazicisi = null) => new(
        Baglanti, windowsYazicisi ?? YaziciAdi, AgAdresi, AgPortu, SeriPort, SeriHiz);

    public int KesmeTuru { get; set; }

    /// <summary>Nakit çekmecesinin bağlı olduğu pin.</summary>
    public int CekmecePini { get; set; }
}
