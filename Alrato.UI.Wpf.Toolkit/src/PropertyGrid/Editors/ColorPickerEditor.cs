/*
 * Edits a color property with a ColorPicker bound through SelectedColor, copying the item's
 * read-only flag and marking the property item invalid whenever the picker reports an input error.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary>
/// Editor for Color values that use the native ColorPicker control.
/// </summary>
public class ColorPickerEditor : TypeEditor<ColorPicker>
{
    protected override void SetValueDependencyProperty()
    {
        ValueProperty = ColorPicker.SelectedColorProperty;
    }

    protected override void SetControlProperties(PropertyItem propertyItem)
    {
        Editor.IsReadOnly = propertyItem.IsReadOnly;
        // A nullable Color property unwraps to Color, so an empty choice is allowed; a plain Color
        // property gets null here and requires a color.
        Editor.AllowEmpty = Nullable.GetUnderlyingType(propertyItem.PropertyType) != null;

        // One-way, so the picker's error state drives IsInvalid but IsInvalid never feeds back
        // into the picker.
        BindingOperations.SetBinding(propertyItem, PropertyItem.IsInvalidProperty,
            new Binding
            {
                Path = new PropertyPath(InputFeedback.HasErrorProperty),
                Source = Editor,
                Mode = BindingMode.OneWay
            });
    }
}
