/*
 * Chooses the property-list template: a single node line context gets its own template, any other
 * non-null item gets the general properties template, and null gets none.
 */
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public sealed class PropertyContentSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }

            // Only a node line context itself matches. A group of node lines uses the general
            // template.
            if (item is JieDianLineEntityPropertyListContext)
            {
                return JieDianLinePropertiesDataTemplate;
            }

            return PropertiesDataTemplate;
        }

        public DataTemplate JieDianLinePropertiesDataTemplate { get; set; }
        public DataTemplate PropertiesDataTemplate { get; set; }
    }
}
