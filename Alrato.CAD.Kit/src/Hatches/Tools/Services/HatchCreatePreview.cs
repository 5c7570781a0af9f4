/*
 * Holds an immutable snapshot of hatch creation input for a long command: the plane, boundary
 * rings, per-loop source objects, topology, target layer, and the graph and bindings used for
 * later validation. Space is fixed to the database's current space at construction. The settable
 * internal properties carry state recorded after construction, and ResolvedPatternName starts as
 * the requested pattern name but may be replaced internally.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>长命令期间不可变且可校验的填充创建快照。</summary>
public sealed class HatchCreatePreview {
    internal HatchCreatePreview(Database database, HatchCreateOptions options,
        HatchPlaneDefinition plane, List<HatchRing> rings, List<ObjectId[]> loopSources,
        HatchTopology topology, ObjectId layer, string layerName, Dictionary<ObjectId,
        string> bindings, ObjectId[] graph, double tolerance) {
        Source = database; Space = database.CurrentSpaceId; Options = options;
        Plane = plane; ResolvedPatternName = options.PatternName; Rings = rings.AsReadOnly();
        LoopSources = loopSources; Topology = topology; LayerId = layer;
        LayerName = layerName; Bindings = bindings; GraphIds = graph;
        Tolerance = tolerance;
    }
    internal Database Source { get; }
    internal ObjectId Space { get; }
    internal ObjectId LayerId { get; }
    internal IReadOnlyList<ObjectId[]> LoopSources { get; }
    internal HatchTopology Topology { get; }
    internal Dictionary<ObjectId, string> Bindings { get; }
    internal ObjectId[] GraphIds { get; }
    internal double Tolerance { get; }
    internal bool Used { get; set; }
    internal string GraphicState { get; set; } = "";
    internal TypedValue[] ExpectedXData { get; set; } = [];
    internal string PatternState { get; set; } = "";
    internal string[] PatternDxf { get; set; }
    internal Dictionary<int, string> GeneratedBoundaryStates { get; } = [];
    public HatchCreateOptions Options { get; }
    public string ResolvedPatternName { get; internal set; }
    public HatchPlaneDefinition Plane { get; }
    public string LayerName { get; }
    public IReadOnlyList<HatchRing> Rings { get; }
    /// <summary>
    /// Computed by the topology for the selected island style on each access.
    /// </summary>
    public double Area => Topology.Area(Options.IslandStyle);
    /// <summary>
    /// Counts loops with no source objects, but only when boundaries are retained or the hatch is
    /// associative; three loops with one empty source list give 1, otherwise 0.
    /// </summary>
    public int GeneratedBoundaryCount => Options.RetainGeneratedBoundaries ||
        Options.Associative ? LoopSources.Count(ids => ids.Length == 0) : 0;
}
