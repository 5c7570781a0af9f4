/*
 * Carries the restore decisions for one isolation session, along with the context, revision,
 * session id, current layer and per-layer states they were computed from.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Isolation.Models;

namespace Alrato.CAD.Kit.Layers.Isolation.Services;

public sealed class LayerRestorePreview
{
    /// <summary>
    /// The constructor and the captured members are internal, so outside code can only read
    /// Decisions.
    /// </summary>
    internal LayerRestorePreview(LayerToolContext context, long revision, Guid sessionId,
        ObjectId currentLayer, IReadOnlyDictionary<ObjectId, LayerCadState> states,
        IReadOnlyList<LayerRestoreDecision> decisions)
    {
        Context = context;
        Revision = revision;
        SessionId = sessionId;
        CurrentLayer = currentLayer;
        States = states;
        Decisions = decisions;
    }

    internal LayerToolContext Context { get; }

    internal long Revision { get; }

    internal Guid SessionId { get; }

    internal ObjectId CurrentLayer { get; }

    internal IReadOnlyDictionary<ObjectId, LayerCadState> States { get; }

    public IReadOnlyList<LayerRestoreDecision> Decisions { get; }
}
