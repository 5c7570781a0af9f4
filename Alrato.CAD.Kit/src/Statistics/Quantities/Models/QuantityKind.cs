namespace Alrato.CAD.Kit.Statistics.Quantities.Models;

/// <summary>
/// Length is zero, the value an unset kind holds.
/// </summary>
public enum QuantityKind
{
    Length,
    Area,
    Blocks
}
