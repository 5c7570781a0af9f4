/*
 * A property counts as changed when its value differs by Equals or its value state differs.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;

public static class PropertyValueSemantics
{
    public static bool IsChanged(object oldValue, PropertyValueState oldState, object value, PropertyValueState state)
    {
        return !Equals(oldValue, value) || oldState != state;
    }
}
