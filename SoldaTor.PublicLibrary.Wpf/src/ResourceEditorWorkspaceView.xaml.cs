/*
 * Defines a problem entry that pairs a message with an optional record and builds a display label
 * for it, and a view that picks which workspace DataTemplate from its resources to show.
 * UpdateTemplate chooses the key from the DataContext editor's draft kind, UsePropertyEditor,
 * HasPreview and ActualWidth. It runs on size, DataContext, load, dependency-property and
 * draft-flag changes. In the wide property layout, a grid's canvas, splitter and preview columns
 * are sized from IsSplitPreviewVisible and the preview width. Splitter drags or arrow keys write
 * the new width back to PreferredPreviewWidth, and a reset clears it and raises the bubbling
 * LayoutResetRequested event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceEditorProblem
{
    public ResourceEditorProblem(string message, ResourceRecord? record = null)
    {
        Message = message;
        Record = record;
    }

    public string Message { get; }

    public ResourceRecord? Record { get; }

    public bool CanLocate => Record != null;

    /// <summary>
    /// Without a record this is fixed text. With one it is the kind label, then code and name, or
    /// only the name when the code is blank: code R1 and name Main give the kind label, then R1 ·
    /// Main.
    /// </summary>
    public string ResourceLabel => Record == null
        ? "来源结构"
        : $"{ResourceEditorLabels.Kind(Record.Key.Kind)} · {(string.IsNullOrWhiteSpace(Record.Resource.Code) ? Record.Resource.Name : $"{Record.Resource.Code} · {Record.Resource.Name}")}";
}

public partial class ResourceEditorWorkspaceView : UserControl
{
    /// <summary>
    /// The wide property layout needs MinimumPropertyWidth + splitter + preview width, which by
    /// default is 290 + 14 + 410 = 714.
    /// </summary>
    private const double PropertySplitterWidth = 14;
    private const double DefaultPreviewWidth = 410;
    private const double MinimumPropertyWidth = 290;
    internal const double MinimumPreviewWidth = 340;

    /// <summary>
    /// Bubbles, so any ancestor can handle a layout reset.
    /// </summary>
    public static readonly RoutedEvent LayoutResetRequestedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(LayoutResetRequested), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(ResourceEditorWorkspaceView));
    /// <summary>
    /// HasPreview, ShowSplitPreview, PreferredPreviewWidth and UsePropertyEditor each re-run
    /// UpdateTemplate when changed; IsCompactDrawingSelected does not.
    /// </summary>
    public static readonly DependencyProperty HasPreviewProperty =
        DependencyProperty.Register(
            nameof(HasPreview), typeof(bool), typeof(ResourceEditorWorkspaceView),
            new PropertyMetadata(false, (owner, _) =>
                ((ResourceEditorWorkspaceView)owner).UpdateTemplate()));
    public static readonly DependencyProperty ShowSplitPreviewProperty =
        DependencyProperty.Register(
            nameof(ShowSplitPreview), typeof(bool),
            typeof(ResourceEditorWorkspaceView), new PropertyMetadata(
                true, (owner, _) =>
                    ((ResourceEditorWorkspaceView)owner).UpdateTemplate()));
    public static readonly DependencyProperty PreferredPreviewWidthProperty =
        DependencyProperty.Register(
            nameof(PreferredPreviewWidth), typeof(double?),
            typeof(ResourceEditorWorkspaceView), new PropertyMetadata(
                null, (owner, _) =>
                    ((ResourceEditorWorkspaceView)owner).UpdateTemplate()));
    public static readonly DependencyProperty IsCompactDrawingSelectedProperty =
        DependencyProperty.Register(
            nameof(IsCompactDrawingSelected), typeof(bool),
            typeof(ResourceEditorWorkspaceView), new PropertyMetadata(false));
    /// <summary>
    /// The key stays private, so only this class can set the visibility.
    /// </summary>
    private static readonly DependencyPropertyKey
        IsSplitPreviewVisiblePropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(IsSplitPreviewVisible), typeof(bool),
                typeof(ResourceEditorWorkspaceView),
                new PropertyMetadata(false));
    public static readonly DependencyProperty IsSplitPreviewVisibleProperty =
        IsSplitPreviewVisiblePropertyKey.DependencyProperty;
    public static readonly DependencyProperty UsePropertyEditorProperty =
        DependencyProperty.Register(
            nameof(UsePropertyEditor), typeof(bool),
            typeof(ResourceEditorWorkspaceView),
            new PropertyMetadata(false, (owner, _) =>
                ((ResourceEditorWorkspaceView)owner).UpdateTemplate()));

    private ResourceManagerViewModel? _editor;
    /// <summary>
    /// The grid of the current property template, captured from its SizeChanged and reset to null
    /// whenever the template changes.
    /// </summary>
    private Grid? _propertyWorkspace;

    private double PreviewWidth =>
        PreferredPreviewWidth ?? DefaultPreviewWidth;

    public event RoutedEventHandler LayoutResetRequested
    {
        add => AddHandler(LayoutResetRequestedEvent, value);
        remove => RemoveHandler(LayoutResetRequestedEvent, value);
    }

    /// <summary>
    /// The editor is attached on DataContext change and on Loaded and detached on Unloaded, so a
    /// control that is loaded again resubscribes.
    /// </summary>
    public ResourceEditorWorkspaceView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateTemplate();
        DataContextChanged += (_, _) =>
        {
            AttachEditor();
            UpdateTemplate();
        };
        Loaded += (_, _) =>
        {
            AttachEditor();
            UpdateTemplate();
        };
        Unloaded += (_, _) => DetachEditor();
    }

    public bool HasPreview
    {
        get => (bool)GetValue(HasPreviewProperty);
        set => SetValue(HasPreviewProperty, value);
    }

    public bool ShowSplitPreview
    {
        get => (bool)GetValue(ShowSplitPreviewProperty);
        set => SetValue(ShowSplitPreviewProperty, value);
    }

    public double? PreferredPreviewWidth
    {
        get => (double?)GetValue(PreferredPreviewWidthProperty);
        set => SetValue(PreferredPreviewWidthProperty, value);
    }

    public bool IsCompactDrawingSelected
    {
        get => (bool)GetValue(IsCompactDrawingSelectedProperty);
        set => SetValue(IsCompactDrawingSelectedProperty, value);
    }

    public bool IsSplitPreviewVisible =>
        (bool)GetValue(IsSplitPreviewVisibleProperty);

    public bool UsePropertyEditor
    {
        get => (bool)GetValue(UsePropertyEditorProperty);
        set => SetValue(UsePropertyEditorProperty, value);
    }

    private void AttachEditor()
    {
        // Detaching first keeps repeated calls from subscribing twice.
        DetachEditor();
        _editor = DataContext as ResourceManagerViewModel;
        if (_editor != null) _editor.PropertyChanged += EditorChanged;
    }

    private void DetachEditor()
    {
        if (_editor != null) _editor.PropertyChanged -= EditorChanged;
        _editor = null;
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the draft-kind flags affect which template is chosen.
        if (args.PropertyName is nameof(ResourceManagerViewModel.IsPanelDraft)
            or nameof(ResourceManagerViewModel.IsNodeDraft)
            or nameof(ResourceManagerViewModel.IsEdgeDraft))
        {
            UpdateTemplate();
        }
    }

    private void UpdateTemplate()
    {
        // Property callbacks can fire before the named content element exists; in that case
        // nothing happens.
        if (WorkspaceContent == null) return;
        var vm = DataContext as ResourceManagerViewModel;
        // A node draft wins over an edge draft; otherwise, including when there is no editor, the
        // kind is Panel.
        var kind = vm?.IsNodeDraft == true
            ? "Node"
            : vm?.IsEdgeDraft == true ? "Edge" : "Panel";
        double propertyMinimums = MinimumPropertyWidth +
            PropertySplitterWidth + PreviewWidth;
        // With the property editor: a panel always uses PanelPropertyWorkspace, and a node at
        // width 700 (< 714) gets PropertyCompactWorkspace. Without it: an edge at 600 with a
        // preview gets EdgeCompactWorkspace, a node at 600 without a preview gets NodeWorkspace,
        // and a panel below 640 is always compact.
        var key = UsePropertyEditor
            ? kind == "Panel" ? "PanelPropertyWorkspace"
            : ActualWidth < propertyMinimums
                ? "PropertyCompactWorkspace" : "PropertyWorkspace"
            : kind + (ActualWidth < 640 && (HasPreview || kind == "Panel")
                ? "CompactWorkspace" : "Workspace");
        SetValue(IsSplitPreviewVisiblePropertyKey, key ==
            "PropertyWorkspace" && HasPreview && ShowSplitPreview);
        var template = (DataTemplate)Resources[key];
        // A new template creates a new grid, whose SizeChanged captures it again. With the same
        // template no such event comes, so the columns are updated directly.
        if (!ReferenceEquals(WorkspaceContent.ContentTemplate, template))
        {
            _propertyWorkspace = null;
            WorkspaceContent.ContentTemplate = template;
        }
        else if (key == "PropertyWorkspace") UpdatePropertyColumns();
    }

    private void PropertyWorkspaceSizeChanged(
        object sender, SizeChangedEventArgs args)
    {
        _propertyWorkspace = (Grid)sender;
        UpdatePropertyColumns();
    }

    /// <summary>
    /// When hidden, the splitter and preview collapse to 0 and the minimums drop to 0 so the canvas
    /// takes the space. When shown, the widths are splitter 14, canvas minimum 290, preview minimum
    /// 340, and preview width PreviewWidth.
    /// </summary>
    private void UpdatePropertyColumns()
    {
        if (_propertyWorkspace == null) return;
        var columns = _propertyWorkspace.ColumnDefinitions;
        var canvas = columns[0];
        var splitter = columns[1];
        var preview = columns[2];
        bool visible = IsSplitPreviewVisible;
        splitter.Width = new GridLength(visible ? PropertySplitterWidth : 0);
        canvas.MinWidth = visible ? MinimumPropertyWidth : 0;
        preview.MinWidth = visible ? MinimumPreviewWidth : 0;
        preview.Width = new GridLength(visible ? PreviewWidth : 0);
    }

    private void PropertySplitterChanged(object sender, RoutedEventArgs args)
    {
        // Cancelled drags and keys other than Left and Right do not store a width.
        if (!IsSplitPreviewVisible ||
            (args is DragCompletedEventArgs completed && completed.Canceled))
        {
            return;
        }
        if (args is KeyEventArgs key &&
            key.Key is not Key.Left and not Key.Right) return;
        // Stores the preview column's width only when it differs: a drag to 480 stores 480, and
        // the resulting UpdateTemplate sets the column to that same 480.
        if (sender is GridSplitter splitter &&
            splitter.Parent is Grid workspace &&
            workspace.ColumnDefinitions[2].Width.Value is { } width &&
            width != PreviewWidth)
        {
            // SetCurrentValue keeps any binding on the property in place, which SetValue would
            // replace.
            SetCurrentValue(PreferredPreviewWidthProperty, width);
        }
    }

    private void ResetPropertyLayout(object sender, RoutedEventArgs args)
    {
        // Null makes PreviewWidth fall back to 410 before ancestors are told of the reset.
        SetCurrentValue(PreferredPreviewWidthProperty, null);
        RaiseEvent(new RoutedEventArgs(LayoutResetRequestedEvent, this));
    }

    private void ShowCompactDrawing(object sender, RoutedEventArgs args) =>
        IsCompactDrawingSelected = true;
}
