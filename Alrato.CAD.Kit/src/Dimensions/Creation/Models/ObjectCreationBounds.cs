/*
 * An axis-aligned XY bounding box that reports whether its corner values are usable.
 */
namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

/// <summary>
/// Axis-aligned XY bounds.
/// </summary>
public readonly record struct ObjectCreationBounds(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>
    /// Zero width is allowed: MinX = MaxX = 5 is valid, but MinX = 6 with MaxX = 5 is not.
    /// </summary>
    public bool IsValid =>
        CreationPoint.Finite(MinX) && CreationPoint.Finite(MinY) && CreationPoint.Finite(MaxX) && CreationPoint.Finite(MaxY)
        && MinX <= MaxX && MinY <= MaxY;
}
