/*
 * Attached behavior for DataGrid. Setting EnableCopy to true switches a grid whose
 * ClipboardCopyMode is None to ExcludeHeader, and setting it back to false undoes that switch. Two
 * private attached properties on the grid record the prior mode and whether this behavior made the
 * change, so a mode the grid already had is never touched. Targets that are not DataGrid are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Behaviors
{
    public static class DataGridClipboard
    {
        public static readonly DependencyProperty EnableCopyProperty =
            DependencyProperty.RegisterAttached(
                "EnableCopy", typeof(bool), typeof(DataGridClipboard),
                new PropertyMetadata(false, OnEnableCopyChanged));

        /// <summary>
        /// Holds the copy mode seen before the switch; since the switch only happens from None, the
        /// value stored here is None whenever it is set.
        /// </summary>
        private static readonly DependencyProperty OriginalCopyModeProperty =
            DependencyProperty.RegisterAttached(
                "OriginalCopyMode", typeof(DataGridClipboardCopyMode), typeof(DataGridClipboard),
                new PropertyMetadata(DataGridClipboardCopyMode.None));

        /// <summary>
        /// Marks grids this behavior changed, so disabling leaves alone any grid whose mode was
        /// configured elsewhere.
        /// </summary>
        private static readonly DependencyProperty DidSetCopyModeProperty =
            DependencyProperty.RegisterAttached(
                "DidSetCopyMode", typeof(bool), typeof(DataGridClipboard),
                new PropertyMetadata(false));

        public static bool GetEnableCopy(DependencyObject obj) => (bool)obj.GetValue(EnableCopyProperty);
        public static void SetEnableCopy(DependencyObject obj, bool value) => obj.SetValue(EnableCopyProperty, value);

        private static void OnEnableCopyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid dataGrid)
                return;

            // 仅在未配置复制模式时启用不含表头的复制，并记录下来以便关闭时还原。
            if ((bool)e.NewValue)
            {
                if (dataGrid.ClipboardCopyMode == DataGridClipboardCopyMode.None)
                {
                    dataGrid.SetValue(OriginalCopyModeProperty, dataGrid.ClipboardCopyMode);
                    dataGrid.SetValue(DidSetCopyModeProperty, true);
                    dataGrid.SetCurrentValue(DataGrid.ClipboardCopyModeProperty, DataGridClipboardCopyMode.ExcludeHeader);
                }
            }
            else
            {
                // Only flagged grids are reverted; a grid already set to IncludeHeader before
                // enabling was never flagged and stays as it is.
                if ((bool)dataGrid.GetValue(DidSetCopyModeProperty))
                {
                    // A mode changed away from ExcludeHeader after enabling is kept; both flags
                    // are cleared either way so a later enable starts fresh.
                    if (dataGrid.ClipboardCopyMode == DataGridClipboardCopyMode.ExcludeHeader)
                    {
                        dataGrid.SetCurrentValue(DataGrid.ClipboardCopyModeProperty,
                            (DataGridClipboardCopyMode)dataGrid.GetValue(OriginalCopyModeProperty));
                    }
                    dataGrid.ClearValue(OriginalCopyModeProperty);
                    dataGrid.ClearValue(DidSetCopyModeProperty);
                }
            }
        }
    }

}
