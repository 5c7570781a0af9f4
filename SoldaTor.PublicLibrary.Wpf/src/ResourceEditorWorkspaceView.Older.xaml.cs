/*
 * Switches the workspace's content template to fit the kind of draft being edited and the
 * available width, and supplies a converter that sizes previews from their width. The view
 * subscribes to its ResourceManagerViewModel data context while loaded. It picks the template
 * again when a draft flag changes, when the view resizes, and when the preview flag or data
 * context changes.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceEditorWorkspaceView : UserControl
{
    public static readonly DependencyProperty HasPreviewProperty =
        DependencyProperty.Register(nameof(HasPreview), typeof(bool),
            typeof(ResourceEditorWorkspaceView), new PropertyMetadata(false,
                (owner, _) => ((ResourceEditorWorkspaceView)owner).UpdateTemplate()));
    private ResourceManagerViewModel? _editor;

    public ResourceEditorWorkspaceView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateTemplate();
        DataContextChanged += (_, _) => { AttachEditor(); UpdateTemplate(); };
        Loaded += (_, _) => { AttachEditor(); UpdateTemplate(); };
        Unloaded += (_, _) => DetachEditor();
    }

    public bool HasPreview { get => (bool)GetValue(HasPreviewProperty); set => SetValue(HasPreviewProperty, value); }

    private void AttachEditor()
    {
        // Detaching first stops Loaded and DataContextChanged, which can both fire, from
        // subscribing twice.
        DetachEditor();
        _editor = DataContext as ResourceManagerViewModel;
        if (_editor is not null)
            _editor.PropertyChanged += EditorChanged;
    }

    private void DetachEditor()
    {
        // Unloaded detaches so the view model stops calling into a view that is off screen.
        if (_editor is not null) _editor.PropertyChanged -= EditorChanged;
        _editor = null;
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(ResourceManagerViewModel.IsPanelDraft)
            or nameof(ResourceManagerViewModel.IsNodeDraft)
            or nameof(ResourceManagerViewModel.IsEdgeDraft)) UpdateTemplate();
    }

    private void UpdateTemplate()
    {
        // Skips calls made before the named content host exists.
        if (WorkspaceContent is null) return;
        var editor = DataContext as ResourceManagerViewModel;
        var kind = editor?.IsNodeDraft == true ? "Node" : editor?.IsEdgeDraft == true ? "Edge" : "Panel";
        // Node and edge drafts go compact only when a preview is shown, while panels go compact on
        // width alone; for example, a 600-pixel node draft without a preview gets NodeWorkspace.
        var compact = ActualWidth < 640 && (HasPreview || kind == "Panel");
        var template = (DataTemplate)Resources[kind + (compact ? "CompactWorkspace" : "Workspace")];
        if (!ReferenceEquals(WorkspaceContent.ContentTemplate, template))
            WorkspaceContent.ContentTemplate = template;
    }
}

public sealed class PreviewAssetHeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double width ? Math.Max(0, width / 4) : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
