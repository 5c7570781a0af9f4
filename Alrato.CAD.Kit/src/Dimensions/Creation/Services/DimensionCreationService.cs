/*
 * Holds the preview and result shapes for point-based dimension creation. The preview keeps the
 * database, space and environment internal, exposes the plan, points and options, and allows
 * applying only when analysis produced an environment, no reason and an applicable plan.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

public sealed class DimensionCreationPreview
{
    internal DimensionCreationPreview(Database database, ObjectId space, CreationPoint[] points, DimensionCreationOptions options,
        DimensionCreationPlan plan, CreationEnvironment? environment, string? reason)
    {
        Database = database;
        Space = space;
        // The points array is wrapped in a read-only view, so callers cannot change it through
        // Points.
        Points = new ReadOnlyCollection<CreationPoint>(points);
        Options = options;
        Plan = plan;
        Environment = environment;
        // Unlike the curve preview, the plan is required here, so its reason is always available
        // as the fallback.
        Reason = reason ?? plan.Reason;
    }

    public DimensionCreationPlan Plan { get; }
    public IReadOnlyList<CreationPoint> Points { get; }
    public DimensionCreationOptions Options { get; }
    public string? Reason { get; }
    public bool CanApply => Environment is not null && Reason is null && Plan.CanApply;
    public string? StyleName => Environment?.StyleName;
    public string? LayerName => Environment?.LayerName;
    public bool LayerOff => Environment?.LayerOff ?? false;
    internal Database Database { get; }
    internal ObjectId Space { get; }
    internal CreationEnvironment? Environment { get; }
}

public sealed record DimensionCreationResult(IReadOnlyList<ObjectId> CreatedIds, bool Committed)
{
    public int CreatedCount => CreatedIds.Count;
}
