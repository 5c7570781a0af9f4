/*
 * Immutable edge parameters held per vertex: the bulge, start width and end width.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public readonly record struct PolylineSegment(
    double Bulge,
    double StartWidth,
    double EndWidth);
