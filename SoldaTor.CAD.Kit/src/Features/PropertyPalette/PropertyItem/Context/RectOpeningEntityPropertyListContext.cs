/*
 * Builds the property palette list for a rectangular opening. The list holds a read-only shape
 * text, an opening type dropdown, the label text height, and the width and height. The type
 * dropdown's choices depend on which opening type group contains the current label content. Save
 * writes each changed value back to the entity or its label data, updates the entity colour from
 * the chosen type, stores the label data, and finally calls LoadFromNode.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;
using SoldaTor.CAD.Common.FsTag;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Common;
using SoldaTor.CAD.AecEntity.Opening;
using SoldaTor.CAD.Common;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context
{
    public class RectOpeningEntityPropertyListContext : EntityPropertyListContext
    {
        /// <summary>
        /// Public and accepts initial items, unlike the polygon context; Create passes null and
        /// adds items afterwards.
        /// </summary>
        public RectOpeningEntityPropertyListContext(
            ObjectId id,
            AecRectOpeningMgd openingMgd,
            RectOpeningLabelData labelData,
            IReadOnlyList<EntityTag> tags,
            IEnumerable<EntityPropertyItem>? entityPropertyItems) : base(CombineName(labelData), id, entityPropertyItems)
        {
            this.OpeningMgd = openingMgd;
            Tags = tags;
        }

        public AecRectOpeningMgd OpeningMgd { get; }

        public override EntityType EntityType => EntityType.Opening;

        /// <summary>
        /// Unlike the polygon version, this checks with IsNullOrEmpty, so whitespace-only content
        /// is still appended to the title.
        /// </summary>
        private static string CombineName(RectOpeningLabelData labelData)
        {
            if (string.IsNullOrEmpty(labelData?.LabelContent))
                return "矩形洞口";
            return $"矩形洞口-{labelData.LabelContent}";
        }

        public static RectOpeningEntityPropertyListContext Create(AecRectOpeningMgd openingMgd)
        {
            var tags = openingMgd.GetTag() ?? [];
            var labelData = openingMgd.GetLabelData();

            // labelData may be null here; the helpers fall back to defaults.
            var context = new RectOpeningEntityPropertyListContext(openingMgd.Id, openingMgd, labelData, tags, null);
            
            // Items are added in this order: basic, label, geometry. GenerateGroupView then runs
            // over the completed list.
            CreateBasicProperty(context );
            CreateLabelProperty(context, labelData );
            CreateGeometryProperty(context, openingMgd );


            context.GenerateGroupView();
            return context;
        }

        private static void CreateBasicProperty( RectOpeningEntityPropertyListContext context)
        {
            const string groupName = "基本信息";
            context.PropertyItems.Add(new TextPropertyItem(
                "洞口形状",
                "矩形洞口",
                context,
                PropertyValueType.Normal,
                true,
                groupName));
        }

        private static void CreateLabelProperty( RectOpeningEntityPropertyListContext  context  , RectOpeningLabelData labelData)
        {
            const string groupName = "标签信息";

            var currentOpeningType = labelData?.LabelContent;

            // 判断洞口类型属于哪个图层类型
            var isWallType = !string.IsNullOrEmpty(currentOpeningType) &&
                OpeningTypesProvider.WallOpeningGrouped.Any(item => item.Name.Equals(currentOpeningType, System.StringComparison.OrdinalIgnoreCase));

            // Each group test matches type names case-insensitively and is false for null or empty
            // content.
            var isRoofType = !string.IsNullOrEmpty(currentOpeningType) &&
                OpeningTypesProvider.RoofOpeningGrouped.Any(item => item.Name.Equals(currentOpeningType, System.StringComparison.OrdinalIgnoreCase));

            var isFloorDeckType = !string.IsNullOrEmpty(currentOpeningType) &&
                OpeningTypesProvider.FloorDeckOpeningGrouped.Any(item => item.Name.Equals(currentOpeningType, System.StringComparison.OrdinalIgnoreCase));

         

            // 根据类型选择对应的列表
            if (isWallType )
            {
                // Wall is tested first, so a name found in several groups gets the grouped wall
                // dropdown. Roof and floor deck types get a flat list of names from their own
                // group only.
                context.PropertyItems.Add(new GroupedDropdownPropertyItem(
                    "洞口类型",
                    currentOpeningType,
                    OpeningTypesProvider.WallOpeningGrouped,
                    context,
                    PropertyValueType.LabelContent,
                    false,
                    groupName));
            }else if (isRoofType)
            {
                var roofItems = OpeningTypesProvider.RoofOpeningGrouped.Select(m => m.Name).ToList();
                context.PropertyItems.Add(new DropdownPropertyItem(
                    "洞口类型",
                    currentOpeningType,
                    roofItems,
                    context,
                    PropertyValueType.LabelContent,
                    false,
                    groupName));
            }else if (isFloorDeckType)
            {
                var floorDeckItems = OpeningTypesProvider.FloorDeckOpeningGrouped.Select(m => m.Name).ToList();
                context.PropertyItems.Add(new DropdownPropertyItem(
                    "洞口类型",
                    currentOpeningType,
                    floorDeckItems,
                    context,
                    PropertyValueType.LabelContent,
                    false,
                    groupName));
            }
            else
            {
                // 当前值不在任何列表中，或者为空时，使用所有类型列表
                var allItems = OpeningTypesProvider.AllOpeningTypes.Select(m => m.Name).ToList();
                // Used when the content matches no group. Null content is replaced by the default
                // constant, but an empty non-null string stays empty. For example, a null label
                // shows the default, while "" shows blank against the full type list.
                context.PropertyItems.Add(new DropdownPropertyItem(
                    "洞口类型",
                    currentOpeningType ?? RectOpeningLabelData.DEFAULT_LABEL_CONTENT,
                    allItems,
                    context,
                    PropertyValueType.LabelContent,
                    false,
                    groupName));
            }

            // A missing label data object gives the default text height.
            context.PropertyItems.Add(new DoublePropertyItem(
                "文字高度",
                labelData?.TextHeight ?? RectOpeningLabelData.DEFAULT_TEXT_HEIGHT,
                context,
                PropertyValueType.LabelTextHeight,
                groupName ));
        }

        private static void CreateGeometryProperty( RectOpeningEntityPropertyListContext context , AecRectOpeningMgd openingMgd)
        {
            const string groupName = "几何信息";
            context.PropertyItems.Add(new DoublePropertyItem(
                "宽度",
                openingMgd.Width,
                context,
                PropertyValueType.Width,
                groupName));
            context.PropertyItems.Add(new DoublePropertyItem(
                "高度",
                openingMgd.Height,
                context,
                PropertyValueType.Height,
                groupName));

        }

        /// <summary>
        /// Edits take effect only in Save.
        /// </summary>
        public override void PropertyValueChanged(EntityPropertyItem propertyItem)
        {
        }

        /// <summary>
        /// As an iterator, both argument checks throw only once the result is enumerated.
        /// </summary>
        public override IEnumerable<IAfterSave>? Save(Transaction trans)
        {
            if (Id == ObjectId.Null)
            {
                throw new System.ArgumentException("Id不可用！");
            }

            if (OpeningMgd == null)
            {
                throw new System.NotSupportedException("RectOpening属性为空！");
            }

            // Disposed when the iterator finishes. Values are written to this reopened object, not
            // to OpeningMgd.
            using var openingMgd = (AecRectOpeningMgd)trans.GetObject(Id, OpenMode.ForWrite);
            // Starts from new label data when the entity has none, so the SetLabelData call below
            // can store defaults.
            var labelData = openingMgd.GetLabelData() ?? new RectOpeningLabelData();

            foreach (var entityPropertyItem in PropertyItems)
            {
                // Unchanged items are skipped. Each changed item is saved before its value is
                // applied, including items outside the switch cases.
                if (!entityPropertyItem.IsChanged) continue;

                entityPropertyItem.Save();

                switch (entityPropertyItem.PropertyValueType)
                {
                    case PropertyValueType.LabelContent:
                        if (entityPropertyItem.Value is string openingTypeName)
                        {
                            labelData.LabelContent = openingTypeName;
                            // Choosing a type also recolours the entity with the index looked up
                            // for that name.
                            var colorIndex = OpeningTypesProvider.GetColorIndex(openingTypeName);
                            openingMgd.ColorIndex = colorIndex;
                        }
                        break;
                    case PropertyValueType.LabelTextHeight:
                        if (entityPropertyItem.Value is double textHeight)
                        {
                            labelData.TextHeight = textHeight;
                        }

                        break;
                    case PropertyValueType.Width:
                        if (entityPropertyItem.Value is double width)
                        {
                            openingMgd.Width = width;
                        }
                        break;
                    case PropertyValueType.Height:
                        if (entityPropertyItem.Value is double height)
                        {   
                            openingMgd.Height = height;
                        }
                        break;
                }
            }

            // The label data is stored once after the loop, even if only width or height changed.
            // LoadFromNode runs last, after all writes.
            openingMgd.SetLabelData(labelData);
            openingMgd.LoadFromNode();

            yield break;
        }
    }
}
