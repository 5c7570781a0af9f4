/*
 * Collects a preview of resets for planar entities. It keeps two input states opened on the same
 * database, a list of changes, and a summary text for each change. Each change records the entity
 * id, owner, extension id, a translation vector, an expected string and a region that may be null.
 * Add appends to both lists together, so entries made through it line up by index.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.Common;
using System.Collections.ObjectModel;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

public sealed class PlanarEntityResetPreview : IDisposable {
    internal CurveInputState Sources { get; }
    internal CurveInputState Payload { get; }
    internal List<Change> Changes { get; } = [];
    private readonly List<string> _summary = [];

    internal PlanarEntityResetPreview(Database db) {
        Sources = new CurveInputState(db);
        Payload = new CurveInputState(db);
    }

    /// <summary>
    /// Change and summary are appended as a pair, so Summary[i] describes Changes[i] for entries
    /// added here.
    /// </summary>
    internal void Add(Change change, string summary) {
        Changes.Add(change);
        _summary.Add(summary);
    }

    internal bool Disposed { get; private set; }
    /// <summary>
    /// Only non-null regions are disposed, and only on the first call.
    /// </summary>
    public void Dispose() {
        if (Disposed) return;
        foreach (Change change in Changes) {
            change.Region?.Dispose();
        }
        Disposed = true;
    }

    public int ChangeCount => Changes.Count;
    public ReadOnlyCollection<string> Summary => _summary.AsReadOnly();

    internal sealed record Change(
        ObjectId Id,
        ObjectId Owner,
        ObjectId Extension,
        Vector3d Translation,
        string Expected,
        Region Region);
}
