/*
 * Entity types numbered 0 to 10, including None, Multi and a PolyOpening separate from Opening.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context
{
    public enum EntityType
    {
        None = 0,

        Boundary = 1,

        Opening = 2,

        PolyOpening = 3,

        DivisionLine = 4,

        Panel = 5,

        Multi = 6,

        AxisLine = 7,

        OverlapLine = 8,

        SteelMember = 9,

        ShouBianLine = 10,
    }
}
