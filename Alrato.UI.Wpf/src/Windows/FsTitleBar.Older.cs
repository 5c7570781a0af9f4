using System.Windows;

namespace Alrato.UI.Wpf.Windows;

/// <summary>
/// Title bar using the WPFUI title bar implementation.
/// </summary>
public class FsTitleBar : global::Wpf.Ui.Controls.TitleBar
{
    /// <summary>
    /// Applying the style by resource reference keeps the title bar in step when the theme
    /// dictionaries are swapped at runtime.
    /// </summary>
    public FsTitleBar()
    {
        // The WPFUI style key is typeof(TitleBar), so apply it by type reference.
        SetResourceReference(StyleProperty, typeof(global::Wpf.Ui.Controls.TitleBar));
    }
}
