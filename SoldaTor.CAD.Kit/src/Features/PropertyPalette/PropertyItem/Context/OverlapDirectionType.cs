/*
 * Internal choice of overlap direction: LeftOverRight or RightOverLeft.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context
{
    internal enum OverlapDirectionType
    {
        LeftOverRight,

        RightOverLeft,
    }
}
