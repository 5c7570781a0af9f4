/*
 * Dialog for running one text action (edit, copy, exchange, format, extract, join or break) over
 * backend entries. Rows live in a TextEditingState, and every input change invalidates it. A fresh
 * preview from the backend is needed before Apply is enabled. ApplyCore asks for confirmation and
 * hands that same preview to the backend, so only a previewed change set is ever written. Extract
 * mode never writes; it copies or exports checked rows. Closing after edits goes through a prompt
 * that can reuse ApplyCore.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Editing.Interaction;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Text.Editing.Services;
using Alrato.CAD.Kit.Text.Editing.ViewModels;

namespace Alrato.CAD.Kit.Text.Editing.Views;

internal partial class TextEditingWindow : Window
{
    private readonly TextEditingBackend _backend;
    private readonly TextEditingAction _action;
    private readonly TextEditingState _state;
    private TextEditingPreview? _preview;
    /// <summary>
    /// Stays false until the constructor finishes, so handlers fired during InitializeComponent and
    /// setup return early.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set by any input or state change. OnClosing only prompts when it is true.
    /// </summary>
    private bool _edited;
    /// <summary>
    /// Set once the window is committed to closing, so OnClosing does not prompt a second time.
    /// </summary>
    private bool _finishing;

    internal TextEditingWindow(TextEditingBackend backend, TextEditingAction action, int? suggestedBreakOffset)
    {
        _backend = backend;
        _action = action;
        InitializeComponent();
        // In Extract every row is processable. In Copy the first entry is the read-only source and
        // is never processable. Otherwise the entry's CanEdit decides, and its Reason becomes the
        // label when it cannot be edited.
        _state = new TextEditingState(backend.Entries.Select((entry, index) => new TextEditingRow(
            entry.Key,
            entry.Kind,
            entry.Content.Raw,
            entry.Display,
            action == TextEditingAction.Extract || entry.CanEdit && (action != TextEditingAction.Copy || index != 0),
            action == TextEditingAction.Copy && index == 0 ? "只读来源" : entry.CanEdit ? "可处理" : entry.Reason)));
        Objects.ItemsSource = _state.Rows;
        Heading.Text = Title = action switch
        {
            TextEditingAction.Edit => "批量编辑文字",
            TextEditingAction.Copy => "复制文字",
            TextEditingAction.Exchange => "交换文字",
            TextEditingAction.Format => "文字格式授权",
            TextEditingAction.Extract => "提取文字",
            TextEditingAction.Join => "合并文字",
            _ => "打断文字"
        };
        Hint.Text = action is TextEditingAction.Copy or TextEditingAction.Exchange
            ? "默认携带局部格式，实体样式、字高和方向保留。跨类型不能无损携带格式时，请明确取消勾选后重新预览。"
            : action == TextEditingAction.Join
            ? "首个勾选对象是保留的主对象，其余勾选对象按列表顺序合并并删除；上移/下移可调整主对象和来源顺序。含附加数据的来源拒绝删除。"
            : action == TextEditingAction.Break
            ? "原对象保留为前半段，后半段新增为左下对齐单行文字。边界以实际字符为单位；位置按原方向和原生文字框测量。"
            : action == TextEditingAction.Extract
            ? "按当前列表顺序提取勾选行。显示文字与原始控制串分别复制，字段内容保持只读；不修改图纸。"
            : "先勾选对象及需要修改的字段，再生成原文/新文预览。修改任何输入或顺序后必须重新预览；未勾选不写入。";
        NewColumn.IsReadOnly = action != TextEditingAction.Edit;
        EditPanel.Visibility = Show(action == TextEditingAction.Edit);
        FormatPanel.Visibility = Show(action == TextEditingAction.Format);
        JoinPanel.Visibility = Show(action == TextEditingAction.Join);
        BreakPanel.Visibility = Show(action == TextEditingAction.Break);
        CarryInline.Visibility = Show(action is TextEditingAction.Copy or TextEditingAction.Exchange);
        // Extract swaps preview/apply for the copy and export buttons, because it never changes
        // the drawing.
        PreviewButton.Visibility = ApplyButton.Visibility = Show(action != TextEditingAction.Extract);
        CopyDisplayButton.Visibility = CopyRawButton.Visibility = ExportDisplayButton.Visibility = ExportRawButton.Visibility = Show(action == TextEditingAction.Extract);

        // The first entry seeds the format inputs. First() throws when Entries is empty, so the
        // window cannot be built without entries.
        TextEditingEntry first = backend.Entries.First();
        StyleInput.Text = first.Style;
        LayerInput.Text = first.Layer;
        HeightInput.Text = first.Height.ToString(CultureInfo.CurrentCulture);
        // Rotation is held in radians and shown in degrees, so π/2 displays as 90.
        RotationInput.Text = (first.Rotation * 180 / Math.PI).ToString(CultureInfo.CurrentCulture);
        FactorInput.Text = first.WidthFactor.ToString(CultureInfo.CurrentCulture);
        WidthInput.Text = first.MTextWidth.ToString(CultureInfo.CurrentCulture);
        if (action == TextEditingAction.Break)
        {
            // Each offset becomes a label with the raw text split by " | ". For raw "ABCD" and
            // offset 2 the label is "AB | CD".
            BoundaryChoice[] choices = TextContentRules.BreakOffsets(first.Content.Raw)
                .Select(offset => new BoundaryChoice(offset, first.Content.Raw[..offset] + " | " + first.Content.Raw[offset..])).ToArray();
            // Break needs an editable DBText with at least one inner boundary; otherwise the
            // constructor throws and no window is shown.
            if (first.Kind != "DBText" || !first.CanEdit || choices.Length == 0)
                throw new NotSupportedException("请选择可编辑且有内部字符边界的普通 DBText。");
            BreakChoice.ItemsSource = choices;
            // The suggested offset wins when it matches a choice; otherwise the middle one is
            // picked, so 5 choices select index 2.
            BreakChoice.SelectedItem = choices.FirstOrDefault(choice => choice.Offset == suggestedBreakOffset)
                ?? choices.ElementAtOrDefault(choices.Length / 2);
        }
        // Subscribing only after setup keeps the constructor from marking the window as edited.
        _state.Changed += RefreshState;
        _ready = true;
        PreviewText.Text = "尚未生成预览。原始选集顺序只是初始列表；以此窗口明确确认的顺序执行。";
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void InputChanged(object sender, RoutedEventArgs args)
    {
        if (!_ready) return;   // WPF 在 InitializeComponent 中更新控件状态；此时字段尚未赋值。
        _edited = true;
        // 编辑模式和选项框不进入行级状态；这里必须同样清除旧预览与旧输入快照。
        _state.Invalidate();
    }
    /// <summary>
    /// Runs on each state change; Apply follows CanApply, and an existing preview is labelled stale
    /// once CanApply drops.
    /// </summary>
    private void RefreshState()
    {
        _edited = true;
        ApplyButton.IsEnabled = _state.CanApply;
        if (!_state.CanApply && _preview is not null)
            PreviewText.Text = "输入、勾选或顺序已改变，请重新生成预览。";
    }
    private void MoveUp(object sender, RoutedEventArgs args) => Move(-1);
    private void MoveDown(object sender, RoutedEventArgs args) => Move(1);
    /// <summary>
    /// Moves the selected grid row by one; the state owns the reordering and raises Changed, which
    /// invalidates the preview.
    /// </summary>
    private void Move(int delta)
    {
        int source = Objects.SelectedIndex;
        _state.Move(source, source + delta);
    }

    private void Preview(object sender, RoutedEventArgs args)
    {
        try
        {
            // Commits the cell, then the row, so pending grid edits reach the rows before
            // FreezeValues snapshots them.
            Objects.CommitEdit(DataGridEditingUnit.Cell, true);
            Objects.CommitEdit(DataGridEditingUnit.Row, true);
            // Drops the old preview before building the new one, so a failure below cannot leave a
            // stale preview applicable.
            _state.Invalidate();
            _preview = null;
            // "Rows" means the per-row new values are used as typed; any other tag must name a
            // TextEditOperation, and an unknown name throws into Report.
            string mode = ((ComboBoxItem)EditMode.SelectedItem).Tag!.ToString()!;
            TextEditOptions? edit = mode == "Rows" ? null : new((TextEditOperation)Enum.Parse(typeof(TextEditOperation), mode), ValueInput.Text, ReplacementInput.Text, SuffixInput.Text);
            // Index 1 joins with a newline, index 2 with the typed separator, and anything else
            // with nothing.
            string joinSeparator = JoinMode.SelectedIndex switch { 1 => "\n", 2 => SeparatorInput.Text, _ => "" };
            // Each field stays null unless its checkbox is ticked. Rotation is entered in degrees
            // and converted back to radians, so 90 becomes π/2.
            TextFormatOptions format = new(
                UseStyle.IsChecked == true ? StyleInput.Text : null,
                Number(UseHeight, HeightInput), Number(UseRotation, RotationInput) is { } rotation ? rotation * Math.PI / 180 : null,
                UseLayer.IsChecked == true ? LayerInput.Text : null, Number(UseFactor, FactorInput), Number(UseWidth, WidthInput), ClearedFields())
            { MTextWidthFactor = Number(UseMTextFactor, MTextFactorInput) };
            // The break offset is -1 when no boundary is selected, as in every mode other than
            // Break.
            TextEditingRequest request = new(_action, _state.SelectedKeys(), _state.FreezeValues(), edit, format, CarryInline.IsChecked == true, joinSeparator, (BreakChoice.SelectedItem as BoundaryChoice)?.Offset ?? -1);
            _preview = _backend.Prepare(request);
            // Apply becomes possible only when the preview has at least one change.
            _state.AcceptPreview(_preview.Changes.Count > 0);
            StringBuilder report = new(_preview.Operation + "：" + _preview.Changes.Count + " 项变更。\n");
            foreach (var change in _preview.Changes) report.AppendLine($"[{change.Key}] {change.Fields}\n原：{change.Before}\n新：{change.After}");
            foreach (string rejected in _preview.Rejected) report.AppendLine("未处理：" + rejected);
            if (_preview.Changes.Count == 0) report.AppendLine("没有实际变化，不会提交事务。");
            PreviewText.Text = report.ToString();
        }
        catch (Exception exception) { Report(exception); }
    }
    /// <summary>
    /// ORs together the flag named by each ticked checkbox's Tag; with none ticked the result is
    /// None.
    /// </summary>
    private TextInlineFormat ClearedFields()
    {
        TextInlineFormat result = TextInlineFormat.None;
        foreach (var box in ClearPanel.Children.OfType<CheckBox>())
            if (box.IsChecked == true) result |= (TextInlineFormat)Enum.Parse(typeof(TextInlineFormat), box.Tag!.ToString()!);
        return result;
    }
    /// <summary>
    /// An unticked box yields null, meaning "leave unchanged". A ticked box with text that fails to
    /// parse under the current culture throws instead of being skipped.
    /// </summary>
    private static double? Number(CheckBox authorize, TextBox input)
    {
        if (authorize.IsChecked != true) return null;
        if (!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            throw new ArgumentException("勾选的数值无效：" + input.Text);
        return value;
    }
    private void Apply(object sender, RoutedEventArgs args)
    {
        // _finishing is set before DialogResult, because setting DialogResult closes the window
        // and OnClosing must not prompt again.
        if (ApplyCore()) { _finishing = true; DialogResult = true; }
    }
    // 为防止关闭提示被再次移除而重入，不要把处理逻辑内联回 Apply。
    private bool ApplyCore()
    {
        if (!_state.CanApply || _preview is null) { _ = MessageBox.Show(this, "请先生成有效且有实际变化的预览。", Title); return false; }
        int deletions = _preview.Changes.Count(change => change.Delete), creates = _preview.Changes.Count(change => change.Create);
        string message = $"确认应用 {_preview.Changes.Count} 项变更？\n明确删除 {deletions} 个来源，新增 {creates} 个对象。\n未勾选字段不会写入。";
        // Cancel is the default button, so pressing Enter does not commit.
        if (MessageBox.Show(this, message, Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return false;
        try
        {
            TextEditingApplyResult result = _backend.Apply(_preview);
            _ = MessageBox.Show(this, $"已更新 {result.Updated} 个，删除 {result.Deleted} 个，新增 {result.Created} 个。", Title);
            return true;
        }
        catch (Exception exception) { _state.Invalidate(); Report(exception); return false; }
    }
    private void CopyDisplay(object sender, RoutedEventArgs args) => Copy(false);
    private void CopyRaw(object sender, RoutedEventArgs args) => Copy(true);
    private void ExportDisplay(object sender, RoutedEventArgs args) => Export(false);
    private void ExportRaw(object sender, RoutedEventArgs args) => Export(true);
    /// <summary>
    /// Writes checked rows in current list order, one per line. Cancelling the save dialog returns
    /// silently.
    /// </summary>
    private void Export(bool raw)
    {
        try
        {
            TextEditingRow[] selected = _state.Rows.Where(row => row.Selected).ToArray();
            if (selected.Length == 0) throw new ArgumentException("请勾选需要提取的行。");
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = raw ? "导出原始内容" : "导出显示文字",
                Filter = "UTF-8 文本文件 (*.txt)|*.txt",
                DefaultExt = ".txt",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "文字提取.txt"
            };
            if (dialog.ShowDialog(this) != true) return;
            TextExtractionFile.Write(dialog.FileName, string.Join(Environment.NewLine, selected.Select(row => raw ? row.Raw : row.Display)));
            PreviewText.Text = "已按列表顺序导出 " + selected.Length + " 行到：" + dialog.FileName;
        }
        catch (Exception exception) { Report(exception); }
    }
    /// <summary>
    /// Same selection and ordering as Export, but the text goes to the clipboard.
    /// </summary>
    private void Copy(bool raw)
    {
        try
        {
            TextEditingRow[] selected = _state.Rows.Where(row => row.Selected).ToArray();
            if (selected.Length == 0) throw new ArgumentException("请勾选需要提取的行。");
            Clipboard.SetText(string.Join(Environment.NewLine, selected.Select(row => raw ? row.Raw : row.Display)));
            PreviewText.Text = "已按列表顺序复制 " + selected.Length + " 行" + (raw ? "原始内容。" : "显示文字（不会写回图纸）。");
        }
        catch (Exception exception) { Report(exception); }
    }

    // 文字修改的关闭方向是安全动作；默认保持撤回，绝不静默提交未经确认的预览。
    private void OnClosing(object sender, CancelEventArgs args)
    {
        // No prompt before setup ends, after a commit, when nothing changed, or in Extract, which
        // has nothing to write.
        if (!_ready || _finishing || !_edited || _action == TextEditingAction.Extract) return;
        int choice = TextClosePrompt.Choose(this);
        // Choice 0 keeps the window open. Choice 1 applies and keeps it open if that fails or is
        // declined. Any other choice closes without writing.
        args.Cancel = choice == 0 || choice == 1 && !ApplyCore();
        // Marks a close that is going ahead as finishing.
        _finishing = !args.Cancel;
    }
    /// <summary>
    /// Sends the full exception to debug output and shows the user only its message.
    /// </summary>
    private void Report(Exception exception)
    {
        System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Editing.UI] " + exception);
        _ = MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Break position paired with the split label shown in BreakChoice.
    /// </summary>
    private sealed record BoundaryChoice(int Offset, string Label);
}
