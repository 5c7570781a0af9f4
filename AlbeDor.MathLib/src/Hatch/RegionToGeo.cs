/*
 * Maps each region curve back to a drawing curve by switching on its type tag and casting to the
 * matching region class. Circular arcs become Circle2d or Arc2d, elliptical arcs Ellipse2d, lines
 * Line2d or Ray2d depending on which bounds their interval has, segments Line2d, polylines a
 * Polyline2d of Line2d pieces, and rays Ray2d. Arc and ellipse angles go through the same
 * clockwise mirror and reference-vector offset used in GeoToRegion, in the order shown.
 */
namespace AlbeDor.MathLib.Hatch
{
    using static System.Math;
    using System;
    using System.Collections.Generic;


    /// <summary>
    /// Converts region curves back into drawing curves. Types not listed throw
    /// NotSupportedException.
    /// </summary>
    internal class RegionToGeo
    {
        /// <summary>
        /// Every listed case assigns curve2d before breaking, so the result is non-null unless a
        /// constructor returns otherwise; a null curve throws at the type() call.
        /// </summary>
        public static Curve2d curve2d(RegionCurve curve)
        {
            Curve2d curve2d = null;
            // The cast in each case uses as, so if the tag does not match the runtime class the
            // cast gives null and the first member call on it throws.
            RegionEntity.Type type = curve.type();
            switch (type)
            {
                case RegionEntity.Type.kCircArc:
                    {
                        RegionCircArc circArc = curve as RegionCircArc;
                        // A full closed circle becomes Circle2d; anything else becomes Arc2d.
                        if (circArc.isClosed(null))
                        {
                            // Circle2d takes only center and radius, so the closed arc's start
                            // angle and direction are not carried over.
                            curve2d = new Circle2d(circArc.center(), circArc.radius());
                        }
                        else
                        {
                            // The raw region angles are stored first and then adjusted in place
                            // below, so the mirror and offset read the values already on arc2d.
                            Arc2d arc2d = new Arc2d();
                            arc2d.Center = circArc.center();
                            arc2d.Radius = circArc.radius();
                            arc2d.StartAngle = circArc.startAng();
                            arc2d.EndAngle = circArc.endAng();
                            arc2d.IsClockwise = circArc.isClockWise();
                            if (circArc.isClockWise())
                            {
                                // The clockwise mirroring is done before the reference-vector
                                // offset. This undoes, in reverse order, the steps GeoToRegion
                                // applies.
                                arc2d.StartAngle = 2 * Math.PI - arc2d.StartAngle;
                                arc2d.EndAngle = 2 * Math.PI - arc2d.EndAngle;
                            }
                            
                            // The offset is added here, while GeoToRegion subtracts it; magnitudes
                            // below 1e-10 count as no offset and leave the angles untouched.
                            double antiClockWise = HatchToolsApi.AntiClockwiseAngle(new Vector2(circArc.refVec().x, circArc.refVec().y), Vector2.UnitX);
                            if (!CommonTol.isZero(antiClockWise, 1e-10))
                            {
                                arc2d.StartAngle += antiClockWise;
                                arc2d.EndAngle += antiClockWise;
                            }
                            
                            // The reference vector is rebuilt from its components as a Vector2 for
                            // the drawing arc.
                            arc2d.RefVec = new Vector2(circArc.refVec().x, circArc.refVec().y);
                            curve2d = arc2d;
                            
                        }
                        break;
                    }
                case RegionEntity.Type.kEllipArc:
                    {
                        RegionEllipArc ellipArc = curve as RegionEllipArc;
                        double center_x = ellipArc.center().x;
                        double center_y = ellipArc.center().y;
                        double semiMajor = ellipArc.majorRadius();
                        double semiMinor = ellipArc.minorRadius();
                        double startAngle = ellipArc.startAng();
                        double endAngle = ellipArc.endAng();
                        // The direction flag is read once for the constructor; the mirror below
                        // calls isClockWise() again.
                        bool isClockwise = ellipArc.isClockWise();

                        // A zero major radius is given ratio 1, which avoids dividing by zero.
                        double apectRatio = semiMajor == 0 ? 1 : semiMinor / semiMajor;

                        var majorVector = new Vector2(ellipArc.majorAxis().x, ellipArc.majorAxis().y);
                        double rotation;
                        // Rotation is measured from the minor axis to UnitY.
                        rotation = rotation = HatchToolsApi.AntiClockwiseAngle(new Vector2(ellipArc.minorAxis().x, ellipArc.minorAxis().y), Vector2.UnitY);

                        if (ellipArc.isClockWise())
                        {
                            // Undoes GeoToRegion's clockwise mirror about π before turning the
                            // parameters back into angles.
                            startAngle = Math.PI - startAngle;
                            endAngle = Math.PI - endAngle;
                        }
                        // Turns each parameter into the angle Ellipse2d stores, using only the
                        // axis ratio, after any clockwise mirror has been applied.
                        startAngle = Ellipse2d.EvalAngleFromParam(apectRatio, startAngle);
                        endAngle = Ellipse2d.EvalAngleFromParam(apectRatio, endAngle);
                        
                        // Only the rotation derived from the minor axis is passed, so the
                        // orientation comes from the minor axis rather than the major axis.
                        curve2d = new Ellipse2d(center_x, center_y, semiMajor, semiMinor, startAngle, endAngle, isClockwise, rotation);
                    }
                    break;
                case RegionEntity.Type.kLine:
                    {
                        // The line's interval decides the output: no bounds, both bounds, or one
                        // bound each take a separate branch.
                        RegionLine line = curve as RegionLine;
                        RegionInterval regionInterval = new RegionInterval();
                        line.getInterval(ref regionInterval, false);
                        // An unbounded line becomes a Line2d reaching 1e8 units each way from
                        // pointOnLine, the same length used for rays in GeoToRegion.
                        if(!regionInterval.isBounded())
                        {
                            // For example, a point on the line at (0,0) with direction (1,0) gives
                            // start (1e8,0) and end (−1e8,0), so the Line2d runs against the
                            // line's direction.
                            RegionPoint2D startPoint = line.pointOnLine() + 100000000 * line.direction();
                            RegionPoint2D endPoint = line.pointOnLine() - 100000000 * line.direction();
                            curve2d = new Line2d(startPoint, endPoint);
                        }
                        else if(regionInterval.isBoundedBelow() && regionInterval.isBoundedAbove())
                        {
                            // With both bounds present, the segment's ends are the points at the
                            // lower and upper parameters, keeping the line's own orientation.
                            RegionPoint2D startPoint = line.evalPoint(regionInterval.lowerBound());
                            RegionPoint2D endPoint = line.evalPoint(regionInterval.upperBound());
                            curve2d = new Line2d(startPoint, endPoint);
                        }
                        else
                        {
                            // A line bounded on one side becomes a ray from that bound. When only
                            // the upper bound exists, the ray points back along -direction.
                            if(regionInterval.isBoundedBelow())
                            {
                                RegionPoint2D startPoint = line.evalPoint(regionInterval.lowerBound());
                                Vector2 vector = new Vector2(line.direction().x, line.direction().y);
                                curve2d = new Ray2d(startPoint, vector);
                            }
                            else
                            {
                                RegionPoint2D endPoint = line.evalPoint(regionInterval.upperBound());
                                Vector2 vector = new Vector2(line.direction().x, line.direction().y); 
                                curve2d = new Ray2d(endPoint, -vector);

                            }
                        }
                        
                        break;
                    }
                case RegionEntity.Type.kLineSeg:
                    {
                        RegionLineSeg lineSeg = curve as RegionLineSeg;
                        curve2d = new Line2d(lineSeg.startPoint(), lineSeg.endPoint());
                        break;
                    }
                case RegionEntity.Type.kPolyline:
                    {
                        RegionPolyline polyline = curve as RegionPolyline;
                        Polyline2d polyline2d = new Polyline2d();
                        polyline2d.Curve2ds = new List<Curve2d>();
                        // n fit points give n−1 segments. For example, 4 points give 3 lines.
                        for (int i = polyline.numFitPoints() - 1, j = 0; j < i; j++)
                        {
                            // Consecutive fit points are joined, so a closed polyline shows its
                            // closure only through a repeated last point.
                            polyline2d.Curve2ds.Add(new Line2d(polyline.fitPointAt(j), polyline.fitPointAt(j + 1)));
                        }
                        curve2d = polyline2d;
                        break;
                    }
                case RegionEntity.Type.kRay:
                    {
                        // The ray is rebuilt from pointOnLine and direction alone; its parameter
                        // interval is not consulted.
                        RegionRay ray = curve as RegionRay;
                        Vector2 vector = new Vector2(ray.direction().x, ray.direction().y);
                        curve2d = new Ray2d(ray.pointOnLine(), vector);
                        break;
                    }
                default:
                    // The throw happens before any drawing curve is created, so no partial result
                    // is returned for an unsupported type.
                    throw new NotSupportedException();
            }
            return curve2d;
        }
    }
}
