/*
 * Code-behind for a form view that exposes its layout switches as dependency properties for
 * bindings. IsTwoColumn is recomputed whenever UseColumns changes or the control resizes, and it
 * is true only when columns are requested and the actual width reaches 900.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceEditorFormView : UserControl
{
    public static readonly DependencyProperty ShowListsProperty =
        DependencyProperty.Register(nameof(ShowLists), typeof(bool),
            typeof(ResourceEditorFormView), new PropertyMetadata(true));
    public static readonly DependencyProperty CompactLayoutProperty =
        DependencyProperty.Register(nameof(CompactLayout), typeof(bool),
            typeof(ResourceEditorFormView), new PropertyMetadata(false));
    public static readonly DependencyProperty UseColumnsProperty =
        DependencyProperty.Register(nameof(UseColumns), typeof(bool),
            typeof(ResourceEditorFormView), new PropertyMetadata(false,
                (owner, _) => ((ResourceEditorFormView)owner).UpdateColumnLayout()));
    /// <summary>
    /// Registered read-only, so only this control can set the value through its key; bindings can
    /// read it but cannot write it.
    /// </summary>
    private static readonly DependencyPropertyKey IsTwoColumnPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsTwoColumn), typeof(bool),
            typeof(ResourceEditorFormView), new PropertyMetadata(false));
    public static readonly DependencyProperty IsTwoColumnProperty =
        IsTwoColumnPropertyKey.DependencyProperty;

    public ResourceEditorFormView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateColumnLayout();
    }

    public bool ShowLists { get => (bool)GetValue(ShowListsProperty); set => SetValue(ShowListsProperty, value); }
    public bool CompactLayout { get => (bool)GetValue(CompactLayoutProperty); set => SetValue(CompactLayoutProperty, value); }
    public bool UseColumns { get => (bool)GetValue(UseColumnsProperty); set => SetValue(UseColumnsProperty, value); }
    public bool IsTwoColumn => (bool)GetValue(IsTwoColumnProperty);

    /// <summary>
    /// For example, with UseColumns true, a width of 1000 gives true and a width of 899 gives
    /// false; with UseColumns false it stays false at any width.
    /// </summary>
    private void UpdateColumnLayout() =>
        SetValue(IsTwoColumnPropertyKey, UseColumns && ActualWidth >= 900);
}
