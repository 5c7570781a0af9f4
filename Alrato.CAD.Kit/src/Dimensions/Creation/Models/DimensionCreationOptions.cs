/*
 * Shared linear-dimension settings and the per-dimension item record that plans carry. By default
 * it uses Projection mode, an Auto direction, the World frame and tolerances of 1e-8.
 */
namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public sealed record DimensionCreationOptions
{
    /// <summary>
    /// Both option records use these as their defaults, so their tolerances start out equal.
    /// </summary>
    public const double DefaultLengthTolerance = 1e-8;
    public const double DefaultAngularTolerance = 1e-8;

    public DimensionCreationMode Mode { get; init; } = DimensionCreationMode.Projection;
    public CreationDirection Direction { get; init; } = CreationDirection.Auto;
    public double AngleRadians { get; init; }
    public CreationFrame Frame { get; init; } = CreationFrame.World;
    public CreationPoint? Placement { get; init; }
    public string? StyleName { get; init; }
    public string? LayerName { get; init; }
    public double LengthTolerance { get; init; } = DefaultLengthTolerance;
    public double AngularTolerance { get; init; } = DefaultAngularTolerance;
}

/// <summary>
/// Index and the points, rotation and two values of one planned linear dimension. GeometricValue
/// and ExpectedNativeMeasurement are stored separately, so they may differ.
/// </summary>
public sealed record DimensionCreationItem(
    int Index,
    CreationPoint First,
    CreationPoint Second,
    CreationPoint LinePoint,
    double RotationRadians,
    double GeometricValue,
    double ExpectedNativeMeasurement);
