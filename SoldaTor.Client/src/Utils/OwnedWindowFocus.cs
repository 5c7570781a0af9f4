/*
 * Shows a modal dialog, then reactivates its owner only if the owner is visible, enabled and not
 * minimized.
 */
using System.Windows;

namespace SoldaTor.Client.Utils;

internal static class OwnedWindowFocus
{
    public static bool? ShowDialog(Window dialog)
    {
        // Read before showing, so the window that owned the dialog at open time is the one
        // restored.
        var owner = dialog.Owner;
        var result = dialog.ShowDialog();
        Restore(owner);
        return result;
    }

    public static void Restore(Window owner)
    {
        if (owner is { IsVisible: true, IsEnabled: true, WindowState: not WindowState.Minimized })
            owner.Activate();
    }
}
