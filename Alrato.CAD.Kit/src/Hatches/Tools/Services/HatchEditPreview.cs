/*
 * Carries the outcome of a hatch edit preview: the database and space it was built against, the
 * patch, the inspected hatches, how many changed and the tolerance used. Layer bindings, an
 * ordering plan and a used flag stay changeable after construction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

public sealed class HatchEditPreview
{
    internal Dictionary<ObjectId, string> TargetLayerBindings { get; } = new();
    internal HatchOrderPlan? OrderPlan { get; set; }

    internal HatchEditPreview(Database database, ObjectId space,
        HatchEditPatch patch, List<HatchInspection> items, int changedCount,
        double tolerance)
    {
        Source = database;
        Space = space;
        Patch = patch;
        Items = items.AsReadOnly();
        ChangedCount = changedCount;
        Tolerance = tolerance;
    }

    internal Database Source { get; }
    internal ObjectId Space { get; }
    internal double Tolerance { get; }
    internal bool Used { get; set; }
    public IReadOnlyList<HatchInspection> Items { get; }
    public HatchEditPatch Patch { get; }
    public int ChangedCount { get; }
}
