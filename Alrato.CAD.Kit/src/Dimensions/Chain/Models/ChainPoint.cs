/*
 * An immutable 3D point whose text uses invariant, round-trip number formatting.
 */
namespace Alrato.CAD.Kit.Dimensions.Chain.Models;

public readonly record struct ChainPoint(double X, double Y, double Z)
{
    public override string ToString()
        => FormattableString.Invariant($"({X:R}, {Y:R}, {Z:R})");
}
