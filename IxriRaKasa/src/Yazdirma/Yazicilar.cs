using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Entegrasyon.Okc;
using IxriRa.Kasa.Entegrasyon.Yazici;

namespace IxriRa.Kasa.Yazdirma;

public static class Yazicilar
{
    /// <summary>Sistemdeki yazıcı kuyrukları (ağ / yerel).</summary>
    public static List<string> Liste()
    {
        try
        {
            using var sunucu = new LocalPrintServer();
            return sunucu
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName)
                .OrderBy(x => x)
                .ToList();
        }
        catch
        {
            // Enumeration failures yield an empty list so a settings screen can still open.
            return new List<string>();
        }
    }

    /// <summary>Adı boşsa Windows varsayılan yazıcısı.</summary>
    public static PrintQueue Kuyruk(string? ad)
    {
        // The server is only used for the named lookup; an empty name returns the default queue.
        LocalPrintServer sunucu = new LocalPrintServer();
        if (string.IsNullOrWhiteSpace(ad))
            return LocalPrintServer.GetDefaultPrintQueue();
        return sunucu
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(x => string.Equals(x.FullName, ad, StringComparison.OrdinalIgnoreCase))
            ?? throw new IslemHatasi($"\"{ad}\" yazıcısı bulunamadı. Ayarlar > Yazıcılar bölümünden yazıcıyı seçin.");
    }

/// <summary>WPF öğesini basar; çekmece açma komutu bittikten sonra çağrılmalı (yol çakışmasın diye).</summary>
	public static void GorselYazdir(FrameworkElement icerik, string? yaziciAdi, string isAdi, double genislik, double kagitGenislik, double kayma = 0)
    {
	        // Layout must be forced by hand because the element is not in a visual tree; without
	        // it DesiredSize stays zero and the page gets no height.
	        icerik.Measure(new Size(genislik, double.PositiveInfinity));
	        icerik.Arrange(new Rect(new Point(0, 0), new Size(genislik, icerik.DesiredSize.Height)));
	        icerik.UpdateLayout();
	        // Sayfa genişliği kâğıttan dar olamaz, aksi halde kâğıdın sağında boş kalıyor ve yazıcı gövdeyi
	        // kâğıdın ortasına bastırıyordu. Fiş sayfada ortalanır; küçük fişler kâğıdın soluna yapışmasın
	        // diye isteğe bağlı yatay kayma uygulanır.
	        var sayfaGenislik = Math.Max(kagitGenislik, genislik);
	        // Height adds 8 so the 4-unit top margin set below is matched by 4 below the content.
	        var sayfa = new FixedPage { Width = sayfaGenislik, Height = icerik.DesiredSize.Height + 8 };
	        // Horizontal offset is half the leftover width plus the optional shift, clamped so the
	        // receipt never leaves the page. Example: paper 300, receipt 280, shift 15 gives 10 +
	        // 15 = 25, clamped to 20.
	        FixedPage.SetLeft(icerik, Math.Clamp((sayfaGenislik - genislik) / 2 + kayma, 0, sayfaGenislik - genislik));
	        FixedPage.SetTop(icerik, 4);
	        sayfa.Children.Add(icerik);

        var sayfaIcerigi = new PageContent();
        ((IAddChild)sayfaIcerigi).AddChild(sayfa);

        var belge = new FixedDocument();
        // Page size is set to the content so the receipt prints as one page of exactly this
        // length.
        belge.DocumentPaginator.PageSize = new Size(sayfa.Width, sayfa.Height);
        belge.Pages.Add(sayfaIcerigi);

        new System.Windows.Controls.PrintDialog { PrintQueue = Kuyruk(yaziciAdi) }.PrintDocument(belge.DocumentPaginator, isAdi);
    }

/// <summary>
    /// Yapılandırmaya göre para çekmecesini açar: fiş yazıcısının kendi çekmece çıkışı (ESC/POS, fişe ya da bağımsız
    /// adaptöre) ya da ÖKC üzerindeki çekmece.
    /// </summary>

	public static async Task CekmeceAc()
	{
		// Once the fiscal register is selected, the drawer is opened only through it and the
		// receipt printer is never sent the command.
		var yerel = Durum.Yerel;
		// ÖKC seçiliyse çekmece ÖKC protokolüyle açılır: "USB yazıcı" ögesi ÖKC'nin CDC arayüzü olabiliyor, oysa çekmece
		// komutu burada orada bir çıkış satırı sanılıp çoğu modelde sessizce boşa gidiyordu.
		if (yerel.Okc.Saglayici != "YOK")
		{
			var sonuc = await OkcCihazlari.Bul(yerel.Okc.Saglayici).CekmeceAc(yerel.Okc);
			if (!sonuc.Basarili)
				throw new IslemHatasi(sonuc.Mesaj ?? "Çekmece açılamadı.");
			return;
		}

		// An empty name would silently fall back to the default printer, so the drawer command
		// could go to an unrelated device; fail with guidance instead.
		if (yerel.Yazici.Baglanti == YaziciBaglantisi.Windows && string.IsNullOrWhiteSpace(yerel.Yazici.YaziciAdi))
			throw new IslemHatasi("Çekmece için fiş yazıcısı seçilmemiş. Ayarlar > Yazıcı ve Cihazlar bölümünden seçin.");
		await HamGonder(EscPos.CekmeceKomutu(yerel.Yazici.CekmecePini));
	}

	/// <summary>
	/// Fiş yazıcısının bağlantı biçimine göre hedefi çözüp komut gönderir. Hata durumunda Windows'un USB yazıcıya özel,
	/// ham yazmayla ilgisiz mesajları ("Cihaz çalışmıyor" vb.) yerine hangi çıkış ve hangi kuyruk olduğunu anlatan bir
	/// mesaj üretilir.
	/// </summary>
	public static async Task HamGonder(byte[] veri)
	{
		var ayar = Durum.Yerel.Yazici;
		// With no printer name, the Windows default is resolved here so the error message below
		// can name the queue actually used.
		var hedef = ayar.Hedef(ayar.Baglanti == YaziciBaglantisi.Windows && string.IsNullOrWhiteSpace(ayar.YaziciAdi)
			? VarsayilanAdi() : null);
		try
		{
			// Raw sending runs on a worker thread so a slow or blocked port does not freeze the
			// UI.
			await Task.Run(() => HamYazici.Gonder(hedef, veri));
		}
		catch (Exception hata) when (hata is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or TimeoutException)
		{
			// Only I/O-type failures are rewrapped; any other exception passes through unchanged.
			throw new IslemHatasi($"Fiş yazıcısına gönderilemedi ({hedef}).\n{hata.Message}");
		}
	}

	/// <summary>Windows varsayılan yazıcısının adı (yetki sorunu çıkarsa null — asıl balon o hata olmasın diye sessiz geçer).</summary>
	private static string? VarsayilanAdi()
	{
		try { return LocalPrintServer.GetDefaultPrintQueue().FullName; }
		catch { return null; }
	}

	/// <summary>
	/// Fiş yazıcısının durumunu döndürür: ESC/POS gerçek geri bildirim, Windows yazıcı ise sınırlı alanlarla.
	/// </summary>

	public static async Task<YaziciDurumu> DurumSorgula()
    {
        var f = Durum.Yerel.Yazici;
        // Non-Windows connections are queried directly over the raw channel, giving real device
        // feedback.
        if (f.Baglanti != YaziciBaglantisi.Windows)
            return await Task.Run(() => HamYazici.DurumSorgula(f.Hedef(null)));

        try
        {
            using var kuyruk = Kuyruk(f.YaziciAdi);
            // Refresh is needed because queue status properties are cached from when the queue was
            // fetched.
            kuyruk.Refresh();
            var isler = kuyruk.NumberOfJobs;
            return new YaziciDurumu(
                Erisilebilir: true,
                Cevrimdisi: kuyruk.IsOffline || kuyruk.IsNotAvailable || kuyruk.IsPaused,
                KagitBitti: kuyruk.IsOutOfPaper,
                KagitAz: false,   // Windows sürücüsü kâğıt azalmayı genelde bildirmez
                CekmeceAcik: kuyruk.IsDoorOpened,
                Hata: kuyruk.IsInError || kuyruk.IsPaperJammed || kuyruk.NeedUserIntervention,
                Aciklama: kuyruk.FullName
                    + (isler > 0 ? $" — kuyrukta bekleyen {isler} iş var." : "")
                    + " (USB yazıcıların çoğu kâğıt / kapak durumunu Windows'a bildirmez.)");
        }
        catch (Exception ex)
        {
            // Any failure reports the printer as unreachable with every flag false, rather than
            // throwing.
            return new YaziciDurumu(false, false, false, false, false, false, ex.Message);
        }
    }

}
