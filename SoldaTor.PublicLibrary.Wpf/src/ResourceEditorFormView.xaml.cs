/*
 * Code-behind for the editor form control. It exposes layout switches as dependency properties for
 * its XAML and derives a read-only two-column flag from UseColumns and the rendered width.
 */
using System.Windows;
using System.Windows.Controls;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>较窄工作区 1 列、较大空间 2 列。</summary>
public partial class ResourceEditorFormView : UserControl
{
    public static readonly DependencyProperty ShowListsProperty = DependencyProperty.Register(
        nameof(ShowLists), typeof(bool), typeof(ResourceEditorFormView),
        new PropertyMetadata(true));
    public static readonly DependencyProperty CompactLayoutProperty = DependencyProperty.Register(
        nameof(CompactLayout), typeof(bool), typeof(ResourceEditorFormView),
        new PropertyMetadata(false));
    public static readonly DependencyProperty UseColumnsProperty = DependencyProperty.Register(
        nameof(UseColumns), typeof(bool), typeof(ResourceEditorFormView),
        new PropertyMetadata(false, (owner, _) => ((ResourceEditorFormView)owner).UpdateColumnLayout()));
    /// <summary>
    /// Only this class holds the key, so only it can set IsTwoColumn; bindings can still read it.
    /// </summary>
    private static readonly DependencyPropertyKey IsTwoColumnPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsTwoColumn), typeof(bool), typeof(ResourceEditorFormView),
        new PropertyMetadata(false));
    public static readonly DependencyProperty IsTwoColumnProperty = IsTwoColumnPropertyKey.DependencyProperty;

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
    /// Needs both UseColumns and an actual width of at least 900; for example, a width of 899 with
    /// UseColumns true stays single-column.
    /// </summary>
    private void UpdateColumnLayout() =>
        SetValue(IsTwoColumnPropertyKey, UseColumns && ActualWidth >= 900);
}
