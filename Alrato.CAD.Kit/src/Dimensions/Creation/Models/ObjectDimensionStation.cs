/*
 * Defines immutable models for creating object dimensions: a radius item record, a record pairing
 * a source key with a reason, and a station that groups source features at one coordinate. The
 * station copies its sources and takes the first source's position as its representative point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public sealed record ObjectDimensionRadiusItem(
    int Index,
    string SourceKey,
    string FeatureKey,
    CreationPoint Center,
    CreationPoint ChordPoint,
    double GeometricValue,
    double ExpectedNativeMeasurement);

public sealed record ObjectDimensionSourceIssue(string SourceKey, string Reason);

public sealed class ObjectDimensionStation
{
    internal ObjectDimensionStation(double coordinate, IReadOnlyList<ObjectCreationFeature> sources)
    {
        Coordinate = coordinate;
        // ToArray snapshots the caller's list, so later changes to that list do not reach Sources.
        Sources = Array.AsReadOnly(sources.ToArray());
        // Requires at least one source, because an empty list makes this index throw.
        Representative = Sources[0].Position;
    }

    public double Coordinate { get; }
    public CreationPoint Representative { get; }
    public IReadOnlyList<ObjectCreationFeature> Sources { get; }
}
