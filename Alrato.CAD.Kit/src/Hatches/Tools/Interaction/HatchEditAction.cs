/*
 * Names the outcomes a hatch edit step reports; Cancel is zero and so the default.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Interaction;

internal enum HatchEditAction
{
    Cancel,
    Preview,
    Revise,
    Apply,
    PickOrigin,
    PickSource
}
