using SoldaTor.CAD.Common;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 整数属性
    /// </summary>
    public sealed class IntPropertyItem : EntityPropertyItem
    {
        public IntPropertyItem(string name, int? value, IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal, string category = "其他", string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {
        }

        public override PropertyUIType PropertyUIType => PropertyUIType.Integer;

        public int? IntValue
        {
            get => ValueState == PropertyValueState.Mixed ? null : Value as int?;
            set => SetEditorValue(value);
        }

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            var item = new IntPropertyItem(Name, Value as int?, _context, PropertyValueType, Category, Description)
            {
                IsReadonly = IsReadonly,
                SubItems = subItems.ToList()
            };
            if (!subItems.All(p => (p.Value as int?) == Value as int?))
            {
                item.MarkAsMultiValue();
            }
            return item;
        }
    }
}
