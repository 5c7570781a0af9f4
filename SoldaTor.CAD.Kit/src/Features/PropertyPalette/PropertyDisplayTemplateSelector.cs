/*
 * Chooses the WPF display template for a palette row from its EntityPropertyItem, checked in a
 * fixed order: Bool UI, hatch-pattern dropdown, PanelMergeInfo value type, Color UI, otherwise the
 * default template.
 */
using System.Windows;
using System.Windows.Controls;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette;

public class PropertyDisplayTemplateSelector : DataTemplateSelector
{
    public DataTemplate BoolTemplate { get; set; }
    public DataTemplate DefaultTemplate { get; set; }
    public DataTemplate HatchTemplate { get; set; }
    public DataTemplate PanelMergeDataTemplate { get; set; }
    public DataTemplate ColorDataTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Items that are not property rows get no template (null); a template property left unset
        // also yields null.
        if (item is not EntityPropertyItem property)
        {
            return null;
        }

        if (property.PropertyUIType == PropertyUIType.Bool)
        {
            return BoolTemplate;
        }

        if (property.PropertyUIType == PropertyUIType.HatchPatternsDropdown)
        {
            return HatchTemplate;
        }

        // This test looks at the value type, not the UI type, and runs before the Color test; a
        // PanelMergeInfo item whose UI type is Color therefore gets PanelMergeDataTemplate.
        if (property.PropertyValueType == PropertyValueType.PanelMergeInfo)
        {
            return PanelMergeDataTemplate;
        }

        if (property.PropertyUIType == PropertyUIType.Color)
        {
            return ColorDataTemplate;
        }

        return DefaultTemplate;
    }
}
