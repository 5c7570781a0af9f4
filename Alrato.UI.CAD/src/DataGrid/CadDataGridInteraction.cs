/*
 * Adds layered Escape handling and picker locking to a WPF DataGrid through the
 * EnableCadAssistance attached property. Turning it on stores a State object on the grid that
 * hooks the edit-ending and preview key events and forces commit validation on. Turning it off
 * disposes that object, which unhooks the handlers and restores validation if it was off before.
 * While SuspendPicker holds a picker open, cell and row commits are cancelled and Escape does
 * nothing else. Otherwise each Escape press removes one layer: an open combo drop-down, then the
 * cell edit, then the row edit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alrato.UI.Wpf.Behaviors;

namespace Alrato.UI.CAD.DataGrid;

/// <summary>
///     CAD 表格的显式 Esc 分层协议：弹窗在途锁定、输入层提交校验。
///     Esc 不注册 CommandBinding，也不污染 UIElement.CommandBindings。
/// </summary>
public static class CadDataGridInteraction
{
    public static readonly DependencyProperty EnableCadAssistanceProperty =
        DependencyProperty.RegisterAttached(
            "EnableCadAssistance",
            typeof(bool),
            typeof(CadDataGridInteraction),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(State),
            typeof(CadDataGridInteraction));

    public static bool GetEnableCadAssistance(DependencyObject element)
        => (bool)element.GetValue(EnableCadAssistanceProperty);

    public static void SetEnableCadAssistance(DependencyObject element, bool value)
        => element.SetValue(EnableCadAssistanceProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.DataGrid grid) return;
        // Any earlier State is disposed before a new one is made, so setting the value again never
        // attaches the handlers twice.
        if (grid.GetValue(StateProperty) is State previous) previous.Dispose();
        grid.ClearValue(StateProperty);
        if ((bool)e.NewValue) grid.SetValue(StateProperty, new State(grid));
    }

    /// <summary>供自定义 DataGrid 在 grid 层吞噬 Esc。</summary>
    public static bool TryHandleEscape(System.Windows.Controls.DataGrid grid)
    {
        // While a picker is open, Escape is reported as handled without touching the grid, so the
        // cell stays in edit mode.
        if (grid.GetValue(StateProperty) is State state && state.PickerDepth > 0) return true;
        if (grid.CurrentItem is null) return false;
        // Only the current cell is inspected. GetCellContent returns its content element, and the
        // DataGridCell is found by walking up from there.
        var content = grid.CurrentColumn?.GetCellContent(grid.CurrentItem);
        var cell = CadEditorBinding.Ancestor<DataGridCell>(content);
        if (FindOpenCombo(cell) is { } combo)
        {
            combo.IsDropDownOpen = false;
            return true;
        }

        if (cell?.IsEditing == true)
        {
            Debug.WriteLine("[CadGrid] Esc: cell");
            grid.CancelEdit(DataGridEditingUnit.Cell);
            return true;
        }

        var items = grid.Items;
        // The row layer is checked through the items view, because a pending row edit shows as
        // IsEditingItem even when no cell is editing.
        if (items is IEditableCollectionView { IsEditingItem: true })
        {
            Debug.WriteLine("[CadGrid] Esc: row");
            grid.CancelEdit(DataGridEditingUnit.Row);
            return true;
        }

        return false;
    }

    internal static IDisposable SuspendPicker(System.Windows.Controls.DataGrid grid)
    {
        // Without a State, for example when assistance is off, an empty release is returned so
        // callers can always dispose the result.
        if (grid?.GetValue(StateProperty) is not State state) return new Release(() => { });
        state.PickerDepth++;
        // Release runs its action only once, so disposing it twice does not lower the depth twice.
        return new Release(() => state.PickerDepth--);
    }

    internal static bool IsPickerOpen(DependencyObject editor)
    {
        var grid = CadEditorBinding.Ancestor<System.Windows.Controls.DataGrid>(editor);
        return grid?.GetValue(StateProperty) is State state && state.PickerDepth > 0;
    }

    private static ComboBox? FindOpenCombo(DependencyObject? root)
    {
        if (root is null) return null;
        // Depth-first search that includes the root itself; the first open ComboBox found is
        // returned.
        if (root is ComboBox { IsDropDownOpen: true } c) return c;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindOpenCombo(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }

        return null;
    }

    private sealed class Release(Action action) : IDisposable
    {
        private Action? _action = action;

        public void Dispose()
        {
            var a = _action;
            _action = null;
            if (a is null) return;
            a();
        }
    }

    private sealed class State : IDisposable
    {
        private readonly bool _previousValidation;
        private readonly System.Windows.Controls.DataGrid _grid;
        private bool _escapeConsumed;
        /// <summary>
        /// Nesting count of open pickers; each SuspendPicker call adds one and its release removes
        /// one.
        /// </summary>
        internal int PickerDepth;

        internal State(System.Windows.Controls.DataGrid grid)
        {
            _grid = grid;
            // The grid's own setting is saved before it is forced on, so Dispose can put back a
            // false value.
            _previousValidation = DataGridEditing.GetEnableCommitValidation(grid);
            grid.CellEditEnding += OnCellEnding;
            grid.RowEditEnding += OnRowEnding;
            DataGridEditing.SetEnableCommitValidation(grid, true);
            grid.PreviewKeyDown += OnKeyDown;
            grid.PreviewKeyUp += OnKeyUp;
        }

        private void OnCellEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (PickerDepth > 0) e.Cancel = true;
        }

        private void OnRowEnding(object? sender, DataGridRowEditEndingEventArgs e)
        {
            if (PickerDepth > 0) e.Cancel = true;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e is not { Key: Key.Escape, Handled: false }) return;
            // Auto-repeat is swallowed when the first press was consumed, so holding Escape does
            // not remove further layers.
            if (e.IsRepeat && _escapeConsumed) e.Handled = true;
            else
            {
                _escapeConsumed = TryHandleEscape(_grid);
                e.Handled = _escapeConsumed;
            }
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // The matching key-up is swallowed too, and then the flag resets for the next press.
            if (_escapeConsumed) e.Handled = true;
            _escapeConsumed = false;
        }

        public void Dispose()
        {
            _grid.CellEditEnding -= OnCellEnding;
            _grid.RowEditEnding -= OnRowEnding;
            _grid.PreviewKeyDown -= OnKeyDown;
            _grid.PreviewKeyUp -= OnKeyUp;
            if (!_previousValidation) DataGridEditing.SetEnableCommitValidation(_grid, false);
        }
    }
}
