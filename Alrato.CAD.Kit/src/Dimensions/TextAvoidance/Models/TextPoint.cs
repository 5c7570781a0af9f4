/*
 * Holds an immutable two-dimensional point, compared by its X and Y values.
 */
namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

public readonly record struct TextPoint(double X, double Y);
