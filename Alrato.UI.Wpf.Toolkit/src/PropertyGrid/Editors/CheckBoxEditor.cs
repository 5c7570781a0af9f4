using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary>
/// Editor for bool value.
/// </summary>
public class CheckBoxEditor : TypeEditor<CheckBox>
{
    /// <summary>
    /// Sets properties on the editing control based on the <see cref="PropertyItem"/>.
    /// </summary>
    /// <param name="propertyItem">The <see cref="PropertyItem"/> to use as the data source.</param>
    protected override void SetControlProperties(PropertyItem propertyItem)
    {
        // A nullable bool needs the third state so that null can be shown and chosen. A plain bool
        // property stays two-state, so the user can never set it to null.
        Editor.IsThreeState = propertyItem.PropertyType == typeof(bool?);
    }

    /// <summary>
    /// Creates the instance of the actual editor control.
    /// </summary>
    protected override CheckBox CreateEditor()
    {
        return new PropertyGridEditorCheckBox();
    }

    /// <summary>
    /// Sets the dependency property used to extract the value.
    /// </summary>
    protected override void SetValueDependencyProperty()
    {
        // IsChecked is itself a bool?, so both bool and bool? properties bind to it directly.
        ValueProperty = ToggleButton.IsCheckedProperty;
    }
}
