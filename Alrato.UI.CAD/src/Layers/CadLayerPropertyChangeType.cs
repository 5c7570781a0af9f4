/*
 * Lists the layer properties whose change can be reported, from visibility through check state.
 */
namespace Alrato.UI.CAD.Layers;

public enum CadLayerPropertyChangeType { Visibility, Frozen, Locked, Plottable, CheckState }
