using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary>
/// Editor for enum values with existing editor.
/// </summary>
public class EnumComboBoxEditor : ComboBoxEditor
{
    protected override IEnumerable? CreateItemsSource(PropertyItem propertyItem)
    {
        return GetValues(propertyItem.PropertyType);
    }

    /// <summary>
    /// Based on the type of the enum, it retrieves all values defined.
    /// This method will look for the BrowsableAttribute in the values and skip it if Browsable is false
    /// </summary>
    private static object[] GetValues(Type enumType)
    {
        // A nullable enum is unwrapped, and no null entry is added to the list.
        enumType = Nullable.GetUnderlyingType(enumType) ?? enumType;

        var values = new List<object>();
        if (enumType != null)
        {
            // IsLiteral keeps the constants and skips the enum's instance value field.
            foreach (var field in enumType.GetFields().Where(x => x.IsLiteral))
            {
                var val = field.GetValue(enumType);

                // Check browsable attribute
                var attrs = field.GetCustomAttributes(typeof(BrowsableAttribute), false);
                // Only a single Browsable(false) hides a value. Aliases sharing one value each
                // appear as separate entries.
                if (attrs.Length == 1 && !((BrowsableAttribute)attrs[0]).Browsable)
                    continue;

                values.Add(val);
            }
        }

        return values.ToArray();
    }
}
