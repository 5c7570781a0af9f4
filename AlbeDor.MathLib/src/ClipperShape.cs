/*
 * Models a polygon as an outer point loop plus polygon holes. It answers point containment by ray
 * casting and converts the outline into either a profile of closed line loops or a 3D shape object
 * at zero height. A point counts as inside when it lies in or on the outer loop and strictly
 * inside no hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class ClipperShape
    {
        readonly List<Vector2> points = new List<Vector2>();
        public List<Vector2> Points => points;

        List<ClipperShape> holes = new List<ClipperShape>();
        public List<ClipperShape> Holes => holes;

        public bool IsOpen { get; set; }
        public ClipperShape(List<Vector2> ps) 
        {
            // Builds a new Vector2 for each input point through Set instead of storing the
            // caller's instances.
            points.AddRange(ps.Select(p =>
            {
                Vector2 pp = new Vector2();
                pp.Set(p.X, p.Y);
                return pp;
            }));
        }

        #region [相交判断]

        /// <summary>
        /// ray-casting algorithm
        /// </summary>
        public bool IsPointInShape(Vector2 point, double eps = 1e-05)
        {
            if (!IsPointInPolygon(point, this.points, true, eps))
            {
                return false;
            }
            foreach (var hole in Holes)
            {
                // containEdge is false here, so a point on a hole's edge is not treated as inside
                // the hole and stays in the shape.
                if (IsPointInPolygon(point, hole.Points, false, eps))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        public Profile2d ToProfile2d()
        {
            var olcrv = ToCurve(points);
            var holecrvs = holes.Select(h => ToCurve(h.points)).ToList();
            return new Profile2d 
            { 
                Outloop = olcrv,
                Innerloops = holecrvs
            };
        }

        static List<Curve2d> ToCurve(List<Vector2> points)
        {
            List<Curve2d> crvs = new List<Curve2d>();
            for (int i = 0; i < points.Count; i++)
            {
                int nextindex = i + 1;
                if(nextindex == points.Count)
                { nextindex = 0; }

                // The last point wraps to index 0, so n points give n lines closing the loop; for
                // example, 3 points give edges 0-1, 1-2 and 2-0, and an empty list gives no
                // curves.
                var l = new Line2d(points[i], points[nextindex]);
                crvs.Add(l);
            }
            return crvs;
        }

        #region [工具]
        static bool IsPointInPolygon(Vector2 testPoint, List<Vector2> polygon,
            bool containEdge = true, double eps = 0.0001)
        {
            bool inside = false;
            int num = polygon.Count;
            int i = 0;
            // j starts at the last index, so the first edge tested runs from the last vertex to
            // the first.
            int j = num - 1;
            while (i < num)
            {
                Vector2 curPoint = polygon[i];
                Vector2 nexPoint = polygon[j];
                if (GeoUtil.Vec2EQ(curPoint, testPoint,eps))
                {
                    return containEdge;
                }
                if (IsPointOnSegment(testPoint, curPoint, nexPoint, eps))
                {
                    return containEdge;
                }
                // Toggles parity when the edge straddles the horizontal line through the test
                // point and crosses it to the point's right. Straddling guarantees the two Y
                // values differ, so the division is never by zero. Example: square
                // (0,0),(2,0),(2,2),(0,2) and point (1,1): only the x=2 edge crosses right of x=1,
                // giving one toggle, so the point is inside.
                if ((((curPoint.Y > testPoint.Y) != (nexPoint.Y > testPoint.Y)) &&
                     (testPoint.X < (((nexPoint.X - curPoint.X) * (testPoint.Y - curPoint.Y)) / (nexPoint.Y - curPoint.Y) + curPoint.X))))
                {
                    inside = !inside;
                }
                // j takes the old i before i advances, keeping j as the previous vertex.
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// 是否在线段上
        /// </summary>
        /// <param name="p"></param>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        static bool IsPointOnSegment(Vector2 p, Vector2 a, Vector2 b, double eps = 1e-08)
        {
            //1. 判断叉积是否接近 0（即共线）
            //以 A(x1,y1)、 B(x2,y2) 为线段两个端点， C(x0,y0) 为待判断的已知点， COp 代表 A，B，C 的叉积：
            //COp=(x0−x1)(y2−y1)-(x2−x1)(y0−y1)
            double cross = (p.Y - a.Y) * (b.X - a.X) - (p.X - a.X) * (b.Y - a.Y);
            // The cross product equals segment length times distance, so eps bounds that product
            // rather than a plain distance.
            if (Math.Abs(cross) > eps) return false;

            // 2. 判断投影是否在 [0, 1] 范围内
            //投影 P=(x0−x1,y0−y1)·(x2−x1,y2−y1)=(x0−x1)(x2−x1)+(y0−y1)(y2−y1)
            //当 P<0 时，P⃗ 与 A⃗ B⃗  方向相反，点 C 不在线段 AB 上；
            //当 P>P,⃗ A⃗ B⃗ =(x2−x1)2+(y2−y1)2 时，点 C 不在线段 AB 上；
            //反之 0≤P≤P,⃗ A⃗ B⃗  时，点 C 在线段 AB 上。
            double dot = (p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y);
            // A dot product between 0 and lenSq means the projection falls within the segment.
            if (dot < 0) return false;

            double lenSq = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            // A zero-length segment reduces to an endpoint comparison within eps.
            if (lenSq == 0) return Math.Abs(p.X - a.X) <= eps && Math.Abs(p.Y - a.Y) <= eps;
            if (dot > lenSq) return false;

            return true;
        }
        #endregion

        public ShapeObject ToShapeObj()
        {
            // Lifts each point to 3D with z = 0; holes are converted the same way.
            var ol = points.Select(p => new Vector23D(p, 0)).ToListEx();
            var hls = holes?.Select(h => h.Points.Select(hp => new Vector23D(hp, 0)).ToListEx()).ToListEx() ;
            return new ShapeObject(ol, hls);
        }
    }
}
