/*
 * Records, under one key, a box before and after plus DeltaY.
 */
namespace Alrato.CAD.Kit.Objects.Arrangement.Models;

public sealed record ObjectAlignmentChange(
    string Key,
    ObjectAlignmentBounds Before,
    ObjectAlignmentBounds After,
    double DeltaY);
