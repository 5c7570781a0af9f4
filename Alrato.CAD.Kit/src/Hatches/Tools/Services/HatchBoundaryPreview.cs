/*
 * Holds a read-only snapshot of one boundary action over a set of hatch items, used both for
 * preview and for the final commit. It also keeps the source database, the space current at
 * construction and the draw-order tracker. The public totals are recomputed from Items on each
 * access.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using System.Collections.Generic;
using System.Linq;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>兼顾预览与最终提交的只读拓扑操作快照。</summary>
public sealed class HatchBoundaryPreview {
    internal HatchBoundaryPreview(Database source,
        HatchBoundaryAction action, List<HatchBoundaryItem> items,
        Dictionary<ObjectId, string> bindings, ObjectId[] graph,
        double tolerance, HatchBoundaryOrder order) {
        Source = source; Space = source.CurrentSpaceId; Action = action;
        Items = items.AsReadOnly(); Bindings = bindings; Graph = graph;
        Tolerance = tolerance; Order = order;
    }
    internal Database Source { get; }
    internal ObjectId Space { get; }
    internal Dictionary<ObjectId, string> Bindings { get; }
    internal ObjectId[] Graph { get; }
    internal double Tolerance { get; }
    internal bool Used { get; set; }
    internal HatchBoundaryOrder Order { get; }
    public HatchBoundaryAction Action { get; }
    public IReadOnlyList<HatchBoundaryItem> Items { get; }
    public int ChangedCount => Items.Count(i => i.Changed);
    /// <summary>
    /// Each item adds its part count minus one, so an item split into three parts adds 2 and an
    /// unsplit item adds 0.
    /// </summary>
    public int NewHatchCount => Items.Sum(i => i.Parts.Count - 1);
    public int GeneratedBoundaryCount => Items.Sum(i => i.GeneratedBoundaryCount);
    public double BeforeArea => Items.Sum(i => i.Original.Area);
    public double AfterArea => Items.Sum(i => i.AfterArea);
}
