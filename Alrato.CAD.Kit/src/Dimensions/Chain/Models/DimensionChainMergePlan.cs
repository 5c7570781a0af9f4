/*
 * Snapshots one validated merge: the reference dimension, the source dimension keys, the merged
 * endpoints and the expected measurement with its tolerance. Only internal code can create it, and
 * every property is get-only.
 */
namespace Alrato.CAD.Kit.Dimensions.Chain.Models;

/// <summary>由一次校验产生的只读连接方案。</summary>
public sealed class DimensionChainMergePlan
{
    internal DimensionChainMergePlan(
        DimensionChainInput reference,
        IEnumerable<string> sourceKeys,
        ChainPoint first,
        ChainPoint second,
        double measurement,
        double measurementTolerance)
    {
        Reference = reference;
        // The keys are copied into an array, so later changes to the passed sequence leave the
        // plan unchanged.
        SourceKeys = Array.AsReadOnly(sourceKeys.ToArray());
        First = first;
        Second = second;
        ExpectedMeasurement = measurement;
        MeasurementTolerance = measurementTolerance;
    }

    public DimensionChainInput Reference { get; }

    public IReadOnlyList<string> SourceKeys { get; }

    public ChainPoint First { get; }

    public ChainPoint Second { get; }

    public double ExpectedMeasurement { get; }

    public double MeasurementTolerance { get; }
}
