/*
 * Single, Mixed or Unavailable: the state of a property's value.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    public enum PropertyValueState
    {
        Single,

        Mixed,

        Unavailable,
    }
}
