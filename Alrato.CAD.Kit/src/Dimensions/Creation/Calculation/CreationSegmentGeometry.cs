/*
 * Checks source segments (lines, circles and directed arcs) against a working frame, and tests
 * whether a point lies on such a segment, within length and angular tolerances. Validate returns
 * null when a segment is usable and a reason message otherwise. Contains relies on a segment that
 * has already passed Validate, for example a line of nonzero length. Both methods map points into
 * frame-local coordinates with ToLocal and treat a local Z within the length tolerance as on the
 * plane. Positive folds angles into [0, 2π) so the arc sweep test can compare them.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation;

/// <summary>来源段（直线、圆、有向圆弧）在工作平面中的几何校验与点包含判断。</summary>
internal static class CreationSegmentGeometry
{
    /// <summary>
    /// Serves as the modulus in Positive and as the upper bound on an arc's absolute sweep.
    /// </summary>
    internal const double FullTurn = 2 * Math.PI;

    /// <summary>验证来源段的平面性与几何量；有效时返回 null，否则返回原因。</summary>
    internal static string? Validate(
        CurveCreationGeometry value, CreationFrame frame,
        double lengthTolerance, double angularTolerance)
    {
        // Out-of-range kind values are rejected here because the later branches treat every
        // non-Line kind as a circle or an arc.
        if (!Enum.IsDefined(typeof(CurveCreationGeometryKind), value.Kind))
            return "未知的来源段类型。";

        if (value.Kind == CurveCreationGeometryKind.Line)
            return Planar(value.First, frame, lengthTolerance) && Planar(value.Second, frame, lengthTolerance) &&
                CreationPoint.Finite(value.First.DistanceTo(value.Second)) && value.First.DistanceTo(value.Second) > lengthTolerance
                    ? null : "来源直边退化或不在工作平面内。";
        // Circles and arcs share this check: the center must be on the plane, and the radius must
        // be finite and strictly greater than the length tolerance.
        if (!(Planar(value.Center, frame, lengthTolerance) && CreationPoint.Finite(value.Radius)) || value.Radius <= lengthTolerance)
            return "来源圆心、半径或平面无效。";
        if (value.Kind == CurveCreationGeometryKind.Circle) return null;
        // The sign of SweepRadians gives the arc's direction. Its magnitude must exceed the
        // angular tolerance and may not exceed a full turn plus the tolerance. Both endpoints must
        // lie on the radius within the length tolerance.
        if (!(Planar(value.First, frame, lengthTolerance) && Planar(value.Second, frame, lengthTolerance) && CreationPoint.Finite(value.SweepRadians)) ||
            Math.Abs(value.SweepRadians) <= angularTolerance ||
            Math.Abs(value.SweepRadians) > FullTurn + angularTolerance ||
            Math.Abs(value.First.DistanceTo(value.Center) - value.Radius) > lengthTolerance ||
            Math.Abs(value.Second.DistanceTo(value.Center) - value.Radius) > lengthTolerance)
            return "来源圆弧端点、半径或有向扫角无效。";

        // Rebuilds the end point from the start angle plus the signed sweep. For example, with
        // center (0,0), First (1,0), radius 1 and sweep π/2, the angle is π/2 and the point is
        // (0,1), which must match Second within the tolerance. The center's local Z is kept.
        CreationPoint first = frame.ToLocal(value.First), center = frame.ToLocal(value.Center);
        double second = Math.Atan2(first.Y - center.Y, first.X - center.X) + value.SweepRadians;
        CreationPoint reconstructed = frame.ToWorld(new CreationPoint(
            center.X + value.Radius * Math.Cos(second),
            center.Y + value.Radius * Math.Sin(second), center.Z));
        return reconstructed.DistanceTo(value.Second) <= lengthTolerance
            ? null : "来源圆弧端点与有向扫角不一致。";
    }

    internal static bool Contains(
        CurveCreationGeometry value, CreationPoint point, CreationFrame frame,
        double lengthTolerance, double angularTolerance)
    {
        // Non-finite or off-plane points are never contained, whatever the segment kind.
        if (!point.IsFinite || Math.Abs(frame.ToLocal(point).Z) > lengthTolerance) return false;
        if (value.Kind == CurveCreationGeometryKind.Line)
        {
            // The point is projected onto the unit axis; along is its signed distance from First.
            // For the line (0,0)–(10,0) and the point (5,0.0001) with a tolerance of 0.001, along
            // is 5 and the perpendicular gap is 0.0001, so the point is contained.
            CreationVector axis = value.Second - value.First;
            double length = Math.Sqrt(axis.LengthSquared);
            CreationVector unit = axis * (1 / length);
            double along = (point - value.First).Dot(unit);
            return along >= -lengthTolerance && along <= length + lengthTolerance &&
                point.DistanceTo(value.First + unit * along) <= lengthTolerance;
        }
        // For circles and arcs, the radial distance is checked first, so later steps only handle
        // points near the circle.
        if (Math.Abs(point.DistanceTo(value.Center) - value.Radius) > lengthTolerance) return false;
        // Points within the tolerance of an endpoint are accepted at once, so angle rounding at
        // the arc boundaries cannot reject them.
        if (value.Kind == CurveCreationGeometryKind.Circle ||
            point.DistanceTo(value.First) <= lengthTolerance || point.DistanceTo(value.Second) <= lengthTolerance)
            return true;
        CreationVector start = frame.ToLocal(value.First) - frame.ToLocal(value.Center);
        CreationVector examined = frame.ToLocal(point) - frame.ToLocal(value.Center);
        // The angle from start to point is measured in the sweep's direction. For sweep −π/2,
        // start angle 0 and point angle −π/4, the difference −π/4 becomes π/4 after the sign flip,
        // which is within π/2, so the point is contained.
        double signed = Positive((Math.Atan2(examined.Y, examined.X) - Math.Atan2(start.Y, start.X)) * Math.Sign(value.SweepRadians));
        return signed <= Math.Abs(value.SweepRadians) + angularTolerance;
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by one turn;
    /// for example, −π/2 becomes 3π/2.
    /// </summary>
    internal static double Positive(double angle)
    {
        double result = angle % FullTurn;
        return result < 0 ? result + FullTurn : result;
    }

    private static bool Planar(CreationPoint point, CreationFrame frame, double lengthTolerance) =>
        point.IsFinite && Math.Abs(frame.ToLocal(point).Z) <= lengthTolerance;
}
