/*
 * Outcomes of the hatch creation window; default of this enum yields Cancel.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Views;

internal enum HatchCreateWindowAction
{
    Cancel,
    Preview,
    PickOrigin
}
