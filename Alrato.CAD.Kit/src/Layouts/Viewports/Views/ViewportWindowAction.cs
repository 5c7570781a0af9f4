/*
 * Actions the viewport window reports, from the picking steps through RemoveLast, Preview and
 * Apply.
 */
namespace Alrato.CAD.Kit.Layouts.Viewports.Views;

internal enum ViewportWindowAction
{
    Cancel,
    PickRectangle,
    PickBoundaries,
    PickDirection,
    PickPlacement,
    PickAlignment,
    RemoveLast,
    Preview,
    Apply
}
