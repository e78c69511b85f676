-- IxriRa Kasa sunucu veritabanı şeması (sürüm 4).
-- Yeni veritabanında tamamı tek işlemde çalışır; işlem içinde çalışamayan komut (PRAGMA journal_mode,
-- VACUUM) bu dosyaya yazılmaz.
-- Saklama: tarih TEXT 'yyyy-MM-dd HH:mm:ss', tutar REAL, bool INTEGER 0/1, enum INTEGER.
-- Kullanıcı ve kasa sütunlarına yabancı anahtar konmaz: telefon işlemleri 0 yazar.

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
CREATE INDEX IF NOT EXISTS IX_Kullanici_KullaniciAdi ON Kullanici(KullaniciAdi);

-- Kasalar (istemci makineler)
CREATE TABLE IF NOT EXISTS Kasa (
    Id         INTEGER PRIMARY KEY,
    Kod        TEXT UNIQUE,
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
CREATE INDEX IF NOT EXISTS IX_Tanim_Tur ON Tanim(Tur, Ad);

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
CREATE INDEX IF NOT EXISTS IX_Cari_Tur ON Cari(Tur, Ad);

-- Cari hareketleri. BelgeId satışa ya da alışa bakar, bu yüzden yabancı anahtarı yoktur.
CREATE TABLE IF NOT EXISTS CariHareket (
    Id          INTEGER PRIMARY KEY,
    CariId      INTEGER NOT NULL REFERENCES Cari(Id),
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
CREATE INDEX IF NOT EXISTS IX_CariHareket_Cari ON CariHareket(CariId, Tarih);
CREATE INDEX IF NOT EXISTS IX_CariHareket_Belge ON CariHareket(BelgeId);
CREATE INDEX IF NOT EXISTS IX_CariHareket_Kasa ON CariHareket(KasaId, Tarih);

-- Ürünler (silme yumuşaktır; silinen ürün barkodunu korur, bu yüzden Barkod benzersiz değildir).
-- Tanım silinmeden önce ürünlerdeki bağı boşaltılır. TedarikciId telefondan denetimsiz gelir.
CREATE TABLE IF NOT EXISTS Urun (
    Id               INTEGER PRIMARY KEY,
    Barkod           TEXT,
    Ad               TEXT,
    StokKodu         TEXT,
    RafNo            TEXT,
    GrupId           INTEGER REFERENCES Tanim(Id),
    MarkaId          INTEGER REFERENCES Tanim(Id),
    BirimId          INTEGER REFERENCES Tanim(Id),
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
CREATE INDEX IF NOT EXISTS IX_Urun_Barkod ON Urun(Barkod);
CREATE INDEX IF NOT EXISTS IX_Urun_StokKodu ON Urun(StokKodu);
CREATE INDEX IF NOT EXISTS IX_Urun_TeraziKodu ON Urun(TeraziKodu);
CREATE INDEX IF NOT EXISTS IX_Urun_Grup ON Urun(GrupId);

-- Ek barkodlar (çarpan: bir okutmanın kaç birim saydığı)
CREATE TABLE IF NOT EXISTS UrunBarkod (
    Id     INTEGER PRIMARY KEY,
    UrunId INTEGER NOT NULL REFERENCES Urun(Id),
    Barkod TEXT UNIQUE,
    Carpan REAL
);
CREATE INDEX IF NOT EXISTS IX_UrunBarkod_Urun ON UrunBarkod(UrunId);

-- Stok hareketleri. BelgeId satışa ya da alışa bakar.
CREATE TABLE IF NOT EXISTS StokHareket (
    Id          INTEGER PRIMARY KEY,
    UrunId      INTEGER NOT NULL REFERENCES Urun(Id),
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
CREATE INDEX IF NOT EXISTS IX_StokHareket_Urun ON StokHareket(UrunId, Tarih);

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
    CariId        INTEGER REFERENCES Cari(Id),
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
CREATE UNIQUE INDEX IF NOT EXISTS UX_Satis_IstemciNo ON Satis(IstemciNo);
CREATE INDEX IF NOT EXISTS IX_Satis_FisNo ON Satis(FisNo);
CREATE INDEX IF NOT EXISTS IX_Satis_Tarih ON Satis(Tarih);
CREATE INDEX IF NOT EXISTS IX_Satis_Kasa ON Satis(KasaId, Tarih);
CREATE INDEX IF NOT EXISTS IX_Satis_Kullanici ON Satis(KullaniciId, Tarih);
CREATE INDEX IF NOT EXISTS IX_Satis_Cari ON Satis(CariId);
CREATE INDEX IF NOT EXISTS IX_Satis_IptalTarihi ON Satis(IptalTarihi);

-- Satış satırları (UrunId boş: serbest satır)
CREATE TABLE IF NOT EXISTS SatisSatir (
    Id            INTEGER PRIMARY KEY,
    SatisId       INTEGER NOT NULL REFERENCES Satis(Id),
    UrunId        INTEGER REFERENCES Urun(Id),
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
CREATE INDEX IF NOT EXISTS IX_SatisSatir_Satis ON SatisSatir(SatisId);
CREATE INDEX IF NOT EXISTS IX_SatisSatir_Urun ON SatisSatir(UrunId);

-- Ürün girişleri ve tedarikçiye iadeler
CREATE TABLE IF NOT EXISTS Alis (
    Id            INTEGER PRIMARY KEY,
    BelgeNo       TEXT,
    Tarih         TEXT,
    Iade          INTEGER,
    TedarikciId   INTEGER REFERENCES Cari(Id),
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
CREATE INDEX IF NOT EXISTS IX_Alis_Tarih ON Alis(Tarih);
CREATE INDEX IF NOT EXISTS IX_Alis_Kasa ON Alis(KasaId, KayitTarihi);

-- Alış satırları; belge silinince satırları da silinir.
CREATE TABLE IF NOT EXISTS AlisSatir (
    Id           INTEGER PRIMARY KEY,
    AlisId       INTEGER NOT NULL REFERENCES Alis(Id) ON DELETE CASCADE,
    UrunId       INTEGER NOT NULL REFERENCES Urun(Id),
    Miktar       REAL,
    BirimFiyat   REAL,
    IskontoOrani REAL,
    KdvOrani     REAL,
    Tutar        REAL
);
CREATE INDEX IF NOT EXISTS IX_AlisSatir_Alis ON AlisSatir(AlisId);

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
    KategoriId  INTEGER REFERENCES GelirGiderKategori(Id),
    Tutar       REAL,
    OdemeTipi   INTEGER,
    BelgeNo     TEXT,
    Aciklama    TEXT,
    KullaniciId INTEGER,
    KasaId      INTEGER,
    Belge       TEXT
);
CREATE INDEX IF NOT EXISTS IX_GelirGider_Tarih ON GelirGider(Tarih);
CREATE INDEX IF NOT EXISTS IX_GelirGider_Kategori ON GelirGider(KategoriId);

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
CREATE INDEX IF NOT EXISTS IX_GunSonu_Kasa ON GunSonu(KasaId, Tarih);
CREATE INDEX IF NOT EXISTS IX_GunSonu_Tarih ON GunSonu(Tarih);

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
CREATE INDEX IF NOT EXISTS IX_KasaHareket_Kasa ON KasaHareket(KasaId, Tarih);

-- Hızlı tuş grupları ve tuşları (bir grupta her sırada tek tuş)
CREATE TABLE IF NOT EXISTS HizliTusGrup (
    Id   INTEGER PRIMARY KEY,
    Ad   TEXT,
    Renk TEXT,
    Sira INTEGER
);

CREATE TABLE IF NOT EXISTS HizliTus (
    Id     INTEGER PRIMARY KEY,
    GrupId INTEGER NOT NULL REFERENCES HizliTusGrup(Id),
    Sira   INTEGER NOT NULL,
    UrunId INTEGER NOT NULL REFERENCES Urun(Id),
    Renk   TEXT,
    UNIQUE (GrupId, Sira)
);
CREATE INDEX IF NOT EXISTS IX_HizliTus_Urun ON HizliTus(UrunId);

-- İşlem günlüğü
CREATE TABLE IF NOT EXISTS IslemLogu (
    Id          INTEGER PRIMARY KEY,
    Tarih       TEXT,
    KullaniciId INTEGER,
    KasaId      INTEGER,
    Islem       TEXT,
    Detay       TEXT
);
CREATE INDEX IF NOT EXISTS IX_IslemLogu_Tarih ON IslemLogu(Tarih);
CREATE INDEX IF NOT EXISTS IX_IslemLogu_Kullanici ON IslemLogu(KullaniciId, Tarih);

-- e-Arşiv / e-Fatura belgeleri (Durum: EBelgeDurum)
CREATE TABLE IF NOT EXISTS EBelge (
    Id        INTEGER PRIMARY KEY,
    SatisId   INTEGER NOT NULL REFERENCES Satis(Id),
    Tur       INTEGER,
    Uuid      TEXT UNIQUE,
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
CREATE INDEX IF NOT EXISTS IX_EBelge_Satis ON EBelge(SatisId);
CREATE INDEX IF NOT EXISTS IX_EBelge_Tarih ON EBelge(Tarih);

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
CREATE INDEX IF NOT EXISTS IX_SubeGunOzeti_Gun ON SubeGunOzeti(Gun);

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
CREATE INDEX IF NOT EXISTS IX_ZincirPaket_Zaman ON ZincirPaket(Zaman);
