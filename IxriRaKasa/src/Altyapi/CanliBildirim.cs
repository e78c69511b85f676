/*
 * Keeps a remote server informed about this register's live basket and shows any messages sent
 * back. Baslat starts a 15 s heartbeat and a 1.5 s debounce timer; basket changes replace the
 * snapshot and restart the debounce, so a burst of edits causes one send 1.5 s after the last one.
 * Gonder posts the snapshot, then displays each returned message.
 */
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Pencereler;
using IxriRa.Kasa.Satis;
using System.Windows.Threading;

namespace IxriRa.Kasa.Altyapi;

public static class CanliBildirim
{
	private static DispatcherTimer _nabiz;

	private static DispatcherTimer _gecikme;

	/// <summary>
	/// Prevents overlapping sends when a heartbeat tick and a debounce tick meet while a request is
	/// still running.
	/// </summary>
	private static bool _gonderiliyor;

	private static CanliSepet _sepet = new CanliSepet();

	public static void Baslat()
	{
		// Calling Baslat again does nothing, so the timers are never duplicated.
		if (_nabiz != null)
		{
			return;
		}
		_nabiz = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(15.0)
		};
		_nabiz.Tick += async delegate
		{
			await Gonder();
		};
		_nabiz.Start();
		_gecikme = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(1.5)
		};
		_gecikme.Tick += async delegate
		{
			_gecikme.Stop();
			await Gonder();
		};
		// Sends once right away without waiting, rather than after the first 15 s tick.
		Gonder();
	}

	public static void Sepet(Sepet s)
	{
		_sepet = new CanliSepet
		{
			SatisEkraniAcik = true,
			Iade = s.Iade,
			Toplam = s.Toplam,
			Adet = s.UrunAdedi,
			Satirlar = s.Satirlar.Select((SepetSatiri x) => new CanliSepetSatiri
			{
				Ad = x.Ad,
				Miktar = x.Miktar,
				Birim = x.Birim,
				BirimFiyat = x.BirimFiyat,
				Tutar = x.Tutar
			}).ToList()
		};
		_gecikme?.Stop();
		// Stop then Start restarts the debounce countdown; before Baslat the timer is null, so
		// only the snapshot is updated.
		_gecikme?.Start();
	}

	public static void SatisEkraniKapandi()
	{
		_sepet = new CanliSepet();
		_gecikme?.Stop();
		_gecikme?.Start();
	}

	/// <summary>
	/// Fire-and-forget: skipped without a session or while Cevrimdisi.Acik is set, and any failure
	/// is swallowed.
	/// </summary>
	public static async void Olay(string tur, string metin)
	{
		if (Durum.Oturum == null || Cevrimdisi.Acik)
		{
			return;
		}
		try
		{
			await Api.Canli.Olay(tur, metin);
		}
		catch
		{
		}
	}

	private static async Task Gonder()
	{
		// No send happens without a session and token, or while Cevrimdisi.Acik is set.
		if (_gonderiliyor || Durum.Oturum == null || string.IsNullOrEmpty(Durum.Istemci?.Token) || Cevrimdisi.Acik)
		{
			return;
		}
		_gonderiliyor = true;
		try
		{
			_sepet.BekleyenCevrimdisi = (Cevrimdisi.Etkin ? Cevrimdisi.BekleyenSayisi : 0);
			await Api.Canli.Bildir(_sepet);
			foreach (KasaMesaji mesaj in await Api.Canli.Mesajlarim())
			{
				PatronMesajiPenceresi.Goster(mesaj);
			}
		}
		catch
		{
		}
		finally
		{
			_gonderiliyor = false;
		}
	}
}
