/*
 * Merge options; by default the source layer is kept afterwards.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Layers.Merge.Models;

public sealed record LayerMergeOptions(bool DeleteSourceLayer = false);
