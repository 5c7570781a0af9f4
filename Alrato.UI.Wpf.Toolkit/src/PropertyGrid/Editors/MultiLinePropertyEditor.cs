/*
 * Edits a string property in a multi-line text editor bound through its Text property, copying the
 * item's read-only flag and marking the property item invalid while the editor reports an input
 * error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

public sealed class MultiLinePropertyEditor : TypeEditor<MultiLineTextEditor>
{
    protected override void SetValueDependencyProperty()
    {
        ValueProperty = MultiLineTextEditor.TextProperty;
    }

    protected override void SetControlProperties(PropertyItem propertyItem)
    {
        // A property of any other type throws during editor setup.
        if (propertyItem.PropertyType != typeof(string))
        {
            throw new ArgumentException("多行文本编辑器仅支持字符串属性。");
        }
        Editor.IsReadOnly = propertyItem.IsReadOnly;
        BindingOperations.SetBinding(propertyItem, PropertyItem.IsInvalidProperty,
            new Binding
            {
                Path = new PropertyPath(InputFeedback.HasErrorProperty),
                Source = Editor,
                Mode = BindingMode.OneWay
            });
    }
}
