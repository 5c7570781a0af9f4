/*
 * Gives the property grid's check box its own default style key, so themes can style it apart from
 * ordinary check boxes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

public class PropertyGridEditorCheckBox : CheckBox
{
    static PropertyGridEditorCheckBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridEditorCheckBox), new FrameworkPropertyMetadata(typeof(PropertyGridEditorCheckBox)));
    }
}
