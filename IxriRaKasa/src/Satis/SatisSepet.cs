/*
 * Keeps a point-of-sale basket as objects that notify data bindings when they change. Each
 * SepetSatiri rounds and clamps its quantity, unit price and line discount, re-announces its
 * derived values, then raises Hesaplandi. Sepet listens to its Satirlar collection: it hooks each
 * added line's Hesaplandi to Hesapla, unhooks removed ones, renumbers Sira and recalculates.
 * Hesapla splits the basket-wide discount across lines with GenelIskontoDagit, stores each share
 * in GenelIskontoPayi, and announces every total. The percentage and fixed-amount basket discounts
 * exclude each other, and Temizle resets everything for the next sale.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Satis;

public abstract class Gozlemlenebilir : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so plain setters call this with no
    /// argument. Degisti and the other dependent notifications pass names explicitly.
    /// </summary>
    protected void Bildir([System.Runtime.CompilerServices.CallerMemberName] string? ad = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));

    protected bool Ata<T>(ref T alan, T deger, [System.Runtime.CompilerServices.CallerMemberName] string? ad = null)
    {
        // Returns false and raises nothing when the value is unchanged. Setters use the result to
        // decide whether to recalculate or announce dependent properties.
        if (EqualityComparer<T>.Default.Equals(alan, deger))
            return false;
        alan = deger;
        Bildir(ad);
        return true;
    }
}

public sealed class SepetSatiri : Gozlemlenebilir
{
    public int? UrunId { get; init; }
    public string Barkod { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Birim { get; init; } = "ADET";
    public bool Ondalikli { get; init; }
    public bool Tartili { get; init; }
    public decimal KdvOrani { get; init; }
    public decimal Maliyet { get; init; }
    public bool StokTakibi { get; init; }
    public decimal Stok { get; init; }

    /// <summary>Ürünün o anki fiyat seviyesindeki listesi — "fiyat değişti" işareti için.</summary>
    public decimal ListeFiyati { get; init; }

    /// <summary>Sepetin genel iskontosundan bu satıra düşen pay — <see cref="Sepet.Hesapla"/>
    /// kurar; KDV toplamı ve satış kaydı buna bakar.</summary>
    public decimal GenelIskontoPayi { get; set; }

    private int _sira;
    public int Sira
    {
        get => _sira;
        set => Ata(ref _sira, value);
    }

    private decimal _miktar = 1m;
    public decimal Miktar
    {
        get => _miktar;
        set
        {
            // Quantity is rounded to three decimals before the comparison. If a smaller quantity
            // drops Brut below the existing line discount, the discount field is cut to Brut
            // directly. For example, 3 × 10 with a discount of 25 becomes 2 × 10 with a discount
            // of 20, so Tutar is 0.
            if (Ata(ref _miktar, Hesap.Yuvarla3(value)))
            {
                if (_satirIskonto > Brut) _satirIskonto = Brut;
                Degisti();
            }
        }
    }

    private decimal _birimFiyat;
    public decimal BirimFiyat
    {
        get => _birimFiyat;
        // Price keeps four decimals; BirimFiyatMetin shows N4 only when more than two of them are
        // used.
        set { if (Ata(ref _birimFiyat, Math.Round(value, 4))) Degisti(); }
    }

    private decimal _satirIskonto;
    public decimal SatirIskonto
    {
        get => _satirIskonto;
        // The discount is clamped to the range 0 to the current Brut, so Miktar and BirimFiyat
        // must already be set. Object initializers in this file assign it after them.
        set { if (Ata(ref _satirIskonto, Hesap.Yuvarla(Math.Clamp(value, 0, Brut)))) Degisti(); }
    }

    // ------------------------------------------------------------------ türevler
    public decimal Brut => Hesap.Yuvarla(Miktar * BirimFiyat);
    public decimal Tutar => Brut - SatirIskonto;
    /// <summary>Satırın kârı.</summary>
    public decimal Kar => Tutar - Maliyet * Miktar;
    public bool FiyatDegisti => BirimFiyat != ListeFiyati;
    /// <summary>
    /// 2.5 shows as "2.5". A whole quantity shows without decimals whether or not the unit is
    /// fractional.
    /// </summary>
    public string MiktarMetin => Ondalikli || Miktar != Math.Truncate(Miktar) ? Miktar.ToString("0.###") : Miktar.ToString("0");
    public string BirimFiyatMetin => BirimFiyat == Math.Round(BirimFiyat, 2) ? BirimFiyat.ToString("N2") : BirimFiyat.ToString("N4");

    /// <summary>Stok takipli ve miktar, elimizdeki stoğu geçiyor mu — satıra uyarı işareti için.</summary>
    public bool StokYetersiz => StokTakibi && UrunId != null && Miktar > Stok;

    /// <summary>Satır satıldıktan sonra kalacak stok, düz metin. Sayı kesinliği ürünün birimine uyar.</summary>
    public string KalanStokMetin => StokTakibi && UrunId != null
        ? (Stok - Miktar).ToString(Ondalikli ? "0.###" : "0")
        : "";

    /// <summary>
    /// Raised after every effective change to Miktar, BirimFiyat or SatirIskonto; Sepet subscribes
    /// its Hesapla here.
    /// </summary>
    public event Action? Hesaplandi;

    /// <summary>
    /// The derived properties have no backing fields, so each one is announced by name whenever an
    /// input changes.
    /// </summary>
    private void Degisti()
    {
        Bildir(nameof(Brut));
        Bildir(nameof(Tutar));
        Bildir(nameof(Kar));
        Bildir(nameof(SatirIskonto));
        Bildir(nameof(FiyatDegisti));
        Bildir(nameof(MiktarMetin));
        Bildir(nameof(BirimFiyatMetin));
        Bildir(nameof(StokYetersiz));
        Bildir(nameof(KalanStokMetin));
        Hesaplandi?.Invoke();
    }
}

public sealed class Sepet : Gozlemlenebilir
{
    public ObservableCollection<SepetSatiri> Satirlar { get; } = [];

    private string _ad;
    public string Ad
    {
        get => _ad;
        set => Ata(ref _ad, value);
    }

    private bool _aktif;
    public bool Aktif
    {
        get => _aktif;
        set => Ata(ref _aktif, value);
    }

    private SatisTur _tur = SatisTur.Satis;

    /// <summary>Satış türü — değişince <see cref="Iade"/> da bildirilir.</summary>
    public SatisTur Tur
    {
        get => _tur;
        set
        {
            // Iade is computed from Tur, so it is only announced when Tur actually changes.
            if (Ata(ref _tur, value))
                Bildir(nameof(Iade));
        }
    }

    public bool Iade => Tur == SatisTur.Iade;

    private Cari? _musteri;
    public Cari? Musteri
    {
        get => _musteri;
        set { if (Ata(ref _musteri, value)) Bildir(nameof(MusteriVar)); }
    }

    public bool MusteriVar => Musteri != null;

    private int _fiyatSeviyesi = 1;
    public int FiyatSeviyesi
    {
        get => _fiyatSeviyesi;
        set => Ata(ref _fiyatSeviyesi, value);
    }

    /// <summary>
    /// Sepetin tamamına uygulanan % iskonto — satırlara dağılır.
    /// Payları <see cref="Hesapla"/> kuruyor.
    /// </summary>
    private decimal _genelIskontoOrani;
    public decimal GenelIskontoOrani
    {
        get => _genelIskontoOrani;
        set
        {
            // The rate is clamped to 0–100. Any positive input zeroes the fixed amount directly,
            // without running that setter's own Hesapla.
            if (Ata(ref _genelIskontoOrani, Math.Clamp(value, 0m, 100m)))
            {
                if (value > 0) _genelIskontoTutari = 0;
                Hesapla();
            }
        }
    }

    /// <summary>
    /// Düz tutar — <see cref="GenelIskontoOrani"/> ile aynı şekilde satırlara yayılıyor.
    /// Birini girmek öbürünü siliyor; ikisi aynı anda yok.
    /// </summary>
    private decimal _genelIskontoTutari;
    public decimal GenelIskontoTutari
    {
        get => _genelIskontoTutari;
        set
        {
            // Negative amounts become 0, and a positive amount zeroes the rate. GenelIskonto later
            // caps the amount at AraToplam.
            if (Ata(ref _genelIskontoTutari, Math.Max(0m, value)))
            {
                if (value > 0) _genelIskontoOrani = 0;
                Hesapla();
            }
        }
    }

    private decimal? _alinanPara;
    /// <summary>Müşteriden alınan tutar — para üstü için.</summary>
    public decimal? AlinanPara
    {
        get => _alinanPara;
        set { if (Ata(ref _alinanPara, value)) { Bildir(nameof(ParaUstu)); Bildir(nameof(AlinanVar)); } }
    }

    /// <summary>
    /// A null amount counts as 0, so nothing received means false.
    /// </summary>
    public bool AlinanVar => (AlinanPara ?? 0) > 0;

    // ------------------------------------------------------------------ toplamlar

    public decimal BrutToplam => Satirlar.Sum(s => s.Brut);
    public decimal SatirIskontoToplam => Satirlar.Sum(s => s.SatirIskonto);
    public decimal AraToplam => Satirlar.Sum(s => s.Tutar);
    /// <summary>
    /// Oran girilmişse ondan, yoksa düz tutardan hesaplanır.
    /// <c>Math.Min</c> girilenin toplamı geçmesin diye — aksi halde para üstü negatife düşüyordu.
    /// </summary>
    public decimal GenelIskonto => GenelIskontoOrani > 0
        ? Hesap.Yuvarla(AraToplam * GenelIskontoOrani / 100m)
        : Math.Min(GenelIskontoTutari, AraToplam);

    public decimal IskontoToplam => SatirIskontoToplam + GenelIskonto;
    /// <summary>
    /// With AraToplam 200 and a 10% rate, GenelIskonto is 20 and Toplam is 180.
    /// </summary>
    public decimal Toplam => AraToplam - GenelIskonto;

    public decimal UrunAdedi => Satirlar.Sum(s => s.Miktar);
    public int SatirSayisi => Satirlar.Count;
    public bool Bos => Satirlar.Count == 0;

    /// <summary>
    /// Line profits already include line discounts; only the basket discount is subtracted here.
    /// </summary>
    public decimal Kar => Satirlar.Sum(s => s.Kar) - GenelIskonto;
    /// <summary>
    /// Change is 0 when nothing was received or the amount does not exceed Toplam. For example, 200
    /// received against 180 gives 20.
    /// </summary>
    public decimal ParaUstu => AlinanPara is { } alinan && alinan > Toplam ? alinan - Toplam : 0;
    /// <summary>
    /// VAT is taken on each line's amount after its share of the basket discount, so it is only
    /// correct after Hesapla has written the shares.
    /// </summary>
    public decimal KdvToplam => Satirlar.Sum(s => Hesap.KdvTutari(s.Tutar - s.GenelIskontoPayi, s.KdvOrani));

    // ------------------------------------------------------------------ satırlar

    public Sepet(string ad)
    {
        _ad = ad;
        // Every add, remove, replace or clear in the collection goes through this handler.
        Satirlar.CollectionChanged += Satirlar_CollectionChanged;
    }

    private void Satirlar_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Subscribing added lines means any later quantity, price or discount edit on a line
        // recalculates the whole basket.
        if (e.NewItems != null)
            foreach (SepetSatiri s in e.NewItems)
                s.Hesaplandi += Hesapla;
        if (e.OldItems != null)
            foreach (SepetSatiri s in e.OldItems)
                s.Hesaplandi -= Hesapla;

        // Sira is reassigned 1-based after every change, so removing a line closes the gap.
        for (var i = 0; i < Satirlar.Count; i++)
            Satirlar[i].Sira = i + 1;
        Hesapla();
    }

    /// <summary>
    /// Lines and shares are paired by position with Zip. GenelIskontoDagit returns exactly one
    /// share per amount.
    /// </summary>
    public void Hesapla()
    {
        // Genel iskontoyu satırlara dağıtıp payları satırlara yazar, sonra toplamları bildirir.
        foreach (var (satir, pay) in Satirlar.Zip(GenelIskontoDagit([.. Satirlar.Select(x => x.Tutar)], GenelIskonto)))
            satir.GenelIskontoPayi = pay;
        // Totals are computed on read, so only notifications are needed here.
        foreach (var p in new[] { nameof(BrutToplam), nameof(SatirIskontoToplam), nameof(AraToplam),
                                  nameof(GenelIskonto), nameof(IskontoToplam), nameof(Toplam),
                                  nameof(UrunAdedi), nameof(SatirSayisi), nameof(Bos), nameof(Kar),
                                  nameof(ParaUstu), nameof(KdvToplam) })
            Bildir(p);
    }

    /// <summary>
    /// Genel iskontoyu satırlara, tutarla orantılı dağıtır. Kuruş farkı büyük tutarlı satırlara
    /// düşüyor. Dağıtımın toplamı genel iskontoyu verir; hiçbir pay satırın tutarını geçmez.
    /// </summary>
    public static decimal[] GenelIskontoDagit(IReadOnlyList<decimal> tutarlar, decimal genel)
    {
        // Zero-filled by default, which is the result when there is no discount or the total is
        // not positive.
        var pay = new decimal[tutarlar.Count];
        var toplam = tutarlar.Sum();
        if (genel <= 0 || toplam <= 0) return pay;
        // The discount can never be more than the basket total.
        genel = Math.Min(genel, toplam);

        // Pay, satırın tutarını geçemiyor; eksi tutarlı satırlar 0 pay alıyor.
        for (var i = 0; i < pay.Length; i++)
            pay[i] = Math.Clamp(Hesap.Yuvarla(genel * tutarlar[i] / toplam), 0, Math.Max(0, tutarlar[i]));
        // Rounding each share separately can leave the sum a little above or below the discount.
        // This difference is corrected below.
        var fark = genel - pay.Sum();
        // Largest amounts are visited first, and OrderByDescending is stable, so equal amounts
        // keep index order. If three equal lines end up one cent short in total, the first of them
        // receives the cent.
        foreach (var i in Enumerable.Range(0, pay.Length).OrderByDescending(i => tutarlar[i]))
        {
            if (fark == 0) break;
            // Each share still stays between 0 and its line amount, so a line may take only part
            // of the difference. The rest moves on to the next line.
            var verilen = Math.Clamp(pay[i] + fark, 0, Math.Max(0, tutarlar[i]));
            fark -= verilen - pay[i];
            pay[i] = verilen;
        }
        // Shares sum to the capped discount unless the clamps leave no room.
        return pay;
    }

    // ------------------------------------------------------------------ işlemler

    /// <summary>
    /// Ürünü sepete ekler. Birleştirme isteniyorsa ve ürün tartılı değilse, aynı fiyatlı ve
    /// iskontosuz mevcut satırın miktarı arttırılır; yoksa yeni satır açılır.
    /// </summary>
    public SepetSatiri Ekle(Urun u, decimal miktar, decimal? birimFiyat, string okunanBarkod, bool birlestir)
    {
        // An explicit price overrides the current level's list price.
        var fiyat = birimFiyat ?? u.Fiyat(FiyatSeviyesi);
        // Weighed products always get their own line.
        if (birlestir && !u.Tartili)
        {
            // Merge only into a line with the same product, the same price and no line discount.
            var mevcut = Satirlar.FirstOrDefault(s => s.UrunId == u.Id && s.BirimFiyat == fiyat && s.SatirIskonto == 0);
            if (mevcut != null)
            {
                // This setter fires Hesaplandi, so the basket recalculates without going through
                // Add.
                mevcut.Miktar += miktar;
                return mevcut;
            }
        }
        // ListeFiyati always comes from the level, so a differing explicit price makes
        // FiyatDegisti true. Weighed products are always treated as fractional.
        var satir = new SepetSatiri
        {
            UrunId = u.Id,
            Barkod = okunanBarkod ?? u.Barkod,
            Ad = u.Ad,
            Birim = u.BirimAdi ?? "ADET",
            Ondalikli = u.BirimOndalikli || u.Tartili,
            Tartili = u.Tartili,
            KdvOrani = u.KdvOrani,
            Maliyet = u.Maliyet,
            StokTakibi = u.StokTakibi,
            Stok = u.Stok,
            ListeFiyati = u.Fiyat(FiyatSeviyesi),
            Miktar = miktar,
            BirimFiyat = fiyat,
        };
        // Add triggers the collection handler: it subscribes the line, numbers it and
        // recalculates.
        Satirlar.Add(satir);
        return satir;
    }

    /// <summary>Hızlı satış tuşu — stok kaydı olmayan, ürüne bağlı olmayan satır.</summary>
    public SepetSatiri StoksuzEkle(string ad, decimal fiyat, decimal miktar, decimal kdv)
    {
        // With no UrunId, stock warnings stay off, merging never matches, and level changes skip
        // this line. ListeFiyati equals the price, so FiyatDegisti starts false.
        var s = new SepetSatiri { Ad = ad, Birim = "ADET", KdvOrani = kdv, ListeFiyati = fiyat, Miktar = miktar, BirimFiyat = fiyat };
        Satirlar.Add(s);
        return s;
    }

    /// <summary>
    /// Seviye değiştiğinde, fiyatı hâlâ listeye denk gelen satırlar yeni seviyenin fiyatına
    /// geçer. Kasiyer elle fiyat girmişse ya da ürün tartılıysa o satıra dokunulmaz.
    /// </summary>
    public void FiyatSeviyesiUygula(int seviye, IReadOnlyDictionary<int, Urun> urunler)
    {
        // Set first so that later Ekle calls use the new level.
        FiyatSeviyesi = seviye;
        // Iterates over a snapshot because items are replaced inside the loop.
        foreach (var s in Satirlar.ToList())
        {
            // Lines with no product, or whose product is missing from the dictionary, are left
            // alone.
            if (s.UrunId is not { } id || !urunler.TryGetValue(id, out var u))
                continue;
            if (s.FiyatDegisti || s.Tartili) continue;
            var yeni = u.Fiyat(seviye);
            var i = Satirlar.IndexOf(s);
            // ListeFiyati is init-only, so the line is rebuilt rather than edited. The line
            // discount is dropped. The replace event unhooks the old line, hooks the new one,
            // renumbers and recalculates.
            Satirlar[i] = new SepetSatiri
            {
                UrunId = s.UrunId, Barkod = s.Barkod, Ad = s.Ad, Birim = s.Birim, Ondalikli = s.Ondalikli,
                Tartili = s.Tartili, KdvOrani = s.KdvOrani, Maliyet = s.Maliyet, StokTakibi = s.StokTakibi,
                Stok = s.Stok, ListeFiyati = yeni, Miktar = s.Miktar, BirimFiyat = yeni, SatirIskonto = 0,
            };
        }
    }

    // ------------------------------------------------------------------ yarım ödeme

    /// <summary>Yarım kalmış, henüz tamamlanmamış ödeme.</summary>
    public YarimOdeme? Yarim { get; set; }

    public void Temizle()
    {
        Yarim = null;
        // Clear alone recalculates through the collection handler.
        Satirlar.Clear();
        Musteri = null;
        Tur = SatisTur.Satis;
        FiyatSeviyesi = 1;
        // Writing the fields directly avoids two extra Hesapla runs from the setters; bindings are
        // notified by hand below.
        _genelIskontoOrani = 0;
        _genelIskontoTutari = 0;
        Bildir(nameof(GenelIskontoOrani));
        Bildir(nameof(GenelIskontoTutari));
        AlinanPara = null;
        // Yeni satış, yeni istemci numarası.
        IstemciNo = Guid.NewGuid().ToString("N");
        // Runs after every reset, so shares and totals reflect an empty basket with no discount.
        Hesapla();
    }

    /// <summary>Satışın istemci numarası — her yeni satışta yenilenir.</summary>
    public string IstemciNo { get; private set; } = Guid.NewGuid().ToString("N");

    /// <summary>Sepeti <see cref="SatisKayit"/>'a çevirir.</summary>
    public SatisKayit KayitOlustur() => new()
    {
        IstemciNo = IstemciNo,
        Tur = Tur,
        CariId = Musteri?.Id,
        FiyatSeviyesi = FiyatSeviyesi,
        GenelIskonto = GenelIskonto,
        Satirlar = [.. Satirlar.Select(s => new SatisSatirKayit
        {
            UrunId = s.UrunId,
            Barkod = s.Barkod,
            UrunAdi = s.Ad,
            Birim = s.Birim,
            Miktar = s.Miktar,
            BirimFiyat = s.BirimFiyat,
            IskontoTutari = s.SatirIskonto + s.GenelIskontoPayi,
            KdvOrani = s.KdvOrani,
        })],
    };
}
