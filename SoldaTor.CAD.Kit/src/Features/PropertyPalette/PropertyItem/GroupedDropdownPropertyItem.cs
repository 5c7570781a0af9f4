using SoldaTor.CAD.AecEntity.Opening;
using SoldaTor.CAD.Common;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// A dropdown of names shown under their group headings; Value is the chosen name.
    /// </summary>
    public sealed class GroupedDropdownPropertyItem : EntityPropertyItem
    {
        public GroupedDropdownPropertyItem(
            string name,
            string value,
            IEnumerable<OpeningTypeItem> options,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            bool isReadonly = false,
            string category = "其他",
            string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {
            Options = options?.ToList() ?? new List<OpeningTypeItem>();
            IsReadonly = isReadonly;
        }

        public IReadOnlyList<OpeningTypeItem> Options { get; }

        public override PropertyUIType PropertyUIType => PropertyUIType.GroupedDropdown;

        public string SelectedValue
        {
            get => ValueState == PropertyValueState.Mixed ? null : Value as string;
            set
            {
                if (string.IsNullOrEmpty(value) || Options.Any(o => o.Name == value))
                {
                    SetEditorValue(value);
                }
            }
        }

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            var item = new GroupedDropdownPropertyItem(Name, Value as string, Options, _context, PropertyValueType, IsReadonly, Category, Description)
            {
                SubItems = subItems.ToList()
            };
            if (!subItems.All(p => Equals(p.Value, Value)))
            {
                item.MarkAsMultiValue();
            }
            return item;
        }
    }
}
