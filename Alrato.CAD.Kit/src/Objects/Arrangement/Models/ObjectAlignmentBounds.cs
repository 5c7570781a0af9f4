/*
 * Immutable axis-aligned box given by its minimum and maximum corner coordinates.
 */
namespace Alrato.CAD.Kit.Objects.Arrangement.Models;

public sealed record ObjectAlignmentBounds(
    double MinX,
    double MinY,
    double MinZ,
    double MaxX,
    double MaxY,
    double MaxZ);
