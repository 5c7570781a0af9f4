/*
 * Code-behind for the typed resource editor. It follows the view model in DataContext and resets
 * the catalog column width when the selected kind or the control width moves it into another size
 * class. Alongside it are a footer notice converter and value types for save-time comparisons and
 * workbook conflict choices. An observable conflict wrapper writes the chosen side back to the
 * import conflict and calls the editor's callback. Label helpers turn kinds, paths and JSON values
 * into display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceTypedEditorView : UserControl
{
    public static readonly DependencyProperty UsePanelChromeProperty = DependencyProperty.Register(
        nameof(UsePanelChrome), typeof(bool), typeof(ResourceTypedEditorView), new PropertyMetadata(false));

    public bool UsePanelChrome
    {
        get => (bool)GetValue(UsePanelChromeProperty);
        set => SetValue(UsePanelChromeProperty, value);
    }

    private ResourceManagerViewModel? _editor;
    /// <summary>
    /// The value -1 means no class has been applied yet, so the next SizeCatalog call always sets a
    /// width.
    /// </summary>
    private int _catalogSizeClass = -1;

    public ResourceTypedEditorView()
    {
        InitializeComponent();
        Loaded += (_, _) => AttachEditor();
        Unloaded += (_, _) => DetachEditor();
        DataContextChanged += (_, _) => AttachEditor();
        SizeChanged += (_, _) => SizeCatalog();
    }

    private void AttachEditor()
    {
        // Loaded and DataContextChanged both land here, so detaching first keeps at most one view
        // model subscribed.
        DetachEditor();
        _editor = DataContext as ResourceManagerViewModel;
        if (_editor is not null)
            _editor.PropertyChanged += EditorChanged;
        SizeCatalog();
    }

    private void DetachEditor()
    {
        if (_editor is not null)
            _editor.PropertyChanged -= EditorChanged;
        _editor = null;
    }

    private void EditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ResourceManagerViewModel.SelectedKind))
            SizeCatalog();
    }

    private void SizeCatalog()
    {
        // This skips calls made before the named column exists.
        if (CatalogColumn is null)
            return;
        // Size class 0 covers no editor or any non-panel kind, 1 a panel under 1100 wide, and 2 a
        // panel at 1100 or wider. For example, a panel at 900 wide gives class 1, which maps to
        // 350.
        var size = _editor?.SelectedKind == "panel" ? ActualWidth < 1100 ? 1 : 2 : 0;
        // The width is rewritten only on a class change, so a width set elsewhere is kept while
        // the class stays the same.
        if (size == _catalogSizeClass)
            return;
        _catalogSizeClass = size;
        CatalogColumn.Width = new GridLength(size == 2 ? 430 : size == 1 ? 350 : 220);
    }

    private void ResetCatalogWidth(object sender, RoutedEventArgs args)
    {
        // Clearing the cached class forces SizeCatalog to reapply the width for the current class.
        _catalogSizeClass = -1;
        SizeCatalog();
    }

    private void OpenActions(object sender, RoutedEventArgs args)
    {
        var button = (Button)sender;
        // The menu is placed against the clicked button before it opens. A button without a
        // ContextMenu throws here.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }
}

public sealed class PanelFooterNoticeConverter : System.Windows.Data.IMultiValueConverter
{
    private sealed class Notice
    {
        public Notice(string text, bool isError)
        {
            Text = text;
            IsError = isError;
        }

        public string Text { get; }
        public bool IsError { get; }
    }

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values 0 to 2 are error strings checked in order, and the first non-empty one returns as
        // an error notice. Values 3 and 4 are a flag and a message, and reading past a shorter
        // array throws.
        for (var index = 0; index < 3; index++)
            if (values[index] is string error && error.Length > 0)
                return new Notice(error, true);
        // Only a boxed true matches. False or null falls through to the message in value 4, or to
        // empty text.
        if (values[3] is true)
            return new Notice("当前资料不在搜索结果中，输入仍然保留。", false);
        return new Notice(values[4] as string ?? string.Empty, false);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Read-only value comparison stopped at a save boundary.</summary>
public sealed class ResourceEditorChange
{
    public ResourceEditorChange(string resourceLabel, string field, string before, string after)
    {
        ResourceLabel = resourceLabel;
        Field = field;
        Before = before;
        After = after;
    }

    public string ResourceLabel { get; }

    public string Field { get; }

    public string Before { get; }

    public string After { get; }
}

/// <summary>User choice for one incompatible workbook value.</summary>
public sealed class WorkbookConflictResolution
{
    public WorkbookConflictResolution(bool? takeIncoming, string label)
    {
        TakeIncoming = takeIncoming;
        Label = label;
    }

    /// <summary>
    /// Null means undecided, false keeps the local value and true takes the workbook value.
    /// </summary>
    public bool? TakeIncoming { get; }

    public string Label { get; }

    public override string ToString() => Label;
}

/// <summary>One explicit workbook conflict owned by the editor until import closes.</summary>
public sealed class WorkbookEditorConflict : ObservableObject
{
    private readonly WorkbookImportConflict _conflict;
    private readonly Action _changed;
    private WorkbookConflictResolution _resolution;

    public WorkbookEditorConflict(string resourceLabel, string field, WorkbookImportConflict conflict, Action changed)
    {
        ResourceLabel = resourceLabel;
        Field = field;
        _conflict = conflict;
        _changed = changed;
        // The resolution starts on the undecided choice, and the constructor leaves the wrapped
        // conflict's TakeIncoming untouched.
        _resolution = Choices[0];
    }

    public string ResourceLabel { get; }

    public string Field { get; }

    public string Baseline => ResourceFieldDiff.Display(_conflict.Field.Baseline);

    public string Current => ResourceFieldDiff.Display(_conflict.Field.Current);

    public string Incoming => ResourceFieldDiff.Display(_conflict.Field.Incoming);

    /// <summary>
    /// Each instance builds its own three choices, and SetProperty compares them by reference.
    /// </summary>
    public IReadOnlyList<WorkbookConflictResolution> Choices { get; } =
    [
        new(null, "请选择"),
        new(false, "保留本机"),
        new(true, "采用 Excel"),
    ];

    public WorkbookConflictResolution Resolution
    {
        get => _resolution;
        set
        {
            // SetProperty returns false when the same choice is set again, so the conflict and the
            // callback change only on a real change.
            if (!SetProperty(ref _resolution, value))
                return;
            // A null value clears the decision the same way the undecided choice does.
            _conflict.TakeIncoming = value?.TakeIncoming;
            _changed();
        }
    }
}

internal static class ResourceEditorLabels
{
    /// <summary>
    /// Any kind other than panel or node falls back to the third label.
    /// </summary>
    public static string Kind(string kind) =>
        kind == "panel" ? "板材" : kind == "node" ? "节点" : "收边";

    public static string Field(string kind, string path)
    {
        if (path.StartsWith("/representations/", StringComparison.Ordinal))
            return path.Substring("/representations/".Length).ToUpperInvariant() + " 资产";
        // A path with no matching definition is shown as the raw path.
        return ResourceFields.ForKind(kind).FirstOrDefault(field => field.Path == path)?.Label ?? path;
    }

    public static string Display(string path, System.Text.Json.JsonElement value)
    {
        if (!path.StartsWith("/representations/", StringComparison.Ordinal))
            return ResourceFieldDiff.Display(value);
        if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
            return "未提供";
        // The hostVersion property is optional and is used only when it is a string; otherwise a
        // fixed placeholder is shown.
        var version = value.TryGetProperty("hostVersion", out var item) && item.ValueKind == System.Text.Json.JsonValueKind.String
            ? item.GetString()!
            : "未注明版本";
        // GetProperty throws if fileName or sha256 is missing, and a hash shorter than 8
        // characters throws in Substring. Only the first 8 hash characters are shown.
        return value.GetProperty("fileName").GetString() + " · " + version + " · 内容 " +
            value.GetProperty("sha256").GetString()!.Substring(0, 8);
    }
}

public interface IResourceEditorDialogs
{
    ResourceLeaveChoice ConfirmLeave();
    bool ConfirmDiscardImport();
    bool ConfirmDelete(string description);
    string? ChooseAsset(string host);
    string? ChooseWorkbook(bool export, string suggestedName);
}

public enum ResourceLeaveChoice { Cancel, Discard, Save }

/// <summary>Panel preview chrome selection.</summary>
public enum PanelPreviewDisplayMode
{
    /// <summary>Show the panel image area when available.</summary>
    WhenAvailable,

    /// <summary>Always show the image area.</summary>
    AlwaysShow,

    /// <summary>Always collapse the image area.</summary>
    AlwaysHide,
}
