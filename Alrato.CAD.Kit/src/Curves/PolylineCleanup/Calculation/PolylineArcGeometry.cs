/*
 * Turns one polyline edge, given by two vertices and a bulge, into straight-line or circular-arc
 * geometry with its length, axis-aligned bounds and signed segment area. It also intersects two
 * such edges. The constructor validates the input and fixes every derived field once, so the other
 * members only read this state. For arcs, Position maps a point to its fraction of the sweep;
 * Contains, ContainsInterior and PointAt build on it, and Intersections uses them to keep only
 * hits that fall inside both edges.
 */
using System;
using System.Collections.Generic;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;

/// <summary>
/// 多段线的一条直线段或圆弧段。
/// </summary>
internal sealed class PolylineArcGeometry
{
    private const double MachineEpsilon = 2.220446049250313E-16;
    /// <summary>
    /// Relative tolerance: it is scaled by coordinate size in Intersections and used unscaled on
    /// sweep fractions in Position, Contains and ContainsInterior.
    /// </summary>
    internal const double RoundoffFactor = 2.842170943040401E-14;

    // Original vertices A --> B，保留 AcDbPolyline 的直接 bulge 语义。
    internal readonly PolylinePoint A;
    internal readonly PolylinePoint B;
    // Center、radius 和 sweep 只在圆弧上计算。
    internal readonly PolylinePoint Center;
    internal readonly double Bulge;
    internal readonly double Radius;
    internal readonly double Sweep;
    internal readonly double Length;
    /// <summary>
    /// Signed area between the arc and its chord, R²(θ − sin θ)/2; it is zero for a straight edge.
    /// </summary>
    internal readonly double AreaCorrection;

    internal readonly double MinimumX;
    internal readonly double MinimumY;
    internal readonly double MaximumX;
    internal readonly double MaximumY;

    internal bool IsArc => Bulge != 0.0;

    internal PolylineArcGeometry(PolylinePoint a, PolylinePoint b, double bulge)
    {
        A = a; B = b; Bulge = bulge;
        double chord = PolylineGeometry.Distance(a, b);
        // A zero-length chord would leave the arc radius and center undefined, so coincident
        // endpoints are rejected along with any non-finite value.
        if (!Finite(a.X) || !Finite(a.Y) || !Finite(b.X) || !Finite(b.Y) || !Finite(chord) || chord == 0)
            throw new ArithmeticException("边的端点重合或局部坐标/长度不可表达。");
        MinimumX = Math.Min(a.X, b.X);
        MaximumX = Math.Max(a.X, b.X);
        MinimumY = Math.Min(a.Y, b.Y);
        MaximumY = Math.Max(a.Y, b.Y);
        if (bulge == 0)
        {
            Length = chord;
            return;
        }

        // Since bulge = tan(sweep/4), a bulge of 1 gives sweep π, a half circle; a negative bulge
        // gives a clockwise sweep.
        Sweep = 4 * Math.Atan(bulge);
        // k is the center's offset along the left normal, in chord units; for bulge 1, k = 0 and
        // the center is the chord midpoint.
        double k = (1 / bulge - bulge) / 4;
        // The center lies on the chord's perpendicular bisector.
        Center = new(a.X + (b.X - a.X) / 2 - (b.Y - a.Y) * k,
                     a.Y + (b.Y - a.Y) / 2 + (b.X - a.X) * k);
        // For bulge 1 this gives chord/4 · 2 = chord/2, matching the half-circle case.
        Radius = chord / 4 * (Math.Abs(bulge) + 1 / Math.Abs(bulge));
        Length = Radius * Math.Abs(Sweep);
        double sweepSquared = Sweep * Sweep;
        // For small sweeps, θ − sin θ is computed from its Taylor series, θ³/6 − θ⁵/120 + θ⁷/5040
        // − θ⁹/362880, because subtracting two nearly equal numbers would lose most significant
        // digits.
        double sweepMinusSine = Math.Abs(Sweep) < 0.01
            ? Sweep * sweepSquared * (1.0 / 6.0 - sweepSquared / 120.0
                + sweepSquared * sweepSquared / 5040.0
                - sweepSquared * sweepSquared * sweepSquared / 362880.0)
            : Sweep - Math.Sin(Sweep);
        AreaCorrection = Radius * Radius * sweepMinusSine / 2;
        if (!Finite(Center.X) || !Finite(Center.Y) || !Finite(Radius) || !Finite(Length)
            || !Finite(AreaCorrection) || Radius <= 0 || Length <= 0
            || Math.Abs(Sweep) >= 2 * Math.PI)
            throw new ArithmeticException("圆弧几何超出可可靠表达范围。");

        // Extend the bounds with the quadrant points that lie on the arc.
        for (int i = 0; i < 4; i++)
        {
            var candidate = new PolylinePoint(Center.X + Radius * Math.Cos(i * Math.PI / 2),
                                              Center.Y + Radius * Math.Sin(i * Math.PI / 2));
            if (!Contains(candidate)) continue;
            MinimumX = Math.Min(MinimumX, candidate.X);
            MaximumX = Math.Max(MaximumX, candidate.X);
            MinimumY = Math.Min(MinimumY, candidate.Y);
            MaximumY = Math.Max(MaximumY, candidate.Y);
        }
    }

    /// <summary>Returns the fraction swept from A to p, normalized to [0,1] inside the arc.</summary>
    internal double Position(PolylinePoint p)
    {
        double start = Math.Atan2(A.Y - Center.Y, A.X - Center.X);
        double amount = Math.Atan2(p.Y - Center.Y, p.X - Center.X) - start;
        // Flipping the sign makes angles grow in the sweep direction, so the result is measured
        // the same way for clockwise and counter-clockwise arcs.
        if (Sweep < 0) amount = -amount;               // Undo bulge direction.
        // C# % keeps the dividend's sign, so amount is still in (−2π, 2π) here; the next step
        // lifts clear negatives into [0, 2π). Points on the circle outside the arc then give
        // values above 1.
        amount %= 2 * Math.PI;
        const double tolerance = RoundoffFactor;
        if (amount < -tolerance) amount += 2 * Math.PI;
        return amount / Math.Abs(Sweep);
    }

    internal static (bool Colinear, List<PolylinePoint> Points) Intersections(
        PolylineArcGeometry first, PolylineArcGeometry second)
    {
        var points = new List<PolylinePoint>();
        // The tolerance grows with edge length, coordinate magnitude and radius, so the same test
        // works for large and small drawings.
        double scale = Math.Max(1, Math.Max(Math.Max(first.Length, second.Length),
            Math.Max(Math.Max(Math.Abs(first.A.X), Math.Abs(first.A.Y)),
                     Math.Max(Math.Abs(second.A.X), Math.Abs(second.A.Y)))));
        double tolerance = RoundoffFactor * Math.Max(scale, Math.Max(first.Radius, second.Radius));

        if (!first.IsArc && !second.IsArc)
        {
            var a = first.A; var b = first.B; var c = second.A; var d = second.B;
            int ab1 = PolylineGeometry.Orientation(a, b, c);
            int ab2 = PolylineGeometry.Orientation(a, b, d);
            int cd1 = PolylineGeometry.Orientation(c, d, a);
            int cd2 = PolylineGeometry.Orientation(c, d, b);

            // Collinear segments are compared on x, or on y if the first segment is vertical. An
            // overlap of positive length returns Colinear with no points; a single shared point
            // falls through to the endpoint checks below.
            if (ab1 == 0 && ab2 == 0)
            {
                bool useX = a.X != b.X;
                double overlap = Math.Max(Math.Min(useX ? a.X : a.Y, useX ? b.X : b.Y),
                                          Math.Min(useX ? c.X : c.Y, useX ? d.X : d.Y));
                double overlapEnd = Math.Min(Math.Max(useX ? a.X : a.Y, useX ? b.X : b.Y),
                                             Math.Max(useX ? c.X : c.Y, useX ? d.X : d.Y));
                if (overlap < overlapEnd) return (true, points);
            }

            // Strict opposite orientations on both segments mean a proper crossing; t is the
            // crossing parameter along a→b, from the 2D cross-product formula.
            if (ab1 * ab2 < 0 && cd1 * cd2 < 0)
            {
                double rx = b.X - a.X, ry = b.Y - a.Y;
                double sx = d.X - c.X, sy = d.Y - c.Y;
                double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / (rx * sy - ry * sx);
                points.Add(new(a.X + t * rx, a.Y + t * ry));
            }

            // Endpoints lying on the other segment are added as touches; this can repeat a point
            // that was already found.
            foreach (var p in new[] { a, b })
                if (PolylineGeometry.IsWithinSegment(p, c, d, 0)) points.Add(p);
            foreach (var p in new[] { c, d })
                if (PolylineGeometry.IsWithinSegment(p, a, b, 0)) points.Add(p);
            return (false, points);
        }

        if (first.IsArc != second.IsArc)
        {
            var line = first.IsArc ? second : first;
            var arc = first.IsArc ? first : second;
            double lx = (line.B.X - line.A.X) / line.Length;
            double ly = (line.B.Y - line.A.Y) / line.Length;
            double ox = arc.Center.X - line.A.X;
            double oy = arc.Center.Y - line.A.Y;
            // along is the foot of the perpendicular from the arc center onto the line, measured
            // from line.A; across is the center's signed distance from the line.
            double along = ox * lx + oy * ly;
            double across = ox * ly - oy * lx;
            double radial = arc.Radius - Math.Abs(across);
            if (radial < -tolerance) return (false, points);
            // (R − |d|)(R + |d|) equals R² − d² but keeps more precision near tangency; for R = 5
            // and |d| = 3, half = 4, giving candidates along ± 4.
            double half = Math.Sqrt(Math.Max(0, radial * (arc.Radius + Math.Abs(across))));
            foreach (double t in new[] { along - half, along + half })
            {
                if (t < -tolerance || t > line.Length + tolerance) continue;
                var p = new PolylinePoint(line.A.X + lx * t, line.A.Y + ly * t);
                if (arc.Contains(p)) points.Add(p);
            }
            return (false, points);
        }

        double distance = PolylineGeometry.Distance(first.Center, second.Center);
        if (distance <= tolerance && Math.Abs(first.Radius - second.Radius) <= tolerance)
        {
            // The arcs lie on the same circle. The second arc's endpoints split the first into
            // pieces, and any piece whose midpoint is strictly inside the second arc means they
            // overlap.
            var breaks = new List<double> { 0, 1 };
            foreach (var p in new[] { second.A, second.B })
            {
                double position = first.Position(p);
                if (position is > 0 and < 1) breaks.Add(position);
                if (first.Contains(p)) points.Add(p);
            }
            breaks.Sort();
            for (int i = 1; i < breaks.Count; i++)
                if (second.ContainsInterior(first.PointAt((breaks[i - 1] + breaks[i]) / 2)))
                    return (true, points);
            foreach (var p in new[] { first.A, first.B })
                if (second.Contains(p)) points.Add(p);
            return (false, points);
        }
        if ((distance <= tolerance && Math.Abs(first.Radius - second.Radius) > tolerance)
            || distance > first.Radius + second.Radius + tolerance
            || distance < Math.Abs(first.Radius - second.Radius) - tolerance)
            return (false, points);

        // offset is the distance from the first center to the common chord, ((r1² − r2²)/d + d)/2.
        // With r1 = r2 = 5 and d = 6, offset = 3 and halfChord = √(2·8) = 4.
        double offset = ((first.Radius - second.Radius) * (first.Radius + second.Radius) / distance + distance) / 2;
        double halfH = first.Radius - Math.Abs(offset);
        if (halfH < -tolerance) return (false, points);
        double halfChord = Math.Sqrt(Math.Max(0, halfH * (first.Radius + Math.Abs(offset))));
        double ux = (second.Center.X - first.Center.X) / distance;
        double uy = (second.Center.Y - first.Center.Y) / distance;
        foreach (int side in new[] { -1, 1 })
        {
            // The two candidates lie at ±halfChord along the perpendicular to the center line;
            // each is kept only if it lies on both arcs.
            var p = new PolylinePoint(first.Center.X + ux * offset - side * uy * halfChord,
                                      first.Center.Y + uy * offset + side * ux * halfChord);
            if (first.Contains(p) && second.Contains(p)) points.Add(p);
        }
        return (false, points);
    }

    /// <summary>
    /// t is the fraction along the edge: linear for a line; for an arc it is the start angle plus
    /// Sweep·t, so t = 0.5 is the arc midpoint.
    /// </summary>
    internal PolylinePoint PointAt(double t)
    {
        if (!IsArc) return new(A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t);
        double angle = Math.Atan2(A.Y - Center.Y, A.X - Center.X) + Sweep * t;
        return new(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle));
    }

    /// <summary>
    /// Exact endpoint matches are accepted first, so the vertices themselves count as inside even
    /// if Position rounds them slightly out of range.
    /// </summary>
    private bool Contains(PolylinePoint p) => p == A || p == B
        || (Position(p) is >= -RoundoffFactor and <= 1 + RoundoffFactor);
    private bool ContainsInterior(PolylinePoint p) => Position(p) is > RoundoffFactor and < 1 - RoundoffFactor;
    private static bool Finite(double value) => PolylineGeometry.IsFinite(value);
}
