using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Alrato.CAD.Kit.Selection.Query.Models;
using Alrato.CAD.Kit.Selection.Query.ViewModels;
using Alrato.UI.CAD.Theming;
using Alrato.UI.Wpf.Theming;

namespace Alrato.CAD.Kit.Selection.Query.Views;

/// <summary>
/// Modal quick-select form over the view model: similar mode offers the fields to match, filter
/// mode the simple per-field values. Every button closes the form with its action and the
/// interaction loop reopens it on the same view model.
/// </summary>
internal sealed class SelectionQueryWindow : Window
{
    private readonly SelectionQueryViewModel _model;

    internal SelectionWindowAction Action { get; private set; } = SelectionWindowAction.Cancel;

    /// <summary>The field whose values a PickProperty action adds.</summary>
    internal SelectionField? RequestedField { get; private set; }

    internal SelectionQueryWindow(SelectionQueryViewModel model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        DataContext = model;
        Title = model.SimilarMode ? "选择相似对象" : "快速过滤选择";
        Width = model.WindowWidth > 0 ? model.WindowWidth : 720;
        Height = model.WindowHeight > 0 ? model.WindowHeight : 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, CadThemeBridge.ReadCurrentVariant());
        Closing += (_, _) => { model.WindowWidth = ActualWidth; model.WindowHeight = ActualHeight; };

        var body = new StackPanel { Margin = new Thickness(12) };
        if (model.SimilarMode)
        {
            body.Children.Add(Label("匹配属性"));
            var options = new WrapPanel();
            foreach (var option in model.MatchOptions)
            {
                var box = new CheckBox { Content = option.Label, Margin = new Thickness(0, 2, 12, 2) };
                box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(option.Selected)) { Source = option });
                options.Children.Add(box);
            }
            body.Children.Add(options);
        }
        else
        {
            body.Children.Add(Label("条件（同一属性的多个值为“或”）"));
            foreach (var field in model.SimpleFields) body.Children.Add(FieldEditor(field));
            var junction = new ComboBox { ItemsSource = new[] { "全部属性满足（AND）", "任一属性满足（OR）" }, Margin = new Thickness(0, 4, 0, 4) };
            junction.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new Binding(nameof(model.SimpleJunctionIndex)));
            body.Children.Add(junction);
            var exclude = new CheckBox { Content = "反选（排除满足条件的对象）" };
            exclude.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(model.Exclude)));
            body.Children.Add(exclude);
        }
        body.Children.Add(Label("候选范围"));
        var scope = new ComboBox { DisplayMemberPath = nameof(SelectionScopeChoice.Label) };
        scope.ItemsSource = model.ScopeChoices;
        scope.SelectedIndex = model.ScopeIndex;
        scope.SelectionChanged += (_, _) => { if (scope.SelectedItem is SelectionScopeChoice choice) model.ScopeIndex = choice.Value; };
        body.Children.Add(scope);
        body.Children.Add(Bound(nameof(model.ScopeDescription)));
        body.Children.Add(Label("颜色比较"));
        var color = new ComboBox { ItemsSource = new[] { "按对象自身颜色", "随层颜色解析为图层颜色" } };
        color.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new Binding(nameof(model.ColorModeIndex)));
        body.Children.Add(color);
        body.Children.Add(Label("数值容差"));
        var tolerance = new TextBox();
        tolerance.SetBinding(TextBox.TextProperty, new Binding(nameof(model.ToleranceText)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        body.Children.Add(tolerance);
        body.Children.Add(Bound(nameof(model.ResultCounts)));
        body.Children.Add(Bound(nameof(model.Message)));
        var rows = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Height = 180, Margin = new Thickness(0, 6, 0, 6) };
        foreach (var (header, path) in new[] { ("对象", nameof(SelectionResultRow.Key)), ("空间", nameof(SelectionResultRow.SpaceName)), ("结果", nameof(SelectionResultRow.Status)), ("类型", nameof(SelectionResultRow.TypeName)), ("图层", nameof(SelectionResultRow.LayerName)), ("颜色", nameof(SelectionResultRow.ColorName)), ("说明", nameof(SelectionResultRow.Detail)) })
            rows.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        rows.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(model.VisibleRows)));
        body.Children.Add(rows);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Button(model.SimilarMode ? "重选参考" : "从对象提取", SelectionWindowAction.PickReferences));
        buttons.Children.Add(Button("选择候选范围", SelectionWindowAction.PickCandidates));
        buttons.Children.Add(Button("查询", SelectionWindowAction.Query));
        var replace = Button(model.ReplaceLabel, SelectionWindowAction.Replace);
        var append = Button(model.AppendLabel, SelectionWindowAction.Append);
        replace.IsEnabled = append.IsEnabled = model.CanApply;
        buttons.Children.Add(replace);
        buttons.Children.Add(append);
        buttons.Children.Add(Button("取消", SelectionWindowAction.Cancel));
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    private FrameworkElement FieldEditor(SelectionSimpleFieldEditor field)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        var header = new DockPanel();
        var enabled = new CheckBox { Content = field.Label, IsChecked = field.Enabled, VerticalAlignment = VerticalAlignment.Center };
        enabled.Checked += (_, _) => field.Enabled = true;
        enabled.Unchecked += (_, _) => field.Enabled = false;
        var pick = new Button { Content = "拾取…", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
        pick.Click += (_, _) => { RequestedField = field.Field; Close(SelectionWindowAction.PickProperty); };
        DockPanel.SetDock(pick, Dock.Right);
        header.Children.Add(pick);
        header.Children.Add(enabled);
        panel.Children.Add(header);
        var values = new TextBox { ToolTip = field.Hint, Text = string.Join("; ", field.Values.Select(value => value.Text)) };
        values.LostFocus += (_, _) =>
        {
            // One value per ';'; a value with * or ? is matched as a wildcard.
            field.Values.Clear();
            try
            {
                foreach (var token in values.Text.Split(';').Select(item => item.Trim()).Where(item => item.Length > 0))
                    field.Add(token, token.IndexOfAny(['*', '?']) >= 0);
            }
            catch (ArgumentException exception) { _model.Error(exception.Message); }
        };
        panel.Children.Add(values);
        return panel;
    }

    private TextBlock Bound(string path)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 8, 0, 2) };

    private Button Button(string text, SelectionWindowAction action)
    {
        var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => Close(action);
        return button;
    }

    private void Close(SelectionWindowAction action)
    {
        // Typed values are committed before the form closes.
        if (System.Windows.Input.Keyboard.FocusedElement is UIElement focused) focused.RaiseEvent(new RoutedEventArgs(LostFocusEvent));
        Action = action;
        Close();
    }
}
