/*
 * Holds a Kullanici together with two string fields, Tuz and Ozet, that both default to empty.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Altyapi;

public sealed class CevrimdisiKullanici
{
	public Kullanici Kullanici { get; set; } = new();
	public string Tuz { get; set; } = "";
	public string Ozet { get; set; } = "";
}
