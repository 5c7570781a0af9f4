/*
 * Clips a 2D curve against a polyline boundary and returns the pieces on the requested side:
 * inside by default, outside when invert is set. A point is kept or dropped whole. Other curves
 * are intersected with the boundary; with no crossings the whole curve is judged by one end point,
 * otherwise the curve is split at the crossing parameters and each piece is judged by its
 * midpoint. Every inside test is an even-odd ray cast along +X in PointIsInBoundary.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib.Hatch
{
    class ClipTools
    {
        /// <summary>
        /// 以多边形为边界裁剪曲线
        /// </summary>
        /// <param name="target">待裁剪曲线</param>
        /// <param name="boundary">多段线边界</param>
        /// <param name="invert">是否取反，默认保留被多边形包含的部分</param>
        /// <returns></returns>
        static public List<Curve2d> ClipCurve(Curve2d target, Polyline2d boundary, bool invert)
        {
            var tol = CommonTol.GTol;
            var curve_boundary = GeoToRegion.curve(boundary);
            // Creates the region builder's shared object if none exists yet, before any region
            // segment is built below.
            if (RegionBuilder.ObjectAnyway() == null)
                RegionBuilder.createObjectEnt();

            // A point can't be split, so it is returned whole or not at all.
            if(target is Point2d)
            {
                if(PointIsInBoundary(new RegionPoint2D((target as Point2d).XY), curve_boundary, tol, invert))
                {
                    return new List<Curve2d> { target };
                }
                else
                {
                    return new List<Curve2d>();
                }
            }

            var curve_target = GeoToRegion.curve(target);
            // Only non-null entries of the intersection result are counted, and a null result
            // counts as zero crossings.
            var pts = Intersect2d.PolylineWithCurve1(boundary, target);

            int intcount = 0;

            if(pts != null)
            {
                foreach (var pt in pts)
                {
                    if (pt != null)
                    {
                        ++intcount;
                    }
                }
            }

            if (intcount == 0)
            {
                RegionPoint2D st_target = new RegionPoint2D();
                //如果没有切点，说明目标曲线和path的关系只可能是内部或者外部，因此取第一个点判断位置即可
                if (curve_target.hasStartPoint(ref st_target))
                {
                    var st_DbIsInBoundary = PointIsInBoundary(st_target, curve_boundary, tol, invert);
                    if (st_DbIsInBoundary)
                        return new List<Curve2d>() { target };
                    else
                        return new List<Curve2d>();
                }
                // Reached only when the curve has no start point; a curve with neither a start nor
                // an end point yields an empty list.
                RegionPoint2D ed_target = new RegionPoint2D();
                if (curve_target.hasEndPoint(ref ed_target))
                {
                    var Ed_DbIsInBoundary = PointIsInBoundary(ed_target, curve_boundary, tol, invert);
                    if (Ed_DbIsInBoundary)
                        return new List<Curve2d>() { target };
                    else
                        return new List<Curve2d>();
                }
                else
                {
                    return new List<Curve2d>();
                }
            }
            else
            {
                // Wraps the target in a forward segment so that split parameters can be recorded
                // on it.
                RegionSegment segment = new RegionSegment(new HatchTools.CmCurve(new ObjectID(1), target), null, IRegionBuilder.Curve.Dir.kForward);

                for (var i = 0; i < intcount; i++)
                {
                    // Each intersection point is mapped back to a parameter on the target through
                    // its closest point, and the segment is marked for splitting there.
                    double param = curve_target.getClosestPointTo(pts[i]);
                    segment.addIntersection(param);
                }

                LinkedList<RegionSegment> resSegments = new LinkedList<RegionSegment>();

                // Splits at the recorded parameters; e.g. a line that enters and leaves a convex
                // boundary gives three pieces, of which only the middle one is kept when invert is
                // false.
                segment.subdivide(ref resSegments);

                List<Curve2d> geCurves = new List<Curve2d>();
                foreach(var rs  in resSegments)
                {
                    if (rs != null && SegmentIsInBoundary(rs, curve_boundary, tol, invert))
                    {
                        Curve2d curve2d = null;
                        // A piece that can't be turned back into a curve, whether the conversion
                        // returns null or throws, is skipped rather than failing the whole clip.
                        try
                        {
                            curve2d = rs.asGeCurve();
                            if (curve2d == null)
                                throw new InvalidCastException();
                        }
                        catch
                        {
                            continue;
                        }
                        geCurves.Add(curve2d);
                    }
                }

                return geCurves;
            }
        }

        /// <summary>
        /// 判断目标曲线是否在边界曲线内部
        /// </summary>
        /// <param name="point"></param>
        /// <param name="polyline"></param>
        /// <param name="tol"></param>
        /// <param name="invert"></param>
        /// <returns></returns>
        static private bool PointIsInBoundary(RegionPoint2D point,RegionCurve polyline, CommonTol tol, bool invert)
        {
            // Counts crossings of a ray from the point along +X with the boundary; an odd count
            // means inside, and invert flips the answer.
            RegionCurveCurveInt interscet = new RegionCurveCurveInt(new RegionRay(point, RegionVector2D.kXAxis()), polyline, tol);

            var Isinside = (interscet.numIntPoints() & 0x1) != 0;

            if (!invert)
                return Isinside;
            else
                return !Isinside;
        }

        static private bool SegmentIsInBoundary(RegionSegment segment, RegionCurve polyline, CommonTol tol, bool invert)
        {
            // A piece lies between consecutive split parameters, so its midpoint stands for the
            // whole piece.
            var midPoint = segment.getMidPoint();
            return PointIsInBoundary(midPoint, polyline, tol, invert);
        }
    }
}
