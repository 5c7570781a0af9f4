/*
 * Lets a DataGrid accept pasted tab-separated text once a Handler callback is attached. Setting
 * the Handler installs a Paste command binding on the grid. A paste parses the text into
 * equal-width rows, first commits any pending cell input, then anchors the block at the selection.
 * The block is mapped onto loaded items and visible columns, and the resulting cells go to the
 * handler in one call. Each outcome is written to the read-only Message and HasError properties,
 * which only Publish sets through their keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Behaviors;

/// <summary>
/// Applies tabular clipboard text to the data already loaded in a DataGrid.
/// </summary>
public static class DataGridPaste
{
    private static readonly DependencyPropertyKey MessagePropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "Message",
            typeof(string),
            typeof(DataGridPaste),
            new PropertyMetadata(string.Empty));

    private static readonly DependencyPropertyKey HasErrorPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "HasError",
            typeof(bool),
            typeof(DataGridPaste),
            new PropertyMetadata(false));

    public static readonly DependencyProperty MessageProperty = MessagePropertyKey.DependencyProperty;
    public static readonly DependencyProperty HasErrorProperty = HasErrorPropertyKey.DependencyProperty;

    /// <summary>
    /// Changing this value installs or removes the grid's Paste command binding through
    /// OnHandlerChanged.
    /// </summary>
    public static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached(
            "Handler",
            typeof(Func<IReadOnlyList<DataGridPasteCell>, string?>),
            typeof(DataGridPaste),
            new PropertyMetadata(null, OnHandlerChanged));

    /// <summary>
    /// Remembers the binding this class added, so replacing or clearing the Handler removes it
    /// instead of stacking duplicate bindings.
    /// </summary>
    private static readonly DependencyProperty CommandBindingProperty =
        DependencyProperty.RegisterAttached(
            "CommandBinding",
            typeof(CommandBinding),
            typeof(DataGridPaste));

    /// <summary>Gets the human-readable outcome of the most recent paste.</summary>
    public static string GetMessage(DependencyObject element) => (string)element.GetValue(MessageProperty);

    /// <summary>Gets whether the most recent paste was rejected.</summary>
    public static bool GetHasError(DependencyObject element) => (bool)element.GetValue(HasErrorProperty);

    /// <summary>Gets the callback that maps pasted cells into caller-owned data.</summary>
    public static Func<IReadOnlyList<DataGridPasteCell>, string?>? GetHandler(DependencyObject element)
    {
        return (Func<IReadOnlyList<DataGridPasteCell>, string?>?)element.GetValue(HandlerProperty);
    }

    /// <summary>
    /// Sets the callback that maps pasted cells into caller-owned data.
    /// A non-null result is returned to users and reports an unsuccessful paste.
    /// </summary>
    public static void SetHandler(DependencyObject element, Func<IReadOnlyList<DataGridPasteCell>, string?>? value)
    {
        element.SetValue(HandlerProperty, value);
    }

    /// <summary>
    /// The old binding is removed before the new value is checked, so setting the Handler to null
    /// turns paste off.
    /// </summary>
    private static void OnHandlerChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not DataGrid grid)
            return;

        if (grid.GetValue(CommandBindingProperty) is CommandBinding oldBinding)
            grid.CommandBindings.Remove(oldBinding);

        grid.ClearValue(CommandBindingProperty);

        if (args.NewValue is not Func<IReadOnlyList<DataGridPasteCell>, string?>)
            return;

        var binding = new CommandBinding(ApplicationCommands.Paste, OnPaste, OnCanPaste);
        grid.CommandBindings.Add(binding);
        grid.SetValue(CommandBindingProperty, binding);
    }

    /// <summary>
    /// When the command starts inside a text editor, the event is left unhandled so the grid does
    /// not claim paste for that editor.
    /// </summary>
    private static void OnCanPaste(object sender, CanExecuteRoutedEventArgs args)
    {
        if (IsTextEditor(args.OriginalSource as DependencyObject))
            return;

        // Handled is set even when CanExecute is false, so an ancestor cannot enable paste for a
        // read-only or handler-less grid.
        args.CanExecute = sender is DataGrid grid && !grid.IsReadOnly && GetHandler(grid) != null;
        args.Handled = true;
    }

    private static void OnPaste(object sender, ExecutedRoutedEventArgs args)
    {
        if (IsTextEditor(args.OriginalSource as DependencyObject))
            return;

        // Success or failure is reported only through Message and HasError, so the command is
        // marked handled in both cases.
        args.Handled = true;
        TryPasteFromClipboard((DataGrid)sender);
    }

    /// <summary>
    /// Walks up from the source, using the visual parent for Visuals and the logical parent
    /// otherwise, such as for text content elements.
    /// </summary>
    private static bool IsTextEditor(DependencyObject? element)
    {
        while (element != null)
        {
            if (element is TextBoxBase or PasswordBox)
                return true;

            element = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return false;
    }

    /// <summary>
    /// Reads Unicode text from the clipboard and applies it.
    /// </summary>
    public static bool TryPasteFromClipboard(DataGrid grid)
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        try
        {
            if (!Clipboard.ContainsText(TextDataFormat.UnicodeText))
                return Reject(grid, "剪贴板没有可粘贴的文本。");

            return TryPaste(grid, Clipboard.GetText(TextDataFormat.UnicodeText));
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            Debug.WriteLine($"[Alrato.UI.Wpf.DataGridPaste] {ex}");
            return Reject(grid, "暂时无法读取剪贴板，请重试。");
        }
    }

    public static bool TryPaste(DataGrid grid, string text)
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        if (text == null)
            throw new ArgumentNullException(nameof(text));

        // Throws when called off the grid's dispatcher thread.
        grid.VerifyAccess();

        var handler = GetHandler(grid);
        if (handler is null || grid.IsReadOnly)
            return Reject(grid, "当前表格未启用粘贴或为只读。");

        // Clears any earlier outcome, so an unexpected exception escaping below does not leave a
        // stale message in place.
        Publish(grid, true, string.Empty);

        IReadOnlyList<DataGridPasteCell> cells;
        try
        {
            // Text is parsed before pending input is committed, so malformed text is rejected
            // without touching the editor. Mapping runs after the commit and reads the selection
            // as it stands then.
            var rows = TabularClipboardText.Parse(text);
            if (!InputCommitScope.TryCommit(grid))
                return Reject(grid, "请先修正或取消当前单元格的输入。");
            cells = MapCells(grid, rows);
        }
        catch (FormatException ex)
        {
            // Parser and mapping errors carry user-facing text, which is published as is.
            return Reject(grid, ex.Message);
        }

        try
        {
            // The handler gets every mapped cell in one list; a non-null return rejects the paste
            // with that text.
            var error = handler(cells);
            if (error != null)
                return Reject(grid, error);

            return Publish(grid, true, $"已粘贴 {cells.Count} 个单元格到业务草稿。");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Alrato.UI.Wpf.DataGridPaste.Handler] {ex}");
            return Reject(grid, "粘贴处理失败，请检查业务草稿。" + ex.Message);
        }
    }

    private static IReadOnlyList<DataGridPasteCell> MapCells(DataGrid grid, IReadOnlyList<string[]> text)
    {
        // Grouped views are rejected.
        if (grid.Items.Groups?.Count > 0)
            throw new FormatException("请先取消分组再粘贴。");

        // The new-item placeholder row is excluded, so pasting never reaches past the rows that
        // already exist.
        var items = grid.Items.Cast<object>()
            .Where(item => !ReferenceEquals(item, System.Windows.Data.CollectionView.NewItemPlaceholder))
            .ToList();

        // Visible columns are ordered by DisplayIndex, so column offsets follow on-screen order
        // and skip hidden columns.
        var columns = grid.Columns
            .Where(column => column.Visibility == Visibility.Visible)
            .OrderBy(column => column.DisplayIndex)
            .ToList();

        // Selected cells in hidden columns are ignored; with no usable selection, the current cell
        // is the anchor.
        var selected = grid.SelectedCells.Where(cell => cell.IsValid && columns.Contains(cell.Column)).ToArray();
        if (selected.Length == 0 && grid.CurrentCell.IsValid)
            selected = new[] { grid.CurrentCell };

        if (selected.Length == 0)
            throw new FormatException("请先选择一个起始单元格。");

        var rowIndexes = selected.Select(cell => items.IndexOf(cell.Item)).ToArray();
        var columnIndexes = selected.Select(cell => columns.IndexOf(cell.Column)).ToArray();
        // IndexOf returns -1 for an item or column that has left the view, for example after a
        // refresh.
        if (rowIndexes.Any(index => index < 0) || columnIndexes.Any(index => index < 0))
            throw new FormatException("选区已失效，请重新选择。");

        // A single cell anchors the whole clipboard block at its top-left. A multi-cell selection
        // must fill its bounding box exactly and match the clipboard size. For example, rows 2–3
        // and columns 1–3 give 6 cells, so the clipboard must be 2 rows of 3; 4 scattered cells in
        // that box fail, since 4 ≠ 6. Parse always returns at least one row, so text[0] exists.
        int top = rowIndexes.Min(), left = columnIndexes.Min();
        if (selected.Length > 1)
        {
            int height = rowIndexes.Max() - top + 1, width = columnIndexes.Max() - left + 1;
            if (selected.Length != height * width || height != text.Count || width != text[0].Length)
                throw new FormatException("多格选区必须为矩形，且与剪贴板的行列数一致。");
        }

        // For example, with 10 items, top 8 and 3 clipboard rows, only 2 rows remain, so the paste
        // is rejected.
        if (text.Count > items.Count - top || text[0].Length > columns.Count - left)
            throw new FormatException("粘贴范围超出已有行或可见列，请先新增所需行。");

        var result = new List<DataGridPasteCell>();
        for (var r = 0; r < text.Count; r++)
        {
            for (var c = 0; c < text[r].Length; c++)
            {
                var column = columns[left + c];
                // A read-only column throws before the list is returned, so the handler never sees
                // a partial result.
                if (column.IsReadOnly)
                    throw new FormatException("目标列为只读，无法粘贴。" + column.Header);

                // The row index counts items without the placeholder, and the column index counts
                // visible columns.
                result.Add(new DataGridPasteCell(items[top + r], column, text[r][c], top + r, left + c));
            }
        }

        return result.AsReadOnly();
    }

    private static bool Reject(DataGrid grid, string message)
    {
        return Publish(grid, false, message);
    }

    /// <summary>
    /// Returns succeeded so that callers can return its result directly.
    /// </summary>
    private static bool Publish(DataGrid grid, bool succeeded, string message)
    {
        grid.SetValue(HasErrorPropertyKey, !succeeded);
        grid.SetValue(MessagePropertyKey, message);
        return succeeded;
    }
}

/// <summary>Describes one clipboard cell and its target within the current DataGrid view.</summary>
public sealed class DataGridPasteCell
{
    internal DataGridPasteCell(object item, DataGridColumn column, string text, int rowIndex, int columnIndex)
    {
        Item = item;
        Column = column;
        Text = text;
        RowIndex = rowIndex;
        ColumnIndex = columnIndex;
    }

    /// <summary>Gets the target row item as currently loaded in the DataGrid.</summary>
    public object Item { get; }

    /// <summary>Gets the target DataGrid column.</summary>
    public DataGridColumn Column { get; }

    /// <summary>Gets the clipboard cell text. Empty clipboard cells are preserved as empty strings.</summary>
    public string Text { get; }

    /// <summary>Gets the zero-based target row index within the current grid view.</summary>
    public int RowIndex { get; }

    /// <summary>Gets the zero-based target visible-column index within the current grid view.</summary>
    public int ColumnIndex { get; }
}

/// <summary>
/// Splits clipboard text into rows and cells on tabs and line breaks. A quote that opens a cell
/// lets it contain tabs and newlines, and a doubled quote inside stands for one quote. For example,
/// a\t"b""c"\r\nd\te yields [a, b"c] and [d, e].
/// </summary>
internal static class TabularClipboardText
{
    internal static IReadOnlyList<string[]> Parse(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        var afterQuoted = false;

        // The loop runs one step past the end with a '\0' sentinel, so the last cell and row are
        // flushed by the same code as a line break.
        for (var i = 0; i <= text.Length; i++)
        {
            var done = i == text.Length;
            var c = done ? '\0' : text[i];

            // Inside quotes, tabs and line breaks are kept as text; reaching the end inside quotes
            // is an error.
            if (quoted)
            {
                if (done)
                    throw new FormatException("剪贴板中带引号的单元格没有结束。");

                if (c != '"')
                {
                    cell.Append(c);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                    afterQuoted = true;
                }
                continue;
            }

            // A trailing line break adds no extra empty row: "a\tb\n" gives one row. Empty text
            // still yields one row with one empty cell, and a closed quoted empty cell such as
            // a\n"" is kept.
            if (done && row.Count == 0 && cell.Length == 0 && !afterQuoted && rows.Count > 0)
                break;

            if (done || c is '\t' or '\n' or '\r')
            {
                row.Add(cell.ToString());
                cell.Clear();
                afterQuoted = false;

                if (c == '\t')
                    continue;

                rows.Add(row.ToArray());
                row.Clear();

                // CRLF counts as a single break; a lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;

                continue;
            }

            // After a closing quote, only a tab or a line break may follow.
            if (afterQuoted)
                throw new FormatException("带引号单元格后只能跟制表符或换行。");

            // A quote opens quoting only as a cell's first character, so 5" stays literal.
            if (c == '"' && cell.Length == 0)
                quoted = true;
            else
                cell.Append(c);
        }

        // Ragged rows are rejected, so every row has the width that MapCells reads from the first
        // row.
        if (rows.Any(row => row.Length != rows[0].Length))
            throw new FormatException("剪贴板每行的列数必须一致。");

        return rows.AsReadOnly();
    }
}
