/*
 * Shows a WPF dialog for one of three text operations: converting between single-line and
 * multiline text, adding a WIPEOUT mask, or changing justification. The user ticks rows, sets the
 * options for the chosen kind and asks for a preview. The matching service's Prepare builds that
 * preview, which lists the changes and the rejected items. TextStructureExecutor then commits it
 * after the user confirms. The shared TextEditingState tracks the ticked rows and whether the
 * preview is still current. Any option or selection change invalidates the preview, so Apply only
 * goes ahead after a fresh Preview that has changes.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Text.Editing.Services;
using Alrato.CAD.Kit.Text.Editing.ViewModels;
using Controls = System.Windows.Controls;
using DatabaseObjects = Autodesk.AutoCAD.DatabaseServices;
using Windows = System.Windows;

namespace Alrato.CAD.Kit.Text.Editing.Views;

/// <summary>结构转换、文字 Mask 与 Justification 的统一事务预览窗口。</summary>
internal sealed class TextStructureWindow : Windows.Window
{
    private readonly DatabaseObjects.Database _database;
    private readonly TextStructureKind _kind;
    /// <summary>
    /// Maps each row key back to its database object. ToDictionary throws on a duplicate key, so
    /// every entry key must be unique under ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, ObjectId> _ids;
    private readonly TextEditingState _state;
    private readonly Controls.ComboBox _target = new() { Width = 160 };
    private readonly Controls.ComboBox _point = new() { Width = 180 };
    private readonly Controls.CheckBox _loss = new() { Content = "允许格式损失（仅内容，含背景）" };
    private readonly Controls.CheckBox _decoration = new() { Content = "允许保留装饰图元（下划线等）" };
    private readonly Controls.CheckBox _styles = new() { Content = "允许原生分解新增文字样式（不改旧样式）" };
    private readonly Controls.CheckBox _paragraph = new() { Content = "允许固定原段落对齐，以保留字形位置" };
    private readonly Controls.TextBox _margin = new() { Width = 100, Text = "0" };
    private readonly Controls.TextBox _tolerance = new() { Width = 110, Text = "0.000001" };
    private readonly Controls.TextBox _summary = new() { IsReadOnly = true, TextWrapping = Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto };
    private readonly Controls.Button _apply = new() { Content = "应用已预览的变更", IsEnabled = false, Padding = new(16, 6, 16, 6) };
    /// <summary>
    /// Holds the result of the last Prepare. Preview clears it first, so a failed Prepare leaves no
    /// stale preview behind.
    /// </summary>
    private TextStructurePreview? _preview;
    /// <summary>
    /// Changed ignores control events until the constructor sets this flag at its end.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set on any state change. Only an edited window asks for confirmation when it closes.
    /// </summary>
    private bool _edited;
    /// <summary>
    /// Set once the user has applied the changes or decided to close, so the Closing handler does
    /// not prompt a second time.
    /// </summary>
    private bool _finished;

    internal TextStructureWindow(DatabaseObjects.Database database, IReadOnlyList<TextEditingEntry> entries,
        TextStructureKind kind)
    {
        _database = database;
        _kind = kind;
        _ids = entries.ToDictionary((entry) => entry.Key, (entry) => entry.Id, StringComparer.Ordinal);
        // Only DBText and MText rows start out selectable. Every other row shows its entry's own
        // reason as its status.
        _state = new(entries.Select((entry) =>
        {
            string entryKind = entry.Kind;
            return new TextEditingRow(entry.Key, entry.Kind, entry.Content.Raw, entry.Display,
                entryKind is "DBText" or "MText",
                entryKind is "DBText" or "MText" ? "待结构预检；以预览未处理原因为准" : entry.Reason);
        }));
        Title = kind == TextStructureKind.Convert ? "单/多行实体转换"
            : kind == TextStructureKind.Mask ? "文字 WIPEOUT 遮罩" : "改变文字对齐点";
        Width = 1080;
        Height = 780;
        MinWidth = 850;
        MinHeight = 600;
        WindowStartupLocation = Windows.WindowStartupLocation.CenterOwner;
        var root = new Controls.Grid { Margin = new(14) };
        foreach (var height in new[] { Windows.GridLength.Auto, Windows.GridLength.Auto, new Windows.GridLength(1, Windows.GridUnitType.Star), new Windows.GridLength(190), Windows.GridLength.Auto })
            root.RowDefinitions.Add(new Controls.RowDefinition { Height = height });
        var header = new Controls.StackPanel();
        header.Children.Add(new Controls.TextBlock { Text = Title, FontSize = 20, FontWeight = Windows.FontWeights.SemiBold });
        header.Children.Add(new Controls.TextBlock {
            TextWrapping = Windows.TextWrapping.Wrap, Margin = new(0, 8, 0, 10),
            Text = kind switch
            {
                TextStructureKind.Convert =>
                    "转换会删除来源并创建新对象，身份改变；来源附加数据不能静默丢弃。默认保留格式，需要格式损失、装饰图元或新增文字样式时分别明确授权。",
                TextStructureKind.Mask =>
                    "按文字自身平面创建静态 WIPEOUT，置于对应文字下方；不修改来源和框显示变量。MText 使用其原生文本区域（可能包含框内空白），请核对预览尺寸与扩边。",
                _ => "保持字形与文字框位置，改变 Justify/Attachment；与平移对齐独立。DBText 有效基线/底/中/顶组合，MText 只有九宫格；对齐导致尺寸/字形变化时拒绝。",
            } });
        root.Children.Add(header);
        var options = new Controls.StackPanel(); Controls.Grid.SetRow(options, 1); root.Children.Add(options);
        if (kind == TextStructureKind.Convert)
        {
            _target.Items.Add(new Controls.ComboBoxItem { Content = "转换为 DBText", Tag = TextConversionTarget.DBText });
            _target.Items.Add(new Controls.ComboBoxItem { Content = "转换为 MText", Tag = TextConversionTarget.MText });
            // The default target is the opposite of the first entry's kind: a multiline first
            // entry preselects DBText (index 0), anything else preselects MText. Convert mode
            // therefore needs at least one entry.
            _target.SelectedIndex = entries[0].Content.Multiline ? 0 : 1;
            options.Children.Add(Line("目标实体：", _target)); options.Children.Add(_loss); options.Children.Add(_decoration); options.Children.Add(_styles);
        }
        else if (kind == TextStructureKind.Mask) options.Children.Add(Line("扩边（图纸单位，每边）：", _margin));
        else
        {
            foreach (TextJustificationPoint point in Enum.GetValues(typeof(TextJustificationPoint)))
                _point.Items.Add(new Controls.ComboBoxItem { Content = PointLabel(point), Tag = point });
            // Preselects the fourth value in enum order, because Enum.GetValues returns the values
            // sorted by their underlying number.
            _point.SelectedIndex = 3;
            options.Children.Add(Line("目标对齐点：", _point)); options.Children.Add(_paragraph);
        }
        options.Children.Add(Line("位置核验容差（图纸单位）：", _tolerance));
        var grid = new Controls.DataGrid { ItemsSource = _state.Rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, CanUserSortColumns = false };
        var select = new System.Windows.FrameworkElementFactory(typeof(Controls.CheckBox));
        select.SetBinding(Controls.Primitives.ToggleButton.IsCheckedProperty, new Windows.Data.Binding(nameof(TextEditingRow.Selected)) { Mode = Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = Windows.Data.UpdateSourceTrigger.PropertyChanged });
        select.SetBinding(Windows.UIElement.IsEnabledProperty, new Windows.Data.Binding(nameof(TextEditingRow.CanSelect)));
        grid.Columns.Add(new Controls.DataGridTemplateColumn { Header = "本次", Width = 48, CellTemplate = new Windows.DataTemplate { VisualTree = select } });
        foreach (var item in new[] { ("对象", nameof(TextEditingRow.Key)), ("类型", nameof(TextEditingRow.Kind)), ("原始内容", nameof(TextEditingRow.Raw)), ("显示文字", nameof(TextEditingRow.Display)), ("支持状态", nameof(TextEditingRow.Status)) })
            grid.Columns.Add(new Controls.DataGridTextColumn { Header = item.Item1, Binding = new Windows.Data.Binding(item.Item2), IsReadOnly = true, Width = new Controls.DataGridLength(1, Controls.DataGridLengthUnitType.Star) });
        Controls.Grid.SetRow(grid, 2); root.Children.Add(grid);
        Controls.Grid.SetRow(_summary, 3); _summary.Margin = new(0, 10, 0, 0); root.Children.Add(_summary);
        var footer = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, HorizontalAlignment = Windows.HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) };
        var preview = new Controls.Button { Content = "生成预览", Padding = new(16, 6, 16, 6), Margin = new(0, 0, 8, 0) };
        var close = new Controls.Button { Content = "关闭", IsCancel = true, Padding = new(16, 6, 16, 6), Margin = new(8, 0, 0, 0) };
        preview.Click += (_, _) => Preview();
        // Setting DialogResult closes the window. _finished is set first so the Closing handler
        // returns without prompting.
        _apply.Click += (_, _) => { if (Apply()) { _finished = true; DialogResult = true; } };
        footer.Children.Add(preview); footer.Children.Add(_apply); footer.Children.Add(close);
        Controls.Grid.SetRow(footer, 4); root.Children.Add(footer); Content = root;
        // The handlers are attached only after the initial selections, so setting up the controls
        // does not invalidate anything. From here on, every option edit invalidates the preview.
        _target.SelectionChanged += Changed; _point.SelectionChanged += Changed; _margin.TextChanged += Changed; _tolerance.TextChanged += Changed; _loss.Checked += Changed; _loss.Unchecked += Changed; _decoration.Checked += Changed; _decoration.Unchecked += Changed; _styles.Checked += Changed; _styles.Unchecked += Changed; _paragraph.Checked += Changed; _paragraph.Unchecked += Changed;
        // Apply is enabled only while the state reports a usable preview. Once a preview has
        // existed, an invalidation replaces the summary with a prompt to preview again.
        _state.Changed += () => { _edited = true; _apply.IsEnabled = _state.CanApply; if (!_state.CanApply && _preview is not null) _summary.Text = "输入或选集改变，请重新生成预览。"; };
        // The && binds tighter than ||. Choice 0 cancels the close. Choice 1 cancels it only if
        // Apply fails. Any other choice closes without applying.
        Closing += (_, args) => { if (!_edited || _finished) return; int choice = TextClosePrompt.Choose(this); args.Cancel = choice == 0 || choice == 1 && !Apply(); _finished = !args.Cancel; };
        _ready = true; _summary.Text = "尚未生成预览；不支持对象/组合会逐项报告，确认默认取消。";
    }

    /// <summary>
    /// Any option change marks the current preview as out of date once construction is done.
    /// </summary>
    private void Changed(object sender, Windows.RoutedEventArgs args) { if (_ready) _state.Invalidate(); }
    /// <summary>
    /// Builds a horizontal row with a vertically centred caption followed by the given control.
    /// </summary>
    private static Controls.StackPanel Line(string caption, System.Windows.FrameworkElement control)
    {
        var line = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Margin = new(0, 2, 0, 5) };
        line.Children.Add(new Controls.TextBlock { Text = caption, VerticalAlignment = Windows.VerticalAlignment.Center });
        line.Children.Add(control);
        return line;
    }
    private static string PointLabel(TextJustificationPoint point) => point switch
    {
        TextJustificationPoint.BaselineLeft => "基线左（DBText）",
        TextJustificationPoint.BaselineCenter => "基线中（DBText）",
        TextJustificationPoint.BaselineRight => "基线右（DBText）",
        TextJustificationPoint.BottomLeft => "底左",
        TextJustificationPoint.BottomCenter => "底中",
        TextJustificationPoint.BottomRight => "底右",
        TextJustificationPoint.MiddleLeft => "中左",
        TextJustificationPoint.MiddleCenter => "正中",
        TextJustificationPoint.MiddleRight => "中右",
        TextJustificationPoint.TopLeft => "顶左",
        TextJustificationPoint.TopCenter => "顶中",
        _ => "顶右",
    };
    /// <summary>
    /// Parses the text with the current culture, so the decimal separator follows the user's
    /// locale. Bad input throws ArgumentException, which Preview catches and shows through Report.
    /// </summary>
    private static double Number(Controls.TextBox input) => double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ? value : throw new ArgumentException("请输入有效数值：" + input.Text);

    private void Preview()
    {
        try
        {
            // Invalidates before anything else, so Apply stays disabled while preparing and after
            // any exception below. Keys are looked up in _ids, so each selected key must come from
            // the original entries.
            _state.Invalidate(); _preview = null; var ids = _state.SelectedKeys().Select((key) => _ids[key]).ToArray();
            if (ids.Length == 0) throw new ArgumentException("请勾选本次对象。");
            double tolerance = Number(_tolerance);
            // The tolerance is parsed for every kind, but the margin only for Mask. The combo box
            // Tag values carry the enum picked by the user.
            _preview = _kind switch
            {
                TextStructureKind.Convert => new TextConversionService().Prepare(_database, ids, new(
                    (TextConversionTarget)((Controls.ComboBoxItem)_target.SelectedItem).Tag, _loss.IsChecked == true,
                    _decoration.IsChecked == true, tolerance) { AllowNewStyles = _styles.IsChecked == true }),
                TextStructureKind.Mask => new TextMaskService().Prepare(_database, ids, new(Number(_margin), tolerance)),
                _ => new TextJustificationService().Prepare(_database, ids, new(
                    (TextJustificationPoint)((Controls.ComboBoxItem)_point.SelectedItem).Tag, tolerance) { AllowParagraphAlignmentFix = _paragraph.IsChecked == true }),
            };
            // Marks the state as previewed, passing whether the preview has any change to apply.
            _state.AcceptPreview(_preview.Changes.Count > 0);
            // Each change prints its key and fields, then its old and new values, followed by one
            // "未处理" line per rejection. For example, two changes and one rejection give two blocks
            // and one trailing line.
            _summary.Text = string.Join(Environment.NewLine, _preview.Changes.Select((change) => $"[{change.Key}] {change.Fields}\n原：{change.Before}\n新：{change.After}")) + Environment.NewLine + string.Join(Environment.NewLine, _preview.Rejected.Select((reason) => "未处理：" + reason));
            // With no changes there is nothing to commit, so the summary says no transaction will
            // run.
            if (_preview.Changes.Count == 0) _summary.Text += "\n没有实际变化，不提交事务。";
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Returns true only when a current preview was confirmed and executed. Both the Apply button
    /// and the Closing prompt rely on this result.
    /// </summary>
    private bool Apply()
    {
        // Refuses to run without a preview or once the state no longer allows applying, for
        // example after an option edit since the last preview.
        if (!_state.CanApply || _preview is null)
        {
            Windows.MessageBox.Show(this, "请先生成有效且有实际变化的预览。", Title);
            return false;
        }
        // The number of deleted sources and created results is shown in the confirmation box. That
        // box defaults to Cancel, so only an explicit OK proceeds.
        int removed = _preview.Changes.Count(change => change.Delete);
        int created = _preview.Changes.Count(change => change.Create);
        if (Windows.MessageBox.Show(this, $"确认应用预览？\n明确删除 {removed} 个来源、新增 {created} 个结果。\n原有未授权字段和对象次序保持。", Title, Windows.MessageBoxButton.OKCancel, Windows.MessageBoxImage.Question, Windows.MessageBoxResult.Cancel)
            != Windows.MessageBoxResult.OK) return false;
        try
        {
            // Runs with CancellationToken.None, so the operation cannot be cancelled once started.
            var result = TextStructureExecutor.Apply(_database, _preview, _kind, CancellationToken.None);
            Windows.MessageBox.Show(this, $"已更新 {result.Updated} 个、删除 {result.Deleted} 个、新增 {result.Created} 个。", Title);
            return true;
        }
        catch (Exception error) { _state.Invalidate(); Report(error); return false; }
    }

    /// <summary>
    /// Writes the full exception to debug output but shows the user only its message, as an
    /// informational box.
    /// </summary>
    private void Report(Exception exception)
    {
        System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Structure.UI] " + exception);
        Windows.MessageBox.Show(this, exception.Message, Title, Windows.MessageBoxButton.OK, Windows.MessageBoxImage.Information);
    }
}
