/*
 * An immutable two-dimensional vertex position with value equality on X and Y.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public readonly record struct PolylinePoint(double X, double Y);
