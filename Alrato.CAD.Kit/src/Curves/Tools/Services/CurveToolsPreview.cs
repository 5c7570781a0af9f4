using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.Common;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

/// <summary>
///     Summary of a computed Curve Tools result.
/// </summary>
public sealed class CurveToolsPreview : IDisposable
{
    internal CurveToolsPreview(CurveInputState state, bool deleteSources, string description)
    {
        State = state;
        DeleteSources = deleteSources;
        Description = description;
    }

    /// <summary>
    ///     Gets whether the accepted operation requests deletion of source entities.
    /// </summary>
    public bool DeleteSources { get; }

    /// <summary>
    ///     Gets a human-readable description of the operation.
    /// </summary>
    public string Description { get; }

    /// <summary>
    ///     Gets diagnostics and warnings from preview construction.
    /// </summary>
    public ReadOnlyCollection<string> Notes => Messages.AsReadOnly();

    /// <summary>
    ///     Gets the output geometry classes, lengths, closure states, and vertex counts.
    /// </summary>
    public ReadOnlyCollection<CurveOutputSummary> Results =>
        Outputs.Select(o => new CurveOutputSummary(
            o.Geometry.GetType().Name,
            o.MeasuredLength ?? o.Geometry.GetDistanceAtParameter(o.Geometry.EndParam) - o.Geometry.GetDistanceAtParameter(o.Geometry.StartParam),
            o.Geometry.Closed,
            o.Geometry is Polyline p ? p.NumberOfVertices : null))
            .ToList()
            .AsReadOnly();

    internal List<Input> Inputs { get; } = new();

    /// <summary>
    /// Each output owns its Geometry until Dispose, and Results reads that geometry on every
    /// access, so read it before disposing.
    /// </summary>
    internal List<Output> Outputs { get; } = new();

    internal List<string> Messages { get; } = new();

    internal CurveInputState State { get; }

    internal bool Disposed { get; private set; }

    /// <summary>
    ///     Disposes AutoCAD geometry owned by the included outputs.
    /// </summary>
    public void Dispose()
    {
        // A repeated call returns here, so each output's geometry is disposed at most once.
        if (Disposed)
        {
            return;
        }

        // Only outputs own geometry; inputs hold just ObjectIds and metadata, so nothing of theirs
        // is freed.
        foreach (var output in Outputs)
        {
            output.Geometry.Dispose();
        }

        Disposed = true;
    }

    internal sealed record Input(ObjectId Id, CurveMetadata Metadata);

    /// <summary>
    /// When MeasuredLength is null, Results measures the curve as distance at EndParam minus
    /// distance at StartParam.
    /// </summary>
    internal sealed record Output(
        ObjectId Source,
        Curve Geometry,
        string Signature,
        double? MeasuredLength = null);
}
