/*
 * Models for planning a chain of crossing dimensions. The options record holds the frame, optional
 * start, end and placement points, the total flag and the tolerances, and it supplies shared
 * horizontal creation options. A plan holds the stations and the items to create; a station groups
 * the intersections that share one coordinate.
 */
using Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public sealed record CrossingDimensionCreationOptions {
    public CreationFrame Frame { get; init; } = CreationFrame.World;
    public CreationPoint? Start { get; init; }
    public CreationPoint? End { get; init; }
    public CreationPoint? Placement { get; init; }
    public bool IncludeTotal { get; init; } = true;
    public double TotalSpacing { get; init; } = double.NaN;
    public string? StyleName { get; init; }
    public string? LayerName { get; init; }
    public double LengthTolerance { get; init; } = 0.00000001;
    public double AngularTolerance { get; init; } = 0.00000001;

    /// <summary>
    /// Each read builds a new object with the direction fixed to horizontal; Start, End, Placement,
    /// IncludeTotal and TotalSpacing are not carried into it.
    /// </summary>
    internal DimensionCreationOptions Common => new() {
        Frame = Frame,
        Direction = CreationDirection.Horizontal,
        StyleName = StyleName,
        LayerName = LayerName,
        LengthTolerance = LengthTolerance,
        AngularTolerance = AngularTolerance
    };
}

public sealed class CrossingDimensionCreationPlan {
    internal CrossingDimensionCreationPlan(
        IEnumerable<CrossingDimensionStation> stations,
        IEnumerable<DimensionCreationItem> items,
        bool hasTotal = false,
        string? reason = null) {
        // Both sequences are copied into arrays, so later changes to the caller's collections do
        // not reach the plan.
        Stations = Array.AsReadOnly(stations.ToArray());
        Items = Array.AsReadOnly(items.ToArray());
        HasTotal = hasTotal;
        Reason = reason;
    }

    public IReadOnlyList<CrossingDimensionStation> Stations { get; }
    public IReadOnlyList<DimensionCreationItem> Items { get; }
    public bool HasTotal { get; }
    /// <summary>
    /// The total item is counted in Items, so four items with a total give three segments.
    /// </summary>
    public int SegmentCount => Items.Count - (HasTotal ? 1 : 0);
    public string? Reason { get; }
    /// <summary>
    /// A plan that has a reason, or that has no items, cannot be applied.
    /// </summary>
    public bool CanApply => Reason is null && Items.Count > 0;
}

public sealed record CrossingDimensionSourceIssue(string? SourceKey, string Reason);

public sealed class CrossingDimensionStation {
    internal CrossingDimensionStation(double coordinate, IEnumerable<CrossingIntersection> sources) {
        Coordinate = coordinate;
        Sources = Array.AsReadOnly(sources.ToArray());
        // The first intersection's position stands for the whole station, so the sources must not
        // be empty or this line throws.
        Representative = Sources[0].Position;
    }

    public double Coordinate { get; }
    public CreationPoint Representative { get; }
    public IReadOnlyList<CrossingIntersection> Sources { get; }
}

public sealed record CrossingIntersection(
    string SourceKey,
    string SegmentKey,
    CreationPoint Position
);

public sealed record CurveCreationGeometry(
    CurveCreationGeometryKind Kind,
    CreationPoint First,
    CreationPoint Second,
    CreationPoint Center,
    double Radius = 0,
    double SweepRadians = 0
);
