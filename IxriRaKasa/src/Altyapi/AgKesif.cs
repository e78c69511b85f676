/*
 * Finds cash-register peers on the local network and keeps this machine's connection pointed at
 * the right main register. Ara broadcasts a fixed UDP request to every IPv4 broadcast address from
 * YayinAdresleri and collects JSON replies until a timeout. AnaKasayiYenidenBul filters and orders
 * those replies, proves each candidate with KimlikDogrula's nonce challenge and a trial RPC call,
 * and only then saves the new address and repoints the shared RpcIstemci. The stored secret that
 * KimlikDogrula checks against is refreshed by KimlikSirriniGuncelle.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxriRa.Kasa.Core.Rpc;

namespace IxriRa.Kasa.Altyapi;

public static class AgKesif
{
	public enum KimlikSonucu
	{
		Dogru,
		Yanlis,
		Desteklenmiyor,
		Ulasilamadi,
		SirYok
	}

	/// <summary>
	/// Held with a zero-wait acquire, so only one re-discovery runs at a time; a second caller
	/// returns false at once instead of queuing.
	/// </summary>
	private static readonly SemaphoreSlim AramaKilidi = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Shared client for identity probes: connecting may take 3 s and a whole request 4 s, so a
	/// dead candidate does not stall the search for long.
	/// </summary>
	private static readonly HttpClient KimlikHttp = new HttpClient(new SocketsHttpHandler
	{
		ConnectTimeout = TimeSpan.FromSeconds(3.0)
	})
	{
		Timeout = TimeSpan.FromSeconds(4.0)
	};

	public static async Task<List<KesifYaniti>> Ara(TimeSpan sure)
	{
		// Keyed by sender address, so several replies from one machine collapse into the last one
		// received.
		Dictionary<string, KesifYaniti> bulunan = new Dictionary<string, KesifYaniti>();
		using UdpClient udp = new UdpClient(0)
		{
			EnableBroadcast = true
		};
		byte[] istek = Encoding.UTF8.GetBytes("IXRIRA-KASA-KESIF");
		foreach (System.Net.IPAddress hedef in YayinAdresleri())
		{
			try
			{
				// Send failures on one address are ignored so the other broadcast targets are
				// still tried.
				await udp.SendAsync(istek, istek.Length, new System.Net.IPEndPoint(hedef, 5898));
			}
			catch
			{
			}
		}
		using CancellationTokenSource cts = new CancellationTokenSource(sure);
		try
		{
			while (!cts.IsCancellationRequested)
			{
				// Waits for the next datagram; when the deadline passes the token throws
				// OperationCanceledException, which ends the loop.
				UdpReceiveResult sonuc = await udp.ReceiveAsync(cts.Token);
                try
                {
                    KesifYaniti kesif = JsonSerializer.Deserialize<KesifYaniti>(sonuc.Buffer, RpcSabitleri.Json);
                    if (kesif == null)
                    {
                        continue;
                    }
                    // The reported address is always replaced by the packet's real source IP,
                    // whatever the JSON claimed.
                    kesif.Adres = sonuc.RemoteEndPoint.Address.ToString();
                    bulunan[kesif.Adres] = kesif;
                }
                catch
                {
                }
            }
		}
		catch (OperationCanceledException)
		{
		}
		return bulunan.Values.ToList<KesifYaniti>();
	}

	private static IEnumerable<System.Net.IPAddress> YayinAdresleri()
	{
		// The limited broadcast address comes first, then one directed broadcast per IPv4 address
		// of each active, non-loopback interface.
		yield return System.Net.IPAddress.Broadcast;
		foreach (NetworkInterface kart in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (kart.OperationalStatus != OperationalStatus.Up || kart.NetworkInterfaceType == NetworkInterfaceType.Loopback)
			{
				continue;
			}
			foreach (UnicastIPAddressInformation adres in kart.GetIPProperties().UnicastAddresses)
			{
				if (adres.Address.AddressFamily != AddressFamily.InterNetwork || adres.IPv4Mask == null)
				{
					continue;
				}
				byte[] ip = adres.Address.GetAddressBytes();
				byte[] mask = adres.IPv4Mask.GetAddressBytes();
				byte[] yayin = new byte[4];
				for (int i = 0; i < 4; i++)
				{
					yayin[i] = (byte)(ip[i] | ~mask[i]);
				}
				yield return new System.Net.IPAddress(yayin);
			}
		}
	}

	public static async Task<bool> AnaKasayiYenidenBul(RpcIstemci istemci, Func<Task<List<KesifYaniti>>>? adaylar = null)
	{
		YerelAyarlar yerel = Durum.Yerel;
		// Only a side register in YanKasa mode searches; a busy lock also returns false without
		// waiting.
		if (yerel.Mod != KasaModu.YanKasa || !(await AramaKilidi.WaitAsync(0)))
		{
			return false;
		}
		try
		{
			List<KesifYaniti> kesifler;
			if (adaylar == null)
			{
				kesifler = await Ara(TimeSpan.FromSeconds(2.0));
			}
			else
			{
				kesifler = await adaylar();
			}
			if (!string.IsNullOrEmpty(yerel.AnaKasaMakineAdi))
			{
				// With a remembered main-register machine name, only replies with that name
				// (case-insensitive) remain candidates.
				kesifler = kesifler.Where((KesifYaniti k) => string.Equals(k.MakineAdi, yerel.AnaKasaMakineAdi, StringComparison.OrdinalIgnoreCase)).ToList();
			}
			// Ordering on a bool puts false first, so link-local 169.254.x.x addresses are tried
			// after all others.
			foreach (KesifYaniti aday in kesifler.OrderBy((KesifYaniti k) => k.Adres?.StartsWith("169.254.") ?? false))
			{
				// The address and port already in use are skipped; any other candidate is checked.
				if (!(aday.Adres == yerel.SunucuAdresi) || aday.Port != yerel.Port)
				{
					KimlikSonucu kimlik = await KimlikDogrula(aday.Adres, aday.Port, yerel.AnaKasaKimligi);
					switch (kimlik)
					{
					// Reached for Ulasilamadi; the loop moves on to the next candidate.
					default:
						Gunluk.Yaz($"Ana kasa adayı {aday.Adres}:{aday.Port} kimlik sorusuna yanıt vermedi.");
						break;
					case KimlikSonucu.SirYok:
						Gunluk.Yaz($"Ana kasa başka adreste görünüyor ({aday.Adres}:{aday.Port}, {aday.MakineAdi}) ama bu kasada ana kasanın kimlik bilgisi yok: otomatik geçilmedi. Doğruysa bağlantı ayarlarından seçin.");
						break;
					case KimlikSonucu.Desteklenmiyor:
						Gunluk.Yaz($"Ana kasa başka adreste görünüyor ({aday.Adres}:{aday.Port}, {aday.MakineAdi}) ama kimliğini kanıtlayamıyor (eski sürüm olabilir): otomatik geçilmedi. Doğruysa bağlantı ayarlarından seçin.");
						break;
					case KimlikSonucu.Yanlis:
						Gunluk.Yaz($"UYARI: {aday.Adres}:{aday.Port} ({aday.MakineAdi}) ana kasa gibi yanıt verdi ama kimliği tutmadı (sahte olabilir): bağlanılmadı.");
						break;
					case KimlikSonucu.Dogru:
						// Even after the identity check passes, the candidate must answer a real
						// session-service call using the network key before anything is saved.
						using (RpcIstemci deneme = new RpcIstemci($"http://{aday.Adres}:{aday.Port}", yerel.AgAnahtari))
						{
							try
							{
								await deneme.Servis<IxriRa.Kasa.Core.Servisler.IOturumServisi>().Bilgi();
							}
							catch
							{
								// Leaves the switch, disposing the trial client, and the loop
								// continues with the next candidate.
								break;
							}
							Gunluk.Yaz($"Ana kasa yeni adreste bulundu: {yerel.SunucuAdresi}:{yerel.Port} → {aday.Adres}:{aday.Port} ({aday.MakineAdi})");
							yerel.SunucuAdresi = aday.Adres;
							yerel.Port = aday.Port;
							yerel.AnaKasaMakineAdi = aday.MakineAdi;
							// Settings are saved before the live client is repointed; the lock is
							// released in finally on every exit path.
							yerel.Kaydet();
							istemci.AdresDegistir(yerel.SunucuUrl);
							return true;
						}
					}
				}
			}
			return false;
		}
		catch (Exception ex)
		{
			Gunluk.Yaz(ex);
			return false;
		}
		finally
		{
			AramaKilidi.Release();
		}
	}

	public static async Task<KimlikSonucu> KimlikDogrula(string adres, int port, string? sir)
	{
		if (!AgKimligi.SirGecerli(sir))
		{
			return KimlikSonucu.SirYok;
		}
		// 32 random bytes become a fresh 64-character lowercase hex nonce, so a recorded answer
		// cannot be replayed.
		string sayi = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
		try
		{
			using HttpResponseMessage yanit = await KimlikHttp.GetAsync($"http://{adres}:{port}/kimlik?n={sayi}");
			// 404 means the peer has no identity endpoint; any other non-success status counts as
			// a wrong identity.
			if (yanit.StatusCode == System.Net.HttpStatusCode.NotFound)
			{
				return KimlikSonucu.Desteklenmiyor;
			}
			if (!yanit.IsSuccessStatusCode)
			{
				return KimlikSonucu.Yanlis;
			}
			string deger = await yanit.Content.ReadAsStringAsync();
			// Bodies over 200 characters are rejected before AgKimligi.Dogru checks the answer
			// against the secret and nonce.
			if (deger.Length <= 200 && AgKimligi.Dogru(sir, sayi, deger))
			{
				return KimlikSonucu.Dogru;
			}
			return KimlikSonucu.Yanlis;
		}
		catch
		{
			// Timeouts, refused connections and other transport errors all map to Ulasilamadi.
			return KimlikSonucu.Ulasilamadi;
		}
	}

	public static async Task KimlikSirriniGuncelle(RpcIstemci istemci)
	{
		YerelAyarlar yerel = Durum.Yerel;
		// Runs only for a side register that is online and already holds a session token.
		if (yerel.Mod != KasaModu.YanKasa || istemci.Cevrimdisi || string.IsNullOrEmpty(istemci.Token))
		{
			return;
		}
		string? sir = await istemci.KimlikSirri();
		// A null or unchanged secret leaves the settings untouched, avoiding a needless save.
		if (sir == null || sir == yerel.AnaKasaKimligi)
		{
			return;
		}
		yerel.AnaKasaKimligi = sir;
		try
		{
			// If saving fails, the error is logged and the new secret stays in memory only.
			yerel.Kaydet();
		}
		catch (Exception ex)
		{
			Gunluk.Yaz(ex);
		}
	}

	public static List<string> YerelAdresler()
	{
		// Distinct IPv4 addresses of active, non-loopback interfaces, leaving out link-local
		// 169.254 addresses.
		return (from n in NetworkInterface.GetAllNetworkInterfaces()
			where n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
			from a in n.GetIPProperties().UnicastAddresses
			where a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254")
			select a.Address.ToString()).Distinct<string>().ToList<string>();
	}
}
