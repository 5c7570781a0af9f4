/*
 * A user control that exposes one boolean dependency property, CompactLayout, so bindings, styles
 * or triggers can set it on the control.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceAssetView : UserControl
{
    /// <summary>
    /// The default is false, so the control stays non-compact until a value is set; the CLR
    /// property below only forwards to GetValue and SetValue.
    /// </summary>
    public static readonly DependencyProperty CompactLayoutProperty =
        DependencyProperty.Register(nameof(CompactLayout), typeof(bool), typeof(ResourceAssetView), new PropertyMetadata(false));

    public ResourceAssetView()
    {
        InitializeComponent();
    }

    public bool CompactLayout
    {
        get => (bool)GetValue(CompactLayoutProperty);
        set => SetValue(CompactLayoutProperty, value);
    }
}
