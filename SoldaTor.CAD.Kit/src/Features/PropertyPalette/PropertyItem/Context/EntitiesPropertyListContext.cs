/*
 * Merges the contexts of several selected entities into one multi-selection context. The
 * constructor groups all child property items by value type and name. For each group present once
 * per entity, it builds a merged item through CloneWithSubItem and binds it to this context. When
 * the selection mixes entity types, Sources gets one entry per type. Load and PropertyValueChanged
 * hand off to panel logic if any child is a panel context. Save pushes merged edits down and then
 * saves every child, passing on their after-save results.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context
{
    public sealed class EntitiesPropertyListContext : EntityPropertyListContext
    {
        public EntitiesPropertyListContext(string typeName, ObjectId id,
            IReadOnlyList<EntityPropertyListContext> entities) : base(typeName, id, null)
        {
            Entities = entities;

            // A selection made only of ShouBianLine entities gets no merged items. A mixed
            // selection merges all items.
            IEnumerable<EntityPropertyItem> allItems =
                entities.All(context => context.EntityType == EntityType.ShouBianLine)
                    ? Array.Empty<EntityPropertyItem>()
                    : entities.SelectMany(context => context.PropertyItems);

            foreach (var propertyGroup in allItems.Where(property => property.AllowGroup)
                         .GroupBy(property => new { property.PropertyValueType, property.Name }))
            {
                // Panel width and weight per square meter are never merged, even when every entity
                // has them.
                if (propertyGroup.Key.PropertyValueType is PropertyValueType.PanelWidth
                    or PropertyValueType.PanelWeightPerSquareMeter)
                {
                    continue;
                }

                var properties = propertyGroup.ToList();
                // Example: with three entities and a property found on only two, the count is 2
                // against 3, so no merged item is made.
                if (properties.Count != entities.Count)
                {
                    continue;
                }

                // CloneWithSubItem can return null, and such groups are silently skipped.
                if (properties[0].CloneWithSubItem(properties) is { } groupItem)
                {
                    // Binding the merged item to this context routes its edits to this context
                    // rather than to a child.
                    groupItem.SetContext(this);
                    PropertyItems.Add(groupItem);
                }
            }

            var entityGroups = entities.GroupBy(p => p.EntityType).ToList();

            // 若所有实体类型统一，则直接使用；否则直接将实体按类型进行分组显示
            if (entityGroups.Count > 1)
            {
                foreach (var grouping in entityGroups)
                {
                    var count = grouping.Count();
                    if (count > 1)
                    {
                        // A type with several entities gets a nested context labelled, for
                        // example, "板材 · 3 个". Its children share one type, so it makes no further
                        // nesting.
                        Sources.Add(new EntitiesPropertyListContext(
                            $"{GetEntityTypeDisplayName(grouping.Key)} · {count} 个",
                            ObjectId.Null,
                            grouping.ToList()));
                    }
                    else
                    {
                        // A type with a single entity reuses that entity's own context.
                        Sources.Add(grouping.First());
                    }
                }
            }

            GenerateGroupView();
        }

        /// <summary>
        /// 获取实体类型的显示名称。
        /// </summary>
        /// <param name="type">实体类型。</param>
        /// <returns>类型显示名称。</returns>
        private static string GetEntityTypeDisplayName(EntityType type) =>
            type switch
            {
                EntityType.Panel => "板材",
                EntityType.DivisionLine => "节点线",
                EntityType.Opening or EntityType.PolyOpening => "洞口",
                EntityType.Boundary => "轮廓线",
                EntityType.SteelMember => "钢构件",
                EntityType.AxisLine => "轴线",
                EntityType.OverlapLine => "搭接线",
                EntityType.ShouBianLine => "收边线",
                _ => type.ToString()
            };

        /// <summary>
        /// Sources stays empty when every selected entity has the same type.
        /// </summary>
        public List<EntityPropertyListContext> Sources { get; } = [];

        public IReadOnlyList<EntityPropertyListContext> Entities { get; }

        public override EntityType EntityType => EntityType.Multi;

        public override void Load(IServiceProvider services, CancellationToken token = default)
        {
            // IsWorking stays true during the load and is reset in finally, even if loading
            // throws.
            IsWorking = true;
            try
            {
                // If any child is a panel context, panel data is loaded into the merged items.
                if (Entities.FirstOrDefault(p => p is PanelEntityPropertyListContext) is PanelEntityPropertyListContext)
                {
                    PanelEntityPropertyListContext.LoadPanelInfo(services, PropertyItems);
                }
            }
            finally
            {
                IsWorking = false;
            }
        }

        public override void PropertyValueChanged(EntityPropertyItem propertyItem)
        {
            if (Entities.FirstOrDefault(p => p is PanelEntityPropertyListContext) is PanelEntityPropertyListContext)
            {
                PanelEntityPropertyListContext.UpdatePanelProperties(PropertyItems, propertyItem);
            }
        }

        public override IEnumerable<IAfterSave> Save(Transaction trans)
        {
            // Changed merged items are saved with the true argument first, before the children are
            // checked for changes.
            var hasChanges = false;
            foreach (var item in PropertyItems)
            {
                if (item.IsChanged)
                {
                    hasChanges = true;
                    item.Save(true);
                }
            }

            var isChanged = Entities.Any(entity =>
                entity.IsChanged || entity.GetPropertyItems().Any(property => property.IsChanged));
            // If neither a merged item nor any child reports a change, nothing is saved and
            // nothing is yielded.
            if (hasChanges == false && isChanged == false)
            {
                yield break;
            }

            foreach (var entity in Entities)
            {
                // Child Save methods can be iterators, so enumerating each one here is what runs
                // it. Its after-save results are passed straight through.
                foreach (var after in entity.Save(trans))
                {
                    yield return after;
                }
            }

            // A final pass calls Save() on merged items that still report a change after the
            // children were saved.
            foreach (var item in PropertyItems.Where(property => property.IsChanged))
            {
                item.Save();
            }
        }
    }
}
