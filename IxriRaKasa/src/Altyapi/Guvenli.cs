using System.Windows;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Düğme ve sayfa işlemlerini hata yakalayarak çalıştırır; hata <see cref="Mesaj.Hata(Exception)"/> ile gösterilir.</summary>
public static class Guvenli
{
    /// <summary>İşlemi çalıştırır; verilen eleman (çoğunlukla düğme) işlem sürerken kapalı kalır.</summary>
    public static async Task Calistir(Func<Task> islem, FrameworkElement? mesgulEleman = null)
    {
        if (mesgulEleman is not null) mesgulEleman.IsEnabled = false;
        try { await islem(); }
        catch (Exception ex) { Mesaj.Hata(ex); }
        finally { if (mesgulEleman is not null) mesgulEleman.IsEnabled = true; }
    }

    /// <summary>Sonucu getirir; hata olursa gösterir ve varsayılan değeri döner.</summary>
    public static async Task<T?> Getir<T>(Func<Task<T>> islem)
    {
        try { return await islem(); }
        catch (Exception ex) { Mesaj.Hata(ex); return default; }
    }
}
