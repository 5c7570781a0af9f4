/*
 * Models describe a source object for dimensioning (its key, description, bounds, point features
 * and radial sources), the options for dimensioning it, and the resulting plan. A plan groups
 * linear items into per-side chains of stations, adds separate radius items, and keeps the bounds
 * plus an optional reason. Chains and plans copy their inputs into read-only arrays at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public sealed record ObjectCreationFeature(string SourceKey, string FeatureKey, CreationPoint Position);

public sealed record ObjectCreationRadialSource(
    string SourceKey, string FeatureKey, CreationPoint Center, CreationPoint ChordPoint);

public sealed record ObjectCreationSource(
    string Key, string Description, ObjectCreationBounds Bounds,
    IReadOnlyList<ObjectCreationFeature> Features,
    IReadOnlyList<ObjectCreationRadialSource> Radii);

public sealed record ObjectDimensionCreationOptions
{
    public CreationFrame Frame { get; init; } = CreationFrame.World;
    public CreationPoint? ReferencePoint { get; init; }
    public double Offset { get; init; } = double.NaN;
    public bool IncludeRadii { get; init; } = true;
    public string? StyleName { get; init; }
    public string? LayerName { get; init; }
    public double LengthTolerance { get; init; } = 1e-8;
    public double AngularTolerance { get; init; } = 1e-8;

    /// <summary>
    /// Builds a new options object on each access, passing on frame, style, layer and both
    /// tolerances but always setting Direction to Horizontal; ReferencePoint, Offset and
    /// IncludeRadii are not passed on.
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

public sealed class ObjectDimensionChain
{
    internal ObjectDimensionChain(
        ObjectDimensionSide side,
        IEnumerable<ObjectDimensionStation> stations,
        IEnumerable<DimensionCreationItem> items)
    {
        Side = side;
        // ToArray enumerates each input once and stores a new array, so later changes to the
        // caller's collection do not reach the chain.
        Stations = Array.AsReadOnly(stations.ToArray());
        Items = Array.AsReadOnly(items.ToArray());
    }

    public ObjectDimensionSide Side { get; }
    public IReadOnlyList<ObjectDimensionStation> Stations { get; }
    public IReadOnlyList<DimensionCreationItem> Items { get; }
}

public sealed class ObjectDimensionCreationPlan
{
    internal ObjectDimensionCreationPlan(
        IEnumerable<ObjectDimensionChain> chains,
        IEnumerable<ObjectDimensionRadiusItem> radii,
        ObjectCreationBounds bounds,
        string? reason = null)
    {
        Chains = Array.AsReadOnly(chains.ToArray());
        Radii = Array.AsReadOnly(radii.ToArray());
        Bounds = bounds;
        Reason = reason;
    }

    public IReadOnlyList<ObjectDimensionChain> Chains { get; }
    public IReadOnlyList<ObjectDimensionRadiusItem> Radii { get; }
    public ObjectCreationBounds Bounds { get; }
    /// <summary>
    /// Counts items over all chains, e.g. chains of 3 and 2 items give 5; with one radius,
    /// CreatedCount is 6.
    /// </summary>
    public int LinearCount => Chains.Sum(chain => chain.Items.Count);
    public int CreatedCount => LinearCount + Radii.Count;
    public string? Reason { get; }
    /// <summary>
    /// A plan with a reason cannot be applied even when it holds items, and neither can an empty
    /// plan.
    /// </summary>
    public bool CanApply => Reason is null && CreatedCount > 0;
}
