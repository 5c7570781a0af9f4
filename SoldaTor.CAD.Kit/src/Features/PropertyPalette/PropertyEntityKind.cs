/*
 * Kinds of entity the property palette distinguishes, as reported by
 * IPropertyContextProvider.EntityKind.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public enum PropertyEntityKind
    {
        Panel,

        DivisionLine,

        Opening,

        Boundary,

        SteelMember,

        AxisLine,

        OverlapLine,

        ShouBianLine,
    }
}
