using System.Windows;
using Wpf.Ui.Controls;

namespace Alrato.UI.Wpf.Windows;

/// <summary>
/// FsLib title bar that uses the default Wpf.Ui TitleBar style.
/// </summary>
public class FsTitleBar : TitleBar
{
    public FsTitleBar()
    {
        // Uses the style keyed by TitleBar instead of one keyed by this subclass, and follows
        // theme swaps.
        SetResourceReference(StyleProperty, typeof(TitleBar));
    }
}
