/*
 * Immutable X, Y, Z triple that carries offsets into the arrangement calculators.
 */
namespace Alrato.CAD.Kit.Objects.Arrangement.Models;

public sealed record ArrangementVector(double X, double Y, double Z);
