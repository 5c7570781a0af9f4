using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Calculation;

/// <summary>
/// Plane geometry of a closed ring of line and bulge (arc) segments; the last vertex joins the
/// first.
/// </summary>
public static class HatchRingGeometry
{
    private const int MaximumArcSegments = 256;

    /// <summary>Positive for counter-clockwise rings; each arc adds its circular segment.</summary>
    public static double SignedArea(HatchRing ring)
    {
        if (ring is null) throw new ArgumentNullException(nameof(ring));
        var vertices = ring.Vertices;
        var area = 0.0;
        for (var i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            area += (a.X * b.Y - b.X * a.Y) / 2.0;
            if (a.Bulge != 0)
            {
                // The circular segment between chord and arc: r²(θ - sin θ)/2, signed by the bulge.
                var chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                var theta = 4.0 * Math.Atan(Math.Abs(a.Bulge));
                var radius = chord / (2.0 * Math.Sin(theta / 2.0));
                area += Math.Sign(a.Bulge) * radius * radius * (theta - Math.Sin(theta)) / 2.0;
            }
        }
        return area;
    }

    /// <summary>The larger side of the ring's vertex box.</summary>
    public static double Size(HatchRing ring)
    {
        if (ring is null) throw new ArgumentNullException(nameof(ring));
        if (ring.Vertices.Count == 0) return 0;
        return Math.Max(ring.Vertices.Max(v => v.X) - ring.Vertices.Min(v => v.X),
            ring.Vertices.Max(v => v.Y) - ring.Vertices.Min(v => v.Y));
    }

    /// <summary>
    /// Boundary when the point is within tolerance of an edge; otherwise Inside or Outside by the
    /// even-odd rule. Arcs are followed as chords whose sagitta stays below the tolerance.
    /// </summary>
    public static HatchPointLocation Locate(HatchRing ring, HatchPoint point, double tolerance)
    {
        if (ring is null) throw new ArgumentNullException(nameof(ring));
        var path = Flatten(ring, tolerance);
        var inside = false;
        for (var i = 0; i < path.Count; i++)
        {
            var a = path[i];
            var b = path[(i + 1) % path.Count];
            if (DistanceToSegment(point, a, b) <= tolerance) return HatchPointLocation.Boundary;
            if ((a.Y > point.Y) != (b.Y > point.Y)
                && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside ? HatchPointLocation.Inside : HatchPointLocation.Outside;
    }

    private static List<HatchPoint> Flatten(HatchRing ring, double tolerance)
    {
        var points = new List<HatchPoint>();
        var vertices = ring.Vertices;
        for (var i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            points.Add(new HatchPoint(a.X, a.Y));
            if (a.Bulge == 0) continue;
            var chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            if (chord == 0) continue;
            var theta = 4.0 * Math.Atan(a.Bulge);
            var radius = chord / (2.0 * Math.Sin(Math.Abs(theta) / 2.0));
            // Centre on the left of the chord for a positive bulge (counter-clockwise arc).
            var mx = (a.X + b.X) / 2.0;
            var my = (a.Y + b.Y) / 2.0;
            var d = radius * Math.Cos(Math.Abs(theta) / 2.0) * Math.Sign(a.Bulge);
            var nx = -(b.Y - a.Y) / chord;
            var ny = (b.X - a.X) / chord;
            var cx = mx + nx * d * (Math.Abs(a.Bulge) > 1 ? -1 : 1);
            var cy = my + ny * d * (Math.Abs(a.Bulge) > 1 ? -1 : 1);
            var start = Math.Atan2(a.Y - cy, a.X - cx);
            var step = tolerance > 0 && radius > tolerance ? 2.0 * Math.Acos(1.0 - tolerance / (2.0 * radius)) : Math.PI / 8;
            var count = (int)Math.Min(MaximumArcSegments, Math.Max(2, Math.Ceiling(Math.Abs(theta) / step)));
            for (var k = 1; k < count; k++)
            {
                var angle = start + theta * k / count;
                points.Add(new HatchPoint(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle)));
            }
        }
        return points;
    }

    private static double DistanceToSegment(HatchPoint p, HatchPoint a, HatchPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = dx * dx + dy * dy;
        var t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
        var x = a.X + t * dx - p.X;
        var y = a.Y + t * dy - p.Y;
        return Math.Sqrt(x * x + y * y);
    }
}
