/*
 * Turns one completed sale into a UBL 2.1 invoice XML string. Olustur reads the per-rate VAT
 * breakdown once and derives base, tax and discount totals from it and from the sale lines. It
 * then builds the root in a fixed order: header fields, supplier and customer parties through
 * Taraf, an optional invoice-level discount, tax totals with one VergiAlt subtotal per rate,
 * monetary totals, and one Satir line per sale line. Optional parts are passed as null children,
 * which LINQ to XML skips.
 */
using System.Globalization;
using System.Xml.Linq;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Sunucu.EBelge;

/// <summary>
/// Perakende POS satışından UBL-TR uyumlu e-Fatura / e-Arşiv Fatura 2.1 XML'i üretir.
/// Hesaplar fişle aynı: uygulama fiyatlar KDV dahil çalışır; KDV tutarı fiş hesabının tam aynısıdır.
/// Dönüş string'dir; Utf8Yazici XML bildiriminin UTF-8 olarak yazılmasını sağlar.
/// </summary>
public static class UblOlusturucu
{
    /// <summary>
    /// The root Invoice element uses this namespace with no prefix, so it is written as the default
    /// xmlns; the other three are bound to cac, cbc and ext by attributes on the root.
    /// </summary>
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    /// <summary>
    /// Numbers are formatted with the invariant culture so decimals use a dot; under a Turkish
    /// culture they would come out with a comma.
    /// </summary>
    private static readonly CultureInfo Inv0 = CultureInfo.InvariantCulture;

    /// <summary>
    /// A plain StringWriter reports UTF-16, and XDocument.Save copies the writer's encoding into
    /// the declaration; overriding Encoding changes only that declared name.
    /// </summary>
    private sealed class Utf8Yazici : System.IO.StringWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }

    public static string Olustur(SatisDetay satis, EBelgeTur tur, string belgeNo, string uuid,
                                 FirmaAyarlari firma, EBelgeAlici alici, DateTime tarih)
    {
        var iade = satis.Tur == SatisTur.Iade;
        var satirlar = satis.Satirlar;
        var kdv = satis.KdvDokumu().ToList();

        // With a summed base of 90 and discounts of 10, the output reads LineExtensionAmount 100,
        // TaxExclusiveAmount 90 and AllowanceTotalAmount 10, while TaxInclusiveAmount and
        // PayableAmount both take satis.Toplam directly.
        decimal toplamMatrah = kdv.Sum(x => x.Matrah);
        decimal toplamKdv = kdv.Sum(x => x.Kdv);
        // Each line's discount is taken out of VAT at that line's own rate before summing, so the
        // total matches the per-line discount elements.
        decimal toplamIskonto = satirlar.Sum(s => Hesap.KdvHaric(s.IskontoTutari, s.KdvOrani));

        // Children are written in the order they are passed, so moving an argument reorders the
        // output; a null argument, such as the e-Arşiv note for other types or the discount block
        // when the total is zero, adds nothing.
        var belge = new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac),
            new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XAttribute(XNamespace.Xmlns + "ext", Ext),
            // UBL imzası UBLExtension içine girer
            new XElement(Ext + "UBLExtensions", new XElement(Ext + "UBLExtension", new XElement(Ext + "ExtensionContent"))),
            new XElement(Cbc + "UBLVersionID", "2.1"),
            new XElement(Cbc + "CustomizationID", "TR1.2"),
            new XElement(Cbc + "ProfileID", tur == EBelgeTur.EArsiv ? "EARSIVFATURA" : "TEMELFATURA"),
            new XElement(Cbc + "ID", belgeNo),
            new XElement(Cbc + "CopyIndicator", "false"),
            new XElement(Cbc + "UUID", uuid),
            new XElement(Cbc + "IssueDate", tarih.ToString("yyyy-MM-dd")),
            new XElement(Cbc + "IssueTime", tarih.ToString("HH:mm:ss")),
            new XElement(Cbc + "InvoiceTypeCode", iade ? "IADE" : "SATIS"),
            new XElement(Cbc + "Note", $"Fiş No: {satis.FisNo}"),
            // e-Arşiv'de gönderim şekli notu
            tur == EBelgeTur.EArsiv ? new XElement(Cbc + "Note", "Gönderim Şekli: ELEKTRONIK") : null,
            new XElement(Cbc + "DocumentCurrencyCode", "TRY"),
            new XElement(Cbc + "LineCountNumeric", satirlar.Count),

            Taraf("AccountingSupplierParty", firma.VergiNo ?? "", firma.Unvan ?? firma.FirmaAdi, null,
                  firma.VergiDairesi, firma.Adres, firma.Il, firma.Ilce, firma.Telefon, firma.Eposta, firma.MersisNo, null),
            Taraf("AccountingCustomerParty", alici.VknTckn, alici.Unvan, alici.Ad + (string.IsNullOrWhiteSpace(alici.Soyad) ? "" : " " + alici.Soyad),
                  alici.VergiDairesi, alici.Adres, alici.Il, alici.Ilce, alici.Telefon, alici.Eposta, null, alici.Soyad),

            toplamIskonto > 0 ? new XElement(Cac + "AllowanceCharge",
                new XElement(Cbc + "ChargeIndicator", "false"),
                new XElement(Cbc + "Amount", new XAttribute("currencyID", "TRY"), T(toplamIskonto))) : null,

            new XElement(Cac + "TaxTotal",
                new XElement(Cbc + "TaxAmount", new XAttribute("currencyID", "TRY"), T(toplamKdv)),
                kdv.Select(k => VergiAlt(k.Matrah, k.Kdv, k.Oran))),

            new XElement(Cac + "LegalMonetaryTotal",
                new XElement(Cbc + "LineExtensionAmount", new XAttribute("currencyID", "TRY"), T(toplamMatrah + toplamIskonto)),
                new XElement(Cbc + "TaxExclusiveAmount", new XAttribute("currencyID", "TRY"), T(toplamMatrah)),
                new XElement(Cbc + "TaxInclusiveAmount", new XAttribute("currencyID", "TRY"), T(satis.Toplam)),
                new XElement(Cbc + "AllowanceTotalAmount", new XAttribute("currencyID", "TRY"), T(toplamIskonto)),
                new XElement(Cbc + "PayableAmount", new XAttribute("currencyID", "TRY"), T(satis.Toplam))),

            satirlar.Select((s, i) => Satir(s, i + 1)));

        var dokuman = new XDocument(new XDeclaration("1.0", "UTF-8", null), belge);
        using var yazici = new Utf8Yazici();
        dokuman.Save(yazici);
        return yazici.ToString();
    }

    // ---------- Yardımcılar ----------

    private static string T(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv0);
    /// <summary>
    /// Quantities and percentages keep up to three decimals with trailing zeros dropped, so 20
    /// becomes "20" and 1.5 becomes "1.5". Money goes through T instead, which rounds half away
    /// from zero to two places, turning 10.005 into "10.01".
    /// </summary>
    private static string M(decimal d) => d.ToString("0.###", Inv0);

    private static XElement Taraf(string etiket, string vkn, string unvan, string kisiAdi, string vergiDairesi,
                                  string adres, string il, string ilce, string telefon, string eposta, string mersis, string soyad = null)
    {
        // Only digits are kept, so "123 456 7890" becomes ten digits and is tagged VKN; exactly
        // eleven digits means TCKN, and any other length, including null or empty input, is tagged
        // VKN.
        vkn = new string((vkn ?? "").Where(char.IsDigit).ToArray());
        var tarafBicimi = vkn.Length == 11 ? "TCKN" : "VKN";
        // A VKN party always gets PartyName, but a TCKN party gets it only when unvan is set; the
        // name falls back to kisiAdi when unvan is blank. Null address parts become "-" while
        // empty strings pass through, and Contact is written even with no phone or e-mail.
        var party = new XElement(Cac + "Party",
            new XElement(Cac + "PartyIdentification",
                new XElement(Cbc + "ID", new XAttribute("schemeID", tarafBicimi), vkn)),
            string.IsNullOrWhiteSpace(mersis) ? null : new XElement(Cac + "PartyIdentification",
                new XElement(Cbc + "ID", new XAttribute("schemeID", "MERSISNO"), mersis)),
            (tarafBicimi == "VKN" || !string.IsNullOrWhiteSpace(unvan)) ? new XElement(Cac + "PartyName",
                new XElement(Cbc + "Name", string.IsNullOrWhiteSpace(unvan) ? kisiAdi : unvan)) : null,
            new XElement(Cac + "PostalAddress",
                new XElement(Cbc + "StreetName", adres ?? "-"),
                new XElement(Cbc + "CitySubdivisionName", ilce ?? "-"),
                new XElement(Cbc + "CityName", il ?? "-"),
                new XElement(Cac + "Country", new XElement(Cbc + "Name", "Türkiye"))),
            new XElement(Cac + "PartyTaxScheme",
                new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", vergiDairesi ?? ""))),
            new XElement(Cac + "Contact",
                string.IsNullOrWhiteSpace(telefon) ? null : new XElement(Cbc + "Telephone", telefon),
                string.IsNullOrWhiteSpace(eposta) ? null : new XElement(Cbc + "ElectronicMail", eposta)));
        if (tarafBicimi == "TCKN")
        {
            var ad = (kisiAdi ?? unvan ?? "").Trim();
            // A given soyad is cut off the end of ad, so Ad "Ali" and Soyad "Veli" arrive as "Ali
            // Veli" and leave ad as "Ali".
            var soy = soyad;
            if (string.IsNullOrWhiteSpace(soy))
            {
                // Soyad verilmemişse ad alanının son kelimesi soyad sayılır
                var k = ad.LastIndexOf(' ');
                // "Ayşe Nur Kaya" gives FirstName "Ayşe Nur" and FamilyName "Kaya"; a single word
                // such as "Ayşe" has no space, so the family name is written as ".".
                soy = k > 0 ? ad.Substring(k + 1) : ".";
                ad = k > 0 ? ad.Substring(0, k) : ad;
            }
            else if (ad.EndsWith(" " + soy))
                ad = ad[..^(soy.Length + 1)];
            party.Add(new XElement(Cac + "Person",
                new XElement(Cbc + "FirstName", ad),
                new XElement(Cbc + "FamilyName", soy)));
        }
        return new XElement(Cac + etiket, party);
    }

    /// <summary>
    /// A rate of zero adds the exemption code and reason. Every subtotal carries the same scheme
    /// name and type code, whatever its rate.
    /// </summary>
    private static XElement VergiAlt(decimal matrah, decimal kdv, decimal oran)
        => new XElement(Cac + "TaxSubtotal",
            new XElement(Cbc + "TaxableAmount", new XAttribute("currencyID", "TRY"), T(matrah)),
            new XElement(Cbc + "TaxAmount", new XAttribute("currencyID", "TRY"), T(kdv)),
            new XElement(Cbc + "Percent", M(oran)),
            new XElement(Cac + "TaxCategory",
                // KDV'siz (%0) satırlar için muafiyet nedeni kodu 351
                oran == 0 ? new XElement(Cbc + "TaxExemptionReasonCode", "351") : null,
                oran == 0 ? new XElement(Cbc + "TaxExemptionReason", "KDV - İstisna Olmayan Diğer") : null,
                new XElement(Cac + "TaxScheme",
                    new XElement(Cbc + "Name", "KDV"),
                    new XElement(Cbc + "TaxTypeCode", "0015"))));

    /// <summary>
    /// Input is upper-cased invariantly first, so "kg" maps to KGM and "koli" reaches CT through
    /// the KOLI case.
    /// </summary>
    private static XElement Satir(SatisSatir s, int no)
    {
        // Birim adı standart ölçü koduna çevrilir; bilinmeyenler adet (C62) sayılır
        var unitCode = (s.Birim ?? "").ToUpperInvariant() switch
        {
            "KG" => "KGM",
            "GR" or "GRAM" => "GRM",
            "LT" => "LTR",
            "METRE" or "M" => "MTR",
            "PAKET" => "PA",
            "KOLİ" or "KOLI" => "CT",
            _ => "C62",
        };
        // Every line figure starts from a VAT-inclusive value. Tax is the inclusive total minus
        // the base, so base plus tax always equals s.Tutar exactly.
        var brut = Hesap.KdvHaric(s.Miktar * s.BirimFiyat, s.KdvOrani);
        var iskonto = Hesap.KdvHaric(s.IskontoTutari, s.KdvOrani);
        var matrah = Hesap.KdvHaric(s.Tutar, s.KdvOrani);
        var kdv = s.Tutar - matrah;
        // Zero quantity gives a price of 0 instead of dividing by zero. Otherwise the pre-discount
        // price is rounded to four places, so a brut of 100 over 3 units gives 33.3333.
        var birimFiyat = s.Miktar == 0 ? 0 : Math.Round(brut / s.Miktar, 4);

        return new XElement(Cac + "InvoiceLine",
            new XElement(Cbc + "ID", no),
            new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", unitCode), M(s.Miktar)),
            new XElement(Cbc + "LineExtensionAmount", new XAttribute("currencyID", "TRY"), T(matrah)),
            iskonto > 0 ? new XElement(Cac + "AllowanceCharge",
                new XElement(Cbc + "ChargeIndicator", "false"),
                new XElement(Cbc + "Amount", new XAttribute("currencyID", "TRY"), T(iskonto)),
                new XElement(Cbc + "BaseAmount", new XAttribute("currencyID", "TRY"), T(brut))) : null,
            new XElement(Cac + "TaxTotal",
                new XElement(Cbc + "TaxAmount", new XAttribute("currencyID", "TRY"), T(kdv)),
                VergiAlt(matrah, kdv, s.KdvOrani)),
            new XElement(Cac + "Item",
                new XElement(Cbc + "Name", s.UrunAdi),
                string.IsNullOrWhiteSpace(s.Barkod) ? null : new XElement(Cac + "SellersItemIdentification",
                    new XElement(Cbc + "ID", s.Barkod))),
            new XElement(Cac + "Price",
                new XElement(Cbc + "PriceAmount", new XAttribute("currencyID", "TRY"), birimFiyat.ToString("0.####", Inv0))));
    }
}
