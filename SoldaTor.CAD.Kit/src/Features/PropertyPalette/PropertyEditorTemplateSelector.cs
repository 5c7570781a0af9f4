/*
 * Chooses the WPF editor template for each property palette row based on the row item's
 * PropertyUIType. The twelve templates are plain settable properties that whoever creates the
 * selector fills in. WPF calls SelectTemplate when it needs a template for an item, and the
 * selector returns one of those stored templates unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette;

public class PropertyEditorTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// A template left unset stays null, so SelectTemplate returns null for that UI type, the same
    /// result a non-property item gets.
    /// </summary>
    public DataTemplate BoolTemplate { get; set; }

    public DataTemplate TextTemplate { get; set; }

    public DataTemplate DoubleTemplate { get; set; }

    public DataTemplate IntegerTemplate { get; set; }

    public DataTemplate DropdownTemplate { get; set; }

    public DataTemplate EnumDropdownTemplate { get; set; }

    public DataTemplate GroupedDropdownTemplate { get; set; }

    public DataTemplate OrderDataDropdownTemplate { get; set; }

    public DataTemplate HatchPatternsDropdownTemplate { get; set; }

    public DataTemplate ColorTemplate { get; set; }

    public DataTemplate PanelMergeInfoDataTemplate { get; set; }

    public DataTemplate ActionTemplate { get; set; }

    /// <summary>
    /// Maps each UI type to exactly one editor template. An unlisted value throws instead of
    /// silently showing nothing, so every new PropertyUIType needs a case here.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Non-property items get null, which leaves the choice to WPF defaults.
        if (item is EntityPropertyItem property)
        {
            // Each case returns the template property that matches the enum value. Two properties
            // can hold the same template object if the caller assigns it that way.
            return property.PropertyUIType switch
            {
                PropertyUIType.Bool => BoolTemplate,
                PropertyUIType.Text => TextTemplate,
                PropertyUIType.Double => DoubleTemplate,
                PropertyUIType.Integer => IntegerTemplate,
                PropertyUIType.Dropdown => DropdownTemplate,
                PropertyUIType.EnumDropDown => EnumDropdownTemplate,
                PropertyUIType.GroupedDropdown => GroupedDropdownTemplate,
                PropertyUIType.OrderDataDropdown => OrderDataDropdownTemplate,
                PropertyUIType.HatchPatternsDropdown => HatchPatternsDropdownTemplate,
                PropertyUIType.Color => ColorTemplate,
                PropertyUIType.PanelMergeInfo => PanelMergeInfoDataTemplate,
                PropertyUIType.Action => ActionTemplate,
                _ => throw new NotSupportedException()
            };
        }

        // A null item also ends up here, because a type pattern never matches null.
        return null;
    }
}
