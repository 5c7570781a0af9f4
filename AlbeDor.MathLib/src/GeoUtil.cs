/*
 * Static geometry helpers with no shared state. They cover tolerance comparisons for 2D and 3D
 * vectors and planes, 2D side and convexity tests, polyline length and offset points, splitting a
 * triangle by a plane, triangle-overlap tests, area checks, merging near points, and rebuilding a
 * planar face from an indexed mesh. The vector comparisons test each component with a strict <
 * eps, defaulting to EPSILON, and IsParallel, IsSameDirection, IsOrigin, PlaneEQ, IsCoplanar,
 * MergeSamePoint and GetWholeFace build on them. Each IsTriangleIntersect overload calls its
 * matching GetCross2 twice, once with the arguments swapped.
 */
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public static class GeoUtil
    {
        /// <summary>
        /// Default tolerance for the vector comparisons; a component difference of exactly EPSILON
        /// is not equal, because the tests use a strict &lt;.
        /// </summary>
        public const double EPSILON = 0.00000001;

        /// <summary>
        /// Each read builds a new vector, so a caller may change the result without affecting later
        /// reads.
        /// </summary>
        public static Vector3 XAxis => new Vector3(1, 0, 0);
        public static Vector3 YAxis => new Vector3(0, 1, 0);
        public static Vector3 ZAxis => new Vector3(0, 0, 1);
        /// <summary>
        /// Equal when both X and Y differ by less than eps, e.g. (1,2) and (1+5e-9, 2) match with
        /// the default; no Z is considered, even for Vector23D inputs.
        /// </summary>
        public static bool Vec2EQ(Vector2 a, Vector2 b, double eps = EPSILON)
        {
            return Math.Abs(a.X - b.X) < eps && Math.Abs(a.Y - b.Y) < eps;
        }

        /// <summary>
        /// Compares X and Y, then compares ZValue as well, but only when both arguments are
        /// Vector23D; if just one of them is, the 2D result stands.
        /// </summary>
        public static bool Vec23DEQ(Vector2 a, Vector2 b, double eps = EPSILON)
        {
            var result = Math.Abs(a.X - b.X) < eps && Math.Abs(a.Y - b.Y) < eps;
            if (result)//二维相等，二维相等的基础上才有可能判断三维
            {
                var a3d = a as Vector23D;
                if (a3d != null)
                {
                    var b3d = b as Vector23D;
                    if (b3d != null)
                    {
                        result = Math.Abs(a3d.ZValue - b3d.ZValue) < eps;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True when a is close to the negation of b, i.e. each component of a+b is within eps,
        /// e.g. (1,-2) and (-1,2).
        /// </summary>
        public static bool Vec2NegateEQ(Vector2 a, Vector2 b, double eps = EPSILON)
        {
            return Math.Abs(a.X + b.X) < eps && Math.Abs(a.Y + b.Y) < eps;
        }

        public static bool Vec3EQ(Vector3 a, Vector3 b, double eps = EPSILON)
        {
            return Math.Abs(a.X - b.X) < eps && Math.Abs(a.Y - b.Y) < eps && Math.Abs(a.Z - b.Z) < eps;
        }

        public static bool Vec3NegateEQ(Vector3 a, Vector3 b, double eps = EPSILON)
        {
            return Math.Abs(a.X + b.X) < eps && Math.Abs(a.Y + b.Y) < eps && Math.Abs(a.Z + b.Z) < eps;
        }

        /// <summary>
        /// Parallel here means equal or exactly opposite component by component, so lengths must
        /// match: (0,0,1) and (0,0,-1) pass, (0,0,1) and (0,0,2) do not. dir2 is cloned before
        /// Negate, so the negation is applied to the copy.
        /// </summary>
        public static bool IsParallel(Vector3 dir1, Vector3 dir2, double eps = EPSILON)
        {
            return GeoUtil.Vec3EQ(dir1, dir2, eps) || GeoUtil.Vec3EQ(dir1, dir2.Clone().Negate(), eps);
        }

        /// <summary>
        /// Same rule in 2D; Vec2EQ ignores any Z of Vector23D inputs.
        /// </summary>
        public static bool IsParallel(Vector2 dir1, Vector2 dir2, double eps = EPSILON)
        {
            return GeoUtil.Vec2EQ(dir1, dir2, eps) || GeoUtil.Vec2EQ(dir1, dir2.Clone().Negate(), eps);
        }

        /// <summary>
        /// Delegates to Vec23DEQ, so two Vector23D arguments must also match in ZValue; only the
        /// same orientation counts, not the opposite one.
        /// </summary>
        public static bool IsSameDirection(Vector2 dir1, Vector2 dir2, double eps = EPSILON)
        {
            return GeoUtil.Vec23DEQ(dir1, dir2, eps);
        }

        /// <summary>
        /// Each component must be within eps of a default-constructed Vector3.
        /// </summary>
        public static bool IsOrigin(Vector3 v, double eps = EPSILON)
        {
            return GeoUtil.Vec3EQ(v, new Vector3(), eps);
        }

        /// <summary>
        /// Flattens the points into x,y,z triples in list order, so point i fills indices 3i to
        /// 3i+2; two points give six doubles and an empty list gives an empty array.
        /// </summary>
        public static double[] GenerateVertexArr(List<Vector3> points)
        {
            double[] result = new double[points.Count * 3];
            for (int i = 0; i < points.Count; i++)
            {
                result[i * 3] = points[i].X;
                result[i * 3 + 1] = points[i].Y;
                result[i * 3 + 2] = points[i].Z;
            }
            return result;
        }


        /// <summary>
        /// Normal components are compared with neps and the constants with ceps; the same plane
        /// written with a flipped normal and a negated constant does not compare equal.
        /// </summary>
        public static bool PlaneEQ(Plane a, Plane b, double neps = EPSILON, double ceps = EPSILON)
        {
            return GeoUtil.Vec3EQ(a.Normal, b.Normal, neps) && a.Constant.FloatEQ(b.Constant, ceps);
        }


        /** Use line's starting to ending as Vector，and another point to this line vector
        cross multiply.
        If is zero, the point in the line
        If is negative, the point in the left of the line，the normal direction
        Otherwise, it is in the right side
        */
        public static int PointLocationWithLine(Vector2 Start, Vector2 End, Vector2 point)
        {
            // End and Start are aliased so the expression below reads as the two-point line
            // equation.
            Vector2 point1 = End;
            Vector2 point2 = Start;

            // Cross product of (point - Start) with (End - Start), expanded; e.g. Start (0,0), End
            // (1,0), point (0,1) gives -1, on the left.
            double number = (point1.Y - point2.Y) * point.X + (point2.X - point1.X) * point.Y + point1.X * point2.Y - point2.X * point1.Y;

            // Exact comparison with no tolerance, so a point that is only near the line still
            // returns 1 or -1.
            if (number == 0)
            {
                return 0;
            }
            else if (number > 0)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

        /** Determine whether a graph is convex graph
        points should be ordered counterclockwise
        */
        public static bool IsConvexPolygon(Vector2[] points)
        {
            int n = points.Length;
            // Fewer than three points cannot form a polygon and are rejected.
            if (n < 3)
            {
                return false;
            }

            bool hasNegativeCross = false;
            bool hasPositiveCross = false;

            // At each vertex, the sign of the cross product of the incoming edge (v0 - v2) and the
            // outgoing edge (v1 - v0) gives the turn direction; zero crosses from collinear
            // neighbours are ignored.
            for (int i = 0; i < n; i++)
            {
                var v0 = points[i];
                var v1 = points[(i + 1) % n];
                var v2 = points[(i - 1 + n) % n];
                Vector2 left = v1 - v0;
                double crossValue = Vector2.Cross(v0 - v2, left);
                if(crossValue < 0)
                {
                    hasNegativeCross = true;
                }
                else if(crossValue > 0)
                {
                    hasPositiveCross = true;
                }
                // Mixed turn directions reveal a reflex vertex, so the loop stops early. Because
                // only mixing is rejected, both windings pass, and a list of collinear points
                // returns true.
                if (hasPositiveCross && hasNegativeCross)
                {
                    return false;
                }

            }
            return true;
        }

        public static bool IsPlugAng(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            double x1 = line1start.X;
            double y1 = line1start.Y;
            double x2 = line1End.X;
            double y2 = line1End.Y;
            double x3 = line2start.X;
            double y3 = line2start.Y;
            double x4 = line2End.X;
            double y4 = line2End.Y;
            // A vertical first line, which also covers two coinciding points, decides by whether
            // line2's end has a smaller X; the start of line2 and the direction of line1 play no
            // part here.
            if (x1 == x2)
            {
                if (x4 < x1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // A horizontal first line decides by whether line2's end lies above it in Y.
            if (y1 == y2)
            {
                if (y4 > y1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            
            // Otherwise the sign of the 2D cross of the two direction vectors decides, e.g.
            // (0,0)->(1,1) against (0,0)->(-1,1) gives 1*1 - (-1)*1 = 2, so true.
            double x12 = x2 - x1;
            double y12 = y2 - y1;
            double x34 = x4 - x3;
            double y34 = y4 - y3;
            
            if (x12 * y34 - x34 * y12 > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Sums the distances between consecutive points, e.g. (0,0),(3,0),(3,4) gives 3 + 4 = 7;
        /// zero or one point gives 0. The sequence is enumerated by Count and again by ElementAt
        /// for each index.
        /// </summary>
        public static double GetPointsLineLength(this IEnumerable<Vector2> points)
        {
            int count = points.Count();
            Vector2 prev = null;
            double lineLength = 0;
            for (int i = 0; i < count; i++)
            {
                var p = points.ElementAt(i);
                if(prev!=null)
                {
                    lineLength += p.DistanceTo(prev);
                }
                prev = p;
            }
            return lineLength;
        }

        /// <summary>
        /// (lx, ly) = (t.Y, -t.X) is the tangent turned by -90 degrees; p1 moves against it and p2
        /// along it, each by width/2. E.g. p (0,0), tangent (1,0) and width 2 give p1 (0,1) and p2
        /// (0,-1). The offset equals width/2 only for a unit tangent.
        /// </summary>
        public static (Vector2 p1,Vector2 p2) WideningByTangent(Vector2 p,Vector2 tangent,double width)
        {
            double halfW = width / 2;
            double lx = tangent.Y;
            double ly = -tangent.X;
            var p1 = p.Clone();
            p1.X += -lx * halfW;
            p1.Y += -ly * halfW;
            var p2 = p.Clone();
            p2.X += lx * halfW;
            p2.Y += ly * halfW;
            return (p1, p2);
        }

        /// <summary>
        /// Same as WideningByTangent with the normal given directly: p2 lies on the rightNormal
        /// side and p1 on the other, both built from clones of p.
        /// </summary>
        public static (Vector2 p1, Vector2 p2) WideningByNormal(Vector2 p, Vector2 rightNormal, double width)
        {
            double halfW = width / 2;
            var p1 = p.Clone();
            p1.X += -rightNormal.X * halfW;
            p1.Y += -rightNormal.Y * halfW;
            var p2 = p.Clone();
            p2.X += rightNormal.X * halfW;
            p2.Y += rightNormal.Y * halfW;
            return (p1, p2);
        }


        /// <summary>
        /// Classifies a, b and c by signed distance to the plane and returns two slots: [0] for the
        /// part in front and [1] for the part behind, each null when empty. A part is a triangle
        /// or, after a split, possibly a four-point polygon. When ext is given it receives "type"
        /// (coin, front, back or split) and, where one exists, "line" as point pairs along the
        /// plane.
        /// </summary>
        public static ListEx<ListEx<Vector3>> PlaneSplitTriangle(
                Plane plane,
                Vector3 a,
                Vector3 b,
                Vector3 c,
                JsObj<dynamic>? ext = null,
                double eps = 0.0001)
        {
            var ret = new ListEx<ListEx<Vector3>>();
            // Appends two null entries so that slots 0 and 1 exist for the assignments below.
            ret.Push(new ListEx<Vector3>[2]);
            var frontTri = new ListEx<Vector3>();
            var backTri = new ListEx<Vector3>();

            double fA = plane.DistanceToPoint(a);
            double fB = plane.DistanceToPoint(b);
            double fC = plane.DistanceToPoint(c);
            // All three vertices within eps of the plane: the triangle counts as coplanar and goes
            // to the front slot, while the back slot stays null.
            if (fA.IsEqual(0, eps) && fB.IsEqual(0, eps) && fC.IsEqual(0, eps))
            {
                if (ext != null)
                {
                    ext["type"] = "coin";
                }
                frontTri.Push(new[] { a, b, c });
                ret[0] = frontTri;
                if (ext != null)
                {
                    // Only edges a-b and b-c are recorded, as a flat list of point pairs.
                    var coinLine = new ListEx<Vector3>();
                    coinLine.Push(new[] { a, b });
                    coinLine.Push(new[] { b, c });
                    ext["line"] = coinLine;
                }
                return ret;
            }
            var fS = new List<double>() { fA, fB, fC };
            // Front when no vertex is below -eps and at least one is above eps; a vertex within
            // eps counts as on the plane, so a triangle that only touches the plane is not split.
            if (fA.FloatGE(0, eps) && fB.FloatGE(0, eps) && fC.FloatGE(0, eps) && fS.FindAll(d => d > eps).Count >= 1)
            {
                if (ext != null)
                {
                    ext["type"] = "front";
                }

                frontTri.Push(new[] { a, b, c });
                ret[0] = frontTri;
                var frontLine = new ListEx<Vector3>();
                // Each edge whose two ends both lie within eps of the plane is added as a pair; at
                // most one edge can qualify, because the all-coplanar case has already returned.
                if (fA.IsEqual(0, eps) && fB.IsEqual(0, eps))
                {
                    frontLine.Push(new[] { a, b });
                }
                if (fA.IsEqual(0, eps) && fC.IsEqual(0, eps))
                {
                    frontLine.Push(new[] { a, c });
                }
                if (fB.IsEqual(0, eps) && fC.IsEqual(0, eps))
                {
                    frontLine.Push(new[] { b, c });
                }
                if (frontLine.Length > 0 && ext != null)
                {
                    ext["line"] = frontLine;
                }
                return ret;
            }

            // Mirror of the front case for the negative side.
            if ((fA.FloatLE(0, eps)) && (fB.FloatLE(0, eps)) && (fC.FloatLE(0, eps)) && fS.FindAll(d => d < -eps).Count >= 1)
            {
                if (ext != null)
                {
                    ext["type"] = "back";
                }
                backTri.Push(new[] { a, b, c });
                ret[1] = backTri;
                var backLine = new ListEx<Vector3>();
                if (fA.IsEqual(0, eps) && fB.IsEqual(0, eps))
                {
                    backLine.Push(new[] { a, b });
                }
                if (fA.IsEqual(0, eps) && fC.IsEqual(0, eps))
                {
                    backLine.Push(new[] { a, c });
                }
                if (fB.IsEqual(0, eps) && fC.IsEqual(0, eps))
                {
                    backLine.Push(new[] { b, c });
                }
                if (backLine.Length > 0 && ext != null)
                {
                    ext["line"] = backLine;
                }
                return ret;
            }

            // The plane is intersected with all three edges, but each branch below uses only the
            // points on the edges it splits.
            var splitLine = new Line3d(a, b);
            var iPointAB = plane.IntersectLine(splitLine, new Vector3());
            var splitLine2 = new Line3d(b, c);
            var iPointBC = plane.IntersectLine(splitLine2, new Vector3());
            var splitLine3 = new Line3d(c, a);
            var iPointCA = plane.IntersectLine(splitLine3, new Vector3());
            if (ext != null)
            {
                ext["type"] = "split";
            }
            ListEx<Vector3>? line = null;
            if (ext != null)
            {
                line = new ListEx<Vector3>();
                ext["line"] = line;
            }

            // A vertex on the plane cuts the triangle into two triangles, through that vertex and
            // the crossing point on the opposite edge. The sign of the vertex tested next picks
            // which half is front, and the order of the line pair flips with it.
            if (fA.IsEqual(0, eps))
            {
                if (fB > 0)
                {
                    frontTri.Push(new[] { a, b, iPointBC });
                    backTri.Push(new[] { c, a, iPointBC });
                    line?.Push(new[] { iPointBC, a });
                }
                else
                {
                    frontTri.Push(new[] { c, a, iPointBC });
                    backTri.Push(new[] { a, b, iPointBC });
                    line?.Push(new[] { a, iPointBC });
                }
            }
            else if (fB.IsEqual(0, eps))
            {
                if (fA > 0)
                {
                    frontTri.Push(new[] { a, b, iPointCA });
                    backTri.Push(new[] { b, c, iPointCA });
                    line?.Push(new[] { iPointCA, b });
                }
                else
                {
                    frontTri.Push(new[] { b, c, iPointCA });
                    backTri.Push(new[] { a, b, iPointCA });
                    line?.Push(new[] { b, iPointCA });
                }
            }
            else if (fC.IsEqual(0, eps))
            {
                if (fA > 0)
                {
                    frontTri.Push(new[] { c, a, iPointAB });
                    backTri.Push(new[] { b, c, iPointAB });
                    line?.Push(new[] { iPointAB, c });
                }
                else
                {
                    frontTri.Push(new[] { b, c, iPointAB });
                    backTri.Push(new[] { c, a, iPointAB });
                    line?.Push(new[] { c, iPointAB });
                }
            }
            else if (fA > 0 && fB > 0)
            {
                frontTri.Push(new[] { a, b, iPointBC, iPointCA });
                backTri.Push(new[] { c, iPointCA, iPointBC });
                line?.Push(new[] { iPointBC, iPointCA });
            }
            else if (fA < 0 && fB < 0)
            {
                frontTri.Push(new[] { c, iPointCA, iPointBC });
                backTri.Push(new[] { a, b, iPointBC, iPointCA });
                line?.Push(new[] { iPointCA, iPointBC });
            }
            else if (fB > 0 && fC > 0)
            {
                frontTri.Push(new[] { b, c, iPointCA, iPointAB });
                backTri.Push(new[] { a, iPointAB, iPointCA });
                line?.Push(new[] { iPointCA, iPointAB });
            }
            else if (fB < 0 && fC < 0)
            {
                frontTri.Push(new[] { a, iPointAB, iPointCA });
                backTri.Push(new[] { b, c, iPointCA, iPointAB });
                line?.Push(new[] { iPointAB, iPointCA });
            }
            else if (fC > 0 && fA > 0)
            {
                frontTri.Push(new[] { c, a, iPointAB, iPointBC });
                backTri.Push(new[] { b, iPointBC, iPointAB });
                line?.Push(new[] { iPointAB, iPointBC });
            }
            else if (fC < 0 && fA < 0)
            {
                frontTri.Push(new[] { b, iPointBC, iPointAB });
                backTri.Push(new[] { c, a, iPointAB, iPointBC });
                line?.Push(new[] { iPointBC, iPointAB });
            }
            // An empty side is returned as null, matching the null slots of the early returns.
            if (frontTri.Length == 0)
            {
                frontTri = null;
            }
            if (backTri.Length == 0)
            {
                backTri = null;
            }
            ret[0] = frontTri;
            ret[1] = backTri;
            return ret;
        }


        /// <summary>
        /// Same classification, with the type and the line returned through out parameters that are
        /// filled only when isExt is true. feps is eps, or 0.01 when eps is null; it drives the
        /// coplanar test, the on-plane test and the strict counts, while FloatGE and FloatLE
        /// receive eps as given. The coplanar, front and back cases set no line here.
        /// </summary>
        public static ListEx<ListEx<Vector3>> PlaneSplitTriangle(
                Plane plane,
                Vector3 a,
                Vector3 b,
                Vector3 c,
                out string ext_type,
                out ListEx<Vector3>? ext_line,
                bool isExt = true,
                double? eps = null)
        {
            ext_type = null;
            ext_line = null;
            var frontTri = new ListEx<Vector3>();
            var backTri = new ListEx<Vector3>();

            double fA = plane.DistanceToPoint(a);
            double fB = plane.DistanceToPoint(b);
            double fC = plane.DistanceToPoint(c);
            double feps = eps != null ? eps.Value : 0.01;
            //共面
            if (fA.FloatEQ(0, feps) && fB.FloatEQ(0, feps) && fC.FloatEQ(0, feps))
            {
                if (isExt)
                {
                    ext_type = "coin";
                }
                // A coplanar triangle goes to the front slot and the back slot is null.
                return new ListEx<ListEx<Vector3>> { new ListEx<Vector3> { a, b, c }, null };
            }
            var fS = new List<double>() { fA, fB, fC };
            //前面
            if (fA.FloatGE(0, eps) && fB.FloatGE(0, eps) && fC.FloatGE(0, eps) && fS.FindAll(d => d > feps).Count >= 1)
            {
                if (isExt)
                {
                    ext_type = "front";
                }
                return new ListEx<ListEx<Vector3>> { new ListEx<Vector3> { a, b, c }, null };
            }
            //后面
            if ((fA.FloatLE(0, eps)) && (fB.FloatLE(0, eps)) && (fC.FloatLE(0, eps)) && fS.FindAll(d => d < -feps).Count >= 1)
            {
                if (isExt)
                {
                    ext_type = "back";
                }
                return new ListEx<ListEx<Vector3>> { null, new ListEx<Vector3> { a, b, c } };
            }

            var splitLine = new Line3d(a, b);
            var iPointAB = plane.IntersectLine(splitLine, new Vector3());
            var splitLine2 = new Line3d(b, c);
            var iPointBC = plane.IntersectLine(splitLine2, new Vector3());
            var splitLine3 = new Line3d(c, a);
            var iPointCA = plane.IntersectLine(splitLine3, new Vector3());
            if (isExt)
            {
                ext_type = "split";
            }
            //这个点再平面上
            if (fA.FloatEQ(0, feps))
            {
                // The half containing b takes the side of b's sign; ext_line always starts at the
                // on-plane vertex, whatever the sides.
                if (fB > 0)
                {
                    frontTri.Push(new[] { a, b, iPointBC });
                    backTri.Push(new[] { iPointBC, c, a });
                }
                else
                {
                    backTri.Push(new[] { a, b, iPointBC });
                    frontTri.Push(new[] { iPointBC, c, a });
                }
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { a, iPointBC };
                }
            }
            else if (fB.FloatEQ(0, feps))
            {
                if (fA > 0)
                {
                    frontTri.Push(new[] { a, b, iPointCA });
                    backTri.Push(new[] { b, c, iPointCA });
                }
                else
                {
                    backTri.Push(new[] { a, b, iPointCA });
                    frontTri.Push(new[] { b, c, iPointCA });
                }
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { b, iPointCA };
                }
            }
            else if (fC.FloatEQ(0, feps))
            {
                if (fA > 0)
                {
                    frontTri.Push(new[] { c, a, iPointAB });
                    backTri.Push(new[] { b, c, iPointAB });
                }
                else
                {
                    backTri.Push(new[] { c, a, iPointAB });
                    frontTri.Push(new[] { b, c, iPointAB });
                }
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { c, iPointAB };
                }
            }
            //分成2个面
            else if (fA > 0 && fB > 0)
            {
                // The split cases give the same shapes as the ext overload: the pair that shares a
                // sign keeps a quad, the lone vertex a triangle, and ext_line holds the two
                // crossing points.
                frontTri.Push(new[] { a, b, iPointBC, iPointCA });
                backTri.Push(new[] { c, iPointCA, iPointBC });
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { iPointBC, iPointCA };
                }
            }
            else if (fA < 0 && fB < 0)
            {
                backTri.Push(new[] { a, b, iPointBC, iPointCA });
                frontTri.Push(new[] { c, iPointCA, iPointBC });
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { iPointCA, iPointBC };
                }
            }
            else if (fB > 0 && fC > 0)
            {
                frontTri.Push(new[] { b, c, iPointCA, iPointAB });
                backTri.Push(new[] { a, iPointAB, iPointCA });
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { iPointCA, iPointAB };
                }
            }
            else if (fB < 0 && fC < 0)
            {
                backTri.Push(new[] { b, c, iPointCA, iPointAB });
                frontTri.Push(new[] { a, iPointAB, iPointCA });
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { iPointAB, iPointCA };
                }
            }
            else if (fC > 0 && fA > 0)
            {
                frontTri.Push(new[] { c, a, iPointAB, iPointBC });
                backTri.Push(new[] { b, iPointBC, iPointAB });
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { iPointAB, iPointBC };
                }
            }
            else if (fC < 0 && fA < 0)
            {
                backTri.Push(new[] { c, a, iPointAB, iPointBC });
                frontTri.Push(new[] { b, iPointBC, iPointAB });
                if (isExt)
                {
                    ext_line = new ListEx<Vector3> { iPointBC, iPointAB };
                }
            }
            if (frontTri.Length == 0)
            {
                frontTri = null;
            }
            if (backTri.Length == 0)
            {
                backTri = null;
            }
            // Two slots, front then back, each null when empty.
            return new ListEx<ListEx<Vector3>> { frontTri, backTri };
        }

        #region 碰撞
        /// <summary>
        /// 空间面碰撞检测
        /// </summary>
        public static bool GetCross2(Triangle points, Triangle triangle)
        {
            // Returns true when one edge line of triangle leaves all three vertices of points on
            // its outer side, boundary included, which separates the two. Only X and Y are read,
            // so the test runs on the projection onto the XY plane.
            var pta = points.A;
            var ptb = points.B;
            var ptc = points.C;
            var pa = triangle.A;
            var pb = triangle.B;
            var pc = triangle.C;
            // a to f are the vertices of points taken relative to pc.
            double a = pta.X - pc.X;
            double b = pta.Y - pc.Y;
            double c = ptb.X - pc.X;
            double d = ptb.Y - pc.Y;
            double e = ptc.X - pc.X;
            double f = ptc.Y - pc.Y;
            // 以B为原点的AB的向量v1，v1的法向量n1
            double g = pc.X - pb.X;
            // (h, g) is perpendicular to pb - pc, so o is twice the signed area of triangle and
            // i1..i3 are each point's barycentric weight for pa, scaled by o.
            double h = pb.Y - pc.Y;
            // ABP的面积，abc三点在一条线上时，s1=0
            double o = h * (pa.X - pc.X) + g * (pa.Y - pc.Y);
            // 求三个顶点有没有在面ABC的同一边
            // v1.n1
            double i1 = h * a + g * b;
            double i2 = h * c + g * d;
            double i3 = h * e + g * f;
            // 以C为原点的BC的向量v2，v2的法向量n2
            double j = pc.Y - pa.Y;
            // (j, k) is perpendicular to pa - pc and gives the scaled weight for pb; the weight
            // for pc is o minus both, so i + j beyond o puts a point on the far side of edge
            // pa-pb.
            double k = pa.X - pc.X;
            // v2.n2
            double j1 = j * a + k * b;
            double j2 = j * c + k * d;
            double j3 = j * e + k * f;
            // ABC是负三角，行列式小于0
            if (o < 0)
            {
                // For o < 0 the signs flip. If some point has a positive pa weight and some point
                // a positive pb weight, all three points must lie beyond edge pa-pb; otherwise
                // every point lies outside edge pb-pc or every point lies outside edge pc-pa, and
                // the result is true.
                if ((i1 < 0 || i2 < 0 || i3 < 0) && (j1 < 0 || j2 < 0 || j3 < 0))
                {
                    return i1 + j1 <= o && i2 + j2 <= o && i3 + j3 <= o;
                }
                return true;
            }
            else
            {
                // Same rule for o >= 0. E.g. triangle pa (1,0), pb (0,1), pc (0,0) gives o = 1,
                // and points (5,5), (6,5), (5,6) give i + j of 10, 11 and 11, all >= 1, so the
                // result is true.
                if ((i1 > 0 || i2 > 0 || i3 > 0) && (j1 > 0 || j2 > 0 || j3 > 0))
                {
                    return i1 + j1 >= o && i2 + j2 >= o && i3 + j3 >= o;
                }
                return true;
            }
        }

        /// <summary>
        /// 空间面相交
        /// </summary>
        public static bool IsTriangleIntersect(Triangle t0, Triangle t1)
        {
            // Overlap only when neither triangle's edges separate the other; triangles that share
            // just an edge count as separated, since zero weights pass the tests.
            return !GetCross2(t0, t1) && !GetCross2(t1, t0);
        }



        /// <summary>
        /// 平面碰撞检测
        /// </summary>
        public static bool GetCross2(Vector2 pa,Vector2 pb,Vector2 pc,Vector2 p0, Vector2 p1, Vector2 p2)
        {
            // Same test as the Triangle overload. pa, pb and pc are the points tested, and p0, p1
            // and p2 form the triangle with p2 as origin. Here o holds a normal component and h
            // the doubled signed area, the reverse of the letters used above.
            double a = pa.X - p2.X;
            double b = pa.Y - p2.Y;
            double c = pb.X - p2.X;
            double d = pb.Y - p2.Y;
            double e = pc.X - p2.X;
            double f = pc.Y - p2.Y;
            //以p2为原点的p1的向量v1，v1的法向量n1
            double g = p2.X - p1.X;
            double o = p1.Y - p2.Y;
            //abc的面积，当abc三点在一条线上时，s1等于0
            double h = o * (p0.X - p2.X) + g * (p0.Y - p2.Y);
            //求三个顶点有没有在面abc的同一边
            //v1.n1
            double i1 = o * a + g * b;
            double i2 = o * c + g * d;
            double i3 = o * e + g * f;
            //以p2为原点的p0的向量v2，v2的法向量n2
            double j = p2.Y - p0.Y;
            double k = p0.X - p2.X;
            //v2.n2
            double j1 = j * a + k * b;
            double j2 = j * c + k * d;
            double j3 = j * e + k * f;
            if (h < 0)
            //p0p1p2是负三角，行列式小于0，p0p1p2的坐标顺序是顺时针.
            {
                if ((i1 < 0 || i2 < 0 || i3 < 0) && (j1 < 0 || j2 < 0 || j3 < 0))
                {
                    return (i1 + j1 <= h && i2 + j2 <= h && i3 + j3 <= h);
                }
                return true;
            }
            else
            {
                if ((i1 > 0 || i2 > 0 || i3 > 0) && (j1 > 0 || j2 > 0 || j3 > 0))
                {
                    return (i1 + j1 >= h && i2 + j2 >= h && i3 + j3 >= h);
                }
                return true;
            }
        }

        /// <summary>
        /// 平面相交
        /// </summary>
        public static bool IsTriangleIntersect(Vector2 a1, Vector2 b1, Vector2 c1, Vector2 a2, Vector2 b2, Vector2 c2)
        {
            // The first three points form one triangle and the last three the other; each triangle
            // is tested against the other's edges.
            return !GetCross2(a1,b1,c1, a2,b2,c2) && !GetCross2(a2,b2,c2,a1,b1,c1);
        }

        #endregion
        
        /// <summary>
        /// 判断是否一个有面积多边形
        /// </summary>
        public static bool IsHaveArea(this ListEx<Vector2> vec2s, double minArea = 100)
        {
            // Fewer than two points return false; otherwise the absolute area, so either winding,
            // must exceed minArea, in squared coordinate units (default 100).
            if (vec2s.Length < 2)
            {
                return false;
            }
            if (Math.Abs(ShapeUtils.area(vec2s)) <= minArea)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取shape的面积
        /// </summary>
        public static double GetShapeWithHoleArea(ListEx<Vector2> shape, ListEx<ListEx<Vector2>>? holes)
        {
            // Hole areas are subtracted as ShapeUtils.area returns them, with no Math.Abs, so the
            // result depends on the windings of the shape and the holes; null holes leave the
            // outer area.
            var outArea = ShapeUtils.area(shape);
            if (holes != null)
            {
                holes.ForEach(h =>
                {
                    outArea -= ShapeUtils.area(h);

                });

            }
            return outArea;
        }

        /// <summary>
        /// 判断是否一个有面积多边形
        /// </summary>
        public static bool IsHaveArea(ListEx<Vector3> vec2s, double minArea = 100)
        {
            if (vec2s.Length < 2)
            {
                return false;
            }
            // Points are projected onto XY by dropping Z before the same area test.
            ListEx<Vector2> newVec2s = new ListEx<Vector2>();
            vec2s.ForEach(v2 =>
            {
                newVec2s.Add(new Vector2(v2.X, v2.Y));
            });
            if (Math.Abs(ShapeUtils.area(newVec2s)) <= minArea)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 判断两个面是否共面
        /// </summary>
        public static bool IsCoplanar(this Plane planeA, Plane planeB)
        {
            var aNormal = planeA.Normal;
            var bNormal = planeB.Normal;
            // Normals must agree within 0.01 per component, so opposite normals fail even for the
            // same geometric plane.
            var isEqualZ = Vec3EQ(aNormal, bNormal, 0.01);
            if (!isEqualZ)
            {
                return false;
            }

            var cA = planeA.Constant;
            var cB = planeB.Constant;
            // The constants then need only agree within 5 units.
            return cA.FloatEQ(cB, 5);
            
        }

        public static ListEx<Vector2> ToVector2(this ListEx<Vector23D> v23D)
        {
            // Cast converts references, so the new list holds the same Vector23D objects as the
            // source.
            return v23D.Cast<Vector2>().ToListEx();
        }

        public static void MergeSamePoint(this List<ShapeObject> shapes)
        {
            // Points from all shapes are scanned in order, and each is matched by X and Y within
            // 0.001 against the points kept so far, ignoring Z. The first point of a cluster is
            // kept, and each later match calls p.Copy(old) instead of being kept; every point is
            // searched against the growing list.
            var points = shapes.SelectMany(s => s.Points).ToList();
            List<Vector23D> newPoints = new List<Vector23D>();
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                // Matching is against kept points only, so two points that are close to each other
                // but not to any kept point produce a new kept entry.
                var old = newPoints.Find(d => GeoUtil.Vec2EQ(p, d, 0.001) );
                if (old != null)
                {
                    p.Copy(old);
                }
                else
                {
                    newPoints.Add(p);
                }
            }
        }

        /// <summary>
        /// Rebuilds the planar region around one triangle of an indexed mesh. poses and normals
        /// hold three doubles per vertex and indices three entries per triangle; triFaceIdx counts
        /// triangles, while idxStart and idxCount count index entries. Returns the union of
        /// same-plane triangles that contains the seed's first vertex as a Profile3d, or null.
        /// </summary>
        public static Profile3d? GetWholeFace(
            double[] poses,
            double[] normals,
            int[] indices,
            int triFaceIdx,
            int idxStart,
            int idxCount)
        {
            var start = idxStart;
            var count = idxCount;
            var i1 = indices[triFaceIdx * 3];
            var i2 = indices[triFaceIdx * 3 + 1];
            var i3 = indices[triFaceIdx * 3 + 2];

            // The seed plane comes from the first vertex's normal and position; the first edge
            // gives the X axis, and Y is normal x X.
            var normal = new Vector3().FromArray(normals, i1 * 3);
            var first = new Vector3().FromArray(poses, i1 * 3);
            var second = new Vector3().FromArray(poses, i2 * 3);

            var xAx = second.Clone().Sub(first).Normalize();
            var zAx = normal;
            var yAx = zAx.Clone().Cross(xAx);
            // offset is the plane constant along the normal; the work plane origin is normal *
            // offset, the plane point nearest the world origin when the normal has unit length.
            var offset = first.Dot(normal);

            //得到当前轮廓面
            var wp = new WorkPlane(normal?.Clone().MulScalar(offset), xAx, yAx, zAx);

            var trianles = new ListEx<ClipperShape>();
            // Steps through the range one triangle at a time, choosing a candidate by its first
            // vertex alone: its normal must match within EPSILON and its dot with that normal must
            // equal offset. i+1 and i+2 are read, so idxCount is expected to be a multiple of 3;
            // the seed joins only if it lies in this range.
            for (int i = start; i < count + start; i += 3)
            {
                var ei1 = indices[i];
                var ep = new Vector3().FromArray(poses, ei1 * 3);
                var en = new Vector3().FromArray(normals, ei1 * 3);
                //找到有相同法线，相同距离的平面
                if (Vec3EQ(en, normal, EPSILON))
                {
                    var offsetP = ep.Dot(en);
                    //必须在一个平面上
                    if (offsetP.FloatEQ(offset, EPSILON))
                    {
                        //平面三角形
                        var ei2 = indices[i + 1];
                        var ei3 = indices[i + 2];
                        var ep1 = new Vector3().FromArray(poses, ei1 * 3);
                        var ep2 = new Vector3().FromArray(poses, ei2 * 3);
                        var ep3 = new Vector3().FromArray(poses, ei3 * 3);
                        // Vertices are mapped into work plane coordinates and reduced to 2D, so
                        // the union runs in the plane.
                        var p12d = wp.PointFromWorld(ep1).ToVector2();
                        var p22d = wp.PointFromWorld(ep2).ToVector2();
                        var p32d = wp.PointFromWorld(ep3).ToVector2();

                        var tri = new ClipperShape(new List<Vector2>()
                        {
                            p12d,
                            p22d,
                            p32d
                        });
                        trianles.Add(tri);
                    }
                }
            }

            ClipperWrapper clipperWrapper = new ClipperWrapper();
            clipperWrapper.Set(trianles);
            // The union merges the collected triangles into whole faces; disjoint areas on the
            // same plane remain separate shapes.
            clipperWrapper.Union();
            var faces = clipperWrapper.GetShapes(0.0001);
            //找到第一个点所在的面
            var firstPos = wp.PointFromWorld(first).ToVector2();
            for (int i = 0; i < faces.Count; i++)
            {
                var face = faces[i];
                if (face.IsPointInShape(firstPos, 0.00001))
                {
                    Profile3d newPrev = new Profile3d
                        {
                            WorkPlane = wp,
                            Profiles = new List<Profile2d>() { face.ToProfile2d() },
                        };
                    return newPrev;
                       
                }
            }

            return null;
        }
    }
}
