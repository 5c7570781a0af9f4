/*
 * Computes the points where pairs of 2D shapes meet: segments, arcs, circles, ellipses, rays,
 * construction lines, polylines, and polygons given as vertex arrays. Dispatchers switch on
 * Curve2dType and pass each pair to a routine written for that pair. Polylines are handled by
 * intersecting each member curve and joining the results; polygons are handled edge by edge, with
 * the last vertex joined back to the first. Most pair routines solve a quadratic for a parametric
 * line against a circle, or against an ellipse rotated into its own axis frame. Candidate points
 * are then filtered by IsPointOn or by angle tests to respect segment, ray and arc bounds. Return
 * conventions differ: some routines signal "no points" with null and others with an empty list, so
 * callers test for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Every member is static and no field is shared, so no setup or call order is needed. Routines
    /// are grouped by the first shape's kind, and each group has a ...WithCurve dispatcher keyed on
    /// the second curve's type.
    /// </summary>
    public static class Intersect2d
    {
        /// <summary>
        /// 圆弧与图形的交点
        /// </summary>
        public static List<Vector2> ArcWithCurve(Arc2d arc, Curve2d curve)
        {
            // Routes on the other curve's type. Polygon2d, Rect2d and other unlisted types reach
            // default and leave the empty list. The result can be null, because ArcWithArc,
            // LineWithArc and ArcWithXLine return null when nothing is found and nothing here
            // turns that into a list.
            List<Vector2> ints = new List<Vector2>();
            switch (curve.Type)
            {
                case Curve2dType.Line2d:
                    ints = LineWithArc(curve as Line2d, arc);
                    break;
                case Curve2dType.Arc2d:
                    ints = ArcWithArc(curve as Arc2d, arc);
                    break;
                case Curve2dType.Circle2d:
                    ints = ArcWithCircle(arc, curve as Circle2d);
                    break;
                case Curve2dType.Ellipse2d:
                    ints = ArcWithEllipse(arc, curve as Ellipse2d);
                    break;
                case Curve2dType.Ray2d:
                    ints = ArcWithRay(arc, curve as Ray2d);
                    break;
                case Curve2dType.XLine2d:
                    ints = ArcWithXLine(arc, curve as XLine2d);
                    break;
                case Curve2dType.Spline2d:
                    ints = ArcWithSpline(arc, curve as Spline2d);
                    break;
                case Curve2dType.Polyline2d:
                    ints = ArcWithPolyLine(arc, curve as Polyline2d);
                    break;
                default:
                    break;
            }
            return ints;
        }

        /// <summary>
        /// 圆弧与圆弧的交点
        /// </summary>
        public static List<Vector2> ArcWithArc(Arc2d arcA, Arc2d arcB)
        {
            List<Vector2> ints = new List<Vector2>();

            // d and e are the offset from arcA's center to arcB's center, and r is the distance
            // between the centers. Both arcs are treated as full circles until the final filter
            // clips the points to the arcs.
            double d = arcB.Center.X - arcA.Center.X;
            double e = arcB.Center.Y - arcA.Center.Y;

            double r = Math.Sqrt(d * d + e * e);


            // The circles cannot meet when r is above the sum of the radii (too far apart) or
            // below their difference (one strictly inside the other). Both cases return null, not
            // an empty list, so callers must check for null.
            if (r > arcA.Radius + arcB.Radius || r < Math.Abs(arcA.Radius - arcB.Radius))
            {
                return null;
            }
            // Concentric circles with equal radii share every point, so there is no finite point
            // set and null is returned.
            if (r == 0 && arcA.Radius == arcB.Radius)
            {
                return null;
            }

            Vector2 intpnt;
            // External tangency is detected by exact equality only. The single point lies on the
            // center line at RadiusA from arcA's center. For centers (0,0) and (3,0) with radii 1
            // and 2, r = 3 and the point is (1,0). It is returned at once, so the arc-extent
            // filter below does not run for it.
            if (r == arcA.Radius + arcB.Radius)
            {
                intpnt = new Vector2();
                intpnt.X = arcA.Center.X + (arcB.Center.X - arcA.Center.X) * arcA.Radius / (arcA.Radius + arcB.Radius);
                intpnt.Y = arcA.Center.Y + (arcB.Center.Y - arcA.Center.Y) * arcA.Radius / (arcA.Radius + arcB.Radius);
                ints.Add(intpnt);
                return ints;
            }

            // a is the distance from arcA's center, along the center line, to the chord joining
            // the two crossing points; h is half that chord. With centers (0,0) and (6,0) and both
            // radii 5: a = (25 - 25 + 36) / 12 = 3 and h = sqrt(25 - 9) = 4. Internal tangency has
            // no special case: there h comes out 0.
            double a = (arcA.Radius * arcA.Radius - arcB.Radius * arcB.Radius + r * r) / (2 * r);
            double h = Math.Sqrt(arcA.Radius * arcA.Radius - a * a);

            // (x2, y2) is the chord midpoint, a units from arcA's center toward arcB's center; in
            // the example it is (3, 0).
            double x2 = arcA.Center.X + a * d / r;
            double y2 = arcA.Center.Y + a * e / r;


            // The two candidates lie h units either side of the midpoint along (e, -d)/r, which is
            // perpendicular to the center line. In the example d = 6 and e = 0, giving p1 = (3,
            // -4) and p2 = (3, 4).
            double x3 = x2 + h * e / r;
            double y3 = y2 - h * d / r;
            double x4 = x2 - h * e / r;
            double y4 = y2 + h * d / r;


            var p1 = new Vector2(x3, y3);
            var p2 = new Vector2(x4, y4);

            // jy reports a NaN coordinate. Rounding can make a*a slightly exceed RadiusA squared,
            // and Math.Sqrt of a negative number is NaN, so such candidates are dropped before the
            // arc test.
            if (!jy(p1))
            {
                ints.Add(p1);
            }
            if (!jy(p2))
            {
                ints.Add(p2);
            }
            // A candidate is kept only if it lies on both arcs within 0.0001. Removing an item
            // shifts later items down, so i steps back to test the item that moved into slot i.
            for (int i = 0; i < ints.Count; i++)
            {
                if (!(arcB.IsPointOn(ints[i], 0.0001) && arcA.IsPointOn(ints[i], 0.0001)))
                {
                    ints.Remove(ints[i]);
                    i--;
                }
            }

            return ints;
        }
        /// <summary>
        /// 圆弧与圆的交点
        /// </summary>
        public static List<Vector2> ArcWithCircle(Arc2d arc, Circle2d circle)
        {
            // Uses the same circle-circle construction as ArcWithArc, but measured from the
            // circle's center: here d and e point from the circle's center to the arc's center.
            List<Vector2> ints = new List<Vector2>();

            double d = arc.Center.X - circle.Center.X;
            double e = arc.Center.Y - circle.Center.Y;

            double r = Math.Sqrt(d * d + e * e);


            // Separated or nested circles return null, as do concentric circles of equal radius.
            if (r > circle.Radius + arc.Radius || r < Math.Abs(circle.Radius - arc.Radius))
            {
                return null;
            }
            if (r == 0 && circle.Radius == arc.Radius)
            {
                return null;
            }

            Vector2 intpnt;
            // Exact external tangency returns the single point on the center line, circle.Radius
            // from the circle's center, without testing it against the arc's extent.
            if (r == circle.Radius + arc.Radius)
            {
                intpnt = new Vector2();
                intpnt.X = circle.Center.X + (arc.Center.X - circle.Center.X) * circle.Radius / (circle.Radius + arc.Radius);
                intpnt.Y = circle.Center.Y + (arc.Center.Y - circle.Center.Y) * circle.Radius / (circle.Radius + arc.Radius);
                ints.Add(intpnt);
                return ints;
            }

            // a and h have the same meaning as in ArcWithArc, now relative to the circle, so both
            // candidates lie on the full circle by construction.
            double a = (circle.Radius * circle.Radius - arc.Radius * arc.Radius + r * r) / (2 * r);
            double h = Math.Sqrt(circle.Radius * circle.Radius - a * a);

            double x2 = circle.Center.X + a * d / r;
            double y2 = circle.Center.Y + a * e / r;


            double x3 = x2 + h * e / r;
            double y3 = y2 - h * d / r;
            double x4 = x2 - h * e / r;
            double y4 = y2 + h * d / r;


            var p1 = new Vector2(x3, y3);
            var p2 = new Vector2(x4, y4);


            // Only arc membership needs a test, because the circle is closed. Candidates are
            // copied into pnts when arc.IsPointOn accepts them within 0.001; no NaN check is made
            // in this method.
            List<Vector2> pnts = new List<Vector2>();
            ints.Add(p1);
            ints.Add(p2);

            foreach (Vector2 item in ints)
            {
                if (arc.IsPointOn(item, 0.001))
                {
                    pnts.Add(item);
                }

            }
            return pnts;
        }
        /// <summary>
        /// 圆弧与椭圆的交点
        /// </summary>
        public static List<Vector2> ArcWithEllipse(Arc2d arc, Ellipse2d ellipse)
        {
            // The arc's full circle is intersected with the ellipse, and each point is kept only
            // if it lies on the arc within 0.001. CircleWithEllipse always builds and returns its
            // raw list, so pnts is enumerated without a null check.
            var pnts = CircleWithEllipse(new Circle2d() { Center = arc.Center, Radius = arc.Radius }, ellipse);

            List<Vector2> pnts1 = new List<Vector2>();
            foreach (Vector2 item in pnts)
            {
                if (arc.IsPointOn(item, 0.001))
                {
                    pnts1.Add(item);

                }

            }
            return pnts1;
        }
        /// <summary>
        /// 圆弧与射线的交点
        /// </summary>
        public static List<Vector2> ArcWithRay(Arc2d arc, Ray2d ray)
        {
            var rayOrigin = ray.Origin;
            var rayVector = ray.Direction;
            // A point Origin + t*Direction lies on the arc's circle when VdotV*t² + VdotUS*t +
            // UdotWcMinusr = 0. Here VdotV is |Direction|², VdotUS is 2·Direction·(Origin -
            // Center), and UdotWcMinusr is |Origin - Center|² - Radius². For origin (-5,0),
            // direction (1,0), center (0,0) and radius 3, the coefficients are 1, -10 and 16.
            double VdotUS = 2 * (rayVector.X * (rayOrigin.X - arc.Center.X) + rayVector.Y * (rayOrigin.Y - arc.Center.Y));
            double VdotV = rayVector.X * rayVector.X + rayVector.Y * rayVector.Y;
            double UdotWcMinusr = Math.Pow((rayOrigin.X - arc.Center.X), 2) + Math.Pow((rayOrigin.Y - arc.Center.Y), 2) - Math.Pow(arc.Radius, 2);


            // TValue is the discriminant. In the example it is 100 - 64 = 36, so t = (10 ± 6) / 2
            // gives 8 and 2, which are the points (3,0) and (-3,0).
            double TValue = VdotUS * VdotUS - 4 * VdotV * UdotWcMinusr;

            List<Vector2> ints = new List<Vector2>();
            Vector2 pnt2d = new Vector2();

            // A negative discriminant means the line misses the circle, and an empty list is
            // returned.
            if (TValue < 0)
            {
                return ints;
            }
            else
            {
                // A near-zero discriminant is treated as tangency. The single root -VdotUS /
                // (2·VdotV) gives one point, which is added without the ray and arc checks used in
                // the two-root branch.
                if (Math.Abs(TValue) < 0.000001)
                {
                    double a = -VdotUS / (2 * VdotV);
                    pnt2d = new Vector2(rayOrigin.X + a * rayVector.X, rayOrigin.Y + a * rayVector.Y);
                    ints.Add(pnt2d);
                }
                else
                {
                    //求射线方程的两个解
                    double a = (-VdotUS + (float)Math.Sqrt(TValue)) / (2 * VdotV);
                    double b = (-VdotUS - (float)Math.Sqrt(TValue)) / (2 * VdotV);

                    // Both roots lie on the ray's whole supporting line and on the full circle.
                    // The blocks below keep only points that are on the ray and on the arc,
                    // testing pnt1 and pnt2 the same way.
                    Vector2 pnt1 = new Vector2(rayOrigin.X + a * rayVector.X, rayOrigin.Y + a * rayVector.Y);
                    Vector2 pnt2 = new Vector2(rayOrigin.X + b * rayVector.X, rayOrigin.Y + b * rayVector.Y);


                    // When the arc has no stored end points, membership is tested by angle
                    // normalised to [0, 2π). An end angle below the start angle means the arc
                    // crosses angle zero.
                    if (arc.Startp == null || arc.Endp == null)
                    {
                        //圆弧角点
                        double angle = (Arc2d.GetAngle(arc.Center, pnt1) + 2 * Math.PI) % (2 * Math.PI);
                        //圆弧角点在圆弧上
                        if ((arc.EndAngle < arc.StartAngle ? (angle >= arc.StartAngle || angle <= arc.EndAngle) : (angle <= arc.EndAngle && angle >= arc.StartAngle)) && ray.IsPointOn(pnt1, 0.001))
                        {
                            // For a wrapped range with StartAngle 5.5 and EndAngle 0.5, angle 0.2
                            // passes (it is at most 0.5) and angle 3 fails. For StartAngle 0.5 and
                            // EndAngle 2, only angles in [0.5, 2] pass.
                            ints.Add(pnt1);
                        }
                    } else
                    {


                        // When the arc has stored end points, arc.IsPointOn with tolerance 0.002
                        // replaces the angle test. ray.IsPointOn with 0.001 checks whether the ray
                        // reaches the point, since a root can lie behind the origin.
                        if (ray.IsPointOn(pnt1, 0.001)&&arc.IsPointOn(pnt1,0.002))
                        {
                            ints.Add(pnt1);
                        }

                    }


                    // The second root goes through the same choice between the angle test and the
                    // end-point test.
                    if (arc.Startp == null || arc.Endp == null)
                    {
                        //圆弧角点
                        double angle = (Arc2d.GetAngle(arc.Center, pnt2) + 2 * Math.PI) % (2 * Math.PI);
                        if ((arc.EndAngle < arc.StartAngle ? (angle >= arc.StartAngle || angle <= arc.EndAngle) : (angle <= arc.EndAngle && angle >= arc.StartAngle)) && ray.IsPointOn(pnt2, 0.001))
                        {
                            ints.Add(pnt2);
                        }

                    }
                    else
                    {


                        if (ray.IsPointOn(pnt2, 0.001) && arc.IsPointOn(pnt2, 0.002))
                        {
                            ints.Add(pnt2);
                        }

                    }

                }

            }
            return ints;
        }
        /// <summary>
        /// Solves the same quadratic as ArcWithRay but returns every root with no ray or arc check.
        /// The points are therefore where the ray's whole supporting line meets the arc's whole
        /// circle: none when the discriminant is negative, one near tangency, otherwise two, with
        /// the + root first.
        /// </summary>
        public static List<Vector2> ArcOutWithRay(Arc2d arc, Ray2d ray) 
        {
            var rayOrigin = ray.Origin;
            var rayVector = ray.Direction;
            double VdotUS = 2 * (rayVector.X * (rayOrigin.X - arc.Center.X) + rayVector.Y * (rayOrigin.Y - arc.Center.Y));
            double VdotV = rayVector.X * rayVector.X + rayVector.Y * rayVector.Y;
            double UdotWcMinusr = Math.Pow((rayOrigin.X - arc.Center.X), 2) + Math.Pow((rayOrigin.Y - arc.Center.Y), 2) - Math.Pow(arc.Radius, 2);


            double TValue = VdotUS * VdotUS - 4 * VdotV * UdotWcMinusr;

            List<Vector2> ints = new List<Vector2>();
            Vector2 pnt2d = new Vector2();

            if (TValue < 0)
            {
                return ints;
            }
            else
            {
                if (Math.Abs(TValue) < 0.000001)
                {
                    double a = -VdotUS / (2 * VdotV);
                    pnt2d = new Vector2(rayOrigin.X + a * rayVector.X, rayOrigin.Y + a * rayVector.Y);
                    ints.Add(pnt2d);
                }
                else
                {
                    //求射线方程的两个解
                    double a = (-VdotUS + (float)Math.Sqrt(TValue)) / (2 * VdotV);
                    double b = (-VdotUS - (float)Math.Sqrt(TValue)) / (2 * VdotV);

                    Vector2 pnt1 = new Vector2(rayOrigin.X + a * rayVector.X, rayOrigin.Y + a * rayVector.Y);
                    Vector2 pnt2 = new Vector2(rayOrigin.X + b * rayVector.X, rayOrigin.Y + b * rayVector.Y);
                    ints.Add(pnt1);
                    ints.Add(pnt2);


                }

            }
            return ints;
        }
        /// <summary>
        /// 圆弧与构造线交点
        /// </summary>
        public static List<Vector2> ArcWithXLine(Arc2d arc, XLine2d xline)
        {
            // The construction line is split into two rays that start at its origin and point in
            // opposite directions, so ArcWithRay's filtering applies to each half. A point exactly
            // at the origin can be found by both rays and appear twice.
            Ray2d ray1 = new Ray2d(xline.Origin.Clone(), xline.Direction.Clone());
            Ray2d ray2 = new Ray2d(xline.Origin.Clone(), xline.Direction.Negate());
            var pnts1 = ArcWithRay(arc, ray1);
            // These null guards let Concat run even if a half returns null.
            if (pnts1 == null)
                pnts1 = new List<Vector2>();
            var pnts2 = ArcWithRay(arc, ray2);
            if (pnts2 == null)
                pnts2 = new List<Vector2>();
            var pnts = pnts1.Concat(pnts2).ToList();
            // When neither half finds a point the result is null rather than an empty list, the
            // same as CircleWithXLine.
            if (pnts.Count == 0)
            {
                return null;
            }
            return pnts;
        }

        /// <summary>
        /// 圆弧与样条曲线的交点
        /// </summary>
        public static List<Vector2> ArcWithSpline(Arc2d arc, Spline2d spline)
        {
            return null;
        }

        /// <summary>
        /// 圆弧与PolyLine交点
        /// </summary>
        public static List<Vector2> ArcWithPolyLine(Arc2d arc, Polyline2d polyline)
        {
            // PolylineWithCurve intersects the arc with each polyline member and tags each point
            // with its curves; only the points are kept here, in member order.
            var ints1 = PolylineWithCurve(polyline, arc);
            List<Vector2> ints = new List<Vector2>();
            foreach (var item in ints1)
            {
                ints.Add(item.Point);
            }
            return ints;
        }

        /// <summary>
        /// 圆与图形的交点
        /// </summary>
        public static List<Vector2> CircleWithCurve(Circle2d circle, Curve2d curve)
        {
            // Routes on the other curve's type. Polygon2d, Rect2d and other unlisted types leave
            // the empty list.
            List<Vector2> ints = new List<Vector2>();

            switch (curve.Type)
            {
                case Curve2dType.Line2d:
                    ints = LineWithCircle(curve as Line2d, circle);
                    break;
                case Curve2dType.Arc2d:
                    ints = ArcWithCircle(curve as Arc2d, circle);
                    break;
                case Curve2dType.Circle2d:
                    ints = CircleWithCircle(curve as Circle2d, circle);
                    break;
                case Curve2dType.Ellipse2d:
                    ints = CircleWithEllipse(circle, curve as Ellipse2d);
                    break;
                case Curve2dType.Ray2d:
                    ints = CircleWithRay(circle, curve as Ray2d);
                    break;
                case Curve2dType.XLine2d:
                    ints = CircleWithXLine(circle, curve as XLine2d);
                    break;
                case Curve2dType.Spline2d:
                    ints = CircleWithSpline(circle, curve as Spline2d);
                    break;
                case Curve2dType.Polyline2d:
                    ints = CircleWithPolyline(circle, curve as Polyline2d);
                    break;
                default:
                    break;
            }
            // CircleWithCircle, LineWithCircle, ArcWithCircle and CircleWithXLine return null when
            // there are no points. That null is turned into an empty list here, so this dispatcher
            // never returns null.
            if (ints != null)
            {
                return ints;
            }
            return new List<Vector2>();
        }
        /// <summary>
        /// 圆与圆的交点
        /// </summary>
        public static List<Vector2> CircleWithCircle(Circle2d circleA, Circle2d circleB)
        {
            // Uses the same two-circle construction as ArcWithArc, with no extent filter because
            // both curves are closed.
            List<Vector2> ints = new List<Vector2>();

            double d = circleB.Center.X - circleA.Center.X;
            double e = circleB.Center.Y - circleA.Center.Y;


            double r = Math.Sqrt(d * d + e * e);
            // Separated or nested circles return null. Concentric equal circles also return null,
            // because they share infinitely many points.
            if (r > circleA.Radius + circleB.Radius || r < Math.Abs(circleA.Radius - circleB.Radius))
            {
                return null;
            }
            if (r == 0 && circleA.Radius == circleB.Radius)
            {
                return null;
            }

            Vector2 intpnt;
            // Exact external tangency returns one point on the center line, circleA.Radius from
            // circleA's center.
            if (r == circleA.Radius + circleB.Radius)
            {
                intpnt = new Vector2();
                intpnt.X = circleA.Center.X + (circleB.Center.X - circleA.Center.X) * circleA.Radius / (circleA.Radius + circleB.Radius);
                intpnt.Y = circleA.Center.Y + (circleB.Center.Y - circleA.Center.Y) * circleA.Radius / (circleA.Radius + circleB.Radius);
                ints.Add(intpnt);
                return ints;
            }

            // Worked case: centers (0,0) and (0,8), both radii 5. Then d = 0, e = 8, r = 8, a = 64
            // / 16 = 4 and h = 3. The chord midpoint is (0,4), and the points are (3,4) and
            // (-3,4).
            double a = (circleA.Radius * circleA.Radius - circleB.Radius * circleB.Radius + r * r) / (2 * r);
            double h = Math.Sqrt(circleA.Radius * circleA.Radius - a * a);

            double x2 = circleA.Center.X + a * d / r;
            double y2 = circleA.Center.Y + a * e / r;


            double x3 = x2 + h * e / r;
            double y3 = y2 - h * d / r;
            double x4 = x2 - h * e / r;
            double y4 = y2 + h * d / r;


            var p1 = new Vector2(x3, y3);
            var p2 = new Vector2(x4, y4);

            // Both points are added even for internal tangency, where h is 0 and the two points
            // coincide.
            ints.Add(p1);
            ints.Add(p2);

            return ints;
        }
        /// <summary>
        /// 圆与椭圆的交点
        /// </summary>
        public static List<Vector2> CircleWithEllipse(Circle2d circle, Ellipse2d ellipse)
        {
            // 1.1、获取椭圆外界矩形中心点坐标（共2个量）
            var a = circle.Radius;
            // The circle is treated as an ellipse whose two semi-axes (a and b) both equal its
            // radius, so the same algebra as EllipseWithEllipse applies with the circle as the
            // base frame. c is the ellipse's RadiusY and d is its RadiusX.
            var b = circle.Radius;
            var c = ellipse.RadiusY;
            var d = ellipse.RadiusX;


            // 1.4、获取当前椭圆旋转角度：rotateAngle【以弧度为单位】（共3个量）
            var ea = 0;
            // ea is the base frame's rotation, which is zero for a circle. So rotateAngle is just
            // the ellipse's own rotation, and rotating the center offset by -ea leaves it
            // unchanged.
            var eb = ellipse.Rotation;
            var rotateAngle = eb - ea;
            var pnt1 = EllipseAndEllipse.Rotate(new Vector2(ellipse.Center.X - circle.Center.X, ellipse.Center.Y - circle.Center.Y), -ea);
            double Xp1 = pnt1.X, Yp1 = pnt1.Y;


            //  1.5、计算椭圆当前方程参数：A、B、C、D、E、F
            //      1.5.1、根据先验公式，将椭圆的系数可转化为当前几何属性【中心点坐标、最大半径、最小半径、旋转角度】（共8个量）
            //          const float a = A * cos(φ) / a ， 为简化变量，定义： g = A * cos(φ) / a
            //          const float b = C * cos(φ) / b ，为简化变量，定义： h = C * cos(φ) / a
            //          const float c = A * sin(φ) / a ，为简化变量，定义： i = A * sin(φ) / a
            //          const float d = C * sin(φ) / b ，为简化变量，定义： j = C * sin(φ) / a
            var g = Xp1 / a;
            // (Xp1, Yp1) divided by the circle's radius is the ellipse's center in units of that
            // radius. In these units the ellipse's points are (g + h·u + i·v, j + k·u + l·v),
            // where u = cos θ and v = sin θ for the ellipse parameter θ.
            var h = d * Math.Cos(rotateAngle) / a;
            var i = -c * Math.Sin(rotateAngle) / a;

            var j = Yp1 / b;
            var k = d * Math.Sin(rotateAngle) / b;
            var l = c * Math.Cos(rotateAngle) / b;


            //      1.5.2、根据当前几何属性【中心点坐标、最大半径、最小半径、旋转角度】及先验公式，参数A=g²+h²-i²-j²
            var A = h * h + k * k - i * i - l * l;

            // Putting those points into the unit circle and replacing v² with 1 - u² gives A·u² +
            // C·u·v + B·u + D·v + E = 0. A, B, C, D and E are the coefficients of that equation.
            var B = 2 * ((g) * h + j * k);
            var C = 2 * (h * i + k * l);
            var D = 2 * ((g) * i + j * l);
            var E = g * g + j * j + i * i + l * l - 1;

            List<double> result = new List<double>();

            // When A and C are both near zero, the equation reduces to B·u + D·v + E = 0. Squaring
            // it and using v² = 1 - u² gives (B² + D²)u² + 2EB·u + (E² - D²) = 0. Those three
            // coefficients are passed to SolveQuadraticEquation in that order.
            var secondOrder = A * A + C * C;

            if (Math.Abs(secondOrder) < 0.0000001)
            {
                var aa = 2 * E * B;
                var bb = B * B + D * D;
                var cc = E * E - D * D;

                result = EllipseAndEllipse.SolveQuadraticEquation(bb, aa, cc);
            }
            else
            {
                // Otherwise v = -(A·u² + B·u + E) / (C·u + D). Substituting into u² + v² = 1 gives
                // a quartic whose leading coefficient is A² + C². Every coefficient is divided by
                // it, so SolveQuarticEquation receives a monic equation.
                var aa = 2 * (A * B + C * D);
                var bb = B * B + 2 * A * E + D * D - C * C;
                var cc = 2 * (E * B - C * D);
                var dd = E * E - D * D;
                var sec = 1.0 / secondOrder;
                result = EllipseAndEllipse.SolveQuarticEquation(aa * sec, bb * sec, cc * sec, dd * sec);
            }



            //判断输出类型
            var raw = new List<Vector2>();
            // Each root u = rs becomes one or two points (u, v) on the unit circle. When
            // Math.Sqrt(C·u + D) is below 1e-7, v is not found by division: v = sqrt(1 - u²) is
            // taken, plus its negative unless that root is zero.
            for (var jj = 0; jj < result.Count; jj++)
            {
                var rs = result[jj];
                if (Math.Sqrt(C * rs + D) < 0.0000001)
                {
                    var x1 = Math.Sqrt(1 - rs * rs);
                    raw.Add(new Vector2(rs, x1));

                    if (Math.Sqrt(x1) >= 0.0000001)
                    {
                        raw.Add(new Vector2(rs, -x1));
                    }
                }
                else
                {
                    //方程C(X2为rs):AXsX2^+BX2+C=0, 求X1值
                    var x1 = -(A * rs * rs + B * rs + E) / (C * rs + D);
                    //如果X2² + X1² = 1且C*X2+D=0，会出现x1=Nan
                    if (Math.Abs(x1) < 0.01)
                    {
                        // When the divided value of v is within 0.01 of zero, it is replaced by
                        // both v = sqrt(1 - u²) and its negative instead of being kept.
                        x1 = Math.Sqrt(1 - rs * rs);
                        raw.Add(new Vector2(rs, x1));
                        raw.Add(new Vector2(rs, -x1));

                    }
                    else
                    {
                        raw.Add(new Vector2(rs, x1));
                    }

                }
            }



            //          			找到交点之后将交点XY值转回到正常椭圆坐标系
            for (var jj = 0; jj < raw.Count; jj++)
            {
                // Maps each (u, v) back through the ellipse parameterisation and rescales by the
                // circle's radius, giving offsets from the circle's center. Worked case: a unit
                // circle and an unrotated ellipse with RadiusX 2 and RadiusY 1, both at the
                // origin. Then g = j = 0, h = 2, i = k = 0 and l = 1, so A = 3 and B = C = D = E =
                // 0. The quartic is u⁴ = 0, its root u = 0 gives v = ±1, and the points are (0, 1)
                // and (0, -1).
                raw[jj] = new Vector2((g + h * raw[jj].X + i * raw[jj].Y) * a, (j + k * raw[jj].X + l * raw[jj].Y) * b);
            }

            //找到交点之后将交点XY值转回到正常椭圆坐标系

            for (var jj = 0; jj < raw.Count; jj++)
            {
                // Rotating by ea (zero here) and adding the circle's center gives world
                // coordinates.
                raw[jj] = new Vector2(EllipseAndEllipse.Rotate(raw[jj], ea).X + circle.Center.X, EllipseAndEllipse.Rotate(raw[jj], ea).Y + circle.Center.Y);
            }

            // 	4，保存所有交点： 
            return raw;
        }
        /// <summary>
        /// 圆与射线的交点
        /// </summary>
        public static List<Vector2> CircleWithRay(Circle2d circle, Ray2d ray)
        {
            List<Vector2> ints = new List<Vector2>();
            var rayOrigin = ray.Origin;
            var rayVector = ray.Direction;
            double VdotUS = 2 * (rayVector.X * (rayOrigin.X - circle.Center.X) + rayVector.Y * (rayOrigin.Y - circle.Center.Y));
            double VdotV = rayVector.X * rayVector.X + rayVector.Y * rayVector.Y;
            double UdotWcMinusr = Math.Pow((rayOrigin.X - circle.Center.X), 2) + Math.Pow((rayOrigin.Y - circle.Center.Y), 2) - Math.Pow(circle.Radius, 2);


            double TValue = VdotUS * VdotUS - 4 * VdotV * UdotWcMinusr;


            Vector2 pnt2d = new Vector2();
            Vector2 pnt3d = new Vector2();

            if (TValue >= 0)
            {
                if (Math.Abs(TValue) < 0.000001)
                {

                    double a = -VdotUS / (2 * VdotV);
                    pnt2d = new Vector2(rayOrigin.X + a * rayVector.X, rayOrigin.Y + a * rayVector.Y);
                    ints.Add(pnt2d);
                }
                else
                {
                    //求射线方程的两个解

                    double a = (-VdotUS + (float)Math.Sqrt(TValue)) / (2 * VdotV);
                    double b = (-VdotUS - (float)Math.Sqrt(TValue)) / (2 * VdotV);

                    pnt2d = new Vector2(rayOrigin.X + a * rayVector.X, rayOrigin.Y + a * rayVector.Y);
                    pnt3d = new Vector2(rayOrigin.X + b * rayVector.X, rayOrigin.Y + b * rayVector.Y);
                    //判断下有个点是否是rayOrogin
                    if (pnt2d == ray.Origin)
                    {
                        ints.Add(pnt2d);
                    }
                    else
                    {
                        if ((pnt2d - ray.Origin).Normalize().X * rayVector.X > 0 && (pnt2d - ray.Origin).Normalize().Y * rayVector.Y > 0)
                        {
                            ints.Add(pnt2d);
                        }
                        else if ((rayVector.X == 0 && (pnt2d - ray.Origin).Normalize().X == 0 && (pnt2d - ray.Origin).Normalize().Y * rayVector.Y > 0) || ((pnt2d - ray.Origin).Normalize().Y == 0 && rayVector.Y == 0 && (pnt2d - ray.Origin).Normalize().X * rayVector.X > 0))
                        {
                            ints.Add(pnt2d);
                        }
                    }


                    if (pnt3d == ray.Origin)
                    {
                        ints.Add(pnt3d);
                    }
                    else
                    {

                        if ((pnt3d - ray.Origin).Normalize().X * rayVector.X > 0 && (pnt3d - ray.Origin).Normalize().Y * rayVector.Y > 0)
                        {
                            ints.Add(pnt3d);
                        }
                        else if ((rayVector.X == 0 && (pnt3d - ray.Origin).Normalize().X == 0 && (pnt3d - ray.Origin).Normalize().Y * rayVector.Y > 0) || ((pnt3d - ray.Origin).Normalize().Y == 0 && rayVector.Y == 0 && (pnt3d - ray.Origin).Normalize().X * rayVector.X > 0))
                        {
                            ints.Add(pnt3d);
                        }
                    }
                }
            }
            return ints;
        }
        /// <summary>
        /// 圆与XLine交点
        /// </summary>
        public static List<Vector2> CircleWithXLine(Circle2d circle, XLine2d xline)
        {
            Ray2d ray1 = new Ray2d(xline.Origin.Clone(), xline.Direction.Clone());
            Ray2d ray2 = new Ray2d(xline.Origin.Clone(), xline.Direction.Negate());
            var pnts1 = CircleWithRay(circle, ray1);
            if (pnts1 == null)
                pnts1 = new List<Vector2>();
            var pnts2 = CircleWithRay(circle, ray2);
            if (pnts2 == null)
                pnts2 = new List<Vector2>();
            var pnts = pnts1.Concat(pnts2).ToList();
            if (pnts.Count == 0)
            {
                return null;
            }
            return pnts;
        }
        /// <summary>
        /// 圆与样条曲线交点
        /// </summary>
        public static List<Vector2> CircleWithSpline(Circle2d circle, Spline2d spline)
        {
            return null;
        }
        /// <summary>
        /// 圆与PolyLine的交点
        /// </summary>
        public static List<Vector2> CircleWithPolyline(Circle2d circle, Polyline2d polyline2D)
        {
            List<Vector2> list = new List<Vector2>();
            for (int i = 0; i < polyline2D.Curve2ds.Count; i++)
            {
                //每个图元要单独相交
                Curve2d item = polyline2D.Curve2ds[i];
                List<Vector2> ps = CircleWithCurve(circle, item);
                if (ps?.Count > 0)
                {
                    for (int j = 0; j < ps.Count; j++)
                    {
                        list.Add(ps[j]);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 曲线与曲线的交点
        /// </summary>
        public static List<Vector2> CurveWithCurve(Curve2d curveA, Curve2d curveB)
        {
            List<Vector2> ints = new List<Vector2>();
            switch (curveA.Type)
            {

                case Curve2dType.Line2d:
                    ints = LineWithCurve(curveA as Line2d, curveB);
                    break;
                case Curve2dType.Arc2d:
                    ints = ArcWithCurve(curveA as Arc2d, curveB);
                    break;
                case Curve2dType.Circle2d:
                    ints = CircleWithCurve(curveA as Circle2d, curveB);
                    break;
                case Curve2dType.Ellipse2d:
                    ints = EllipseWithCurve(curveA as Ellipse2d, curveB);
                    break;
                case Curve2dType.Ray2d:
                    ints = RayWithCurve(curveA as Ray2d, curveB);
                    break;
                case Curve2dType.XLine2d:
                    ints = XLineWithCurve(curveA as XLine2d, curveB);
                    break;
                case Curve2dType.Spline2d:
                    ints = SplineWithCurve(curveA as Spline2d, curveB);
                    break;
                case Curve2dType.Polyline2d:
                    {
                        ints = PolylineWithCurve1((curveA as Polyline2d), curveB);
                    }
                    break;

                case Curve2dType.Polygon2d:
                    var polygon = (curveA as Polygon2d).Points;
                    ints = PolygonWithCurve(polygon, curveB);
                    break;
                case Curve2dType.Rect2d:
                    break;
                default:
                    break;
            }
            return ints;
        }

        /// <summary>
        /// 椭圆与图形的交点
        /// </summary>
        public static List<Vector2> EllipseWithCurve(Ellipse2d ellipse, Curve2d curve)
        {
            List<Vector2> ints = new List<Vector2>();

            switch (curve.Type)
            {

                case Curve2dType.Line2d:
                    ints = LineWithEllipse(curve as Line2d, ellipse);
                    break;
                case Curve2dType.Arc2d:
                    ints = ArcWithEllipse(curve as Arc2d, ellipse);
                    break;
                case Curve2dType.Circle2d:
                    ints = CircleWithEllipse(curve as Circle2d, ellipse);
                    break;
                case Curve2dType.Ellipse2d:
                    ints = EllipseWithEllipse(curve as Ellipse2d, ellipse);
                    break;
                case Curve2dType.Ray2d:
                    ints = EllipseWithRay(ellipse, curve as Ray2d);
                    break;
                case Curve2dType.XLine2d:
                    ints = EllipseWithXLine(ellipse, curve as XLine2d);
                    break;
                case Curve2dType.Spline2d:
                    ints = EllipseWithSpline(ellipse, curve as Spline2d);
                    break;
                case Curve2dType.Polyline2d:
                    ints = EllipseWithPolyLine(ellipse, curve as Polyline2d);
                    break;
                default:
                    break;
            }
            return ints;
        }
        /// <summary>
        /// 椭圆与椭圆的交点
        /// </summary>
        public static List<Vector2> EllipseWithEllipse(Ellipse2d ellipseA, Ellipse2d ellipseB)
        {
            // 1.1、获取椭圆外界矩形中心点坐标（共2个量）
            var a = ellipseA.RadiusX;
            // ellipseA is the base frame: its semi-axes a and b normalise coordinates, and
            // ellipseB is expressed relative to it. ellipseB's RadiusX is c and its RadiusY is d,
            // the reverse of the letter use in CircleWithEllipse.
            var b = ellipseA.RadiusY;
            var c = ellipseB.RadiusX;
            var d = ellipseB.RadiusY;


            // 1.4、获取当前椭圆旋转角度：rotateAngle【以弧度为单位】（共3个量）
            var ea = ellipseA.Rotation;
            // rotateAngle is B's rotation relative to A. B's center offset is rotated by -ea into
            // A's axis frame, so A becomes axis-aligned at the origin.
            var eb = ellipseB.Rotation;
            var rotateAngle = eb - ea;
            var pnt1 = EllipseAndEllipse.Rotate(new Vector2(ellipseB.Center.X - ellipseA.Center.X, ellipseB.Center.Y - ellipseA.Center.Y), -ea);
            double Xp1 = pnt1.X, Yp1 = pnt1.Y;


            //  1.5、计算椭圆当前方程参数：A、B、C、D、E、F
            //      1.5.1、根据先验公式，将椭圆的系数可转化为当前几何属性【中心点坐标、最大半径、最小半径、旋转角度】（共8个量）
            //          const float a = A * cos(φ) / a ， 为简化变量，定义： g = A * cos(φ) / a
            //          const float b = C * cos(φ) / b ，为简化变量，定义： h = C * cos(φ) / a
            //          const float c = A * sin(φ) / a ，为简化变量，定义： i = A * sin(φ) / a
            //          const float d = C * sin(φ) / b ，为简化变量，定义： j = C * sin(φ) / a
            var g = Xp1 / a;
            // In A's normalised frame, A is the unit circle and B's points are (g + h·u + i·v, j +
            // k·u + l·v), with u = cos θ and v = sin θ. This is why the same A to E coefficients
            // and solvers as CircleWithEllipse apply.
            var h = c * Math.Cos(rotateAngle) / a;
            var i = -d * Math.Sin(rotateAngle) / a;

            var j = Yp1 / b;
            var k = c * Math.Sin(rotateAngle) / b;
            var l = d * Math.Cos(rotateAngle) / b;


            //      1.5.2、根据当前几何属性【中心点坐标、最大半径、最小半径、旋转角度】及先验公式，参数A=g²+h²-i²-j²
            var A = h * h + k * k - i * i - l * l;

            var B = 2 * ((g) * h + j * k);
            var C = 2 * (h * i + k * l);
            var D = 2 * ((g) * i + j * l);
            var E = g * g + j * j + i * i + l * l - 1;

            List<double> result = new List<double>();

            var secondOrder = A * A + C * C;

            // Solver choice works as in CircleWithEllipse: the quadratic when A² + C² is near
            // zero, otherwise the monic quartic.
            if (Math.Abs(secondOrder) < 0.0000001)
            {
                var aa = 2 * E * B;
                var bb = B * B + D * D;
                var cc = E * E - D * D;

                result = EllipseAndEllipse.SolveQuadraticEquation(bb, aa, cc);
            }
            else
            {
                var aa = 2 * (A * B + C * D);
                var bb = B * B + 2 * A * E + D * D - C * C;
                var cc = 2 * (E * B - C * D);
                var dd = E * E - D * D;
                var sec = 1.0 / secondOrder;
                result = EllipseAndEllipse.SolveQuarticEquation(aa * sec, bb * sec, cc * sec, dd * sec);
            }



            //判断输出类型
            var raw = new List<Vector2>();
            // Roots become unit-circle points (u, v) the same way as in CircleWithEllipse.
            for (var jj = 0; jj < result.Count; jj++)
            {
                var rs = result[jj];
                if (Math.Sqrt(C * rs + D) < 0.0000001)
                {
                    var x1 = Math.Sqrt(1 - rs * rs);
                    raw.Add(new Vector2(rs, x1));

                    if (Math.Sqrt(x1) >= 0.0000001)
                    {
                        raw.Add(new Vector2(rs, -x1));
                    }
                }
                else
                {
                    //方程C(X2为rs):AXsX2^+BX2+C=0, 求X1值
                    var x1 = -(A * rs * rs + B * rs + E) / (C * rs + D);
                    //如果X2² + X1² = 1且C*X2+D=0，会出现x1=Nan
                    if (Math.Abs(x1) < 0.01)
                    {
                        x1 = Math.Sqrt(1 - rs * rs);

                        if (rs != Double.NaN && x1 != Double.NaN)
                        {
                            raw.Add(new Vector2(rs, x1));
                            raw.Add(new Vector2(rs, -x1));
                        }
                    }
                    else
                    {
                        if (rs != Double.NaN && x1 != Double.NaN)
                            raw.Add(new Vector2(rs, x1));
                    }

                }
            }



            //          			找到交点之后将交点XY值转回到正常椭圆坐标系
            for (var jj = 0; jj < raw.Count; jj++)
            {
                // Undoes A's normalisation: scaling by a and b gives offsets in A's axis frame.
                raw[jj] = new Vector2((g + h * raw[jj].X + i * raw[jj].Y) * a, (j + k * raw[jj].X + l * raw[jj].Y) * b);
            }

            //找到交点之后将交点XY值转回到正常椭圆坐标系

            for (var jj = 0; jj < raw.Count; jj++)
            {
                // Rotating by ea returns to world orientation, and adding A's center gives world
                // coordinates.
                raw[jj] = new Vector2(EllipseAndEllipse.Rotate(raw[jj], ea).X + ellipseA.Center.X, EllipseAndEllipse.Rotate(raw[jj], ea).Y + ellipseA.Center.Y);
            }


            // 	4，保存所有交点： 
            return raw;
        }
        /// <summary>
        /// 椭圆与射线的交点
        /// </summary>
        public static List<Vector2> EllipseWithRay(Ellipse2d ellipse, Ray2d ray)
        {
            // 将椭圆旋转变换到正常坐标系中，并且也把直线变换相同直线
            var matrix = Matrix3.RotateInRadian(-ellipse.Rotation, ellipse.Center);
            //旋转矩阵对圆心进行变换
            Vector2 newCenter = matrix.MultiplyPoint(ellipse.Center);
            //旋转矩阵对点线一点进行变换
            Vector2 mStart = matrix.MultiplyPoint(ray.Origin);

            //方向向量先变为点
            Vector2 mVector = matrix.MultiplyPoint(new Vector2(ray.Origin.X + ray.Direction.X, ray.Origin.Y + ray.Direction.Y));

            //获取椭圆半径
            var a = ellipse.RadiusX;
            // The ray is rotated by -Rotation about the ellipse's center, which makes the ellipse
            // axis-aligned; newCenter stays at the center. The direction is carried as a second
            // point one direction-length ahead and subtracted back into pv after the rotation.
            var b = ellipse.RadiusY;
            var intersectList = new List<Vector2>();
            var newIntersectList = new List<Vector2>();
            Vector2 pStart = new Vector2(mStart.X, mStart.Y);
            Vector2 pv = new Vector2(mVector.X - mStart.X, mVector.Y - mStart.Y);
            Vector2 pcStart = new Vector2(newCenter.X, newCenter.Y);
            Vector2 pOriginToStartING = new Vector2(pStart.X - pcStart.X, pStart.Y - pcStart.Y);
            Vector2 pvDiva2 = new Vector2(pv.X / (a * a), pv.Y / (b * b));
            Vector2 pOriginToStartingDiva2 = new Vector2(pOriginToStartING.X / (a * a), pOriginToStartING.Y / (b * b));
            // Solving (x/a)² + (y/b)² = 1 for the point pStart + t·pv gives A·t² + 2B·t + C = 0. A
            // is pv·pv scaled by the semi-axes, B is the scaled dot product of pv with the offset
            // from the center, and C is the scaled squared length of that offset minus 1.
            double A = pv.X * pvDiva2.X + pv.Y * pvDiva2.Y;
            double B = pv.X * pOriginToStartingDiva2.X + pv.Y * pOriginToStartingDiva2.Y;
            double C = pOriginToStartING.X * pOriginToStartingDiva2.X + pOriginToStartING.Y * pOriginToStartingDiva2.Y - 1;
            // diciriminant is the quarter discriminant B² - A·C. Example: an axis-aligned ellipse
            // with radii 2 and 1 at the origin, and a ray from (-4,0) along (1,0). Then A = 1/4, B
            // = -1 and C = 3, so the value is 0.25, and t = (1 ∓ 0.5) / 0.25 gives 2 and 6: the
            // points (-2,0) and (2,0).
            double diciriminant = B * B - A * C;
            if (diciriminant < 0)
            {
                // A miss returns null. An exactly zero discriminant adds no candidate, so that
                // case ends with an empty list.
                return null;
            }
            else if (diciriminant > 0)
            {
                //求射线方程中两个解，两个交点，对椭圆方程啊

                var tempdelta = Math.Sqrt(diciriminant);
                var t1 = (-B - tempdelta) / A;
                var t2 = (-B + tempdelta) / A;
                // Each root becomes a point by interpolating between the rotated origin and the
                // rotated second point. t counts direction lengths, so roots behind the origin are
                // negative; ray.IsPointOn checks each point later.
                Vector2 pt1 = new Vector2(mStart.X * (1 - t1) + mVector.X * t1, mStart.Y * (1 - t1) + mVector.Y * t1);
                intersectList.Add(pt1);
                Vector2 pt2 = new Vector2(mStart.X * (1 - t2) + mVector.X * t2, mStart.Y * (1 - t2) + mVector.Y * t2);
                intersectList.Add(pt2);

            }
            if (intersectList != null)
            {
                // Rotating back by +Rotation puts the points in world coordinates, where they are
                // compared with the ray and the ellipse.
                var matrixK = Matrix3.RotateInRadian(ellipse.Rotation, ellipse.Center);
                foreach (var item in intersectList)
                {
                    newIntersectList.Add(matrixK.MultiplyPoint(item));
                }

                var originIntersectionPoints = new List<Vector2>();
                foreach (var item in newIntersectList)
                {
                    if (ray.IsPointOn(item, 0.0001))
                    {
                        // After the ray test, a point is kept when the ellipse is closed, meaning
                        // StartAngle and EndAngle differ by an exact multiple of 2π. Otherwise it
                        // is kept when the sides reported by GeoUtil.PointLocationWithLine, for
                        // the point and the start point against the lines from the center through
                        // the start and end points, match one of the two sign patterns.
                        var l1 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseSP(ellipse), item);
                        var l2 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseEP(ellipse), item);
                        var l3 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseEP(ellipse), Ellipse2d.GetEllipseSP(ellipse));
                        if (Math.Abs(ellipse.StartAngle - ellipse.EndAngle) % (2 * Math.PI) == 0 || (l1 == l2 && l3 < 0) || (l2 > 0 && l1 < 0))
                        {
                            originIntersectionPoints.Add(item);
                        }

                    }

                }
                return originIntersectionPoints;
            }


            return new List<Vector2>();
        }
        /// <summary>
        /// 椭圆与XLine 交点
        /// </summary>
        public static List<Vector2> EllipseWithXLine(Ellipse2d ellipse, XLine2d xline)
        {
            // 将椭圆旋转变换到正常坐标系中，并且也把直线变换相同直线
            var matrix = Matrix3.RotateInRadian(-ellipse.Rotation, ellipse.Center);
            //旋转矩阵对圆心进行变换
            Vector2 newCenter = matrix.MultiplyPoint(ellipse.Center);
            //旋转矩阵对点线一点进行变换
            Vector2 mStart = matrix.MultiplyPoint(xline.Origin);

            //方向向量先变为点
            Vector2 mVector = matrix.MultiplyPoint(new Vector2(xline.Origin.X + xline.Direction.X, xline.Origin.Y + xline.Direction.Y));

            //获取椭圆半径
            var a = ellipse.RadiusX;
            // Uses the same frame change, quadratic and roots as EllipseWithRay. The construction
            // line is unbounded, so negative roots are kept and no line-membership test follows.
            var b = ellipse.RadiusY;
            var intersectList = new List<Vector2>();
            var newIntersectList = new List<Vector2>();
            Vector2 pStart = new Vector2(mStart.X, mStart.Y);
            Vector2 pv = new Vector2(mVector.X - mStart.X, mVector.Y - mStart.Y);
            Vector2 pcStart = new Vector2(newCenter.X, newCenter.Y);
            Vector2 pOriginToStartING = new Vector2(pStart.X - pcStart.X, pStart.Y - pcStart.Y);
            Vector2 pvDiva2 = new Vector2(pv.X / (a * a), pv.Y / (b * b));
            Vector2 pOriginToStartingDiva2 = new Vector2(pOriginToStartING.X / (a * a), pOriginToStartING.Y / (b * b));
            double A = pv.X * pvDiva2.X + pv.Y * pvDiva2.Y;
            double B = pv.X * pOriginToStartingDiva2.X + pv.Y * pOriginToStartingDiva2.Y;
            double C = pOriginToStartING.X * pOriginToStartingDiva2.X + pOriginToStartING.Y * pOriginToStartingDiva2.Y - 1;
            double diciriminant = B * B - A * C;
            if (diciriminant < 0)
            {
                // A miss returns null; an exactly zero discriminant falls through to an empty
                // list.
                return null;
            }
            else if (diciriminant > 0)
            {
                //求射线方程中两个解，两个交点，对椭圆方程啊

                var tempdelta = Math.Sqrt(diciriminant);
                var t1 = (-B - tempdelta) / A;
                var t2 = (-B + tempdelta) / A;
                Vector2 pt1 = new Vector2(mStart.X * (1 - t1) + mVector.X * t1, mStart.Y * (1 - t1) + mVector.Y * t1);
                intersectList.Add(pt1);
                Vector2 pt2 = new Vector2(mStart.X * (1 - t2) + mVector.X * t2, mStart.Y * (1 - t2) + mVector.Y * t2);
                intersectList.Add(pt2);

            }
            if (intersectList != null)
            {
                var matrixK = Matrix3.RotateInRadian(ellipse.Rotation, ellipse.Center);
                foreach (var item in intersectList)
                {

                    // The sweep test runs on each point after rotating it back, so it matches the
                    // reference points from GetEllipseSP and GetEllipseEP, as in EllipseWithRay.
                    var point = matrixK.MultiplyPoint(item);
                    var l1 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseSP(ellipse), point);
                    var l2 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseEP(ellipse), point);
                    var l3 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseEP(ellipse), Ellipse2d.GetEllipseSP(ellipse));
                    if (Math.Abs(ellipse.StartAngle - ellipse.EndAngle) % (2 * Math.PI) == 0 || (l1 == l2 && l3 < 0) || (l2 > 0 && l1 < 0))
                    {
                        newIntersectList.Add(point);
                    }

                }
                return newIntersectList;
            }


            return new List<Vector2>();
        }
        /// <summary>
        /// 椭圆与样条曲线的交点
        /// </summary>
        public static List<Vector2> EllipseWithSpline(Ellipse2d ellipse, Spline2d spline)
        {
            return null;
        }
        /// <summary>
        /// 椭圆与Polyline的交点
        /// </summary>
        public static List<Vector2> EllipseWithPolyLine(Ellipse2d ellipse, Polyline2d polyline)
        {
            // Like ArcWithPolyLine: each polyline member is intersected with the ellipse, and only
            // the points are kept, in member order.
            var ints1 = PolylineWithCurve(polyline, ellipse);
            List<Vector2> ints = new List<Vector2>();
            foreach (var item in ints1)
            {
                ints.Add(item.Point);
            }
            return ints;
        }

        /// <summary>
        /// 直线与图形的交点
        /// </summary>
        public static List<Vector2> LineWithCurve(Line2d line, Curve2d curve)
        {
            // Line2d, Ray2d and XLine2d partners give at most one point, which is added only when
            // non-null. Other branches pass the callee's list through unchanged, and that list can
            // be null (LineWithArc, LineWithCircle, LineWithEllipse, PolygonWithLine). A Polygon2d
            // partner tests the segment's end points against every polygon edge.
            Vector2 result1 = new Vector2();
            List<Vector2> ints = new List<Vector2>();
            switch (curve.Type)
            {
                case Curve2dType.Line2d:

                    result1 = LineWithLine(line, curve as Line2d, 0.00000001);
                    if (result1 != null)
                        ints.Add(result1);
                    break;
                case Curve2dType.Arc2d:
                    ints = LineWithArc(line, curve as Arc2d);
                    break;
                case Curve2dType.Circle2d:
                    ints = LineWithCircle(line, curve as Circle2d);
                    break;
                case Curve2dType.Ellipse2d:
                    ints = LineWithEllipse(line, curve as Ellipse2d);
                    break;
                case Curve2dType.Ray2d:
                    result1 = LineWithRay(line, curve as Ray2d);
                    if (result1 != null)
                        ints.Add(result1);
                    break;
                case Curve2dType.XLine2d:
                    result1 = LineWithXLine(line, curve as XLine2d);
                    if (result1 != null)
                        ints.Add(result1);
                    break;
                case Curve2dType.Spline2d:
                    ints = LineWithSpline(line, curve as Spline2d);
                    break;

                case Curve2dType.Polyline2d:
                    {
                        ints = PolylineWithCurve1((curve as Polyline2d), line);
                    }
                    break;
                case Curve2dType.Polygon2d:
                    var polygon = (curve as Polygon2d).Points;
                    ints = PolygonWithLine(polygon, line.Start, line.End);
                    break;
                case Curve2dType.Rect2d:
                    break;
                default:
                    break;
            }

            return ints;
        }
        /// <summary>
        /// 线（有限长度）与线 点
        /// </summary>
        public static Vector2 LineWithLine(Line2d lineA, Line2d lineB, double eps = 1e-8)
        {
            // Segment-segment test on the end points with tolerance eps.
            return LineWithLine(lineA.Start, lineA.End, lineB.Start, lineB.End, eps);
        }
        /// <summary>
        /// 线与线是否相交
        /// </summary>
        /// <param name="lineA"></param>
        /// <param name="lineB"></param>
        /// <param name="eps"></param>
        /// <returns></returns>
        public static bool IsLineWithLine(Line2d lineA, Line2d lineB, double eps = 1e-8)
        {
            // True exactly when a single crossing point is found, so overlapping collinear
            // segments give false.
            return LineWithLine(lineA.Start, lineA.End, lineB.Start, lineB.End, eps) == null ? false : true;
        }

        public static Vector2 LineWithLine(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, double eps = 1e-8)
        {


            // With A(s) = a1 + s(a2 - a1) and B(t) = b1 + t(b2 - b1), Cramer's rule gives s = ua_t
            // / u_b and t = ub_t / u_b, where u_b is the cross product of the two directions.
            // Example: a1 (0,0), a2 (2,2), b1 (0,2), b2 (2,0) give ua_t = -4, ub_t = -4 and u_b =
            // -8, so s = t = 0.5 and the point is (1,1).
            double ua_t = (b2.X - b1.X) * (a1.Y - b1.Y) - (b2.Y - b1.Y) * (a1.X - b1.X);
            double ub_t = (a2.X - a1.X) * (a1.Y - b1.Y) - (a2.Y - a1.Y) * (a1.X - b1.X);
            double u_b = (b2.Y - b1.Y) * (a2.X - a1.X) - (b2.X - b1.X) * (a2.Y - a1.Y);

            // When MathEx.FloatEQ finds u_b equal to zero within eps, the lines are parallel or
            // collinear. Every such case returns null, so overlapping collinear segments report no
            // point.
            if (!MathEx.FloatEQ(u_b, 0, eps))
            {
                double ua = ua_t / u_b;
                double ub = ub_t / u_b;
                // Both parameters must lie in [0, 1], compared through MathEx.FloatLE with eps, so
                // a touch at an end point counts as a crossing.
                if (MathEx.FloatLE(0, ua, eps) && MathEx.FloatLE(ua, 1, eps) && MathEx.FloatLE(0, ub, eps) && MathEx.FloatLE(ub, 1, eps))
                    return new Vector2(a1.X + ua * (a2.X - a1.X), a1.Y + ua * (a2.Y - a1.Y));
                else
                    return null;
            }
            else
            {
                //  两条线要么平行，要么共线
                if (MathEx.FloatEQ(ua_t, 0, eps) || MathEx.FloatEQ(ub_t, 0, eps))
                {
                    //共线，则交点不存在，或有无限个
                    return null;
                }
                else
                {
                    //  平行线，没有交集
                    return null;
                }
            }
        }

        /// <summary>
        /// Same test as the eps overload, with eps fixed at 1e-8.
        /// </summary>
        public static bool IsLineWithLine(Line2d lineA, Line2d lineB)
        {
            return IsLineWithLine(lineA.Start, lineA.End, lineB.Start, lineB.End);
        }
        /// <summary>
        /// 线与线延长线求交点
        /// </summary>
        /// <param name="lineA">线A</param>
        /// <param name="lineB">线B</param>
        /// <returns></returns>
        public static Vector2 LineWithLineInfinite(Line2d lineA, Line2d lineB)
        {
            // Treats both segments as unbounded lines through Start along Dir, using
            // XLineWithXLine; near-parallel lines give null.
            return XLineWithXLine(lineA.Start, lineA.Dir, lineB.Start, lineB.Dir);
        }
        public static Vector2 LineWithLineInfinite(Vector2 startA, Vector2 dirA, Vector2 startB, Vector2 dirB)
        {
            return XLineWithXLine(startA, dirA, startB, dirB);
        }
        /// <summary>
        /// 线与线是否相交
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool IsLineWithLine(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            return LineWithLine(a1, a2, b1, b2, 0.00000001) == null ? false : true;
        }

        /// <summary>
        /// 线与圆弧交点
        /// </summary>
        public static List<Vector2> LineWithArc(Line2d line, Arc2d arc)
        {
            // Finds the segment's crossings with the arc's full circle, then keeps those inside
            // the arc's extent. LineWithCircle returns null for tangency, so a segment that only
            // touches the arc gives null here.
            Circle2d circle = new Circle2d();
            circle.Center = arc.Center.Clone();
            circle.Radius = arc.Radius;

            var pnts = LineWithCircle(line, circle);
            // No points on the circle returns null rather than an empty list.
            if (pnts == null || pnts.Count == 0)
            {
                return null;
            }
            var pnts1 = new List<Vector2>();

            foreach (var item in pnts)
            {
                // When the arc has no stored end points, its extent is tested by the normalised
                // angle of each point.
                if (arc.Startp == null || arc.Endp == null)
                {
                    //圆弧角点
                    double angle = (Arc2d.GetAngle(arc.Center, item) + 2 * Math.PI) % (2 * Math.PI);
                    //圆弧角点在圆弧上
                    if (arc.EndAngle < arc.StartAngle)
                    {
                        // EndAngle below StartAngle means the arc passes through angle zero, so a
                        // point is inside unless its angle lies between EndAngle and StartAngle.
                        // Example: StartAngle 5.5 and EndAngle 0.5 keep angle 6 and reject angle
                        // 3.
                        if (!(angle <= arc.StartAngle && angle >= arc.EndAngle) && line.IsPointOn(item, 0.00001))
                        {
                            pnts1.Add(item);
                        }
                    }
                    else
                    {
                        if ((angle <= arc.EndAngle && angle >= arc.StartAngle) && line.IsPointOn(item, 0.00001))
                        {
                            pnts1.Add(item);
                        }
                    }

                }
                else
                {

                    // When the arc has stored end points, arc.IsPointOn with 0.00001 decides,
                    // alongside the segment test.
                    if (arc.IsPointOn(item, 0.00001) && line.IsPointOn(item, 0.00001))
                    {
                        pnts1.Add(item);
                    }

                }

            }


            return pnts1;
        }


        /// <summary>
        /// 线与圆的交点
        /// </summary>
        public static List<Vector2> LineWithCircle(Line2d line, Circle2d circle)
        {
            var pnt = circle.Center; var r = circle.Radius;
            var p = line.Start; var q = line.End;
            return LineWithCircle(p, q, pnt, r);
        }
        public static List<Vector2> LineWithCircle(Vector2 start, Vector2 end, Vector2 center, double radius)
        {
            Vector2 p = start;
            Vector2 q = end;
            Vector2 pnt = center;
            double r = radius;

            // A point p + k(q - p) lies on the circle when a·k² + b·k + c = 0. Here a = |q - p|²,
            // b = 2(q - p)·(p - center), and c = |p - center|² - r², written out term by term.
            // Example: a segment from (-5,0) to (5,0) with center (0,0) and radius 3 gives a =
            // 100, b = -100, c = 16 and m = 3600.
            double a = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
            double b = 2 * ((q.X - p.X) * (p.X - pnt.X) + (q.Y - p.Y) * (p.Y - pnt.Y));
            double c = pnt.X * pnt.X + pnt.Y * pnt.Y + p.X * p.X + p.Y * p.Y - 2 * (pnt.X * p.X + pnt.Y * p.Y) - r * r;
            double m = b * b - 4 * a * c;
            var pnts = new List<Vector2>();
            // Both a miss and exact tangency return null; only two distinct roots go on.
            if (m < 0)
            {
                return null;
            }
            else if (m == 0)
            {
                return null;
            }
            //与圆有2个交点
            double sqr_m = Math.Sqrt(m);
            // k uses +sqrt and t uses -sqrt. In the example k = 160 / 200 = 0.8 and t = 40 / 200 =
            // 0.2, giving (3,0) and then (-3,0).
            double k = (-b + sqr_m) / (2 * a);
            double t = (-b - sqr_m) / (2 * a);
            // When neither root falls in [0, 1], the segment lies wholly inside or wholly outside
            // the circle and null is returned. So a segment entirely inside the circle has no
            // crossing.
            if (k < 0.0 || k > 1.0)
            {
                if (t < 0.0 || t > 1.0)
                {
                    if (k < 0.0 && t < 0.0 || k > 1.0)
                    {
                        return null;
                    }
                    return null;
                }
            }
            // Each root inside [0, 1] becomes a point by interpolating from start toward end; if
            // only one root is in range, the list has one point.
            if (0 <= k && k <= 1)
            {
                pnts.Add(p.Clone().Lerp(q, k));
            }
            if (0 <= t && t <= 1)
            {
                pnts.Add(p.Clone().Lerp(q, t));
            }
            return pnts;
        }
        /// <summary>
        /// 线与椭圆交点
        /// </summary>
        public static List<Vector2> LineWithEllipse(Line2d line, Ellipse2d ellipse)
        {
            // Uses the same rotation into the ellipse's axis frame as EllipseWithRay, applied to
            // the segment's two end points.
            var matrix = Matrix3.RotateInRadian(-ellipse.Rotation, ellipse.Center);
            //旋转矩阵对圆心进行变换
            Vector2 newCenter = matrix.MultiplyPoint(ellipse.Center);
            //旋转矩阵对点线一点进行变换
            Vector2 mStart = matrix.MultiplyPoint(line.Start);
            //旋转矩阵对点线一点进行变换
            Vector2 mEnd = matrix.MultiplyPoint(line.End);

            var a = ellipse.RadiusX;
            var b = ellipse.RadiusY;

            //保存椭圆和线的交点
            var intersectList = new List<Vector2>();
            var newIntersectList = new List<Vector2>();
            Vector2 pStart = new Vector2(mStart.X, mStart.Y);
            Vector2 pEnd = new Vector2(mEnd.X, mEnd.Y);
            Vector2 pc = new Vector2(newCenter.X, newCenter.Y);
            Vector2 pOriginToStartING = new Vector2(pStart.X - pc.X, pStart.Y - pc.Y);
            Vector2 pv = new Vector2(pEnd.X - pStart.X, pEnd.Y - pStart.Y);
            Vector2 pvDiva2 = new Vector2(pv.X / (a * a), pv.Y / (b * b));
            Vector2 pOriginToStartingDiva2 = new Vector2(pOriginToStartING.X / (a * a), pOriginToStartING.Y / (b * b));
            // Here B is the t² coefficient and A is half the t coefficient, the reverse of
            // EllipseWithRay's letters, so the quarter discriminant is A² - B·C. t = 0 and t = 1
            // are the segment's ends.
            double B = pv.X * pvDiva2.X + pv.Y * pvDiva2.Y;
            double A = pv.X * pOriginToStartingDiva2.X + pv.Y * pOriginToStartingDiva2.Y;
            double C = pOriginToStartING.X * pOriginToStartingDiva2.X + pOriginToStartING.Y * pOriginToStartingDiva2.Y - 1;
            double disciriminant = A * A - B * C;

            if (disciriminant < 0)
            {
                // A miss returns null.
                return null;
            }
            else if (disciriminant == 0)
            {
                //获取射线方程的解
                double tempdelta = Math.Sqrt(disciriminant);
                // An exactly zero discriminant gives the single tangent point.
                double t = (-A - tempdelta) / B;
                Vector2 pas = new Vector2(mStart.X * (1 - t) + mEnd.X * t, mStart.Y * (1 - t) + mEnd.Y * t);
                //添加射线方程的解为交点
                intersectList.Add(pas);

            }
            else if (disciriminant > 0)
            {
                //求射线方程中两个解，两个交点，对椭圆方程啊

                var tempdelta = Math.Sqrt(disciriminant);
                var t1 = (-A - tempdelta) / B;
                var t2 = (-A + tempdelta) / B;
                Vector2 pt1 = new Vector2(mStart.X * (1 - t1) + mEnd.X * t1, mStart.Y * (1 - t1) + mEnd.Y * t1);
                intersectList.Add(pt1);
                Vector2 pt2 = new Vector2(mStart.X * (1 - t2) + mEnd.X * t2, mStart.Y * (1 - t2) + mEnd.Y * t2);
                intersectList.Add(pt2);
            }
            if (intersectList != null)
            {
                // Back-rotated points are kept only within 0.001 of the segment, which removes
                // roots lying outside the segment.
                var matrixK = Matrix3.RotateInRadian(ellipse.Rotation, ellipse.Center);
                foreach (var item in intersectList)
                {
                    newIntersectList.Add(matrixK.MultiplyPoint(item));
                }

                var originIntersectionPoints = new List<Vector2>();
                foreach (var item in newIntersectList)
                {
                    if (line.IsPointOn(item, 0.001))
                    {
                        // For a closed ellipse any point passes; otherwise the same side tests as
                        // EllipseWithRay decide.
                        if (Math.Abs(ellipse.StartAngle - ellipse.EndAngle) % (2 * Math.PI) == 0)
                        {
                            originIntersectionPoints.Add(item);
                        }
                        else
                        {
                            var l1 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseSP(ellipse), item);
                            var l2 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseEP(ellipse), item);
                            var l3 = GeoUtil.PointLocationWithLine(ellipse.Center, Ellipse2d.GetEllipseEP(ellipse), Ellipse2d.GetEllipseSP(ellipse));
                            if ((l1 == l2 && l3 < 0) || (l2 > 0 && l1 < 0))
                            {
                                originIntersectionPoints.Add(item);
                            }
                        }

                    }

                }
                return originIntersectionPoints;
            }


            return new List<Vector2>();
        }
        /// <summary>
        /// 线与射线的交点
        /// </summary>
        public static Vector2 LineWithRay(Line2d line, Ray2d ray)
        {
            // 射线 R(t) = P + td
            // 线段 L(t) = Q + t(R - Q)

            var rayStart = ray.Origin;
            var rayVector = ray.Direction;
            var lineStart = line.Start;
            var lineEnd = line.End;
            // 计算射线与线段的单位方向向量
            Vector2 d1 = rayVector.Normalize();
            // Both directions are normalised, so t below is a distance along the ray rather than a
            // multiple of Direction.
            Vector2 lineDirection = (lineEnd - lineStart).Normalize();
            // 计算垂直于线段方向向量
            Vector2 normalDirection = new Vector2(-lineDirection.Y, lineDirection.X);

            //线段与射线平行
            if (d1.Equals(lineDirection) || d1.Equals(-lineDirection))
            {
                // A ray and segment with the same or opposite unit direction, as judged by Equals,
                // give null; collinear overlap gives null too.
                return null;
            }

            // 计算射线方程的参数 t
            double t1 = -Vector2.Dot(normalDirection, (rayStart - lineStart));
            double t2 = Vector2.Dot(normalDirection, d1);

            double t = t1 / t2;
            // A negative t is behind the ray's origin, so null is returned.
            if (t < 0)
                return null;

            // 计算交点坐标
            Vector2 p = rayStart + t * d1;
            // 判断交点是否在线段上
            double lengthSq = (lineEnd - lineStart).LengthSq();
            // The point already lies on the segment's line, so it is between the ends exactly when
            // neither end is farther from it than the segment's length. In the example both
            // squared distances are 1, against a squared length of 4.
            double lengthSq1 = (p - lineStart).LengthSq();
            double lengthSq2 = (p - lineEnd).LengthSq();
            if (lengthSq1 > lengthSq || lengthSq2 > lengthSq)
                return null;

            // 返回交点
            return p;
        }
        /// <summary>
        /// 线与XLine交点
        /// </summary>
        public static Vector2 LineWithXLine(Line2d line, XLine2d xline, double epsilon = 0.001)
        {
            var xlineStart = xline.Origin;
            var xlineVector = xline.Direction;
            var lineStart = line.Start;
            var lineEnd = line.End;

            double p1x = xlineStart.X;
            double p1y = xlineStart.Y;
            // A second construction-line point is taken 10 direction-lengths ahead, and both lines
            // are written in the form a·x + b·y = c.
            double p2x = xlineStart.X + xlineVector.X * 10;
            double p2y = xlineStart.Y + xlineVector.Y * 10;
            double p3x = lineStart.X;
            double p3y = lineStart.Y;
            double p4x = lineEnd.X;
            double p4y = lineEnd.Y;

            double a1 = p2y - p1y;
            double b1 = p1x - p2x;
            double a2 = p4y - p3y;
            double b2 = p3x - p4x;
            // det is the cross product of the two direction vectors, with the construction line's
            // scaled by 10. Below 0.00001 the lines count as parallel and null is returned, so the
            // threshold depends on the direction lengths.
            double det = a1 * b2 - a2 * b1;

            if (System.Math.Abs(det) < 0.00001)
            {
                return null;
            }

            double c1 = a1 * p1x + b1 * p1y;
            double c2 = a2 * p3x + b2 * p3y;
            // Cramer's rule. Example: a construction line from (0,0) along (1,1) and a segment
            // from (0,2) to (2,0) give a1 = 10, b1 = -10, a2 = -2, b2 = -2, det = -40, c1 = 0 and
            // c2 = -4, so x = 1 and y = 1.
            double x = (b2 * c1 - b1 * c2) / det;
            double y = (a1 * c2 - a2 * c1) / det;

            // The point lies on both unbounded lines; line.IsPointOn with epsilon decides whether
            // it falls on the segment.
            if (line.IsPointOn(new Vector2(x, y), epsilon))
            {
                return new Vector2(x, y);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 线与样条曲线的交点,
        /// </summary>
        public static List<Vector2> LineWithSpline(Line2d line, Spline2d spline)
        {
            return null;
        }


        /// <summary>
        /// 多边形与图形的交点，调用（直线与图形的交点）
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="curve"></param>
        /// <returns></returns>
        public static List<Vector2> PolygonWithCurve(Vector2[] polygon, Curve2d curve)
        {
            // Polygons arrive as vertex arrays and are treated as closed, with each branch testing
            // every edge. Polyline2d members are handled recursively and null results are skipped.
            // Rect2d and unlisted types leave the empty list, while several branches return null
            // when nothing is found.
            List<Vector2> ints = new List<Vector2>();
            switch (curve.Type)
            {
                case Curve2dType.Line2d:
                    ints = PolygonWithLine(polygon, (curve as Line2d).Start, (curve as Line2d).End);
                    break;
                case Curve2dType.Arc2d:
                    ints = PolygonWithArc(polygon, curve as Arc2d);
                    break;
                case Curve2dType.Circle2d:
                    ints = PolygonWithCircle(polygon, (curve as Circle2d).Center, (curve as Circle2d).Radius);
                    break;
                case Curve2dType.Ellipse2d:
                    ints = PolygonWithEllipse(polygon, curve as Ellipse2d);
                    break;
                case Curve2dType.XLine2d:
                    ints = PolygonWithXLine(polygon, curve as XLine2d);
                    break;
                case Curve2dType.Ray2d:
                    ints = PolygonWithRay(polygon, curve as Ray2d);
                    break;
                case Curve2dType.Polyline2d:
                    var pl = (curve as Polyline2d);
                    ints = new List<Vector2>();
                    for (int i = 0; i < pl.Curve2ds.Count; i++)
                    {
                        var ss = PolygonWithCurve(polygon, pl.Curve2ds[i]);
                        if (ss != null)
                        {
                            ints.AddRange(ss);
                        }
                    }
                    break;
                case Curve2dType.Polygon2d:
                    ints = PolygonWithPolygon(polygon, curve as Polygon2d);
                    break;

                case Curve2dType.Rect2d:
                    break;
                default:
                    break;
            }
            return ints;
        }
        /// <summary>
        /// 多边形与图形的交点，调用（直线与图形的交点）
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="curves"></param>
        /// <returns></returns>
        public static List<Vector2> PolygonWithCurves(Vector2[] polygon, List<Curve2d> curves)
        {
            // Joins the per-curve results in curve order, skipping nulls, so the result is never
            // null.
            List<Vector2> ints = new List<Vector2>();
            for (int i = 0; i < curves.Count; i++)
            {
                var ss = PolygonWithCurve(polygon, curves[i]);
                if (ss != null)
                {
                    ints.AddRange(ss);
                }
            }
            return ints;
        }


        public static List<Vector2> PolygonWithLine(Vector2[] polygon, Vector2 start, Vector2 end)
        {
            List<Vector2> pnts = new List<Vector2>();
            // Edge i runs from vertex i to vertex i + 1, and the last vertex joins back to vertex
            // 0, so four vertices give edges 0-1, 1-2, 2-3 and 3-0. A crossing at a shared vertex
            // can be found by both adjacent edges and appear twice.
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 a = polygon[i];
                Vector2 b = polygon[k];
                var c = LineWithLine(a, b, start, end);
                if (c != null)
                {
                    pnts.Add(c);
                }
            }
            // Null, not an empty list, means no crossing.
            if (pnts.Count == 0)
                return null;
            return pnts;
        }
        /// <summary>
        /// 多边形与多边形交点
        /// </summary>
        public static List<Vector2> PolygonWithPolygon(Vector2[] polygon, Polygon2d polygon1)
        {
            List<Vector2> intersectPoints = new List<Vector2>();

            // Each edge of the first polygon is tested against every edge of polygon1, so only
            // boundary crossings are found; a polygon wholly inside the other gives null.
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[k];
                var intersecPoints = PolygonWithLine(polygon1.Points, v1, v2);
                if (intersecPoints != null)
                {
                    intersectPoints.AddRange(intersecPoints);
                }

            }
            if (intersectPoints.Count == 0)
                return null;
            return intersectPoints;
        }
        /// <summary>
        /// 多边形与射线的交点
        /// </summary>
        public static List<Vector2> PolygonWithRay(Vector2[] polygon, Ray2d ray)
        {
            List<Vector2> intersectPoints = new List<Vector2>();
            //多边形上的每个线段都和射线相交
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[k];
                // Each edge becomes a segment tested by LineWithRay; null is returned when no edge
                // is hit.
                var pnt = LineWithRay(new Line2d(v1, v2), ray);
                if (pnt != null)
                {
                    intersectPoints.Add(pnt);
                }
            }
            if (intersectPoints.Count == 0)
                return null;
            return intersectPoints;
        }
        /// <summary>
        /// 多边形与构造线的交点
        /// </summary>
        public static List<Vector2> PolygonWithXLine(Vector2[] polygon, XLine2d xLine2D)
        {
            List<Vector2> intersectPoints = new List<Vector2>();
            //多边形上的每个线段都和构造线相交
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[k];
                // Each edge is tested with LineWithXLine at its default tolerance of 0.001.
                var pnt = LineWithXLine(new Line2d(v1, v2), xLine2D);
                if (pnt != null)
                {
                    intersectPoints.Add(pnt);
                }
            }
            if (intersectPoints.Count == 0)
                return null;
            return intersectPoints;
        }

        /// <summary>
        /// 判断多边形是否与线段相交
        /// 计算线段和多边形所有边的交点
        /// </summary>
        public static bool IsPolygonWithLine(Vector2[] polygon, Vector2 start, Vector2 end)
        {
            // A null end is replaced by the origin (0,0) before testing.
            if (end == null)
            {
                end = new Vector2(0, 0);
            }
            // Returns true on the first edge hit; only boundary crossings count.
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 a = polygon[i];
                Vector2 b = polygon[k];
                var c = LineWithLine(a, b, start, end);
                if (c != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 判断多边形是否与圆相交
        /// </summary>
        public static bool IsPolygonWithCircle(Vector2[] polygon, Vector2 center, double radius)
        {
            // True when some edge crosses the circle. A polygon wholly inside or outside the
            // circle, or one whose edges only touch it tangentially, gives false.
            return PolygonWithCircle(polygon, center, radius) != null;
        }
        /// <summary>
        /// 多边形与圆的交点
        /// </summary>
        public static List<Vector2> PolygonWithCircle(Vector2[] polygon, Vector2 center, double radius)
        {
            List<Vector2> intersectPoints = new List<Vector2>();
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[k];
                // LineWithCircle returns points only for edges with a positive discriminant and a
                // root in [0, 1].
                var intersecPoints = LineWithCircle(v1, v2, center, radius);
                if (intersecPoints != null)
                {
                    intersectPoints.AddRange(intersecPoints);
                }
            }
            if (intersectPoints.Count == 0)
                return null;
            return intersectPoints;
        }
        /// <summary>
        /// 多边形与圆弧的交点
        /// </summary>
        public static List<Vector2> PolygonWithArc(Vector2[] polygon, Arc2d arc)
        {
            List<Vector2> intersectPoints = new List<Vector2>();
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[k];
                // LineWithArc can return null or an empty list; both are skipped.
                var intersecPoints = LineWithArc(new Line2d(v1, v2), arc);
                if (intersecPoints != null && intersecPoints.Count != 0)
                {
                    intersectPoints.AddRange(intersecPoints);
                }
            }
            if (intersectPoints.Count == 0)
                return null;
            return intersectPoints;
        }
        /// <summary>
        /// 是否与圆弧相交
        /// </summary>
        public static bool IsPolygonWithArc(Vector2[] polygon, Arc2d arc)
        {
            // True only when some edge meets the arc within its extent.
            return PolygonWithArc(polygon, arc) != null;
        }
        /// <summary>
        /// 判断多边形与多边形是否相交
        /// </summary>
        public static bool IsPolygonWithPolygon(Vector2[] polygonA, Vector2[] polygonB)
        {
            // Every edge of polygonB is tested against polygonA's edges, so one polygon lying
            // inside the other without crossing its boundary returns false.
            for (int i = 0; i < polygonB.Length; i++)
            {
                int k = i + 1;
                if (k == polygonB.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygonB[i];
                Vector2 v2 = polygonB[k];
                if (IsPolygonWithLine(polygonA, v1, v2))
                {
                    return true;
                }

            }
            return false;
        }
        /// <summary>
        /// 判断多边形于图形相交
        /// </summary>
        public static bool IsPolygonWithCurves(Vector2[] polygon, List<Curve2d> curves)
        {
            // PolygonWithCurves always returns a list, so only its count is tested.
            if (PolygonWithCurves(polygon, curves).Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 多边形与椭圆的交点
        /// </summary>
        public static List<Vector2> PolygonWithEllipse(Vector2[] polygon, Ellipse2d ellipse)
        {
            List<Vector2> intersectPoints = new List<Vector2>();
            for (int i = 0; i < polygon.Length; i++)
            {
                int k = i + 1;
                if (k == polygon.Length)
                {
                    k = 0;
                }
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[k];
                var intersecPoints = LineWithEllipse(new Line2d(v1, v2), ellipse);
                if (intersecPoints != null)
                {
                    intersectPoints.AddRange(intersecPoints);
                }

            }
            if (intersectPoints.Count == 0)
                return null;
            return intersectPoints;
        }
        /// <summary>
        /// 多边形与椭圆是否相交
        /// </summary>
        public static bool IsPolygonWithEllipse(Vector2[] polygon, Ellipse2d ellipse)
        {
            // True when LineWithEllipse finds a point on some edge.
            return PolygonWithEllipse(polygon, ellipse) != null;
        }
        /// <summary>
        /// 每个图元都和曲线求交点(Polyline与曲线的相交)
        /// </summary>
        public static List<Intersection2d> PolylineWithCurve(Polyline2d polyline, Curve2d curve)
        {
            // Each member curve of the polyline is intersected separately. curve is passed first
            // to CurveWithCurve, so dispatch follows its type. Each point becomes an
            // Intersection2d with CurveA set to the member and CurveB to the given curve. Null
            // entries, which the ray and construction-line dispatchers can add, are skipped.
            List<Intersection2d> list = new List<Intersection2d>();
            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                //每个图元要单独相交
                Curve2d item = polyline.Curve2ds[i];
                List<Vector2> ps = CurveWithCurve(curve, item);
                if (ps?.Count > 0)
                {
                    for (int j = 0; j < ps.Count; j++)
                    {
                        if (ps[j] == null)
                            continue;
                        Intersection2d inter = new Intersection2d()
                        {
                            Point = ps[j],
                            CurveA = item,
                            CurveB = curve
                        };
                        list.Add(inter);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// 每个图元都和曲线求交点(Polyline与曲线的相交)，只返回交点
        /// </summary>
        public static List<Vector2> PolylineWithCurve1(Polyline2d polyline, Curve2d curve)
        {
            // Same as PolylineWithCurve, but keeps only the points, in the same order.
            List<Intersection2d> ints = PolylineWithCurve(polyline, curve);
            List<Vector2> list = new List<Vector2>();
            foreach (var item in ints)
            {
                list.Add(item.Point);
            }
            return list;
        }

        /// <summary>
        /// 射线与图形的交点
        /// </summary>
        public static List<Vector2> RayWithCurve(Ray2d ray, Curve2d curve)
        {

            // The Line2d and Ray2d branches add their single result even when it is null, so the
            // list can hold null entries; the XLine2d branch adds only a non-null point. The Arc2d
            // and Ellipse2d callees can return null instead of a list.
            List<Vector2> list = new List<Vector2>();

            switch (curve.Type)
            {

                case Curve2dType.Line2d:
                    list.Add(LineWithRay(curve as Line2d, ray));
                    break;
                case Curve2dType.Arc2d:
                    list = ArcWithRay(curve as Arc2d, ray);
                    break;
                case Curve2dType.Circle2d:
                    list = CircleWithRay(curve as Circle2d, ray);
                    break;
                case Curve2dType.Ellipse2d:
                    list = EllipseWithRay(curve as Ellipse2d, ray);
                    break;
                case Curve2dType.Ray2d:
                    list.Add(RayWithRay(ray, curve as Ray2d));
                    break;
                case Curve2dType.XLine2d:
                    var pnt = RayWithXLine(ray, curve as XLine2d);
                    if (pnt != null)
                    {
                        list.Add(pnt);
                    }
                    break;
                case Curve2dType.Spline2d:
                    list = RayWithSpline(ray, curve as Spline2d);
                    break;
                case Curve2dType.Polyline2d:
                        list = RayWithPolyline(ray, (curve as Polyline2d));
                    break;
                default:
                    break;
            }
            return list;
        }

        /// <summary>
        /// 射线与PL线的交点
        /// </summary>
        public static List<Vector2> RayWithPolyline(Ray2d xLine, Polyline2d polyline)
        {
            // The parameter named xLine is a Ray2d. Each member is intersected through
            // RayWithCurve, null points are skipped, and the Intersection2d records are flattened
            // to points in member order.
            List<Vector2> intersPnt = new List<Vector2>();
            List<Intersection2d> intersections = new List<Intersection2d>();
            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                //每个图元要单独相交
                Curve2d item = polyline.Curve2ds[i];
                List<Vector2> ps = RayWithCurve(xLine, item);
                if (ps?.Count > 0)
                {
                    for (int j = 0; j < ps.Count; j++)
                    {
                        if (ps[j] == null)
                            continue;
                        Intersection2d inter = new Intersection2d()
                        {
                            Point = ps[j],
                            CurveA = item,
                            CurveB = xLine
                        };
                        intersections.Add(inter);
                    }
                }
            }
            foreach (var intersection in intersections)
            {
                intersPnt.Add(intersection.Point);
            }
            return intersPnt;
        }


        /// <summary>
        /// 射线与射线的交点
        /// </summary>
        public static Vector2 RayWithRay(Ray2d rayA, Ray2d rayB)
        {

            // The two rays' supporting lines are intersected first, and parallel lines give null.
            // The point must then lie on both rays within 0.001.
            var pnt = XLineWithXLine(rayA.Origin, rayA.Direction, rayB.Origin, rayB.Direction);
            if (pnt == null)
            {
                return null;
            }
            if (rayA.IsPointOn(pnt, 0.001) && rayB.IsPointOn(pnt, 0.001))
            {
                return pnt;
            }
            return null;
        }
        /// <summary>
        /// 射线与射线交点
        /// </summary>
        public static Vector2 RayWithRay_debug(Ray2d rayA, Ray2d rayB)
        {
            //参考 An Improved Algorithm for 2D Line Segment Intersection
            var Int_Pnt = XLineWithXLine(rayA.Origin, rayA.Direction, rayB.Origin, rayB.Direction);
            if (Int_Pnt == null)
            {
                return null;
            }
            // dval is the cross product of the directions. parameter2 is the number of
            // rayA.Direction lengths from rayA.Origin to the point, and parameter1 the number of
            // rayB.Direction lengths from rayB.Origin; both must be non-negative. Example: rayA
            // from (0,0) along (1,0) and rayB from (2,-1) along (0,1) give dval = 1, parameter2 =
            // 2 and parameter1 = 1, so the point is (2,0).
            double dval = rayA.Direction.X * rayB.Direction.Y - rayA.Direction.Y * rayB.Direction.X;
            double parameter2 = (rayB.Direction.Y * (rayB.Origin.X - rayA.Origin.X) + rayB.Direction.X * (rayA.Origin.Y - rayB.Origin.Y)) / dval;
            double parameter1 = (rayA.Direction.Y * (rayB.Origin.X - rayA.Origin.X) + rayA.Direction.X * (rayA.Origin.Y - rayB.Origin.Y)) / dval;
            if (parameter2 >= 0 && parameter1 >= 0)
            {
                return Int_Pnt;
            }
            return null;
        }


        /// <summary>
        /// 射线与构造线的交点
        /// </summary>
        public static Vector2 RayWithXLine(Ray2d ray, XLine2d xline)
        {

            // Only the ray needs a membership check, because the construction line is unbounded.
            var pnt = XLineWithXLine(ray.Origin, ray.Direction, xline.Origin, xline.Direction);
            if (pnt == null)
            {
                return null;
            }
            if (ray.IsPointOn(pnt, 0.001))
            {
                return pnt;
            }
            return null;
        }

        /// <summary>
        /// 射线与样条曲线的交点
        /// </summary>
        public static List<Vector2> RayWithSpline(Ray2d ray, Spline2d spline)
        {
            return null;
        }

        /// <summary>
        /// 样条线与图形的交点
        /// </summary>
        public static List<Vector2> SplineWithCurve(Spline2d spline, Curve2d curve)
        {

            List<Vector2> list = new List<Vector2>();

            switch (curve.Type)
            {

                case Curve2dType.Line2d:
                    break;
                case Curve2dType.Rect2d:
                    break;
                case Curve2dType.Arc2d:
                    break;
                case Curve2dType.Circle2d:
                    break;
                case Curve2dType.Spline2d:
                    break;
                case Curve2dType.Polyline2d:
                    break;
                case Curve2dType.Polygon2d:
                    break;
                case Curve2dType.Path2d:
                    break;
                case Curve2dType.Ellipse2d:
                    break;
                case Curve2dType.Ray2d:
                    break;
                case Curve2dType.XLine2d:
                    break;
                default:
                    break;
            }
            return list;
        }

        /// <summary>
        /// 样条曲线与样条曲线交点
        /// </summary>
        public static List<Vector2> SplineWithSpline(Spline2d splineA, Spline2d splineB)
        {
            return null;
        }


        /// <summary>
        /// 构造线与图形的交点
        /// </summary>
        public static List<Vector2> XLineWithCurve(XLine2d xLine, Curve2d curve)
        {

            // The Line2d, Ray2d and XLine2d branches add their single result even when it is null;
            // XLineWithPolyline skips such entries.
            List<Vector2> list = new List<Vector2>();

            switch (curve.Type)
            {

                case Curve2dType.Line2d:
                    list.Add(LineWithXLine(curve as Line2d, xLine, 0.001));
                    break;
                case Curve2dType.Arc2d:
                    list = ArcWithXLine(curve as Arc2d, xLine);
                    break;
                case Curve2dType.Circle2d:
                    list = CircleWithXLine(curve as Circle2d, xLine);
                    break;
                case Curve2dType.Ellipse2d:
                    list = EllipseWithXLine(curve as Ellipse2d, xLine);
                    break;
                case Curve2dType.Ray2d:
                    list.Add(RayWithXLine(curve as Ray2d, xLine));
                    break;
                case Curve2dType.XLine2d:
                    list.Add(XLineWithXLine(xLine, curve as XLine2d));
                    break;
                case Curve2dType.Spline2d:
                    list = XLineWithSpline(xLine, curve as Spline2d);
                    break;
                case Curve2dType.Polyline2d:
                    list = XLineWithPolyline(xLine, curve as Polyline2d);
                    break;
                default:
                    break;
            }
            return list;
        }

        /// <summary>
        /// 构造线与构造线交点
        /// </summary>
        public static Vector2 XLineWithXLine(Vector2 lineStartA, Vector2 lineDirectionA, Vector2 lineStartB, Vector2 lineDirectionB)
        {
            //参考 An Improved Algorithm for 2D Line Segment Intersection
            double p1X = lineStartA.X;
            // Both lines are written as dx·x + dy·y = r through their origin and their origin plus
            // direction, where dx is the change in y and dy the negated change in x. dval is the
            // determinant of that system.
            double p1Y = lineStartA.Y;
            double p2X = lineStartA.X + lineDirectionA.X;
            double p2Y = lineStartA.Y + lineDirectionA.Y;
            double p3X = lineStartB.X;
            double p3Y = lineStartB.Y;
            double p4X = lineStartB.X + lineDirectionB.X;
            double p4Y = lineStartB.Y + lineDirectionB.Y;

            double dx1 = p2Y - p1Y;
            double dy1 = p1X - p2X;
            double dx2 = p4Y - p3Y;
            double dy2 = p3X - p4X;
            double dval = dx1 * dy2 - dx2 * dy1;

            // Near-parallel lines return null. The threshold applies to the cross product of the
            // directions, so it scales with their lengths.
            if (System.Math.Abs(dval) < 0.00001)
            {
                return null;
            }

            double r1 = dx1 * p1X + dy1 * p1Y;
            double r2 = dx2 * p3X + dy2 * p3Y;

            // Cramer's rule. Example: line A from (0,0) along (1,0) and line B from (2,-1) along
            // (0,1) give dx1 = 0, dy1 = -1, dx2 = 1, dy2 = 0, dval = 1, r1 = 0 and r2 = 2, so the
            // point is (2,0).
            double pixNew = (dy2 * r1 - dy1 * r2) / dval;
            double piyNew = (dx1 * r2 - dx2 * r1) / dval;
            return new Vector2(pixNew, piyNew);
        }

        /// <summary>
        /// 构造线与构造线是否相交
        /// </summary>
        public static bool IsXLineWithXLine(Vector2 lineStartA, Vector2 lineDirectionA, Vector2 lineStartB, Vector2 lineDirectionB)
        {
            // True when the lines are not near-parallel, as judged by XLineWithXLine.
            return XLineWithXLine(lineStartA, lineDirectionA, lineStartB, lineDirectionB) != null ? true : false;
        }

        /// <summary>
        /// 构造线与构造线交点
        /// </summary>
        public static Vector2 XLineWithXLine(XLine2d xLineA, XLine2d xLineB)
        {
            var lineStartA = xLineA.Origin;
            var lineDirectionA = xLineA.Direction;
            var lineStartB = xLineB.Origin;
            var lineDirectionB = xLineB.Direction;
            return XLineWithXLine(lineStartA, lineDirectionA, lineStartB, lineDirectionB);

        }

        /// <summary>
        /// 构造线与样条曲线交点
        /// </summary>
        public static List<Vector2> XLineWithSpline(XLine2d xLine, Spline2d spline)
        {
            return null;
        }

        /// <summary>
        /// 构造线与PolyLine交点
        /// </summary>
        public static List<Vector2> XLineWithPolyline(XLine2d xLine, Polyline2d polyline)
        {
            // Uses the same per-member loop as RayWithPolyline, with XLineWithCurve as the
            // pairwise test, so null entries are skipped and points come back in member order.
            List<Vector2> pnts = new List<Vector2>();
            List<Intersection2d> intersections = new List<Intersection2d>();
            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                //每个图元要单独相交
                Curve2d item = polyline.Curve2ds[i];
                List<Vector2> ps = XLineWithCurve(xLine, item);
                if (ps?.Count > 0)
                {
                    for (int j = 0; j < ps.Count; j++)
                    {
                        if (ps[j] == null)
                            continue;
                        Intersection2d inter = new Intersection2d()
                        {
                            Point = ps[j],
                            CurveA = item,
                            CurveB = xLine
                        };
                        intersections.Add(inter);
                    }
                }
            }
            foreach (var intersection in intersections)
            {
                pnts.Add(intersection.Point);
            }
            return pnts;
        }
        /// <summary>
        /// True when either coordinate of point is NaN; ArcWithArc uses it to drop candidates
        /// produced by a square root of a negative number.
        /// </summary>
        internal static bool jy(Vector2 point)
        {

            return double.IsNaN(point.X) | double.IsNaN(point.Y);
        }
    }
}
