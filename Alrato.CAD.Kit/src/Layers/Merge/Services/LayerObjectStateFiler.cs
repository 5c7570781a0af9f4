using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Layers.Merge.Services;

internal sealed partial class LayerObjectStateFiler
{
    /// <summary>The layer id is the one written as a slot rather than by value.</summary>
    internal LayerObjectStateFiler(ObjectId layer) => _layer = layer;
}
