using System.Windows;
using IxriRa.Kasa.Altyapi;
using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Pencereler;

/// <summary>
/// Yönetici onayı isteyen işlemlerin tek giriş noktası.
/// Geçerli kullanıcı yetkiliyse pencere açılmadan onay verilir; değilse
/// yönetici onay penceresi gösterilir.
/// </summary>
public static class Onay
{
    /// <summary>
    /// Returns true without a dialog when the current user already holds the permission; otherwise
    /// true only if the dialog closed with a positive result.
    /// </summary>
    public static bool Al(Yetki yetki, string islem, string? detay = null, decimal? tutar = null)
    {
        if (Durum.Yetkili(yetki)) return true;
        return new YoneticiOnayPenceresi(yetki, islem, detay, tutar).ShowDialog() == true;
    }
}
