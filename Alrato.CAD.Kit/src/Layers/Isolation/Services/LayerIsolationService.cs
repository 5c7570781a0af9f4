/*
 * Runs a two-step isolate and restore workflow on AutoCAD layers. Prepare and PrepareRestore read
 * layer state in a transaction that is never committed. Each returns a preview holding the
 * context, its revision, the current layer and a snapshot of layer states. Apply and Restore
 * accept only a preview from the same context and revision. They recheck the drawing against that
 * snapshot before changing IsOff flags. Apply starts a session in the context after committing and
 * Restore ends it, so an isolation must be restored before another can be prepared.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Isolation.Calculation;
using Alrato.CAD.Kit.Layers.Isolation.Models;
using System.Diagnostics;
namespace Alrato.CAD.Kit.Layers.Isolation.Services;
public sealed class LayerIsolationService
{
    /// <summary>
    /// Builds an isolation preview without changing the drawing; its transaction is disposed
    /// uncommitted, so it only reads.
    /// </summary>
    public LayerIsolationPreview Prepare(Database database, LayerToolContext context,
        IEnumerable<ObjectId> targetLayers, CancellationToken cancellationToken = default)
    {
        if (context == null) throw new ArgumentNullException(nameof(context)); context.Validate(database);
        if (context.HasActiveIsolation) throw new InvalidOperationException("请先恢复并结束已有隔离会话。");
        if (targetLayers == null) throw new ArgumentNullException(nameof(targetLayers));
        // Duplicate target ids collapse in the set; revision and current layer are captured before
        // reading so later edits make the preview stale.
        var targets = new HashSet<ObjectId>(targetLayers); var rev = context.Revision; var current = database.Clayer;
        using var t = database.TransactionManager.StartTransaction();
        var states = ReadLayers(database, t, cancellationToken);
        // Every target must be among the layers just read, so ids from another database or no
        // longer live are rejected before planning.
        if (targets.Any(id => !states.ContainsKey(id))) throw new ArgumentException("目标不是此数据库内的有效图层。");
        // A layer is flagged current when it is the database's Clayer and target when its id was
        // requested.
        var plan = LayerIsolationPlanner.Build(states.Values.Select(x => new LayerIsolationInput(x.Key, x.Name, x.IsOff, x.IsFrozen, x.IsLocked, x.IsDependent, x.Id == current, targets.Contains(x.Id))));
        Trace($"prepare close={plan.CloseKeys.Count} protected={plan.ProtectedNames.Count} revision={rev}");
        // The states are copied so the preview keeps its own snapshot.
        return new LayerIsolationPreview(context, rev, current, new Dictionary<ObjectId, LayerCadState>(states), plan);
    }
    /// <summary>
    /// Turns off the layers the preview plans to close, only if nothing changed since Prepare, then
    /// records them as a new session.
    /// </summary>
    public LayerIsolationResult Apply(Database database, LayerToolContext context, LayerIsolationPreview preview,
        CancellationToken cancellationToken = default)
    {
        if (context == null) throw new ArgumentNullException(nameof(context)); context.Validate(database);
        if (preview == null) throw new ArgumentNullException(nameof(preview));
        Verify(context, preview.Context, preview.Revision);
        // Refuses if a session began or the current layer changed since the preview was built.
        if (context.HasActiveIsolation || database.Clayer != preview.CurrentLayer) throw LayerChecks.Stale();
        LayerChecks.Cancellation(cancellationToken);
        // An empty plan returns without a transaction, without requiring undo and without starting
        // a session.
        if (preview.Plan.CloseKeys.Count == 0) return new(0, false);
        LayerChecks.RequireUndo(database);
        var keys = new HashSet<string>(preview.Plan.CloseKeys, StringComparer.Ordinal);
        // Entries keep each closed layer's IsOff from the snapshot so Restore can put it back.
        var entries = preview.States.Values.Where(x => keys.Contains(x.Key)).Select(x => new LayerSessionEntry(x.Id, x.Name, x.IsOff)).ToArray();
        // After the loop every closed layer is expected to be off, whatever it was before.
        var expectedOff = entries.ToDictionary(entry => entry.Id, _ => true);
        using var scope = context.BeginWrite();
        using var t = database.TransactionManager.StartTransaction();
        // The whole layer table is checked against the snapshot before any write.
        VerifyLayers(database, t, preview.States, null, cancellationToken);
        foreach (var entry in entries)
        {
            LayerChecks.Cancellation(cancellationToken);
            var layer = (LayerTableRecord)t.GetObject(entry.Id, OpenMode.ForWrite);
            // Each layer is rechecked just before it is written.
            if (database.Clayer != preview.CurrentLayer || LayerCadState.Read(layer) != preview.States[entry.Id]) throw LayerChecks.Stale();
            LayerChecks.Cancellation(cancellationToken); layer.IsOff = true; layer.DowngradeOpen();
            Trace($"close key={entry.Id.Handle} name={entry.Name}");
        }
        // Afterwards the table must match the snapshot except that closed layers now read as off.
        VerifyLayers(database, t, preview.States, expectedOff, cancellationToken);
        if (database.Clayer != preview.CurrentLayer) throw LayerChecks.Stale();
        LayerChecks.Cancellation(cancellationToken);
        // The session starts only after commit, so a throw above leaves the context without a
        // session.
        t.Commit(); context.StartSession(entries);
        return new(entries.Length, true);
    }
    /// <summary>
    /// Builds a restore preview for each session entry; a layer that is no longer live gets no
    /// state and is passed as off under its stored name.
    /// </summary>
    public LayerRestorePreview PrepareRestore(Database database, LayerToolContext context, CancellationToken cancellationToken = default)
    {
        if (context == null) throw new ArgumentNullException(nameof(context)); context.Validate(database);
        var rev = context.Revision; var current = database.Clayer; var states = new Dictionary<ObjectId, LayerCadState>(); var inputs = new List<LayerRestoreInput>();
        using var t = database.TransactionManager.StartTransaction();
        foreach (var entry in context.Session.Values)
        {
            LayerChecks.Cancellation(cancellationToken);
            var live = LayerChecks.Live(database, entry.Id); var state = live ? LayerCadState.Read((LayerTableRecord)t.GetObject(entry.Id, OpenMode.ForRead)) : null;
            if (state != null) states.Add(entry.Id, state);
            // The key is the handle in uppercase hex, the format Restore uses to match decisions
            // back to session entries; the last flag is true only for a live layer that is neither
            // dependent nor current.
            inputs.Add(new(entry.Id.Handle.Value.ToString("X"), state?.Name ?? entry.Name, live, state?.IsOff ?? true, entry.OriginalIsOff, entry.ExternallyChanged || !context.TrackingReliable, state != null && !state.IsDependent && state.Id != current));
        }
        var decisions = LayerIsolationPlanner.Restore(inputs);
        Trace("restore preview " + string.Join(", ", decisions.Select(x => $"{x.Key}:{x.Disposition}")));
        return new(context, rev, context.SessionId, current, new Dictionary<ObjectId, LayerCadState>(states), decisions);
    }
    /// <summary>
    /// Puts back the original IsOff of entries the planner marked Restore and ends the session;
    /// Missing or Conflict entries stay as they are, which is allowed only when endWithConflicts is
    /// true.
    /// </summary>
    public LayerIsolationResult Restore(Database database, LayerToolContext context, LayerRestorePreview preview,
        bool endWithConflicts = false, CancellationToken cancellationToken = default)
    {
        if (context == null) throw new ArgumentNullException(nameof(context)); context.Validate(database);
        if (preview == null) throw new ArgumentNullException(nameof(preview)); Verify(context, preview.Context, preview.Revision);
        if (preview.SessionId != context.SessionId || database.Clayer != preview.CurrentLayer) throw LayerChecks.Stale();
        int problems = preview.Decisions.Count(x => x.Disposition is LayerRestoreDisposition.Missing or LayerRestoreDisposition.Conflict);
        if (problems > 0 && !endWithConflicts) throw new InvalidOperationException("存在缺失/冲突图层；须明确确认保留这些项并结束会话。");
        var keys = new HashSet<string>(preview.Decisions.Where(x => x.Disposition == LayerRestoreDisposition.Restore).Select(x => x.Key), StringComparer.Ordinal);
        // Example: an entry with handle 2A matches key "2A" and maps to the IsOff it had before
        // isolation.
        var expectedOff = context.Session.Values.Where(entry => keys.Contains(entry.Id.Handle.Value.ToString("X"))).ToDictionary(entry => entry.Id, entry => entry.OriginalIsOff);
        LayerChecks.Cancellation(cancellationToken);
        // Undo is required only when at least one layer will be written.
        if (expectedOff.Count > 0) LayerChecks.RequireUndo(database);
        using var scope = context.BeginWrite();
        using var t = database.TransactionManager.StartTransaction();
        // Each session layer must still match its preview state, and layers missing at preview
        // time must still be missing.
        VerifyRestorePreview(database, t, context, preview, cancellationToken);
        if (expectedOff.Count > 0)
        {
            // The full table is read before writing so the final check covers every layer, not
            // only session ones.
            var states = ReadLayers(database, t, cancellationToken);
            foreach (var item in expectedOff)
            {
                LayerChecks.Cancellation(cancellationToken);
                var id = item.Key; var layer = (LayerTableRecord)t.GetObject(id, OpenMode.ForWrite);
                if (database.Clayer != preview.CurrentLayer || LayerCadState.Read(layer) != preview.States[id]) throw LayerChecks.Stale();
                LayerChecks.Cancellation(cancellationToken);
                layer.IsOff = item.Value; layer.DowngradeOpen();
            }
            // Afterwards only restored layers may differ from that read, and each must hold its
            // original IsOff.
            VerifyLayers(database, t, states, expectedOff, cancellationToken);
            if (database.Clayer != preview.CurrentLayer) throw LayerChecks.Stale();
        }
        LayerChecks.Cancellation(cancellationToken);
        // With nothing to restore the transaction is disposed uncommitted, yet the session still
        // ends.
        if (expectedOff.Count > 0) t.Commit();
        context.EndSession(); Trace($"restored={expectedOff.Count} preserved-conflicts={problems}; session ended");
        // The second value is false here; only Apply returns true when it changed layers.
        return new(expectedOff.Count, false);
    }
    internal static Dictionary<ObjectId, LayerCadState> ReadLayers(Database database, Transaction transaction,
        CancellationToken token) => LayerChecks.ReadLayers(database, transaction, token);
    /// <summary>
    /// Raises stale if the layer count changed or any expected layer is gone or differs;
    /// expectedOff replaces IsOff for listed ids before comparing. Example: a layer snapshotted
    /// with IsOff false and listed as true must now read IsOff true.
    /// </summary>
    private static void VerifyLayers(Database database, Transaction transaction,
        IReadOnlyDictionary<ObjectId, LayerCadState> expected,
        IReadOnlyDictionary<ObjectId, bool>? expectedOff, CancellationToken token)
    {
        var current = ReadLayers(database, transaction, token); if (current.Count != expected.Count) throw LayerChecks.Stale();
        foreach (var prior in expected.Values)
        {
            var expect = expectedOff != null && expectedOff.TryGetValue(prior.Id, out bool off) ? prior with { IsOff = off } : prior;
            if (!current.TryGetValue(prior.Id, out var state) || state != expect) throw LayerChecks.Stale();
        }
    }
    private static void VerifyRestorePreview(Database database, Transaction transaction, LayerToolContext context, LayerRestorePreview preview, CancellationToken token)
    {
        if (database.Clayer != preview.CurrentLayer) throw LayerChecks.Stale();
        foreach (var entry in context.Session.Values)
        {
            LayerChecks.Cancellation(token);
            if (!preview.States.TryGetValue(entry.Id, out var expected))
            { if (LayerChecks.Live(database, entry.Id)) throw LayerChecks.Stale(); }
            else { if (!LayerChecks.Live(database, entry.Id) || LayerCadState.Read((LayerTableRecord)transaction.GetObject(entry.Id, OpenMode.ForRead)) != expected) throw LayerChecks.Stale(); }
        }
    }
    /// <summary>
    /// A preview is tied to the exact context instance and to its revision at creation; any later
    /// revision makes it stale.
    /// </summary>
    private static void Verify(LayerToolContext context, LayerToolContext owner, long revision)
    { if (!ReferenceEquals(context, owner) || revision != context.Revision) throw LayerChecks.Stale(); }
    /// <summary>
    /// Calls to this method, including building their message strings, are compiled only into DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")] private static void Trace(string message)
        => Debug.WriteLine("[Alrato.CAD.Kit][LayerIsolation] " + message);
}
