-- IxriRa Kasa sunucu veritabanı şeması (sürüm 4).
-- Yeni veritabanında tamamı tek işlemde çalışır; işlem içinde çalışamayan komut (PRAGMA journal_mode,
-- VACUUM) bu dosyaya yazılmaz.
-- Saklama: tarih TEXT 'yyyy-MM-dd HH:mm:ss', tutar REAL, bool INTEGER 0/1, enum INTEGER.

-- Ayarlar (anahtar/değer)
CREATE TABLE IF NOT EXISTS Ayar (
    Anahtar TEXT NOT NULL PRIMARY KEY,
    Deger   TEXT
);

-- Kullanıcılar (silme yumuşaktır: Silindi=1)
CREATE TABLE IF NOT EXISTS Kullanici (
    Id              INTEGER PRIMARY KEY,
    AdSoyad         TEXT,
    KullaniciAdi    TEXT,
    SifreHash       TEXT,
    Yetkiler        INTEGER NOT NULL,
    Renk            TEXT,
    Telefon         TEXT,
    Adres           TEXT,
    "Not"           TEXT,
    Aktif           INTEGER DEFAULT 1,
    Silindi         INTEGER DEFAULT 0,
    SonGiris        TEXT,
    OlusturmaTarihi TEXT
);

-- Kasalar (istemci makineler)
CREATE TABLE IF NOT EXISTS Kasa (
    Id         INTEGER PRIMARY KEY,
    Kod        TEXT,
    Ad         TEXT,
    Aktif      INTEGER DEFAULT 1,
    SonGorulme TEXT,
    MakineAdi  TEXT,
    SonFisNo   INTEGER NOT NULL DEFAULT 0
);

-- Tanımlar: 1 grup, 2 marka, 3 birim
CREATE TABLE IF NOT EXISTS Tanim (
    Id        INTEGER PRIMARY KEY,
    Tur       INTEGER,
    Ad        TEXT,
    Renk      TEXT,
    Ondalikli INTEGER DEFAULT 0,
    Sira      INTEGER DEFAULT 0
);

-- Cari hesaplar: 1 müşteri, 2 tedarikçi (silme yumuşaktır)
CREATE TABLE IF NOT EXISTS Cari (
    Id              INTEGER PRIMARY KEY,
    Tur             INTEGER,
    Ad              TEXT,
    Unvan           TEXT,
    VergiDairesi    TEXT,
    VergiNo         TEXT,
    Telefon1        TEXT,
    Telefon2        TEXT,
    Eposta          TEXT,
    Adres           TEXT,
    Il              TEXT,
    Ilce            TEXT,
    "Not"           TEXT,
    KrediLimiti     REAL DEFAULT 0,
    FiyatSeviyesi   INTEGER DEFAULT 1,
    IskontoOrani    REAL DEFAULT 0,
    Aktif           INTEGER DEFAULT 1,
    Silindi         INTEGER DEFAULT 0,
    AramaMetni      TEXT,
    OlusturmaTarihi TEXT
);

-- Cari hareketleri. BelgeId satışa ya da alışa bakar.
CREATE TABLE IF NOT EXISTS CariHareket (
    Id          INTEGER PRIMARY KEY,
    CariId      INTEGER NOT NULL,
    Tarih       TEXT,
    Tur         INTEGER,
    Borc        REAL,
    Alacak      REAL,
    OdemeTipi   INTEGER DEFAULT 0,
    BelgeId     INTEGER,
    BelgeNo     TEXT,
    Aciklama    TEXT,
    KullaniciId INTEGER,
    KasaId      INTEGER
);

-- Ürünler (silme yumuşaktır; silinen ürün barkodunu korur).
CREATE TABLE IF NOT EXISTS Urun (
    Id               INTEGER PRIMARY KEY,
    Barkod           TEXT,
    Ad               TEXT,
    StokKodu         TEXT,
    RafNo            TEXT,
    GrupId           INTEGER,
    MarkaId          INTEGER,
    BirimId          INTEGER,
    TedarikciId      INTEGER,
    AlisFiyati       REAL,
    SatisFiyati1     REAL,
    SatisFiyati2     REAL DEFAULT 0,
    SatisFiyati3     REAL DEFAULT 0,
    KdvOrani         REAL,
    AsgariStok       REAL,
    Stok             REAL NOT NULL DEFAULT 0,
    OrtalamaMaliyet  REAL,
    Tartili          INTEGER DEFAULT 0,
    TeraziKodu       INTEGER,
    StokTakibi       INTEGER,
    Aktif            INTEGER DEFAULT 1,
    Silindi          INTEGER DEFAULT 0,
    Resim            BLOB,
    EtiketBekliyor   INTEGER DEFAULT 0,
    Aciklama         TEXT,
    AramaMetni       TEXT,
    OlusturmaTarihi  TEXT,
    GuncellemeTarihi TEXT
);

-- Ek barkodlar (çarpan: bir okutmanın kaç birim saydığı)
CREATE TABLE IF NOT EXISTS UrunBarkod (
    Id     INTEGER PRIMARY KEY,
    UrunId INTEGER NOT NULL,
    Barkod TEXT,
    Carpan REAL
);

-- Stok hareketleri. BelgeId satışa ya da alışa bakar.
CREATE TABLE IF NOT EXISTS StokHareket (
    Id          INTEGER PRIMARY KEY,
    UrunId      INTEGER NOT NULL,
    Tarih       TEXT,
    Tur         INTEGER,
    Miktar      REAL,
    BirimFiyat  REAL,
    StokSonrasi REAL,
    BelgeId     INTEGER,
    BelgeNo     TEXT,
    Aciklama    TEXT,
    KullaniciId INTEGER,
    KasaId      INTEGER
);

-- Satışlar ve iadeler: Tur 1 satış, 2 iade; Durum 1 tamam, 2 iptal.
-- IstemciNo yeniden gönderilen satışı ayırır.
CREATE TABLE IF NOT EXISTS Satis (
    Id            INTEGER PRIMARY KEY,
    FisNo         TEXT,
    IstemciNo     TEXT,
    Tarih         TEXT,
    Tur           INTEGER,
    Durum         INTEGER,
    KasaId        INTEGER,
    KullaniciId   INTEGER,
    CariId        INTEGER,
    FiyatSeviyesi INTEGER,
    AraToplam     REAL,
    IskontoTutari REAL,
    Toplam        REAL,
    KdvToplam     REAL,
    MaliyetToplam REAL,
    Nakit         REAL,
    Kart          REAL,
    Veresiye      REAL,
    Havale        REAL,
    YemekKarti    REAL,
    AlinanPara    REAL,
    ParaUstu      REAL,
    OdemeTipi     INTEGER,
    UrunAdedi     REAL,
    "Not"         TEXT,
    PosOnayKodu   TEXT,
    OkcFisNo      TEXT,
    IptalNedeni   TEXT,
    IptalTarihi   TEXT,
    IptalEdenId   INTEGER
);

-- Satış satırları (UrunId boş: serbest satır)
CREATE TABLE IF NOT EXISTS SatisSatir (
    Id            INTEGER PRIMARY KEY,
    SatisId       INTEGER NOT NULL,
    UrunId        INTEGER,
    Barkod        TEXT,
    UrunAdi       TEXT,
    Birim         TEXT,
    Miktar        REAL,
    BirimFiyat    REAL,
    IskontoTutari REAL,
    Tutar         REAL,
    KdvOrani      REAL,
    MaliyetFiyati REAL
);

-- Ürün girişleri ve tedarikçiye iadeler
CREATE TABLE IF NOT EXISTS Alis (
    Id            INTEGER PRIMARY KEY,
    BelgeNo       TEXT,
    Tarih         TEXT,
    Iade          INTEGER,
    TedarikciId   INTEGER,
    OdemeTipi     INTEGER,
    AraToplam     REAL,
    IskontoTutari REAL,
    KdvToplam     REAL,
    Toplam        REAL,
    Aciklama      TEXT,
    KullaniciId   INTEGER,
    KasaId        INTEGER,
    KayitTarihi   TEXT
);

-- Alış satırları; belge silinince satırları da silinir.
CREATE TABLE IF NOT EXISTS AlisSatir (
    Id           INTEGER PRIMARY KEY,
    AlisId       INTEGER NOT NULL REFERENCES Alis(Id) ON DELETE CASCADE,
    UrunId       INTEGER NOT NULL,
    Miktar       REAL,
    BirimFiyat   REAL,
    IskontoOrani REAL,
    KdvOrani     REAL,
    Tutar        REAL
);

-- Gelir/gider kategorileri: 1 gelir, 2 gider
CREATE TABLE IF NOT EXISTS GelirGiderKategori (
    Id  INTEGER PRIMARY KEY,
    Tur INTEGER,
    Ad  TEXT
);

-- Gelir ve giderler. Belge: Belgeler klasöründeki fotoğrafın dosya adı.
CREATE TABLE IF NOT EXISTS GelirGider (
    Id          INTEGER PRIMARY KEY,
    Tarih       TEXT,
    Tur         INTEGER,
    KategoriId  INTEGER,
    Tutar       REAL,
    OdemeTipi   INTEGER,
    BelgeNo     TEXT,
    Aciklama    TEXT,
    KullaniciId INTEGER,
    KasaId      INTEGER,
    Belge       TEXT
);

-- Gün sonu kapanışları
CREATE TABLE IF NOT EXISTS GunSonu (
    Id          INTEGER PRIMARY KEY,
    KasaId      INTEGER,
    Tarih       TEXT,
    Baslangic   TEXT,
    ToplamSatis REAL,
    ToplamIade  REAL,
    Kart        REAL,
    Veresiye    REAL,
    Beklenen    REAL,
    Sayilan     REAL,
    Devreden    REAL,
    FisSayisi   INTEGER,
    KullaniciId INTEGER,
    Aciklama    TEXT
);

-- Kasa para hareketleri: 1 açılış, 2 giriş, 3 çıkış
CREATE TABLE IF NOT EXISTS KasaHareket (
    Id          INTEGER PRIMARY KEY,
    KasaId      INTEGER,
    Tarih       TEXT,
    Tur         INTEGER,
    Tutar       REAL,
    Aciklama    TEXT,
    KullaniciId INTEGER
);

-- Hızlı tuş grupları ve tuşları (bir grupta her sırada tek tuş)
CREATE TABLE IF NOT EXISTS HizliTusGrup (
    Id   INTEGER PRIMARY KEY,
    Ad   TEXT,
    Renk TEXT,
    Sira INTEGER
);

CREATE TABLE IF NOT EXISTS HizliTus (
    Id     INTEGER PRIMARY KEY,
    GrupId INTEGER NOT NULL,
    Sira   INTEGER NOT NULL,
    UrunId INTEGER NOT NULL,
    Renk   TEXT
);

-- İşlem günlüğü
CREATE TABLE IF NOT EXISTS IslemLogu (
    Id          INTEGER PRIMARY KEY,
    Tarih       TEXT,
    KullaniciId INTEGER,
    KasaId      INTEGER,
    Islem       TEXT,
    Detay       TEXT
);

-- e-Arşiv / e-Fatura belgeleri (Durum: EBelgeDurum)
CREATE TABLE IF NOT EXISTS EBelge (
    Id        INTEGER PRIMARY KEY,
    SatisId   INTEGER NOT NULL,
    Tur       INTEGER,
    Uuid      TEXT,
    BelgeNo   TEXT,
    Tarih     TEXT,
    Durum     INTEGER,
    AliciAdi  TEXT,
    AliciVkn  TEXT,
    AliciJson TEXT,
    Tutar     REAL,
    Saglayici TEXT,
    Xml       TEXT,
    Mesaj     TEXT
);

-- Şube zinciri (şema 4)
-- Bu bölüm dosyanın sonunda kalır: 3. sürümden yükseltmede yalnız buradan sonrası çalışır.

-- Zincirdeki şubeler
CREATE TABLE IF NOT EXISTS Sube (
    Kod           TEXT NOT NULL PRIMARY KEY,
    Ad            TEXT,
    Merkez        INTEGER,
    Aktif         INTEGER,
    Katilma       TEXT,
    SonGorulme    TEXT,
    SonOzet       TEXT,
    BekleyenPaket INTEGER DEFAULT 0
);

-- Şubelerin günlük özetleri (Gun 'yyyy-MM-dd'); aynı gün yeniden gelince üzerine yazılır.
CREATE TABLE IF NOT EXISTS SubeGunOzeti (
    SubeKod    TEXT NOT NULL,
    Gun        TEXT NOT NULL,
    Ciro       REAL,
    Iade       REAL,
    Kar        REAL,
    FisSayisi  INTEGER,
    IadeFis    INTEGER,
    Iskonto    REAL,
    IptalAdet  INTEGER,
    IptalTutar REAL,
    Nakit      REAL,
    Kart       REAL,
    Veresiye   REAL,
    Diger      REAL,
    Gider      REAL,
    Gelir      REAL,
    Guncelleme TEXT,
    PRIMARY KEY (SubeKod, Gun)
);

-- İşlenen zincir paketleri: Yon 1 gelen, 2 giden; her paket bir kez kaydedilir.
CREATE TABLE IF NOT EXISTS ZincirPaket (
    Uuid  TEXT NOT NULL PRIMARY KEY,
    Yon   INTEGER,
    Tur   TEXT,
    Karsi TEXT,
    Zaman TEXT,
    Durum TEXT,
    Hata  TEXT
);
