using System.Windows;
using Alrato.UI.Wpf.HandyControl.Controls;

namespace SoldaTor.UI.Wpf.HandyControl.Controls;

/// <summary>
///     HandyControl-themed read-only property grid. Uses the Lt.TextBox style key
///     for its text editor.
/// </summary>
public sealed class LtReadOnlyPropertyGrid : FsReadOnlyPropertyGrid
{
    static LtReadOnlyPropertyGrid()
    {
        // Without this, the control would take the base class's default style instead of one keyed
        // to this type.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(LtReadOnlyPropertyGrid),
            new FrameworkPropertyMetadata(typeof(LtReadOnlyPropertyGrid)));
    }

    /// <summary>
    /// The theme must define a style under this exact key.
    /// </summary>
    protected override string TextEditorStyleKey => "Lt.TextBox";
}
