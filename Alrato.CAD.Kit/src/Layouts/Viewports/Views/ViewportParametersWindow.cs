using System.Windows;
using System.Windows.Controls;
using Alrato.CAD.Kit.Layouts.Viewports.ViewModels;
using Alrato.UI.CAD.Theming;
using Alrato.UI.Wpf.Theming;

namespace Alrato.CAD.Kit.Layouts.Viewports.Views;

/// <summary>
/// Modal form over the viewport draft. Each button writes the fields back to the draft and closes
/// with its action; the interaction loop runs it and reopens the form.
/// </summary>
internal sealed class ViewportParametersWindow : Window
{
    private readonly ViewportParameters _model;
    private readonly Grid _fields = new();
    private readonly List<Action> _commit = [];

    internal ViewportWindowAction Action { get; private set; } = ViewportWindowAction.Cancel;

    internal ViewportParametersWindow(ViewportParameters model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        Title = model.Create ? "生成布局视口" : "对齐布局视口";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, CadThemeBridge.ReadCurrentVariant());

        _fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        _fields.ColumnDefinitions.Add(new ColumnDefinition());
        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(Note(model.ContextText));
        root.Children.Add(_fields);

        var layouts = new ComboBox { ItemsSource = model.Layouts.Select(layout => layout.Name).ToArray(), SelectedItem = model.LayoutName };
        Row(model.Create ? "参考/目标布局" : "视口所在布局", layouts, () => { if (layouts.SelectedItem is string name) model.LayoutName = name; });
        if (model.Create)
        {
            var newLayout = new CheckBox { Content = "新建布局", IsChecked = model.NewLayout };
            Row("", newLayout, () => model.NewLayout = newLayout.IsChecked == true);
            Text("新布局名称", model.NewLayoutName, value => model.NewLayoutName = value);
            Text("输出图层", model.LayerName, value => model.LayerName = value);
            var createLayer = new CheckBox { Content = "新建该图层", IsChecked = model.CreateLayer };
            Row("", createLayer, () => model.CreateLayer = createLayer.IsChecked == true);
            var locked = new CheckBox { Content = "锁定新视口", IsChecked = model.Locked };
            Row("", locked, () => model.Locked = locked.IsChecked == true);
            Text("视图方向角（度）", model.Direction, value => model.Direction = value);
            Text("纸面左下 X", model.Left, value => model.Left = value);
            Text("纸面左下 Y", model.Bottom, value => model.Bottom = value);
            Text("视口间距", model.Gap, value => model.Gap = value);
            var paperUnit = Units(ViewportParameters.PaperUnits, model.PaperUnitIndex);
            Row("新布局纸面单位", paperUnit, () => model.PaperUnitIndex = Math.Max(0, paperUnit.SelectedIndex));
        }
        else
        {
            var mode = new ComboBox { ItemsSource = new[] { "平移（一对点）", "对齐（两对点）", "指定比例" }, SelectedIndex = model.AlignMode };
            Row("对齐方式", mode, () => model.AlignMode = Math.Max(0, mode.SelectedIndex));
        }
        var modelUnit = Units(ViewportParameters.ModelUnits, model.ModelUnitIndex);
        Row("模型单位", modelUnit, () => model.ModelUnitIndex = Math.Max(0, modelUnit.SelectedIndex));
        Text("比例分子（纸）", model.Numerator, value => model.Numerator = value);
        Text("比例分母（模）", model.Denominator, value => model.Denominator = value);

        if (model.PreviewText.Length > 0) root.Children.Add(Note(model.PreviewText));
        if (model.ErrorText.Length > 0) root.Children.Add(Note(model.ErrorText));

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        if (model.Create)
        {
            buttons.Children.Add(Button("框选范围", ViewportWindowAction.PickRectangle));
            buttons.Children.Add(Button("选择边界", ViewportWindowAction.PickBoundaries));
            buttons.Children.Add(Button("撤销上一范围", ViewportWindowAction.RemoveLast));
            buttons.Children.Add(Button("拾取方向", ViewportWindowAction.PickDirection));
            buttons.Children.Add(Button("拾取纸面落点", ViewportWindowAction.PickPlacement));
        }
        else buttons.Children.Add(Button("拾取对齐点", ViewportWindowAction.PickAlignment));
        buttons.Children.Add(Button("预检", ViewportWindowAction.Preview));
        var apply = Button("应用", ViewportWindowAction.Apply);
        apply.IsEnabled = model.CanApply;
        buttons.Children.Add(apply);
        buttons.Children.Add(Button("取消", ViewportWindowAction.Cancel));
        root.Children.Add(buttons);
        Content = root;
    }

    private void Row(string label, FrameworkElement editor, Action commit)
    {
        var row = _fields.RowDefinitions.Count;
        _fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
        editor.Margin = new Thickness(0, 4, 0, 4);
        Grid.SetRow(text, row);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        _fields.Children.Add(text);
        _fields.Children.Add(editor);
        _commit.Add(commit);
    }

    private void Text(string label, string value, Action<string> commit)
    {
        var box = new TextBox { Text = value };
        Row(label, box, () => commit(box.Text));
    }

    private static ComboBox Units((string Label, double Millimeters)[] units, int index) =>
        new() { ItemsSource = units.Select(unit => unit.Label).ToArray(), SelectedIndex = index };

    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };

    private Button Button(string text, ViewportWindowAction action)
    {
        var button = new Button { Content = text, Margin = new Thickness(4) };
        button.Click += (_, _) =>
        {
            // Cancel leaves the draft as it was; every other action keeps what was typed.
            if (action != ViewportWindowAction.Cancel)
                foreach (var commit in _commit) commit();
            Action = action;
            Close();
        };
        return button;
    }
}
