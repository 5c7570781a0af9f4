/*
 * Declares the enumerations shared by the Clipper2Lib polygon clipping and offsetting code:
 * point-in-polygon results, offset join and end styles, path roles, clip operations, fill rules
 * and internal states used while processing vertices and edges.
 */
using System;

namespace Clipper2Lib
{
  [Flags]
  public enum PointInPolygonResult
  {
    IsOn = 0,
    IsInside = 1,
    IsOutside = 2
  };

  public enum JoinType
  {
    Miter,
    Square,
    Bevel,
    Round
  };

  public enum EndType
  {
    Polygon,
    Joined,
    Butt,
    Square,
    Round
  };

  public enum PathType
  {
    Subject,
    Clip
  };

  internal enum PipResult
  {
    Inside,
    Outside,
    OnEdge
  };

  public enum ClipType
  {
    NoClip,
    Intersection,
    Union,
    Difference,
    Xor
  };

  public enum FillRule
  {
    EvenOdd,
    NonZero,
    Positive,
    Negative
  };

  internal enum JoinWith
  {
    None,
    Left,
    Right
  };

  internal enum HorzPosition
  {
    Bottom,
    Middle,
    Top
  };

  [Flags]
  internal enum VertexFlags
  {
    /// <summary>
    /// Values are distinct bits, so a vertex can carry several flags at once combined with bitwise
    /// OR; None is the empty set.
    /// </summary>
    None = 0,
    OpenStart = 1,
    OpenEnd = 2,
    LocalMax = 4,
    LocalMin = 8
  };
}
