/*
 * Actions the layer merge window reports; Cancel is zero and the default.
 */
namespace Alrato.CAD.Kit.Layers.Merge.Views;

internal enum LayerMergeAction
{
    Cancel,
    PickSource,
    PickTarget,
    Preview,
    Back,
    Apply
}
