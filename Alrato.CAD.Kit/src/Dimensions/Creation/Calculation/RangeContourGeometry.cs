/*
 * Validates closed range contours and tests whether two arcs overlap. Validate walks the segments
 * in order and requires each end to meet the next start within tolerance, wrapping from the last
 * segment to the first. It accumulates a signed area from cross products taken relative to the
 * first point, plus a circular-segment term for each arc, and the sign of that area fixes the
 * offset side. CoincidentArcOverlap reports whether two arcs on the same circle share a span
 * longer than the tolerance.
 */
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using System;
namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation
{
    internal static class RangeContourGeometry
    {
        internal static string Validate(RangeDimensionContour contour, RangeDimensionCreationOptions options, out double signedArea)
        {
            signedArea = 0;
            // Two segments are the minimum, which lets a pair of arcs close a contour.
            if (contour == null || string.IsNullOrWhiteSpace(contour.Key) || !Enum.IsDefined(typeof(RangeContourRole), contour.Role)
                || contour.Segments.Count < 2)
                return "轮廓键、角色或原始段集合无效。";
            // Full circles are refused, and every segment must also pass
            // CreationSegmentGeometry.Validate.
            foreach (CurveCreationGeometry segment in contour.Segments)
                if (segment == null || segment.Kind == CurveCreationGeometryKind.Circle || CreationSegmentGeometry.Validate(segment, options.Frame,
                    options.LengthTolerance, options.AngularTolerance) != null) return "轮廓包含退化、非共面或无法读取的原始段；不自动清理或折线化。";
            CreationPoint origin = options.Frame.ToLocal(contour.Segments[0].First);
            for (int index = 0; index < contour.Segments.Count; index++)
            {
                CurveCreationGeometry segment = contour.Segments[index];
                // The modulo pairs the last segment with the first, so closure is checked all the
                // way round.
                CurveCreationGeometry next = contour.Segments[(index + 1) % contour.Segments.Count];
                if (segment.Second.DistanceTo(next.First) > options.LengthTolerance)
                    return "轮廓原始段不首尾闭合，不能补线或吸附。";
                // Measuring from the first point rather than the frame origin keeps the cross
                // products small for geometry far from the origin.
                CreationVector a = options.Frame.ToLocal(segment.First) - origin;
                CreationVector b = options.Frame.ToLocal(segment.Second) - origin;
                signedArea += (a.X * b.Y - a.Y * b.X) / 2;
                if (segment.Kind == CurveCreationGeometryKind.Arc)
                    signedArea += segment.Radius * segment.Radius * (segment.SweepRadians - System.Math.Sin(segment.SweepRadians)) / 2;
            }
            // The threshold is the tolerance squared, so it is in area units.
            return CreationPoint.Finite(signedArea) && System.Math.Abs(signedArea) > options.LengthTolerance * options.LengthTolerance
                ? null : "轮廓有向面积退化或溢出，不能确定偏置侧。";
        }

        internal static bool CoincidentArcOverlap(CurveCreationGeometry a, CurveCreationGeometry b, RangeDimensionCreationOptions options)
        {
            // Only two arcs whose centres and radii agree within tolerance can overlap.
            if ((a.Kind != CurveCreationGeometryKind.Arc || b.Kind != CurveCreationGeometryKind.Arc || a.Center.DistanceTo(b.Center) > options.LengthTolerance
                || System.Math.Abs(a.Radius - b.Radius) > options.LengthTolerance)) return false;
            CreationPoint localCenter = options.Frame.ToLocal(a.Center);
            CreationVector va = options.Frame.ToLocal(a.First) - localCenter;
            CreationVector vb = options.Frame.ToLocal(b.First) - localCenter;
            // Adding min(0, sweep) moves a clockwise arc's start to its lower angular end, so an
            // arc at 90° with sweep −60° starts at 30° and both arcs run counterclockwise over
            // |sweep|.
            double start1 = CreationSegmentGeometry.Positive(System.Math.Atan2(va.Y, va.X) + System.Math.Min(0, a.SweepRadians));
            double start2 = CreationSegmentGeometry.Positive(System.Math.Atan2(vb.Y, vb.X) + System.Math.Min(0, b.SweepRadians));
            // Shifting the second arc by ±2π catches overlaps that cross the 0/2π seam.
            foreach (double offset in new double[] { -2 * System.Math.PI, 0, 2 * System.Math.PI })
            {
                double overlap = System.Math.Min(start1 + System.Math.Abs(a.SweepRadians), start2 + offset + System.Math.Abs(b.SweepRadians))
                    - System.Math.Max(start1, start2 + offset);
                // The angular overlap is turned into an arc length on the smaller radius, and that
                // length must exceed the tolerance.
                if (overlap > 0 && overlap * System.Math.Min(a.Radius, b.Radius) > options.LengthTolerance) return true;
            }
            return false;
        }
    }
}
