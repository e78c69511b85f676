/*
 * Extension methods that make text boxes and data grid editors select their whole content when
 * entered, so typing replaces the value instead of inserting into it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxriRa.Kasa.Altyapi;

/// <summary>Metin kutusuna tıklayınca içindeki mevcut değeri koparmadan tamamen seçer — fare veya klavye (Tab) odağında.</summary>
public static class DoluKutu
{
    public static void TumunuSec(this TextBox t, DependencyObject? haric = null, bool klavyede = true)
    {
        // A click on an unfocused box takes focus and selects all. Marking the event handled stops
        // the click from placing the caret and dropping the selection. Once the box has focus,
        // clicks behave normally.
        t.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (t.IsKeyboardFocusWithin) return;
            t.Focus();
            t.SelectAll();
            e.Handled = true;
        };
        if (!klavyede) return;
        t.GotKeyboardFocus += (_, e) =>
        {
            // Focus arriving from an element inside haric keeps the current selection instead of
            // reselecting.
            if (haric is not null && e.OldFocus is DependencyObject o && Icinde(o, haric)) return;
            t.SelectAll();
        };
    }

    public static void DuzenlemedeTumunuSec(this DataGrid dg) => dg.PreparingCellForEdit += (_, e) =>
    {
        // Edits started by typing are skipped so the typed character is not overwritten. Selection
        // is queued at Input priority so it runs after this event, once the editor is in place.
        if (e.EditingElement is TextBox t && e.EditingEventArgs is not TextCompositionEventArgs)
            t.Dispatcher.BeginInvoke(new Action(t.SelectAll), System.Windows.Threading.DispatcherPriority.Input);
    };

    private static bool Icinde(DependencyObject o, DependencyObject kap)
    {
        // Walks upward from o, using the visual parent for visuals and the logical parent
        // otherwise, until it reaches kap or the root.
        for (DependencyObject? d = o; d is not null; d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (ReferenceEquals(d, kap)) return true;
        return false;
    }
}
