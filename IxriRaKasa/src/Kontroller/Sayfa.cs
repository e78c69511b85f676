/*
 * A base page that loads its data once, on its first Loaded, by calling the virtual Yenile through
 * Guvenli.Calistir. Subclasses override Yenile, and they override TusIsle to claim keys; the
 * default TusIsle returns false for every key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using IxriRa.Kasa.Altyapi;

namespace IxriRa.Kasa.Kontroller;

/// <summary>
/// Sayfaların ortak tabanı: ilk yüklenişte verisini bir kez <see cref="Yenile"/> ile getirir.
/// </summary>
public class Sayfa : UserControl
{
    private bool _yuklendi;

    public string? AltBaslik { get; set; }
    public string Baslik { get; set; } = "";
    public PackIconKind Ikon { get; set; } = (PackIconKind)2917;

    public Sayfa()
    {
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the page is re-added to a tree. The flag is set before
            // the await, so Yenile runs automatically only once.
            if (_yuklendi) return;
            _yuklendi = true;
            await Guvenli.Calistir(Yenile, null);
        };
    }

    public virtual Task Yenile() => Task.CompletedTask;

    public virtual bool TusIsle(KeyEventArgs e) => false;

    protected static Window Pencere(DependencyObject d) => Window.GetWindow(d);
}
