/*
 * Alignment mode, Near by default, with a position tolerance of 1e-8.
 */
namespace Alrato.CAD.Kit.Objects.Arrangement.Models;

public sealed record ObjectAlignmentOptions(
    ObjectAlignmentMode Mode = ObjectAlignmentMode.Near,
    double PositionTolerance = 0.00000001);
