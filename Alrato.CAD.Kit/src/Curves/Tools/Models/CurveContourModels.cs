/*
 * Holds the result and settings records for contour work: a closed loop snapshot with its nesting
 * depth and area, and the tolerances and output choices that drive the conversion.
 */
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.Tools.Models;
/// <summary>封闭外轮廓及嵌套偏移所得洞口轮廓的顶点快照。</summary>
public sealed record CurveContourLoop(PolylineSnapshot Geometry,int Depth,double Area)
{
    /// <summary>
    /// Odd depths are holes and even depths are solid. For example, depth 0 is an outer loop, depth
    /// 1 is a hole in it, and depth 2 is an island inside that hole.
    /// </summary>
    public bool IsHole => Depth % 2 != 0;
}
/// <summary>转换、精准偏移与正负布尔所需的数值公差。</summary>
public sealed record CurveContourOptions(double ChordHeight,double VerificationTolerance,CurveContourOutput Output=CurveContourOutput.Polyline,CurveContourHoles Holes=CurveContourHoles.Preserve);
