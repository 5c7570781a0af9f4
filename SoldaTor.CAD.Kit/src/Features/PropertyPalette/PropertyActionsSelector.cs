/*
 * Chooses the action-area template for the property palette by the runtime type of the bound
 * context. A single node line context gets its own template. A group whose children are all node
 * lines, or a group or single entity made up only of edge lines, gets the matching edit template.
 * Anything else falls back to the default, and a null item gets no template.
 */
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public sealed class PropertyActionsSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }
            
            // Tested before the group check, so a node line context never reaches the group
            // branches below.
            if (item is JieDianLineEntityPropertyListContext)
            {
                return JieDianLineDataTemplate;
            }

            if (item is EntitiesPropertyListContext entitiesContext)
            {
                // All returns true on an empty list, so a group with no children takes this branch
                // rather than the default.
                if (entitiesContext.Entities.All(p => p is JieDianLineEntityPropertyListContext))
                {
                    return EditJieDianLinesDataTemplate;
                }

                // The Count check keeps an empty group from matching the edge line offset
                // template.
                if (entitiesContext.Entities.Count > 0 &&
                    entitiesContext.Entities.All(p => p.EntityType == EntityType.ShouBianLine))
                {
                    return EditShouBianLineOffsetsDataTemplate;
                }
            }
            else if (item is EntityPropertyListContext entityContext &&
                     entityContext.EntityType == EntityType.ShouBianLine)
            {
                return EditShouBianLineOffsetsDataTemplate;
            }
            
            return DefaultDataTemplate;
        }

        public DataTemplate DefaultDataTemplate { get; set; }
        public DataTemplate JieDianLineDataTemplate { get; set; }
        public DataTemplate EditJieDianLinesDataTemplate { get; set; }
        public DataTemplate EditShouBianLineOffsetsDataTemplate { get; set; }
        public DataTemplate EditPanelDataTemplate { get; set; }
    }
}
