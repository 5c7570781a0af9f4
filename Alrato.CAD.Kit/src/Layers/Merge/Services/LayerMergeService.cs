/*
 * Holds the result of a layer merge preview: the source, target and current layer ids, a revision
 * number, the raw scan data and the resulting plan. Only the plan is public. The scan keeps
 * per-layer state and per-object layer bindings in dictionaries keyed by ObjectId, so each layer
 * or object appears at most once.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Merge.Models;
namespace Alrato.CAD.Kit.Layers.Merge.Services;
public sealed class LayerMergePreview
{
  /// <summary>
  /// The constructor is internal, so only code in this assembly can create a preview.
  /// </summary>
  internal LayerMergePreview(
    LayerToolContext context,
    long revision,
    ObjectId source,
    ObjectId target,
    ObjectId currentLayer,
    LayerMergeScan scan,
    LayerMergePlan plan)
  {
    Context = context; Revision = revision; Source = source;
    Target = target; CurrentLayer = currentLayer; Scan = scan; Plan = plan;
  }
  internal LayerToolContext Context { get; }
  internal long Revision { get; }
  internal ObjectId Source { get; }
  internal ObjectId Target { get; }
  internal ObjectId CurrentLayer { get; }
  internal LayerMergeScan Scan { get; }
  public LayerMergePlan Plan { get; }
}
internal sealed class LayerMergeScan
{
  internal Dictionary<ObjectId, LayerCadState> Layers { get; } = new();
  internal Dictionary<ObjectId, LayerObjectBinding> Objects { get; } = new();
  internal List<LayerMergeCandidate> Candidates { get; } = new();
  internal List<string> Errors { get; } = new();
  internal List<ObjectId> Definitions { get; } = new();
}
internal sealed record LayerObjectBinding(
  ObjectId Id, ObjectId Owner, ObjectId Layer,
  string Data, ObjectId[] Owned);
