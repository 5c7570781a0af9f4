using System;

namespace AlbeDor.MathLib.Csg;
/// <summary>
/// Splitpolygon return value.
/// </summary>

public struct SplitPolygonResult 
{
    /// <summary>
    /// Classification code for the split; Front and Back may be null when the polygon falls on one
    /// side only.
    /// </summary>
    public int Type;
    public CsgPolygon? Front;
    public CsgPolygon? Back;
}
