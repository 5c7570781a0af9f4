/*
 * Code-behind that sets the catalog column width from the selected kind and the control's width.
 * It subscribes to the view model found in DataContext on load and whenever DataContext changes,
 * and unsubscribes on unload. The width is recomputed on every resize and on every SelectedKind
 * change, and a click handler opens a button's context menu.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceTypedEditorView : UserControl
{
    // Only true size class transitions change the catalog width.
    private int _catalogSizeClass = -1;
    private ResourceManagerViewModel? _editor;

    public ResourceTypedEditorView()
    {
        InitializeComponent();
        Loaded += (_, _) => { AttachEditor(); };
        Unloaded += (_, _) => { DetachEditor(); };
        DataContextChanged += (_, _) => { AttachEditor(); };
        SizeChanged += (_, _) => { SizeCatalog(); };
    }

    // The page attaches itself only after DataContext exists.
    private void AttachEditor()
    {
        // Detaching first stops a repeated attach, such as Loaded followed by DataContextChanged,
        // from subscribing twice or leaving the old model's handler attached.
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

    private void EditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ResourceManagerViewModel.SelectedKind))
            SizeCatalog();
    }

    private void SizeCatalog()
    {
        if (CatalogColumn is null)
            return;
        // Size class 0 applies to any kind other than panel, or when there is no editor; panel
        // gives 1 below 1100 px and 2 otherwise. For example, panel at 1200 px wide gives class 2
        // and a 430 px column.
        var desired = _editor?.SelectedKind != "panel" ? 0 : ActualWidth < 1100 ? 1 : 2;
        // Resizes within the same class return here, so any width set on the column since the last
        // class change is left untouched.
        if (desired == _catalogSizeClass)
            return;
        _catalogSizeClass = desired;
        CatalogColumn.Width = new GridLength(desired == 2 ? 430 : desired == 1 ? 350 : 220);
    }

    private void OpenActions(object sender, RoutedEventArgs args)
    {
        // Assumes the sender is a Button with a ContextMenu; the cast and the property access
        // throw otherwise.
        var button = (Button)sender;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }
}
