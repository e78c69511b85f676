/*
 * Plain serializable container that bundles a timestamp, logo bytes, products, quick-key groups,
 * settings, license, server and register info, and definitions grouped by type. Every collection
 * and object property except Logo starts non-null, so a freshly created package is usable without
 * null checks.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using IxriRa.Kasa.Core.Modeller;
using IxriRa.Kasa.Core.Rpc;
using IxriRa.Kasa.Core.Servisler;

namespace IxriRa.Kasa.Altyapi;

public sealed class CevrimdisiPaket
{
	public DateTime Zaman { get; set; }

	public byte[] Logo { get; set; }

	public List<Urun> Urunler { get; set; } = new List<Urun>();

	public List<HizliTusGrup> Gruplar { get; set; } = new List<HizliTusGrup>();

	public GenelAyarlar Ayarlar { get; set; } = new GenelAyarlar();

	/// <summary>
	/// The default license has SatisAcik set to true unless a loaded value replaces it.
	/// </summary>
	public LisansDurum Lisans { get; set; } = new LisansDurum
	{
		SatisAcik = true
	};

	public SunucuBilgi Sunucu { get; set; } = new SunucuBilgi();

	public KasaBilgi Kasa { get; set; } = new KasaBilgi();

	public Dictionary<TanimTur, List<Tanim>> Tanimlar { get; set; } = new Dictionary<TanimTur, List<Tanim>>();
}
