/*
 * A combo-box item whose default style is looked up by its own type and which carries an
 * IsHighlighted flag; any change to that flag re-renders the item, so its template can draw
 * highlighted entries differently.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Toolkit;

public class AutoCompleteTextBoxItem : ComboBoxItem
{
    static AutoCompleteTextBoxItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoCompleteTextBoxItem), new FrameworkPropertyMetadata(typeof(AutoCompleteTextBoxItem)));
    }

    public static readonly DependencyProperty IsHighlightedProperty =
        DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(AutoCompleteTextBoxItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool IsHighlighted
    {
        get => (bool)GetValue(IsHighlightedProperty);
        set => SetValue(IsHighlightedProperty, value);
    }

}
