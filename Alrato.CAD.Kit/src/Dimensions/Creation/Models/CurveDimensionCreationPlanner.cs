/*
 * Holds the options and result types for planning a curve dimension, which is written as a single
 * linear dimension. CurveDimensionCreationOptions carries the curve settings, and its Common
 * property turns them into the shared DimensionCreationOptions. CurveDimensionCreationPlan wraps
 * one DimensionCreationItem together with optional chord, far-chord and text reference points, the
 * values and a clamp flag. A non-null Reason marks the plan as rejected.
 */
namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

/// <summary>
/// Options for curve-dimension creation, convertible to the common linear options.
/// </summary>
public sealed record CurveDimensionCreationOptions
{
    public CurveDimensionKind Kind { get; init; } = CurveDimensionKind.Projection;
    public CreationFrame Frame { get; init; } = CreationFrame.World;
    public CreationDirection Direction { get; init; } = CreationDirection.Auto;
    public double AngleRadians { get; init; }
    public CreationPoint? Placement { get; init; }
    public string? StyleName { get; init; }
    public string? LayerName { get; init; }
    /// <summary>
    /// The defaults reuse the shared option constants, so an untouched curve option converts to the
    /// same tolerances as a default DimensionCreationOptions.
    /// </summary>
    public double LengthTolerance { get; init; } = DimensionCreationOptions.DefaultLengthTolerance;
    public double AngularTolerance { get; init; } = DimensionCreationOptions.DefaultAngularTolerance;

    /// <summary>
    /// A new instance is built on every read, so changes to a copy never affect this record.
    /// Aligned maps to Aligned mode, and every other kind falls back to Projection mode. All other
    /// fields are copied unchanged.
    /// </summary>
    internal DimensionCreationOptions Common => new()
    {
        Mode = Kind == CurveDimensionKind.Aligned ? DimensionCreationMode.Aligned : DimensionCreationMode.Projection,
        Frame = Frame,
        Direction = Direction,
        AngleRadians = AngleRadians,
        Placement = Placement,
        StyleName = StyleName,
        LayerName = LayerName,
        LengthTolerance = LengthTolerance,
        AngularTolerance = AngularTolerance
    };
}

/// <summary>
/// Curve-dimension plan that wraps one linear item, with optional chord
/// and text reference points.
/// </summary>
public sealed class CurveDimensionCreationPlan
{
    /// <summary>
    /// Only code in this assembly can build a plan. Leaving reason as null yields a plan that can
    /// be written.
    /// </summary>
    internal CurveDimensionCreationPlan(
        CurveDimensionKind kind,
        DimensionCreationItem linear,
        CreationPoint? chord,
        CreationPoint? farChord,
        CreationPoint? text,
        double geometry,
        double measured,
        bool clamped,
        string? reason = null)
    {
        Kind = kind;
        Linear = linear;
        ChordPoint = chord;
        FarChordPoint = farChord;
        TextReferencePoint = text;
        GeometricValue = geometry;
        ExpectedNativeMeasurement = measured;
        AnchorWasClamped = clamped;
        Reason = reason;
    }

    public CurveDimensionKind Kind { get; }
    public DimensionCreationItem Linear { get; }
    public CreationPoint? ChordPoint { get; }
    public CreationPoint? FarChordPoint { get; }
    public CreationPoint? TextReferencePoint { get; }
    public double GeometricValue { get; }
    public double ExpectedNativeMeasurement { get; }
    public bool AnchorWasClamped { get; }
    /// <summary>
    /// CanApply checks only this value. Unlike DimensionCreationPlan, it does not also require
    /// items, because Linear is always present.
    /// </summary>
    public string? Reason { get; }
    /// <summary>A plan without a rejection reason can be written.</summary>
    public bool CanApply => Reason is null;
}
