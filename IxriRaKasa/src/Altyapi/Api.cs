/*
 * Exposes each RPC service interface as a static property that resolves the service on every read
 * from the client held in Durum.Istemci. Screens reach the server through these properties and
 * keep no client references of their own.
 */
using IxriRa.Kasa.Core.Servisler;

namespace IxriRa.Kasa.Altyapi;

/// <summary>RPC istemci servislerine erişim (Durum.Istemci üzerinden).</summary>
public static class Api
{
    /// <summary>
    /// Durum.Istemci is null-forgiven, so every property below requires the client to be assigned
    /// before it is first read; reading one while Istemci is null throws a NullReferenceException.
    /// </summary>
    private static T S<T>() where T : class => Durum.Istemci!.Servis<T>();
    public static IOturumServisi Oturum => S<IOturumServisi>();
    public static IUrunServisi Urun => S<IUrunServisi>();
    public static ISatisServisi Satis => S<ISatisServisi>();
    public static ICariServisi Cari => S<ICariServisi>();
    public static IAlisServisi Alis => S<IAlisServisi>();
    public static IGelirGiderServisi GelirGider => S<IGelirGiderServisi>();
    public static IKasaServisi Kasa => S<IKasaServisi>();
    public static IRaporServisi Rapor => S<IRaporServisi>();
    public static IKullaniciServisi Kullanici => S<IKullaniciServisi>();
    public static IAyarServisi Ayar => S<IAyarServisi>();
    public static IHizliTusServisi HizliTus => S<IHizliTusServisi>();
    public static IYedekServisi Yedek => S<IYedekServisi>();
    public static IEBelgeServisi EBelge => S<IEBelgeServisi>();
    public static ILisansServisi Lisans => S<ILisansServisi>();
    public static IDestekServisi Destek => S<IDestekServisi>();
    public static ICanliServisi Canli => S<ICanliServisi>();
    public static IZincirServisi Zincir => S<IZincirServisi>();
}
