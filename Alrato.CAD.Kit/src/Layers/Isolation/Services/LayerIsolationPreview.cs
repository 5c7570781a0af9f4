/*
 * Holds an isolation plan together with the context, revision, current layer and per-layer states
 * captured when it was computed. Only this assembly can build it or read those captured values;
 * outside callers see just the plan.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Isolation.Models;

namespace Alrato.CAD.Kit.Layers.Isolation.Services;

public sealed class LayerIsolationPreview
{
    internal LayerIsolationPreview(LayerToolContext context, long revision, ObjectId currentLayer,
        IReadOnlyDictionary<ObjectId, LayerCadState> states, LayerIsolationPlan plan)
    {
        Context = context;
        Revision = revision;
        CurrentLayer = currentLayer;
        States = states;
        Plan = plan;
    }

    internal LayerToolContext Context { get; }

    internal long Revision { get; }

    internal ObjectId CurrentLayer { get; }

    internal IReadOnlyDictionary<ObjectId, LayerCadState> States { get; }

    public LayerIsolationPlan Plan { get; }
}
