using System.Windows;
using System.Windows.Controls;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;
using Alrato.CAD.Kit.ExternalReferences.Management.ViewModels;
using Alrato.UI.CAD.Theming;
using Alrato.UI.Wpf.Theming;

namespace Alrato.CAD.Kit.ExternalReferences.Management.Views;

/// <summary>What the user asked for when the manager window closed; Cancel is the default.</summary>
internal enum XrefWindowAction { Cancel, Apply, Preview, Refresh, Attach, LocateFile, NativeManager }

/// <summary>
/// Modal manager over one draft. Every button closes the window with its action; the caller runs
/// it and reopens the window on the same draft, so selection, operation and path survive.
/// </summary>
internal sealed class XrefManagerWindow : Window
{
    private static readonly (XrefManagementOperation Operation, string Label)[] Operations =
    [
        (XrefManagementOperation.RelativePath, "改为相对路径"),
        (XrefManagementOperation.AbsolutePath, "改为完整路径"),
        (XrefManagementOperation.NoPath, "改为无路径"),
        (XrefManagementOperation.Relocate, "重定位到文件"),
        (XrefManagementOperation.Reload, "重载"),
        (XrefManagementOperation.Unload, "卸载"),
        (XrefManagementOperation.Detach, "拆离"),
    ];

    private readonly XrefManagerDraft _draft;
    private readonly ListBox _entries = new() { SelectionMode = SelectionMode.Extended, MinHeight = 180, Margin = new Thickness(4) };
    private readonly TextBox _filter = new() { Margin = new Thickness(4) };
    private readonly ComboBox _operation = new() { Margin = new Thickness(4) };
    private readonly TextBox _replacement = new() { Margin = new Thickness(4) };
    private readonly TextBlock _reason = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly TextBox _preview = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
    private readonly Button _previewButton = new() { Content = "预览", Margin = new Thickness(4) };
    private readonly Button _applyButton = new() { Content = "确认执行", Margin = new Thickness(4) };
    private bool _updating;

    internal XrefWindowAction Action { get; private set; } = XrefWindowAction.Cancel;

    internal XrefManagerWindow(XrefManagerDraft draft)
    {
        _draft = draft ?? throw new ArgumentNullException(nameof(draft));
        Title = "外部参照管理";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, CadThemeBridge.ReadCurrentVariant());

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(Label("筛选"));
        root.Children.Add(_filter);
        root.Children.Add(_entries);
        root.Children.Add(Label("操作"));
        _operation.ItemsSource = Operations.Select(item => item.Label).ToArray();
        root.Children.Add(_operation);
        root.Children.Add(Label("重定位目标（完整 DWG 路径）"));
        root.Children.Add(_replacement);
        root.Children.Add(_reason);
        root.Children.Add(_preview);
        if (_draft.DiagnosticText.Length > 0)
            root.Children.Add(new TextBlock { Text = _draft.DiagnosticText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        if (_draft.Message.Length > 0)
            root.Children.Add(new TextBlock { Text = _draft.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Button("附着…", XrefWindowAction.Attach));
        buttons.Children.Add(Button("原生外参管理器", XrefWindowAction.NativeManager));
        buttons.Children.Add(Button("定位文件", XrefWindowAction.LocateFile));
        buttons.Children.Add(Button("刷新", XrefWindowAction.Refresh));
        _previewButton.Click += (_, _) => Close(XrefWindowAction.Preview);
        _applyButton.Click += (_, _) => Close(XrefWindowAction.Apply);
        buttons.Children.Add(_previewButton);
        buttons.Children.Add(_applyButton);
        buttons.Children.Add(Button("关闭", XrefWindowAction.Cancel));
        root.Children.Add(buttons);
        Content = root;

        _updating = true;
        _filter.Text = _draft.Filter;
        _operation.SelectedIndex = Array.FindIndex(Operations, item => item.Operation == _draft.Operation);
        _replacement.Text = _draft.ReplacementPath;
        _preview.Text = _draft.PreviewText;
        FillEntries();
        _updating = false;
        Refresh();

        _filter.TextChanged += (_, _) => { _draft.Filter = _filter.Text; FillEntries(); };
        _entries.SelectionChanged += (_, _) =>
        {
            if (_updating) return;
            _draft.Select(_entries.SelectedItems.Cast<ListBoxItem>().Select(item => (string)item.Tag));
            Refresh();
        };
        _operation.SelectionChanged += (_, _) =>
        {
            if (_updating || _operation.SelectedIndex < 0) return;
            _draft.SetOperation(Operations[_operation.SelectedIndex].Operation);
            Refresh();
        };
        _replacement.TextChanged += (_, _) => { if (!_updating) { _draft.SetReplacement(_replacement.Text.Trim()); Refresh(); } };
    }

    private void FillEntries()
    {
        var wasUpdating = _updating;
        _updating = true;
        _entries.Items.Clear();
        foreach (var entry in _draft.Report.Entries.Where(Matches))
        {
            var item = new ListBoxItem { Tag = entry.DefinitionKey, Content = Describe(entry) };
            _entries.Items.Add(item);
            if (_draft.SelectedKeys.Contains(entry.DefinitionKey, StringComparer.OrdinalIgnoreCase)) item.IsSelected = true;
        }
        _updating = wasUpdating;
    }

    private bool Matches(DependencyEntry entry) =>
        _draft.Filter.Length == 0 ||
        entry.Name.IndexOf(_draft.Filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
        entry.StoredPath.IndexOf(_draft.Filter, StringComparison.OrdinalIgnoreCase) >= 0;

    private static string Describe(DependencyEntry entry) =>
        $"{entry.Name}  [{(entry.Kind == DependencyKind.Dwg ? "DWG" : "图像")}{(entry.IsNested ? "，嵌套" : "")}]  {entry.StoredPath}  {entry.HostState}  {entry.File.Status}";

    private void Refresh()
    {
        var reason = _draft.DisabledReason;
        _reason.Text = reason;
        if (_draft.PreviewRevision != _draft.Revision) _preview.Text = "";
        _previewButton.IsEnabled = reason.Length == 0;
        _applyButton.IsEnabled = _draft.CanApply;
    }

    private Button Button(string text, XrefWindowAction action)
    {
        var button = new Button { Content = text, Margin = new Thickness(4) };
        button.Click += (_, _) => Close(action);
        return button;
    }

    private static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(4, 8, 4, 0) };

    private void Close(XrefWindowAction action)
    {
        Action = action;
        Close();
    }
}
