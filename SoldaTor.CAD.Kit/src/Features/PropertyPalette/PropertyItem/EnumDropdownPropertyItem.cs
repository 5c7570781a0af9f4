using SoldaTor.CAD.Common;
using SoldaTor.CAD.Kit.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>One choice of an enum dropdown: the enum value and its description text.</summary>
    public sealed record EnumOption(Enum Value, string Description)
    {
        public override string ToString() => Description;
    }

    /// <summary>
    /// A dropdown of the members of an enum, shown by their descriptions; Value is the enum value.
    /// </summary>
    public sealed class EnumDropdownPropertyItem : EntityPropertyItem
    {
        public EnumDropdownPropertyItem(
            string name,
            object value,
            Type enumType,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            string category = "其他",
            string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {
            EnumType = enumType ?? throw new ArgumentNullException(nameof(enumType));
            Options = Enum.GetValues(enumType).Cast<Enum>()
                .Select(v => new EnumOption(v, EnumValueUtils.GetDescription(v)))
                .ToList();
        }

        public Type EnumType { get; }

        public IReadOnlyList<EnumOption> Options { get; }

        public override PropertyUIType PropertyUIType => PropertyUIType.EnumDropDown;

        public override string DisplayValue => ValueState == PropertyValueState.Mixed ? "多种值" : SelectedValue?.Description ?? string.Empty;

        public EnumOption SelectedValue
        {
            get => ValueState == PropertyValueState.Mixed ? null : Options.FirstOrDefault(o => Equals(o.Value, Value));
            set => SetEditorValue(value?.Value);
        }

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            var item = new EnumDropdownPropertyItem(Name, Value, EnumType, _context, PropertyValueType, Category, Description)
            {
                IsReadonly = IsReadonly,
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
