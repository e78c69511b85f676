/*
 * Shows a form to add a new customer or supplier, or to edit an existing one. The constructor sets
 * the title, icon and visible fields from the record type and from whether an id was given. When
 * an id is given, the Loaded handler fetches that record and fills the controls. Kaydet_Click
 * checks the input and copies the controls back into the same record object. It then saves the
 * record and, for a new record with a positive opening balance, posts one opening movement.
 * Callers read KaydedilenId after the dialog closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Yardimcilar;
using IxriRa.Kasa.Kontroller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>Müşteri veya tedarikçi ekleme / düzenleme penceresi.</summary>
public partial class CariPenceresi : SsPencere
{
    private readonly CariTur _tur;
    private readonly int? _id;
    /// <summary>
    /// Stays empty for new records and is replaced by the fetched record when editing, so
    /// properties the form never writes, such as Bakiye, reach the save unchanged.
    /// </summary>
    private Cari _cari = new();

    /// <summary>Kaydedilen kaydın id'si (yeni eklemelere sonuçta atanır).</summary>
    public int KaydedilenId { get; private set; }

    /// <summary>adOnerisi: yeni kayıtta ad/firma alanına konur (ör. arama kutusuna yazılanlardan).</summary>
    public CariPenceresi(CariTur tur, int? id, string? adOnerisi = null)
    {
        InitializeComponent();
        _tur = tur;
        _id = id;
        var musteri = tur == CariTur.Musteri;
        Title = id == null ? (musteri ? "Yeni müşteri" : "Yeni tedarikçi")
                           : (musteri ? "Müşteri bilgileri" : "Tedarikçi bilgileri");
        Ikon = musteri ? MaterialDesignThemes.Wpf.PackIconKind.AccountOutline
                       : MaterialDesignThemes.Wpf.PackIconKind.TruckOutline;
        musteriAlanlari.Visibility = musteri ? Visibility.Visible : Visibility.Collapsed;

        // Açılış bakiyesi yalnızca yeni kayıtta girilir;
        // tek seferlik açılış hareketi olarak kaydedilir.
        acilis.Visibility = id == null ? Visibility.Visible : Visibility.Collapsed;
        MaterialDesignThemes.Wpf.HintAssist.SetHint(acilis, musteri
            ? "Açılış bakiyesi (müşterinin eski borcu)"
            : "Açılış bakiyesi (tedarikçiye eski borcumuz)");

        // Arama kutusunda yazılanlar varsa yeni kaydın adı olarak gelir.
        if (adOnerisi != null && id == null)
            ad.Text = adOnerisi;

        // The fetch runs once the window has loaded, and the focus step runs in both the new and
        // the edit case; the caret goes to the end so a suggested or loaded name can be extended.
        Loaded += async (_, _) =>
        {
            if (_id is { } dolu)
            {
                await Guvenli.Calistir(async () =>
                {
                    // A missing record becomes an exception inside Guvenli.Calistir, so none of
                    // the assignments below run and the form keeps its empty or suggested values.
                    _cari = await Api.Cari.Getir(dolu)
                            ?? throw new IslemHatasi("Kayıt bulunamadı.");
                    ad.Text = _cari.Ad;
                    unvan.Text = _cari.Unvan;
                    vergiDairesi.Text = _cari.VergiDairesi;
                    vergiNo.Text = _cari.VergiNo;
                    tel1.Text = _cari.Telefon1;
                    tel2.Text = _cari.Telefon2;
                    eposta.Text = _cari.Eposta;
                    adres.Text = _cari.Adres;
                    il.Text = _cari.Il;
                    ilce.Text = _cari.Ilce;
                    not.Text = _cari.Not;
                    // A zero limit or discount is shown as an empty box rather than a formatted
                    // zero.
                    limit.Text = _cari.KrediLimiti > 0 ? Metin.Para(_cari.KrediLimiti) : "";
                    iskonto.Text = _cari.IskontoOrani > 0 ? Metin.Miktar(_cari.IskontoOrani) : "";
                    // Price level 1 is stored as neither box checked.
                    fiyat2.IsChecked = _cari.FiyatSeviyesi == 2;
                    fiyat3.IsChecked = _cari.FiyatSeviyesi == 3;
                    aktif.IsChecked = _cari.Aktif;
                    AltBaslik = "Bakiye: " + Metin.ParaTl(_cari.Bakiye);
                });
            }
            ad.Focus();
            ad.CaretIndex = ad.Text.Length;
        };
    }

    private async void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ad.Text))
        {
            Mesaj.Uyari("Ad / firma adı boş olamaz.", "Dikkat");
            ad.Focus();
            return;
        }

        // Vergi numarası: 10 hane (firma) veya 11 hane (TC kimlik). Boş geçilir.
        var vrgNo = new string((vergiNo.Text ?? "").Where(char.IsDigit).ToArray());
        // An empty number passes; for example, 9 or 12 digits are rejected.
        if (vrgNo.Length > 0 && vrgNo.Length != 10 && vrgNo.Length != 11)
        {
            Mesaj.Uyari("Vergi numarası 10, TC kimlik numarası 11 haneli olmalıdır.", "Dikkat");
            vergiNo.Focus();
            return;
        }

        // New records go out with id 0, and the id assigned on save comes back from
        // Api.Cari.Kaydet.
        _cari.Id = _id ?? 0;
        _cari.Tur = _tur;
        _cari.Ad = ad.Text.Trim();
        _cari.Unvan = unvan.Text;
        _cari.VergiDairesi = vergiDairesi.Text;
        _cari.VergiNo = vrgNo.Length > 0 ? vrgNo : null;
        _cari.Telefon1 = tel1.Text;
        _cari.Telefon2 = tel2.Text;
        _cari.Eposta = eposta.Text;
        _cari.Adres = adres.Text;
        _cari.Il = il.Text;
        _cari.Ilce = ilce.Text;
        _cari.Not = not.Text;
        _cari.KrediLimiti = Metin.Sayi(limit.Text, 0);
        // The discount is held to 0–100, so 150 is stored as 100 and -5 as 0.
        _cari.IskontoOrani = Math.Clamp(Metin.Sayi(iskonto.Text, 0), 0, 100);
        // If both boxes are checked, level 3 wins.
        _cari.FiyatSeviyesi = fiyat3.IsChecked == true ? 3 : fiyat2.IsChecked == true ? 2 : 1;
        _cari.Aktif = aktif.IsChecked == true;

        // Only a positive amount posts a movement, and only for new records, since the box is
        // hidden when editing.
        var acilisTutari = Metin.Sayi(acilis.Text, 0);
        await Guvenli.Calistir(async () =>
        {
            // The record must be saved first, because the opening movement needs the id it
            // returns.
            KaydedilenId = await Api.Cari.Kaydet(_cari);
            if (_id is null && acilisTutari > 0)
                await Api.Cari.Islem(new CariIslemIstek
                {
                    CariId = KaydedilenId,
                    Tur = _tur == CariTur.Musteri ? CariHareketTur.BorcEkle : CariHareketTur.AlacakEkle,
                    Tutar = acilisTutari,
                    Aciklama = "Açılış bakiyesi",
                });
            Bildirim.Basari("Kaydedildi");
            // This line is reached only if both calls above completed without throwing.
            Tamam();
        }, kaydetDugme);
    }

    private void Vazgec_Click(object sender, RoutedEventArgs e) => Kapat();
}
