/*
 * Turns a drag from first to last into a polyline for an ink shape. A line keeps the two points, a
 * rectangle closes by repeating first, and an ellipse is inscribed in the dragged box. All output
 * points lie at first's Z.
 */
using Alrato.CAD.Kit.Review.Annotations.Models;
namespace Alrato.CAD.Kit.Review.Annotations.Calculation;
public static class NoteInkGeometry
{
    /// <summary>
    /// Each ellipse step is 5°, and the range yields 73 points, so the last point repeats the first
    /// and closes the loop.
    /// </summary>
    private const int EllipseSegments = 72;
    public static NotePoint[] Shape(NoteInkShape shape, NotePoint first, NotePoint last)
    {
        // Rejects NaN and infinite coordinates, and any pair whose Z values differ by more than
        // 1e-8.
        if (!(NoteGeometry.Finite(first.X) && NoteGeometry.Finite(first.Y) && NoteGeometry.Finite(first.Z) && NoteGeometry.Finite(last.X) && NoteGeometry.Finite(last.Y) && NoteGeometry.Finite(last.Z)) || Math.Abs(first.Z - last.Z) > 1.0E-08) throw new ArgumentException("笔迹形状必须具有有限的共面坐标。");
        return shape switch
        {
            NoteInkShape.Line => [first,last],
            NoteInkShape.Rectangle => [first,new(last.X,first.Y,first.Z),last,new(first.X,last.Y,first.Z),first],
            NoteInkShape.Ellipse => Enumerable.Range(0, EllipseSegments + 1).Select(i => { double a = 2 * Math.PI * i / EllipseSegments; return new NotePoint((first.X + last.X) / 2 + (last.X - first.X) / 2 * Math.Cos(a), (first.Y + last.Y) / 2 + (last.Y - first.Y) / 2 * Math.Sin(a), first.Z); }).ToArray(),
            _ => throw new ArgumentException("不支持的笔迹形状。")
        };
    }
}
