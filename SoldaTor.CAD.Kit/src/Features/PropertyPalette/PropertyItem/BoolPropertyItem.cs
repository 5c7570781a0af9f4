/*
 * Holds a yes/no property, reading the base Value as a nullable bool and merging the same property
 * from several entities into one item. When the merged values differ, the clone is marked as
 * multi-valued. BoolValue then returns null, and the display shows the mixed-value text instead of
 * yes or no. Writes go through SetEditorValue.
 */
using SoldaTor.CAD.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 布尔属性（是/否）
    /// </summary>
    public sealed class BoolPropertyItem : EntityPropertyItem
    {
        public BoolPropertyItem(
            string name,
            object value,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            string category = "其他",
            string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {

        }

        /// <summary>
        /// 获取或设置布尔属性的值
        /// </summary>
        public bool? BoolValue
        {
            // Null is returned in the mixed state even if Value still holds a bool; a Value that
            // is not a bool also gives null through the as cast.
            get => ValueState == PropertyValueState.Mixed ? null : Value as bool?;
            set => SetEditorValue(value);
        }

        /// <summary>
        /// 复合值时返回"多种值"，否则返回"是"或"否"
        /// </summary>
        public override string DisplayValue => ValueState == PropertyValueState.Mixed ? "多种值" : (BoolValue.GetValueOrDefault() ? "是" : "否");
        public override PropertyUIType PropertyUIType => PropertyUIType.Bool;

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            var first = Value as bool?;
            // Each sub-item is compared with this item's value, not with each other: this = true
            // with subs true, true is uniform, while subs true, false is mixed. A null only
            // matches another null.
            bool allSame = subItems.All(p => (p.Value as bool?) == first);
            var item = new BoolPropertyItem(Name, first, _context, PropertyValueType, Category, Description)
            {
                IsReadonly = IsReadonly,
                SubItems = subItems.ToList()
            };
            if (!allSame)
            {
                item.MarkAsMultiValue();
            }
            return item;
        }
        public override String ToString()
        {
            // Text rendering shows the same yes, no or mixed wording as the palette cell.
            return DisplayValue;
        }


    }
}
