/*
 * Holds the outcome of a visible-offset preview on one database. It keeps the source object ids,
 * an input state built from that database, and the generated output curves, each tagged with a
 * state and a shape string. It also keeps notes and fragment, visible and chain counts, which can
 * be set only within this assembly. Disposing it releases the output curves.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.Common;
using System.Collections.ObjectModel;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

public sealed class CurveVisibleOffsetPreview : IDisposable {
    internal readonly CurveInputState Inputs;
    internal readonly ObjectId[] Sources;
    internal bool Disposed;

    internal readonly List<Output> Outputs = [];
    internal readonly List<string> Messages = [];

    internal CurveVisibleOffsetPreview(Database db, ObjectId[] ids, bool deleteSources, string layerName) {
        Inputs = new CurveInputState(db);
        Sources = ids;
        DeleteSources = deleteSources;
        LayerName = layerName;
    }

    public bool DeleteSources { get; }
    public string LayerName { get; }
    public int FragmentCount { get; internal set; }
    public int VisibleCount { get; internal set; }
    public int ChainCount { get; internal set; }
    /// <summary>
    /// Derived from the output list, so it always matches the number of curves held.
    /// </summary>
    public int OutputCount => Outputs.Count;
    public ReadOnlyCollection<string> Notes => Messages.AsReadOnly();

    /// <summary>
    /// Disposes each output curve once. The flag makes repeated calls do nothing. The source ids
    /// and input state are left untouched.
    /// </summary>
    public void Dispose() {
        if (Disposed) return;
        foreach (Output output in Outputs) {
            output.Geometry.Dispose();
        }
        Disposed = true;
    }

    internal sealed record Output(Curve Geometry, string State, string Shape);
}
