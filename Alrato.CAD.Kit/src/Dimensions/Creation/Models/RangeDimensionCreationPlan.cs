/*
 * Models for planning range dimensions along contours. A contour holds a key, a role and its curve
 * segments. A contour plan pairs that contour with its signed area, its edge dimension items and
 * the indices of its arc segments. The overall plan collects contour plans and flattens their
 * items. The options map onto the shared dimension options through Common. A plan can be applied
 * only when it has no reason set and holds at least one item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public enum RangeContourRole
{
    UnitBoundary,
    UserBoundary,
    Void
}

public enum RangeDimensionSide
{
    Inside,
    Outside,
    Region
}

public sealed class RangeDimensionContour
{
    public RangeDimensionContour(string key, RangeContourRole role, IEnumerable<CurveCreationGeometry> segments)
    {
        Key = key;
        Role = role;
        // A null segments argument throws before copying, while key is stored without any check.
        Segments = Array.AsReadOnly((segments ?? throw new ArgumentNullException(nameof(segments))).ToArray());
    }

    public string Key { get; }
    public RangeContourRole Role { get; }
    public IReadOnlyList<CurveCreationGeometry> Segments { get; }
}

public sealed record RangeDimensionEdgeItem(
    string ContourKey,
    int SegmentIndex,
    DimensionCreationItem Dimension);

public sealed class RangeDimensionContourPlan
{
    internal RangeDimensionContourPlan(
        RangeDimensionContour contour,
        double signedArea,
        IEnumerable<RangeDimensionEdgeItem> items,
        IEnumerable<int> arcSegments)
    {
        Contour = contour;
        SignedArea = signedArea;
        // Both sequences are enumerated once here and frozen as read-only arrays.
        Items = Array.AsReadOnly(items.ToArray());
        ArcSegmentIndices = Array.AsReadOnly(arcSegments.ToArray());
    }

    public RangeDimensionContour Contour { get; }
    public double SignedArea { get; }
    public IReadOnlyList<RangeDimensionEdgeItem> Items { get; }
    public IReadOnlyList<int> ArcSegmentIndices { get; }
}

public sealed record RangeDimensionCreationOptions
{
    public CreationFrame Frame { get; init; } = CreationFrame.World;
    public double Offset { get; init; } = double.NaN;
    public RangeDimensionSide Side { get; init; } = RangeDimensionSide.Inside;
    public bool AllowStraightEdgesOnly { get; init; }
    public string? StyleName { get; init; }
    public string? LayerName { get; init; }
    public double LengthTolerance { get; init; } = 1e-8;
    public double AngularTolerance { get; init; } = 1e-8;

    /// <summary>
    /// Builds a new options object on each access, always with Horizontal direction. Offset, Side
    /// and AllowStraightEdgesOnly are not carried into it.
    /// </summary>
    internal DimensionCreationOptions Common => new()
    {
        Frame = Frame,
        Direction = CreationDirection.Horizontal,
        StyleName = StyleName,
        LayerName = LayerName,
        LengthTolerance = LengthTolerance,
        AngularTolerance = AngularTolerance
    };
}

public sealed class RangeDimensionCreationPlan
{
    internal RangeDimensionCreationPlan(IEnumerable<RangeDimensionContourPlan> contours, string? reason = null)
    {
        Contours = Array.AsReadOnly(contours.ToArray());
        // Items are taken in contour order, then in each contour's item order, once at
        // construction.
        Items = Array.AsReadOnly(Contours.SelectMany(contour => contour.Items).ToArray());
        Reason = reason;
    }

    public IReadOnlyList<RangeDimensionContourPlan> Contours { get; }
    public IReadOnlyList<RangeDimensionEdgeItem> Items { get; }
    /// <summary>
    /// Recomputed on each access; for example, contours with 2 and 1 arc indices give 3.
    /// </summary>
    public int ArcCount => Contours.Sum(contour => contour.ArcSegmentIndices.Count);
    public string? Reason { get; }
    /// <summary>
    /// A reason blocks applying even when items exist, and an empty plan cannot be applied either.
    /// </summary>
    public bool CanApply => Reason is null && Items.Count > 0;
}
