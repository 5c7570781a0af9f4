/*
 * Attached flag that turns on clipboard copy for a DataGrid whose ClipboardCopyMode is None by
 * switching it to ExcludeHeader. Turning the flag off puts the earlier mode back. Two private
 * attached properties record the earlier mode and whether this behavior made the switch, so a grid
 * that already had its own copy mode is left alone on both paths.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Behaviors;

/// <summary>
/// DataGrid 剪贴板行为 — 为 DataGrid 启用复制到剪贴板
/// </summary>
public static class DataGridClipboard
{
    /// <summary>启用 Ctrl+C 复制到剪贴板</summary>
    public static readonly DependencyProperty EnableCopyProperty =
        DependencyProperty.RegisterAttached(
            "EnableCopy", typeof(bool), typeof(DataGridClipboard),
            new PropertyMetadata(false, OnEnableCopyChanged));

    /// <summary>
    /// Copy mode seen just before the switch; because the switch only happens from None, the shown
    /// code only ever stores None here.
    /// </summary>
    private static readonly DependencyProperty OriginalCopyModeProperty =
        DependencyProperty.RegisterAttached(
            "OriginalCopyMode", typeof(DataGridClipboardCopyMode),
            typeof(DataGridClipboard),
            new PropertyMetadata(DataGridClipboardCopyMode.None));

    /// <summary>
    /// Ownership mark: turning the flag off changes only grids that this behavior switched itself.
    /// </summary>
    private static readonly DependencyProperty DidSetCopyModeProperty =
        DependencyProperty.RegisterAttached(
            "DidSetCopyMode", typeof(bool), typeof(DataGridClipboard),
            new PropertyMetadata(false));

    public static bool GetEnableCopy(DependencyObject obj) =>
        (bool)obj.GetValue(EnableCopyProperty);

    public static void SetEnableCopy(DependencyObject obj, bool value) =>
        obj.SetValue(EnableCopyProperty, value);

    private static void OnEnableCopyChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Set on anything other than a DataGrid, the flag is kept but has no effect.
        if (d is not DataGrid dg) return;

        if ((bool)e.NewValue)
        {
            // A grid that already copies keeps its mode and gets no ownership mark.
            if (dg.ClipboardCopyMode != DataGridClipboardCopyMode.None) return;

            dg.SetValue(OriginalCopyModeProperty, dg.ClipboardCopyMode);
            dg.SetValue(DidSetCopyModeProperty, true);
            // SetCurrentValue changes the effective value without replacing a local value or
            // binding on the grid.
            dg.SetCurrentValue(DataGrid.ClipboardCopyModeProperty,
                DataGridClipboardCopyMode.ExcludeHeader);
        }
        else if ((bool)dg.GetValue(DidSetCopyModeProperty))
        {
            // Restore the user's configuration only while this attached behavior still owns it.
            if (dg.ClipboardCopyMode == DataGridClipboardCopyMode.ExcludeHeader)
            {
                dg.SetCurrentValue(DataGrid.ClipboardCopyModeProperty,
                    (DataGridClipboardCopyMode)dg.GetValue(OriginalCopyModeProperty));
            }
            // Clearing both marks lets a later re-enable start from a clean state.
            dg.ClearValue(OriginalCopyModeProperty);
            dg.ClearValue(DidSetCopyModeProperty);
        }
    }
}
