/*
 * Edits font presets in a data grid bound to the view model's Rows, with the font columns edited
 * through CadFontComboBox templates. Add, Delete, Restore and Save first commit any open grid
 * edit, then act on the view model; the three row commands then reselect its SelectedRow in the
 * grid. Pasting turns clipboard cells into one changed preset per row, checks each font cell with
 * the same combo-box validation, and hands all changes to the view model in one call, or none if
 * any cell fails. Closing without a successful save asks through PresetClosePrompt whether to
 * save, discard or keep editing.
 */
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Alrato.CAD.Kit.Text.Fonts.ViewModels;
using Alrato.UI.CAD.DataGrid;
using Alrato.UI.CAD.Fonts;
using Alrato.UI.Wpf.Behaviors;
using Alrato.UI.Wpf.Editing;
namespace Alrato.CAD.Kit.Text.Fonts.Views;

internal partial class FontPresetEditorWindow
{
    private readonly FontPresetEditorViewModel _viewModel;
    private bool _completed;
    private readonly IReadOnlyList<CadFontItem> _fontCandidates;
    internal FontPresetEditorWindow(FontPresetEditorViewModel viewModel,
        IEnumerable<CadFontItem>? candidates = null)
    {
        // Copied once into an array shared by the column templates and the paste checks; a null
        // argument gives an empty list.
        _fontCandidates = candidates?.ToArray() ?? [];
        InitializeComponent();
        CadDataGridInteraction.SetEnableCadAssistance(PresetGrid, true);
        PrimaryColumn.CellEditingTemplate = FontEditorTemplate(nameof(FontPresetEditRow.ShxFont), CadFontRole.Primary);
        BigFontColumn.CellEditingTemplate = FontEditorTemplate(nameof(FontPresetEditRow.BigFont), CadFontRole.BigFont);
        DataGridPaste.SetHandler(PresetGrid, ApplyPaste);
        _viewModel = viewModel;
        DataContext = viewModel;
        SelectCurrentRow();
        Closing += OnClosing;
    }
    /// <summary>
    /// Only the hint text changes; the editor stays open so the user decides what happens to the
    /// draft.
    /// </summary>
    internal void SetSessionEnded(string reason) => SessionHint.Text = reason + " 请处理当前预设草稿；保存只写用户配置。";
    private void Add(object sender, RoutedEventArgs args)
    {
        if (!CommitEdit()) return;
        _viewModel.Add();
        SelectCurrentRow();
    }
    private void Delete(object sender, RoutedEventArgs args)
    {
        if (!CommitEdit()) return;
        _viewModel.Delete();
        SelectCurrentRow();
    }
    private void Restore(object sender, RoutedEventArgs args)
    {
        if (!CommitEdit()) return;
        _viewModel.Restore();
        SelectCurrentRow();
    }
    private void Cancel(object sender, RoutedEventArgs args) => Close();
    private void Save(object sender, RoutedEventArgs args)
    {
        // The window closes only if the grid commit and the view model's Save both succeed;
        // _completed then skips the unsaved-changes prompt.
        if (!CommitEdit() || !_viewModel.Save()) return;
        _completed = true;
        Close();
    }
    private bool CommitEdit() => InputCommitScope.TryCommit(PresetGrid);

    private void Paste(object sender, RoutedEventArgs args) => DataGridPaste.TryPasteFromClipboard(PresetGrid);
    /// <summary>
    /// Returns null on success or an error message; any bad cell aborts before the view model is
    /// touched, and cells of one row add up in one preset, e.g. a name cell and a primary cell on
    /// row A give one entry holding both.
    /// </summary>
    private string? ApplyPaste(IReadOnlyList<DataGridPasteCell> cells)
    {
        var changes = new Dictionary<FontPresetEditRow, Models.FontPreset>();
        // Combo boxes that are never shown apply the editor's validation to pasted text and are
        // reused by resetting DraftText for each cell.
        var primaryInput = new CadFontComboBox { Candidates = _fontCandidates, Role = CadFontRole.Primary };
        var bigFontInput = new CadFontComboBox { Candidates = _fontCandidates, Role = CadFontRole.BigFont };
        foreach (var cell in cells)
        {
            // A pasted cell whose row is no longer in Rows rejects the whole paste.
            if (cell.Item is not FontPresetEditRow row || !_viewModel.Rows.Contains(row))
                return "目标预设行已失效，请重新选择。";
            if (!changes.TryGetValue(row, out var preset)) preset = row.ToPreset();
            if (ReferenceEquals(cell.Column, NameColumn)) preset = preset with { Name = cell.Text };
            else
            {
                var input = ReferenceEquals(cell.Column, PrimaryColumn) ? primaryInput
                    : ReferenceEquals(cell.Column, BigFontColumn) ? bigFontInput : null;
                if (input is null) return "目标列不支持粘贴。";
                input.DraftText = cell.Text;
                // RowIndex starts at 0, so index 2 is reported as row 3.
                if (!input.CommitInput())
                    return "第 " + (cell.RowIndex + 1) + " 行「" + cell.Column.Header + "」"
                        + InputFeedback.GetMessage(input);
                // A null committed value is stored as an empty string.
                preset = ReferenceEquals(cell.Column, PrimaryColumn)
                    ? preset with { ShxFont = input.Value ?? "" }
                    : preset with { BigFont = input.Value ?? "" };
            }
            changes[row] = preset;
        }
        return _viewModel.ApplyPaste(changes) ? null : _viewModel.Error;
    }
    private DataTemplate FontEditorTemplate(string property, CadFontRole role)
    {
        var factory = new FrameworkElementFactory(typeof(CadFontComboBox));
        factory.SetValue(CadFontComboBox.CandidatesProperty, _fontCandidates);
        factory.SetValue(CadFontComboBox.RoleProperty, role);
        factory.SetValue(MinHeightProperty, 30.0);
        // With an Explicit trigger the row's value changes only when the binding is pushed on
        // commit; an exception from the setter shows as a validation error.
        factory.SetBinding(CadFontComboBox.ValueProperty, new Binding(property)
        { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
          ValidatesOnExceptions = true });
        return new DataTemplate { VisualTree = factory };
    }
    private void CurrentCellChanged(object? sender, System.EventArgs args)
    { if (_viewModel is not null && PresetGrid.CurrentItem is FontPresetEditRow row) _viewModel.SelectedRow = row; }
    private void SelectCurrentRow()
    {
        var row = _viewModel.SelectedRow;
        if (row is null) return;
        // Leaves exactly one selected cell, the Name cell of the selected row, made current and
        // scrolled into view.
        PresetGrid.SelectedCells.Clear();
        PresetGrid.CurrentCell = new DataGridCellInfo(row, NameColumn);
        if (!PresetGrid.SelectedCells.Contains(PresetGrid.CurrentCell)) PresetGrid.SelectedCells.Add(PresetGrid.CurrentCell);
        PresetGrid.ScrollIntoView(row, NameColumn);
    }
    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (_completed) return;
        bool committed = CommitEdit();
        // Closes silently only when the edit committed and nothing is dirty; a failed commit
        // always prompts.
        if (committed && !_viewModel.IsDirty) return;
        var choice = PresetClosePrompt.Ask(this);
        if (choice == PresetCloseChoice.ContinueEditing) args.Cancel = true;
        else if (choice == PresetCloseChoice.Save && (!committed || !_viewModel.Save())) args.Cancel = true;
        else if (choice == PresetCloseChoice.Discard)
        {
            // Discard drops the open cell edit, then the row edit, and lets the close go ahead.
            PresetGrid.CancelEdit(DataGridEditingUnit.Cell);
            PresetGrid.CancelEdit(DataGridEditingUnit.Row);
        }
    }
    protected override void OnKeyDown(KeyEventArgs args)
    {
        base.OnKeyDown(args);
        if (args.Key != Key.Escape || args.Handled) return;
        args.Handled = true;
        // The grid handles Escape first, e.g. to leave an edit; only if it declines does the
        // window close.
        if (CadDataGridInteraction.TryHandleEscape(PresetGrid)) return;
        Close();
    }
}

internal static class PresetClosePrompt
{
    internal static PresetCloseChoice Ask(Window owner)
    {
        // ContinueEditing is the starting value and the default and cancel button, so Enter,
        // Escape or closing the dialog by its frame all keep the editor open.
        var choice = PresetCloseChoice.ContinueEditing;
        var window = new Window { Title = "预设尚未保存", Owner = owner, Width = 510,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "字体替换预设有尚未保存的修改。保存预设不会替换图纸字体。",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var item in new[] { ("保存并关闭", PresetCloseChoice.Save),
            ("放弃并关闭", PresetCloseChoice.Discard), ("继续编辑", PresetCloseChoice.ContinueEditing) })
        {
            var button = new Button { Content = item.Item1, Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(6, 0, 0, 0), IsDefault = item.Item2 == PresetCloseChoice.ContinueEditing,
                IsCancel = item.Item2 == PresetCloseChoice.ContinueEditing };
            // Each button records its own choice and closes the dialog; ShowDialog then returns
            // and Ask returns that choice.
            button.Click += (_, _) => { choice = item.Item2; window.Close(); };
            actions.Children.Add(button);
        }
        panel.Children.Add(actions);
        window.Content = panel;
        window.ShowDialog();
        return choice;
    }
}
