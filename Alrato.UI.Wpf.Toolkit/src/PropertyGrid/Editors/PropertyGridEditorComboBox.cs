/*
 * Gives the property grid's combo box its own default style key, so themes can style it apart from
 * ordinary combo boxes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

public class PropertyGridEditorComboBox : ComboBox
{
    static PropertyGridEditorComboBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridEditorComboBox), new FrameworkPropertyMetadata(typeof(PropertyGridEditorComboBox)));
    }
}
