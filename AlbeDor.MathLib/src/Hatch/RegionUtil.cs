/*
 * Static helpers for 2D geometry: tolerance-based point and box tests, bounding boxes for a few
 * curve kinds, linked-list removal, guard checks that throw, clamped inverse trigonometry,
 * arc-parameter wrapping, polyline offsetting, and a closest-point search between two polylines.
 * The methods keep no state and work only on their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    class RegionUtil
    {
        public const double kPI = Math.PI;

        // Static methods
        public static bool point2dIsEqualTo(Point2d a, Point2d b, CommonTol tol = null)
        {
            double equalPoint = 1e-6;
            if (tol != null)
                equalPoint = tol.equalPoint();
            if (equalPoint < 1e-9)
                equalPoint = 1e-9;
            Vector2 temp = a.XY - b.XY;
            if (temp.LengthSq() > equalPoint * equalPoint)
                return false;
            return true;
        }
        /// <summary>
        /// Only lines, polylines and circles are measured; any other curve returns the initial
        /// Box2(null, null) unchanged. A circle replaces that box with centre ± radius on both
        /// axes.
        /// </summary>
        public static Box2 getGeomExtents(Curve2d c)
        {
            Box2 temExtents = new Box2(null, null);
            if (c is Line2d)
            {
                Line2d lineItem = c as Line2d;
                temExtents.ExpandByPoints(new Vector2[] { lineItem.Start, lineItem.End });
            }
            else if (c is Polyline2d)
            {
                Polyline2d polylineItem = c as Polyline2d;
                temExtents.ExpandByPoints(polylineItem.GetPoints());
            }
            else if (c is Circle2d)
            {
                Circle2d circleItem = c as Circle2d;
                temExtents = new Box2(new Vector2(circleItem.Center.X - circleItem.Radius, circleItem.Center.Y - circleItem.Radius),
                    new Vector2(circleItem.Center.X + circleItem.Radius, circleItem.Center.Y + circleItem.Radius));
            }
            return temExtents;
        }
        /// <summary>
        /// Grows source so that it also encloses box, by adding box's two corners as points.
        /// </summary>
        public static void ExpandBox(ref Box2 source, Box2 box)
        {
            source.ExpandByPoints(new Vector2[] { box.Max, box.Min });
        }
        /// <summary>
        /// Boxes count as disjoint only when a gap wider than tol separates them along x or y.
        /// Example: self.Max.X 10, other.Min.X 10.5 and tol 1 give 9.5 &gt; 10, which is false, so
        /// that side does not separate them.
        /// </summary>
        public static Boolean BoxisDisjoint(Box2 self, Box2 other, double tol = 1e-6)
        {
            if ((other.Min.X - tol) > self.Max.X) return true;
            if ((other.Min.Y - tol) > self.Max.Y) return true;
            if (self.Min.X > (other.Max.X + tol)) return true;
            if (self.Min.Y > (other.Max.Y + tol)) return true;
            return false;
        }

        /// <summary>
        /// The successor is read before Remove, because LinkedList.Remove detaches the node and
        /// clears its links; the returned node, null at the end, lets a loop continue. A null iter
        /// throws NullReferenceException.
        /// </summary>
        public static LinkedListNode<T> erase<T>(ref LinkedList<T> ls, LinkedListNode<T> iter)
        {
            if (iter == null)
                throw new NullReferenceException();
            LinkedListNode<T> next = iter.Next;
            ls.Remove(iter);
            return next;
        }
        /// <summary>
        /// Remove drops one matching value per call, so the loop repeats until no match is left.
        /// </summary>
        public static void removeAll<T>(ref LinkedList<T> ls, T v)
        {
            while (ls.Remove(v)) ;


        }

        /// <summary>
        /// Throws InvalidOperationException when the condition is false.
        /// </summary>
        public static void miniAssert(bool cod)
        {
            if (!cod)
            {
                throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Throws InvalidCastException for a null argument and does nothing otherwise; NullCheck
        /// below behaves the same way.
        /// </summary>
        public static void CastCheck<T>(T obj)
        {
            if (obj == null)
            {
                throw new InvalidCastException();
            }
        }
        public static void NullCheck<T>(T obj)
        {
            if (obj == null)
            {
                throw new InvalidCastException();
            }
        }
        /// <summary>
        /// Moves param by whole turns of 2π toward refParam: first it adds 2π while that brings it
        /// strictly closer, then it subtracts 2π while that does. Example: param 0.1 and refParam
        /// 6.2 give 0.1+2π ≈ 6.383, which is closer; the next turn is farther away, so the result
        /// is about 6.383.
        /// </summary>
        public static double icrbGetClosestArcParam(double param, double refParam)
        {
            double newParam = param;
            do
            {
                newParam = param + 2.0 * Math.PI;
                if (Math.Abs(newParam - refParam) < Math.Abs(param - refParam))
                    param = newParam;
                else
                    break;
            } while (true);

            do
            {
                newParam = param - 2.0 * Math.PI;
                if (Math.Abs(newParam - refParam) < Math.Abs(param - refParam))
                    param = newParam;
                else
                    break;
            } while (true);
            return param;
        }
        /// <summary>
        /// Inputs just beyond ±1, up to 1.000000001, return ±CommonTol.PIOVER2 and so absorb
        /// rounding error. Anything further outside, or NaN, throws ArgumentException.
        /// </summary>
        public static double icrbArcSin(double value)
        {
            if (value >= 1.0 && value <= 1.000000001)
                return CommonTol.PIOVER2;
            if (value <= -1.0 && value >= -1.000000001)
                return -CommonTol.PIOVER2;
            if (value > -1.0 && value < 1.0)
                return Math.Asin(value);
            throw new System.ArgumentException();
        }

        /// <summary>
        /// Uses the same clamping as icrbArcSin: a value near 1 gives 0, a value near -1 gives π,
        /// and an out-of-range value throws.
        /// </summary>
        public static double icrbArcCos(double value)
        {
            if (value >= 1.0 && value <= 1.000000001)
                return 0.0;
            if (value <= -1.0 && value >= -1.000000001)
                return Math.PI;
            if (value > -1.0 && value < 1.0)
                return Math.Acos(value);
            throw new System.ArgumentException();
        }

        public static void SWAP<T>(ref T x, ref T y)
        {
            T temp = x;
            x = y;
            y = temp;
        }
        /// <summary>
        /// Each direction's line is shifted offsetDistance along its left perpendicular (-y, x),
        /// and the result is where the two shifted lines meet. Parallel or opposite directions just
        /// shift the point along dir1's perpendicular. The shift scales with direction length, so
        /// callers pass normalized directions. Example: point (0,0), dir1 (1,0), dir2 (0,1) and
        /// distance 1 give lines y=1 and x=-1, which meet at (-1,1).
        /// </summary>
        public static RegionPoint2D computeOffsetPoint(RegionPoint2D point, RegionVector2D dir1, RegionVector2D dir2, double offsetDistance)
        {
            RegionVector2D offsetVec = offsetDistance * dir1.perpVector();
            if (dir1.isParallelTo(dir2))
                return point + offsetVec;
            RegionLine l1 = new RegionLine(point + offsetVec, dir1);

            RegionVector2D offsetVec2 = offsetDistance * dir2.perpVector();
            RegionLine l2 = new RegionLine(point + offsetVec2, dir2);

            RegionPoint2D res = new RegionPoint2D();
            l1.intersectWith(l2, ref res);
            return res;
        }

        /// <summary>
        /// Returns null for fewer than two points and a copy when the offset is zero within 1e-9.
        /// Interior vertices are placed by computeOffsetPoint from their incoming and outgoing
        /// directions, and open ends are shifted along their single segment's perpendicular. If the
        /// first and last points compare equal with ==, the polyline is treated as closed: vertex 0
        /// joins the closing segment to the first segment, and the last point repeats offset vertex
        /// 0.
        /// </summary>
        public static CommonArray<RegionPoint2D> icrbGetPolylineOffsetCurve(CommonArray<RegionPoint2D> pline, double offsetDistance)
        {
            CommonArray<RegionPoint2D> offsetPline = null;
            if (pline.size() > 1)
            {
                int lastIndex = pline.length() - 1;
                if (!CommonTol.isZero(offsetDistance, 1e-9))
                {
                    bool isClosed = pline[0] == pline[lastIndex];
                    offsetPline = new CommonArray<RegionPoint2D>();
                    offsetPline.resize(lastIndex + 1, new RegionPoint2D());
                    RegionVector2D dir, dir2;
                    if (isClosed)
                    {
                        // For a closed polyline, the last point repeats the first, so point 0
                        // uses the closing segment as its incoming direction.
                        dir = pline[lastIndex] - pline[lastIndex - 1];
                        dir.normalize();
                        dir2 = pline[1] - pline[0];
                        dir2.normalize();
                        RegionPoint2D point = computeOffsetPoint(pline[0], dir, dir2, offsetDistance);
                        offsetPline.setAt(0, point);
                        dir = dir2;
                    }
                    else
                    {
                        dir = pline[1] - pline[0];
                        dir.normalize();
                        offsetPline.setAt(0, pline[0] + offsetDistance * dir.perpVector());
                    }
                    // On entry to each pass, dir holds the normalized direction of the segment
                    // arriving at vertex i.
                    for (int i = 1; i < lastIndex; ++i)
                    {

                        dir2 = pline[i + 1] - pline[i];
                        dir2.normalize();
                        RegionPoint2D point = computeOffsetPoint(pline[i], dir, dir2, offsetDistance);
                        offsetPline.setAt(i, point);
                        dir = dir2;
                    }
                    if (isClosed)
                        offsetPline.setAt(lastIndex, offsetPline.at(0));
                    else
                        offsetPline.setAt(lastIndex, pline[lastIndex] + offsetDistance * dir.perpVector());
                }
                else
                {
                    offsetPline = new CommonArray<RegionPoint2D>(pline);
                }
            }
            return offsetPline;
        }

        /// <summary>
        /// First finds the nearest vertex pair by checking every pair. On each polyline it then
        /// projects the other side's vertex onto the segment before the chosen vertex, and if that
        /// fraction falls outside [0,1] onto the segment after it, keeping the foot point only when
        /// it is closer. Each parameter is the vertex's paramArray value plus the fraction times
        /// the segment length.
        /// </summary>
        public static void icrbGetClosestPoint(CommonArray<RegionPoint2D> pointArray1, ref CommonArray<RegionPoint2D> pointArray2, CommonArray<double> paramArray1,
                                        CommonArray<double> paramArray2, ref double param1, ref double param2, ref double minDis)
        {
            minDis = 1e25;
            int index1 = 0, index2 = 0;

            for (int i = 0; i < pointArray1.size(); ++i)
            {
                for (int j = 0; j < pointArray2.size(); j++)
                {
                    double temParaVal = pointArray1[i].distanceTo(pointArray2[j]);
                    if (temParaVal < minDis)
                    {
                        minDis = temParaVal;
                        index1 = i;
                        index2 = j;
                    }
                }
            }
            param1 = param2 = 0.0;
            double d = -1;
            if (index1 > 0)
            {
                RegionVector2D dir = pointArray1[index1] - pointArray1[index1 - 1];
                // d is the fraction of the projection along segment index1-1 → index1. Example:
                // segment (0,0)→(2,0) and point (0.5,1) give d = 1/4, foot (0.5,0) and distance 1.
                d = dir.dotProduct(pointArray2[index2] - pointArray1[index1 - 1]) / dir.lengthSqrd();
                if (d >= 0.0 && d <= 1.0)
                {
                    double dist = pointArray2[index2].distanceTo(pointArray1[index1 - 1] + d * dir);
                    if (dist < minDis)
                    {
                        param1 = d;
                        // index1 steps back to the segment's start so that param1 is measured from
                        // that vertex.
                        index1--;
                        minDis = dist;
                    }
                }
                else
                    d = -1;
            }
            // The following segment is tried only when there is no preceding segment or the
            // preceding fraction fell outside [0,1].
            if (d < 0 && index1 < pointArray1.size() - 1)
            {
                RegionVector2D dir = pointArray1[index1 + 1] - pointArray1[index1];
                d = dir.dotProduct(pointArray2[index2] - pointArray1[index1]) / dir.lengthSqrd();
                if (d >= 0.0 && d <= 1.0)
                {
                    double dist = pointArray2[index2].distanceTo(pointArray1[index1] + d * dir);
                    if (dist < minDis)
                    {
                        minDis = dist;
                        param1 = d;
                    }
                }
                else
                    d = -1;
            }

            // A zero fraction means the vertex itself. Otherwise the fraction is scaled by the
            // segment length; e.g. a vertex parameter of 4 and fraction 0.25 on a segment of
            // length 2 give 4.5.
            param1 = (param1 == 0.0) ? paramArray1[index1] : paramArray1[index1] + param1 * pointArray1[index1 + 1].distanceTo(pointArray1[index1]);

            // The second polyline gets the same treatment, projecting pointArray1[index1] as
            // updated above and starting from the minDis left by the first pass.
            if (index2 > 0)
            {
                RegionVector2D dir2 = pointArray2[index2] - pointArray2[index2 - 1];
                d = dir2.dotProduct(pointArray1[index1] - pointArray2[index2 - 1]) / dir2.lengthSqrd();
                if (d >= 0.0 && d <= 1.0)
                {
                    double dist = pointArray1[index1].distanceTo(pointArray2[index2 - 1] + d * dir2);
                    if (dist < minDis)
                    {
                        param2 = d;
                        --index2;
                        minDis = dist;
                    }
                }
                else
                    d = -1;
            }
            if (d < 0 && index2 < pointArray2.size() - 1)
            {
                RegionVector2D dir2 = pointArray2[index2 + 1] - pointArray2[index2];
                d = dir2.dotProduct(pointArray1[index1] - pointArray2[index2]) / dir2.lengthSqrd();
                if (d >= 0.0 && d <= 1.0)
                {
                    double dist = pointArray1[index1].distanceTo(pointArray2[index2] + d * dir2);
                    if (dist < minDis)
                    {
                        minDis = dist;
                        param2 = d;
                    }
                }
            }
            param2 = param2 == 0.0 ? paramArray2[index2] : paramArray2[index2] + param2 * pointArray2[index2 + 1].distanceTo(pointArray2[index2]);
        }

    }
}
