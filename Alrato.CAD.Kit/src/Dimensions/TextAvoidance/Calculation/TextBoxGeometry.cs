/*
 * Geometry helpers for text boxes. Validate rejects boxes whose corners are not finite, or that do
 * not form a strictly convex outline in perimeter order. Intersects tests two boxes for overlap,
 * or for lying closer than a required gap, using separating axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Calculation;

internal static class TextBoxGeometry
{
    internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    internal static void Validate(TextBox box)
    {
        if (box == null) throw new ArgumentException("文字框不能为空。");
        IReadOnlyList<TextPoint> points = box.Corners;
        int sign = 0;
        for (int i = 0; i < points.Count; i++)
        {
            // Three consecutive corners, wrapping around, are taken, so every corner is checked
            // once as a and every turn once as the middle vertex.
            TextPoint a = points[i], b = points[(i + 1) % points.Count], c = points[(i + 2) % points.Count];
            if (!IsFinite(a.X) || !IsFinite(a.Y)) throw new ArgumentException("文字框包含非有限坐标。");
            double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            // A zero cross product means repeated or collinear corners, and a sign change means a
            // reflex turn, so all turns must go the same way.
            if (!IsFinite(cross) || cross == 0 || (sign != 0 && Math.Sign(cross) != sign))
                throw new ArgumentException("文字框必须是按周界排序、非退化的凸四边形。");
            sign = Math.Sign(cross);
        }
    }

    internal static bool Intersects(
        TextBox first,
        TextBox second,
        double gap,
        double tolerance)
    {

        foreach (TextBox shape in new[] { first, second })
        {
            IReadOnlyList<TextPoint> corners = shape.Corners;
            for (int i = 0; i < corners.Count; i++)
            {
                TextPoint start = corners[i];
                TextPoint end = corners[(i + 1) % corners.Count];
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                // For boxes that pass Validate, no edge has zero length, so this unit normal stays
                // finite.
                double length = Math.Sqrt(dx * dx + dy * dy);
                double axisX = -dy / length;
                double axisY = dx / length;
                double[] firstProjection = first.Corners.Select(p => p.X * axisX + p.Y * axisY).ToArray();
                double[] secondProjection = second.Corners.Select(p => p.X * axisX + p.Y * axisY).ToArray();
                double firstMax = firstProjection.Max();
                double secondMax = secondProjection.Max();
                double firstMin = firstProjection.Min();
                double secondMin = secondProjection.Min();
                // Boxes are apart once their projections are separated by at least gap minus
                // tolerance; for example, [0, 2] and [3, 5] with gap 1 and tolerance 0 give 3 <=
                // 3, so false.
                if (firstMax + gap <= secondMin + tolerance || secondMax + gap <= firstMin + tolerance)
                    return false;
            }
        }
        // No edge normal of either box separated them.
        return true;
    }
}
