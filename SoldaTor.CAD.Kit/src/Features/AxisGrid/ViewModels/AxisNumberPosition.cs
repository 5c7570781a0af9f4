/*
 * Start, End or Both: the positions available for axis numbers.
 */
namespace SoldaTor.CAD.Kit.Features.AxisGrid.ViewModels
{
    public enum AxisNumberPosition
    {
        Start,
        End,
        Both,
    }
}
