using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using IxriRa.Kasa.Core.Yardimcilar;

namespace IxriRa.Kasa.Sunucu.Veri;

/// <summary>
/// Uygulamanın tek SQLite veritabanı. Okuma bağlantıları bağlantı havuzundan alınır; yazma
/// işlemleri tek bir işlem kilidinden geçirilerek sıraya konur.
/// </summary>
public sealed class Vt
{
    /// <summary>Şema sürümü (user_version). Şemayı değiştirdiğinde artırılır.</summary>
    public const int SemaSurumu = 4;

    public string Yol { get; }
    private readonly string _baglanti;
    private readonly SemaphoreSlim _yazmaKilidi = new(1, 1);

    static Vt()
    {
        // These handlers are process-wide and apply to every Dapper call, not only this class.
        SqlMapper.AddTypeHandler(new TarihIsleyici());
        SqlMapper.AddTypeHandler(new BosTarihIsleyici());
        SqlMapper.AddTypeHandler(new OndalikIsleyici());
    }

    public Vt(string yol)
    {
        Yol = yol;
        _baglanti = new SqliteConnectionStringBuilder
        {
            DataSource = yol,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 30
        }.ToString();
    }

    /// <summary>Sunucunun yerel saati, saniyeye yuvarlanmış.</summary>
    public static DateTime Simdi() => Saniye(DateTime.Now);

    /// <summary>Bir tarihi saniyeye kırpar.</summary>
    public static DateTime Saniye(DateTime d) => new(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second);

    /// <summary>Yeni bir bağlantı açar; yabancı anahtar denetimini ve meşgul bekleme süresini etkinleştirir.</summary>
    public SqliteConnection Ac()
    {
        var baglanti = new SqliteConnection(_baglanti);
        baglanti.Open();
        using var komut = baglanti.CreateCommand();
        komut.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000;";
        komut.ExecuteNonQuery();
        // Metni normalleştirerek karşılaştıran aramalarda kullanılır.
        baglanti.CreateFunction<string, string>("tr_normal", s => Metin.Normal(s), isDeterministic: true);
        return baglanti;
    }

    /// <summary>Veritabanını hazırlar: klasörü oluşturur, WAL kipini açar ve şemayı uygular.</summary>
    public void Hazirla()
    {
        // Yol must contain a folder part, or GetDirectoryName gives nothing usable to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Yol)!);
        using var baglanti = Ac();
        // WAL mode is stored in the file, so setting it once covers later connections.
        baglanti.Execute("PRAGMA journal_mode=WAL;");
        var surum = baglanti.ExecuteScalar<long>("PRAGMA user_version;");
        // A new file gets the full current schema and skips the steps below, so Sema.sql must
        // always describe the latest version.
        if (surum == 0)
        {
            using var isl = baglanti.BeginTransaction();
            baglanti.Execute(SemaMetni(), transaction: isl);
            baglanti.Execute($"PRAGMA user_version={SemaSurumu};", transaction: isl);
            isl.Commit();
            return;
        }
        // Each step commits with its own version number, so after a failure a rerun resumes from
        // the last finished step.
        if (surum < 2)
        {
            // 1 yetki bitine sahip kullanıcılara 524288 yetki bitini ekler.
            using var isl = baglanti.BeginTransaction();
            // OR-ing the bit is idempotent, so rerunning this step changes nothing.
            baglanti.Execute(
                "UPDATE Kullanici SET Yetkiler = Yetkiler | @r WHERE (Yetkiler & @g) <> 0",
                new { r = 524288L, g = 1L },
                transaction: isl);
            baglanti.Execute("PRAGMA user_version=2;", transaction: isl);
            isl.Commit();
        }
        if (surum < 3)
        {
            // GelirGider tablosunda yoksa Belge sütunu eklenir.
            using var isl = baglanti.BeginTransaction();
            var sutunlar = baglanti.Query<string>("SELECT name FROM pragma_table_info('GelirGider')", transaction: isl);
            // The column check lets this step run on a file that already has Belge.
            if (!sutunlar.Contains("Belge")) baglanti.Execute("ALTER TABLE GelirGider ADD COLUMN Belge TEXT;", transaction: isl);
            baglanti.Execute("PRAGMA user_version=3;", transaction: isl);
            isl.Commit();
        }
        if (surum < 4)
        {
            // Şube zinciri tabloları şemanın ilgili bölümünden eklenir.
            using var isl = baglanti.BeginTransaction();
            // Everything from the heading to the end of Sema.sql runs, so this section must stay
            // last in the file.
            baglanti.Execute(SemaBolumu("-- Şube zinciri (şema 4)"), transaction: isl);
            baglanti.Execute("PRAGMA user_version=4;", transaction: isl);
            isl.Commit();
        }
    }

    /// <summary>Gömülü Sema.sql kaynağının belirtilen başlıktan itibaren kalan bölümü.</summary>
    private static string SemaBolumu(string baslik)
    {
        var metin = SemaMetni();
        var i = metin.IndexOf(baslik, StringComparison.Ordinal);
        if (i < 0) throw new InvalidOperationException("Şema bölümü bulunamadı: " + baslik);
        return metin[i..];
    }

    private static string SemaMetni()
    {
        var derleme = typeof(Vt).Assembly;
        // Throws if no embedded resource ends with Sema.sql.
        var ad = derleme.GetManifestResourceNames().First(n => n.EndsWith("Sema.sql"));
        using var akim = derleme.GetManifestResourceStream(ad)!;
        using var okuyucu = new StreamReader(akim);
        return okuyucu.ReadToEnd();
    }

    /// <summary>Okuma işlemi; bağlantı havuzdan alınır.</summary>
    public async Task<T> Oku<T>(Func<SqliteConnection, Task<T>> islem)
    {
        await using var baglanti = Ac();
        return await islem(baglanti);
    }

    /// <summary>Yazma işlemi; tüm yazmalar tek kilitten geçer ve tek bir işlemde toplanır.</summary>
    public async Task<T> Yaz<T>(Func<SqliteConnection, SqliteTransaction, Task<T>> islem)
    {
        // The lock is held for the whole callback and is not reentrant, so a callback that calls
        // Yaz, Yedekle or GeriYukle waits forever.
        await _yazmaKilidi.WaitAsync();
        try
        {
            await using var baglanti = Ac();
            using var isl = baglanti.BeginTransaction(IsolationLevel.Serializable);
            var sonuc = await islem(baglanti, isl);
            // If the callback throws, Commit is skipped and disposing the transaction rolls back
            // every write it made.
            isl.Commit();
            return sonuc;
        }
        finally
        {
            _yazmaKilidi.Release();
        }
    }

    /// <inheritdoc cref="Yaz{T}(Func{SqliteConnection, SqliteTransaction, Task{T}})"/>
    public Task Yaz(Func<SqliteConnection, SqliteTransaction, Task> islem) => Yaz(async (c, t) => { await islem(c, t); return true; });

    /// <summary>Çalışır durumdaki veritabanını yazmalarla aynı kilit altında, güvenle yedekler.</summary>
    public async Task Yedekle(string hedef)
    {
        // Holding the write lock means no Yaz transaction can commit while pages are being copied.
        await _yazmaKilidi.WaitAsync();
        // Yedek, aynı klasöre ".yaziliyor" uzantısıyla yazılır ve tamamlanınca hedef adına taşınır.
        var gecici = hedef + ".yaziliyor";
        try
        {
            // Önceki denemelerden kalan geçici dosyaları temizle.
            foreach (var artik in Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(hedef))!, "*.yaziliyor*"))
            {
                try { File.Delete(artik); } catch { /* yok say; bir sonraki yedeklemede yeniden denenir */ }
            }
            await using (var kaynak = Ac())
            {
                // Pooling is off so the file handle is released on dispose and the File.Move below
                // can replace the target.
                await using var hedefBaglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = gecici, Pooling = false }.ToString());
                hedefBaglanti.Open();
                kaynak.BackupDatabase(hedefBaglanti);
            }
            // Tamamlanan yedeği tek adımda yayımla.
            File.Move(gecici, hedef, overwrite: true);
        }
        catch
        {
            // Tamamlanmamış geçici dosya yedek olarak kalmasın.
            try { File.Delete(gecici); } catch { /* yok say */ }
            throw;
        }
        finally
        {
            _yazmaKilidi.Release();
        }
    }

    /// <summary>Verilen yedek dosyasındaki veritabanını yazma kilidi altında mevcut veritabanının üzerine geri yükler.</summary>
    public async Task GeriYukle(string kaynakDosya)
    {
        await _yazmaKilidi.WaitAsync();
        try
        {
            await using (var kaynak = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = kaynakDosya, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            {
                kaynak.Open();
                await using var hedef = Ac();
                kaynak.BackupDatabase(hedef);
                // Drops pooled connections so later Ac calls open fresh handles onto the restored
                // content.
                SqliteConnection.ClearAllPools();
            }
        }
        finally
        {
            _yazmaKilidi.Release();
        }
    }

    private sealed class TarihIsleyici : SqlMapper.TypeHandler<DateTime>
    {
        /// <summary>
        /// Fractional seconds are dropped, matching Saniye, and this fixed layout sorts as text in
        /// time order.
        /// </summary>
        public override void SetValue(IDbDataParameter p, DateTime v) => p.Value = v.ToString("yyyy-MM-dd HH:mm:ss");
        public override DateTime Parse(object v) => v is DateTime d ? d : v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
    }

    private sealed class BosTarihIsleyici : SqlMapper.TypeHandler<DateTime?>
    {
        public override void SetValue(IDbDataParameter p, DateTime? v) => p.Value = v.HasValue ? v.Value.ToString("yyyy-MM-dd HH:mm:ss") : DBNull.Value;
        public override DateTime? Parse(object v) => v == null || v is DBNull ? null : v is DateTime d ? d : v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tutarları sqlite'a REAL (double) olarak yazar; okurken değerin türüne göre decimal'a çevirir.
    /// </summary>
    private sealed class OndalikIsleyici : SqlMapper.TypeHandler<decimal>
    {
        public override void SetValue(IDbDataParameter p, decimal v) => p.Value = (double)v;
        public override decimal Parse(object v) => v switch
        {
            decimal d => d,
            double d => decimal.Round((decimal)d, 6),
            long i => i,
            string s => decimal.Parse(s, CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture)
        };
    }
}
