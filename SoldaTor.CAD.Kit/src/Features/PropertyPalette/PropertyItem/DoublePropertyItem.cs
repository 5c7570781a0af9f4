/*
 * Numeric property item exposing the base Value as a nullable double, with a read-only flag taken
 * at construction. Merging across entities marks the clone mixed when any sub-item value differs
 * from this one.
 */
using SoldaTor.CAD.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 浮点数属性
    /// </summary>
    public sealed class DoublePropertyItem : EntityPropertyItem
    {
        public DoublePropertyItem(string name, double? value, IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal, string category = "其他", bool isReadonly = false, string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {
            // The flag is applied after the base constructor has run, overriding whatever the base
            // set.
            IsReadonly = isReadonly;
        }

        public override PropertyUIType PropertyUIType => PropertyUIType.Double;

        /// <summary>
        /// 获取或设置浮点数属性的值
        /// </summary>
        public double? DoubleValue
        {
            // Mixed gives null so the editor shows no number; a Value boxed as another numeric
            // type, such as int, also gives null because as does no conversion.
            get => ValueState == PropertyValueState.Mixed ? null : Value as double?;
            set => SetEditorValue(value);
        }



        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            // Equality is exact: values computed as 0.1 + 0.2 and written as 0.3 differ, so they
            // mark the clone mixed.
            bool allSame = subItems.All(p => (p.Value as double?) == Value as double?);
            var item = new DoublePropertyItem(Name, Value as double?, _context, PropertyValueType, Category, IsReadonly, Description)
            {
                SubItems = subItems.ToList()
            };
            if (!allSame)
            {
                item.MarkAsMultiValue();
            }
            return item;
        }


    }
}
