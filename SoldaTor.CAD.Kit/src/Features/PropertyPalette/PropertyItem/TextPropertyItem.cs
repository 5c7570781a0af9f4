/*
 * A plain-text palette item: the editor reads StringValue and writes through SetEditorValue, and
 * multi-selection clones compare sub-item values as exact strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;

public sealed class TextPropertyItem : EntityPropertyItem
{
    public TextPropertyItem(
        string name,
        string value,
        Common.IConfigChanged context,
        PropertyValueType propertyValueType = PropertyValueType.Normal,
        bool isReadonly = false,
        string category = "其他",
        string description = null)
        : base(name, value, context, propertyValueType, category: category, description: description)
    {
        IsReadonly = isReadonly;
    }

    public override PropertyUIType PropertyUIType => PropertyUIType.Text;

    public string StringValue
    {
        // Returns null when values are mixed or when Value is not a string.
        get => ValueState == PropertyValueState.Mixed ? null : Value as string;
        set => SetEditorValue(value);
    }

    public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
    {
        // The comparison is exact and case-sensitive, so "Abc" and "abc" make the clone mixed.
        var sameValues = subItems.All(t => t.Value?.ToString() == Value?.ToString());
        // StringValue is null if this item is already mixed, so the clone then starts with a null
        // value.
        var baseItem = new TextPropertyItem(Name, StringValue, _context, PropertyValueType, IsReadonly,
            Category, Description)
        {
            SubItems = subItems.ToList()
        };
        if (!sameValues)
        {
            baseItem.MarkAsMultiValue();
        }

        return baseItem;
    }
}
