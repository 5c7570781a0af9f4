/*
 * Converts a Curve2d into the RegionCurve form used for hatching by checking its runtime type.
 * Circles, arcs, ellipses, lines, rays and polylines built only from Line2d segments become a
 * region circle arc, elliptic arc, line segment or polyline. Arc and ellipse angles are rewritten
 * first, so they follow the anticlockwise, reference-vector-relative convention the region curves
 * take. Other types, degenerate ellipses, and polylines that are empty or hold a null or non-line
 * segment return null, so callers must check the result.
 */
namespace AlbeDor.MathLib.Hatch
{
    using static System.Math;
    using MathLib;
    using System;
    using System.Linq;

    internal class GeoToRegion
    {
        /// <summary>
        /// The type checks run in order and the first match wins; a curve that matches none of them
        /// falls through to null.
        /// </summary>
        public static RegionCurve curve(Curve2d Curve)
        {
            if (Curve is Circle2d)
            {
                Circle2d circle2d = Curve as Circle2d;
                // A full circle needs no angles, so only the centre and radius are passed.
                return new RegionCircArc(new RegionPoint2D(circle2d.Center), circle2d.Radius);
            }

            if (Curve is Arc2d)
            {
                Arc2d arc2d = Curve as Arc2d;
                bool isClockwise = arc2d.IsClockwise;
                double start = arc2d.StartAngle;
                double end = arc2d.EndAngle;
                // Clockwise angles are mirrored through the X axis. A start of π/6 becomes 2π −
                // π/6 = 11π/6, and the clockwise flag is still passed to RegionCircArc.
                if (isClockwise)
                {
                    start = 2 * Math.PI - start;
                    end = 2 * Math.PI - end;
                }
                // When the reference vector is not along the X axis, its anticlockwise angle
                // against UnitX is subtracted from both angles, so they are measured from RefVec,
                // which RegionCircArc also receives. An angle within 1e-10 of zero skips the
                // shift.
                double antiClockWise = HatchToolsApi.AntiClockwiseAngle(arc2d.RefVec, Vector2.UnitX);
                if (!CommonTol.isZero(antiClockWise, 1e-10))
                {
                    start = start - antiClockWise;
                    end = end - antiClockWise;
                }

                return new RegionCircArc(new RegionPoint2D(arc2d.Center), arc2d.Radius, start, end, new RegionVector2D(arc2d.RefVec), isClockwise);
            }

            if (Curve is Ellipse2d) // 椭圆2D
            {
                Ellipse2d ellipse2d = Curve as Ellipse2d;
                double semiMajor = ellipse2d.RadiusX;
                double semiMinor = ellipse2d.RadiusY;
                double startAngle = ellipse2d.StartAngle;
                double endAngle = ellipse2d.EndAngle;

                RegionVector2D xAxis = RegionVector2D.kXAxis();
                RegionVector2D yAxis = RegionVector2D.kYAxis();
                xAxis.rotateBy(ellipse2d.Rotation);
                yAxis.rotateBy(ellipse2d.Rotation);

                // For a clockwise ellipse the X axis is flipped, and no direction flag is stored.
                if (ellipse2d.IsClockwise)
                {
                    xAxis = -xAxis;
                }

                // A radius or axis of zero length (within 1e-9) makes the ellipse degenerate, and
                // null is returned.
                if (CommonTol.isZero(semiMajor, 1e-9) || CommonTol.isZero(semiMinor, 1e-09) || CommonTol.isZero(xAxis.lengthSqrd(), 1E-9) || CommonTol.isZero(yAxis.lengthSqrd(), 1E-9))
                {
                    return null;
                }
                // Start and end are replaced by curve parameters: EvalParamFromAngle maps the
                // geometric angles read above onto the parametric angle the elliptic arc uses.
                startAngle = ellipse2d.EvalParamFromAngle(ellipse2d.StartAngle);
                endAngle = ellipse2d.EvalParamFromAngle(ellipse2d.EndAngle);

                // With the X axis negated, parameter π − t gives the same point that t did.
                // a·cos(π − t)·(−X) = a·cos t·X and sin(π − t) = sin t, so the arc keeps its
                // position.
                if (ellipse2d.IsClockwise)
                {
                    startAngle = Math.PI - startAngle;
                    endAngle = Math.PI - endAngle;
                }
                RegionEllipArc regionEllipArc = new RegionEllipArc(ellipse2d.Center, xAxis, yAxis, semiMajor, semiMinor, startAngle, endAngle);
                regionEllipArc.isClockWise();
                return regionEllipArc;
            }
            if (Curve is Line2d)
            {
                Line2d line2d = Curve as Line2d;
                return new RegionLineSeg(line2d.Start, line2d.End);
            }
            if (Curve is Ray2d)
            {
                Ray2d ray2d = Curve as Ray2d;
                RegionPoint2D startPoint = new RegionPoint2D(ray2d.Origin);
                // A ray has no end, so it becomes a segment that reaches 100000000 direction
                // lengths from the origin.
                RegionPoint2D endPoint = (ray2d.Origin + 100000000 * ray2d.Direction);
                return new RegionLineSeg(startPoint, endPoint);
            }
            if (Curve is Polyline2d)
            {
                Polyline2d polyline2d = Curve as Polyline2d;
                if(polyline2d == null || polyline2d.Curve2ds.Count == 0)
                {
                    return null;
                }
                // Only polylines made entirely of Line2d segments are converted; a single null or
                // non-line segment rejects the whole polyline.
                bool isNotLine2d = false;
                foreach (var item in polyline2d.Curve2ds)
                {
                    if(item == null)
                    {
                        return null;
                    }
                    if (!(item is Line2d))
                    {
                        isNotLine2d = true;
                        break;
                    }
                }
                if(isNotLine2d)
                {
                    return null;
                }
                // The end points are read only for open polylines. A closed polyline keeps the
                // default-constructed points, which compare equal in the single-segment branch
                // below, so a closed one-segment polyline yields null.
                RegionPoint2D firstPoint = new RegionPoint2D(), secondPoint = new RegionPoint2D();
                if (!polyline2d.IsClosed)
                {
                    firstPoint = (polyline2d.Curve2ds.First() as Line2d).Start;
                    secondPoint = (polyline2d.Curve2ds.Last() as Line2d).End;
                }

                // number counts points and vertexes counts segments. Three segments give four
                // points: each segment's start plus the last segment's end.
                var number = polyline2d.Curve2ds.Count() + 1;
                var vertexes = polyline2d.Curve2ds.Count();
                if (number == 2) //一条边为直线段
                {
                    if (firstPoint.isEqualTo(secondPoint))
                    {
                        return null;
                    }
                    return new RegionLineSeg(firstPoint, secondPoint);
                }
                else if (number > 2) //多段
                {
                    var array = new RegionPoint2D[number];
                    int lastIndex = vertexes - 1;
                    for (int i = 0; i < vertexes; i++)
                    {
                        var line = polyline2d.Curve2ds[i] as Line2d;
                        array[i] = new RegionPoint2D(line.Start);
                        if (i == lastIndex)
                        {
                            array[i + 1] = new RegionPoint2D(line.End);
                        }
                    }
                    CommonArray<RegionPoint2D> vectorArray = new CommonArray<RegionPoint2D>();

                    for (int i = 0; i < number; i++)
                    {
                        vectorArray.append(array[i]);
                    }

                    // A closed polyline gets its first point appended again, unless the last
                    // vertex already equals it, so the point list forms a loop.
                    if (polyline2d.IsClosed)
                    {
                        if(!vectorArray[0].isEqualTo(vectorArray[vectorArray.size() - 1], null))
                        {
                            vectorArray.append(vectorArray[0]);
                        }
                    }

                    RegionPolyline regionPolyline = new RegionPolyline(vectorArray);
                    // For an open polyline, a bound is replaced by the parameter of the true end
                    // point when the interval's evaluated end differs from the first segment's
                    // start or the last segment's end. The interval is set only when a bound
                    // changed.
                    if(!polyline2d.IsClosed)
                    {
                        RegionInterval oriInterval = new RegionInterval();
                        regionPolyline.getInterval(ref oriInterval, false);
                        RegionInterval newInterval = new RegionInterval(oriInterval);
                        RegionPoint2D lowInterval = regionPolyline.evalPoint(oriInterval.lowerBound());
                        RegionPoint2D upperInterval = regionPolyline.evalPoint(oriInterval.upperBound());
                        if(!firstPoint.isEqualTo(lowInterval))
                        {
                            newInterval.setLower(regionPolyline.paramOf(firstPoint, null));
                        }
                        if(!secondPoint.isEqualTo(upperInterval))
                        {
                            newInterval.setUpper(regionPolyline.paramOf(secondPoint, null));
                        }
                        if (oriInterval != newInterval)
                        {
                            regionPolyline.setInterval(newInterval);
                        }
                        
                    }
                    // Extents are computed on both sides of the simplify call.
                    regionPolyline.getOrthoExtents();
                    regionPolyline.simplify(1.0 / 1000.0, 0.00001);
                    number = regionPolyline.numFitPoints();
                    regionPolyline.getOrthoExtents();
                    return regionPolyline;
                }
                else
                {
                    return null;
                }
            }
            return null;
        }
    }
}
