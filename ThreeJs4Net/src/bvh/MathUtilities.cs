using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// These helpers share per-thread scratch vectors. A helper that calls another one can have its
    /// scratch overwritten.
    /// </summary>
    public static class MathUtilities
    {
        /// <summary>
        /// 计算线段1和线段2上最近点的参数（t1, t2）
        /// </summary>
        /// <param name="l1Start">线1起点</param>
        /// <param name="l1End">线1终点</param>
        /// <param name="l2Start">线2起始点</param>
        /// <param name="l2End">线2终点</param>
        /// <param name="result">参数元组 (t1, t2)：点 = start + (end - start) * t</param>
        public static void ClosestPointLineToLine(Vector3 l1Start, Vector3 l1End, Vector3 l2Start, Vector3 l2End, out (double, double) result)
        {
            // Dir1 here is the same vector that ClosestPointToPointOnSegment overwrites, so it
            // holds valid data only inside this call.
            var ctx = MathUtilitiesContext.GetCurrThreadContext();
            var d1 = ctx.Dir1;
            d1.SubVectors(l1End, l1Start);
            var d2 = ctx.Dir2;
            d2.SubVectors(l2End, l2Start);
            var r_d1 = ctx.V02;
            r_d1.SubVectors(l1Start, l2Start);
            double c = r_d1.Dot(d2);    // e
            Vector3 v02 = r_d1;         // w0 = P1 - P0
            double a = v02.Dot(d1);     // d
            double e = d1.Dot(d1);      // a（v1 · v1）
            double b = d2.Dot(d1);      // b（v2 · v1）
            double k = d2.Dot(d2);      // c（v2 · v2）
            double denominator = e * k - b * b; // e * k - b^2
            // When the lines are parallel or a segment is degenerate, the denominator is zero and
            // t1 is pinned to 0. Parameters are unclamped and can fall outside [0,1].
            double t1 = denominator == 0 ? 0 : (b * c - a * k) / denominator;
            // t2 divides by k, the squared length of segment 2. If segment 2 is a point, this
            // produces NaN or infinity.
            double t2 = (c + t1 * b) / k;
            result = (t1, t2);
        }

        /// <summary>
        /// 线段与线段相交
        /// </summary>
        /// <param name="l1Start"></param>
        /// <param name="l1End"></param>
        /// <param name="l2Start"></param>
        /// <param name="l2End"></param>
        /// <param name="target1"></param>
        /// <param name="target2"></param>
        public static void ClosestPointsSegmentToSegment(Vector3 l1Start, Vector3 l1End, Vector3 l2Start,
            Vector3 l2End, out Vector3 target1, out Vector3 target2)
        {
            var ctx = MathUtilitiesContext.GetCurrThreadContext();
            ClosestPointLineToLine(l1Start, l1End, l2Start, l2End, out var result);
            (double t1, double t2) = result;
            // 参数在线段范围内，直接返回
            if (t1 >= 0 && t1 <= 1 && t2 >= 0 && t2 <= 1)
            {
                target1 = l1Start + (l1End - l1Start) * t1;
                target2 = l2Start + (l2End - l2Start) * t2;
                return;
            }
            
            // 参数任意一个在线段范围内，求另一个点到线段上的投影
            Vector3 point1;
            Vector3 point2;
            double distance1;
            double distance2;
            // When only t1 is in range, the nearer end of segment 2 is projected back onto segment
            // 1.
            if(t1 >= 0 && t1 <= 1) 
            {
                point2 = t2 < 0 ? l2Start : l2End;
                ClosestPointToPointOnSegment(l1Start, l1End, point2, true, out target1);
                target2 = point2;
                return;
            }

            if (t2 >= 0 && t2 <= 1)
            {
                point1 = t1 < 0 ? l1Start : l1End;
                ClosestPointToPointOnSegment(l2Start, l2End, point1, true, out target2);
                target1 = point1;
                return;
            }
            
            // 直线到直线的最近点在线段的延长线上
            // 分别计算两个端点到另一线段的垂点，取其中的最近点作为线段的最近点
            point1 = t1 < 0 ? l1Start : l1End;
            point2 = t2 < 0 ? l2Start : l2End;
            var verticalPoint1 = ctx.Temp1;
            var verticalPoint2 = ctx.Temp2;
            // The out parameters replace the local references, so ctx.Temp1 and ctx.Temp2 are
            // never actually written.
            ClosestPointToPointOnSegment(l1Start, l1End, point2, true, out verticalPoint1);
            ClosestPointToPointOnSegment(l2Start, l2End, point1, true, out verticalPoint2);
            distance1 = verticalPoint1.DistanceToSquared(point2);
            distance2 = verticalPoint2.DistanceToSquared(point1);
            if (distance1 <= distance2)
            {
                target1 = verticalPoint1;
                target2 = point2;
            }
            else
            {
                target1 = point1;
                target2 = verticalPoint2;
            }
        }

        /// <summary>
        /// 将一个点投影到线段上
        /// </summary>
        /// <param name="segStart">线段起始点</param>
        /// <param name="segEnd">线段终止点</param>
        /// <param name="point">目标点</param>
        /// <param name="clampToLine">是否将结果限制在线段范围内</param>
        /// <param name="target">线段上的点</param>
        public static void ClosestPointToPointOnSegment(Vector3 segStart, Vector3 segEnd, Vector3 point, bool clampToLine, out Vector3 target) 
        {
            var ctx = MathUtilitiesContext.GetCurrThreadContext();
            var segDir = ctx.Dir1;
            segDir.SubVectors(segEnd, segStart);
            var segLenSq = segDir.LengthSq();
            // A zero-length segment returns its start point, which avoids dividing by zero.
            if (segLenSq == 0)
            {
                // 线段退化成一个点
                target = segStart;
                return;
            }
            // t is the projection fraction along the segment. For example, point (2,5,0) on
            // (0,0,0)-(4,0,0) gives t=0.5.
            double t = (point - segStart).Dot(segDir) / segLenSq;
            if (clampToLine)
                t = Math.Max(0, Math.Min(1, t));
            target = segStart + segDir * t;
        }
        
        /// <summary>
        /// 检查球体是否与三角形相交
        /// </summary>
        /// <param name="sphereCenter">球心</param>
        /// <param name="sphereRadius">球半径</param>
        /// <param name="triA">三角形顶点A</param>
        /// <param name="triB">三角形顶点B</param>
        /// <param name="triC">三角形顶点C</param>
        /// <returns>如果相交返回true，否则返回false</returns>
        public static bool SphereIntersectTriangle(Vector3 sphereCenter, double sphereRadius, Vector3 triA, Vector3 triB, Vector3 triC)
        {
            // Cache temp vectors to avoid allocations
            // 缓存临时向量以避免分配
            var ctx = MathUtilitiesContext.GetCurrThreadContext();
            // Calculate squared radius once for efficiency
            // 平方半径预先计算以提高效率
            double sphereRadiusSq = sphereRadius * sphereRadius;
            
            // Quick check: if we have triangle edges, check edge-sphere intersections first
            // This handles most cases and is faster than point-in-triangle test
            // 快速检查：如果有三角形边，先检查边-球面相交
            // 这可以处理大多数情况，比点-三角形测试更快
            ClosestPointToPointOnSegment(triA, triB, sphereCenter, true, out var  segmentA);
            // Checking the three edges catches spheres that touch the triangle's boundary. The
            // plane test below covers a sphere that touches only the interior.
            if(segmentA.DistanceToSquared(sphereCenter) <= sphereRadiusSq) return true;
            
            ClosestPointToPointOnSegment(triA, triC, sphereCenter, true, out var segmentB);
            if(segmentB.DistanceToSquared(sphereCenter) <= sphereRadiusSq) return true;
            
            ClosestPointToPointOnSegment(triB, triC, sphereCenter, true, out var segmentC);
            if(segmentC.DistanceToSquared(sphereCenter) <= sphereRadiusSq) return true;
            
            // If sphere center is inside triangle, then definitely intersects
            // 如果球心在三角形内部，那么肯定相交
            // First calculate triangle normal for plane projection
            // 首先计算三角形法线以用于平面投影
            var normal = ctx.Normal;
            // This assignment replaces ctx.Normal with a new vector, so the scratch vector goes
            // unused.
            normal = (triB - triA).Cross(triC - triA);
            var len = normal.Length();

            // If normal length is zero, triangle is degenerate (all vertices collinear)
            // 如果法线长度为零，三角形退化（所有顶点共线）
            if (len < 1e-15) {
                return false;
            }

            // Normalize normal to unit length
            // 归一化法线为单位长度
            normal = normal / len;

            // Project sphere center onto triangle plane
            // 将球心投影到三角形平面上
            // Formula: distance = (sphereCenter - planePoint) · normal
            // 公式：distance = (sphereCenter - planePoint) · normal
            double distance = Math.Abs((sphereCenter - triA).Dot(normal));

            // Check if projection of sphere center is within triangle bounds
            // 检查球心投影是否在三角形边界内
            // First condition: sphere intersects plane (distance <= radius)
            // 第一个条件：球面与平面相交（distance <= radius）
            // Second condition: projection point is inside triangle
            // 第二个条件：投影点在三角形内部
            if (distance <= sphereRadius)
            {
                // distance is an absolute value, so this projection only lands on the plane when
                // the center is on the normal side. Otherwise it moves further away.
                var projectedPoint = sphereCenter - normal * distance;
                if (PointInTriangle(projectedPoint, triA, triB, triC, normal))
                {
                    return true;
                }
            }

            // If no intersection found, return false
            // 如果没有找到相交，返回false
            return false;
        }

        /// <summary>
        /// Check if point is inside triangle using edge cross products
        /// </summary>
        /// <param name="point">Point to test</param>
        /// <param name="a">Triangle vertex A</param>
        /// <param name="b">Triangle vertex B</param>
        /// <param name="c">Triangle vertex C</param>
        /// <param name="normal">Triangle normal (precomputed for efficiency)</param>
        /// <returns>True if point is inside triangle</returns>
        private static bool PointInTriangle(Vector3 point, Vector3 a, Vector3 b, Vector3 c, Vector3 normal = null)
        {
            // Compute the triangle normal if none is provided
            var n = normal ?? (b - a).Cross(c - a);
                
            // Calculate cross products for each edge
            // This is more efficient and clearer than barycentric coordinates
            var e0 = b - a;
            var e1 = c - b;
            var e2 = a - c;
                
            var v0 = point - a;
            var v1 = point - b;
            var v2 = point - c;
                
            // Calculate cross products and check orientation consistency
            // All cross products should have same sign
            // 计算叉积并检查方向一致性
            var c0 = e0.Cross(v0).Dot(n);
            var c1 = e1.Cross(v1).Dot(n);
            var c2 = e2.Cross(v2).Dot(n);
                
            // Point is inside triangle if all cross products have same sign
            // 如果所有叉积都有相同符号，则点在三角形内部
            return c0 >= 0 && c1 >= 0 && c2 >= 0;
        }
    }

    public sealed class MathUtilitiesContext
    {
        private static readonly ConcurrentDictionary<int, MathUtilitiesContext> Contexts = new ConcurrentDictionary<int, MathUtilitiesContext>();
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static MathUtilitiesContext GetCurrThreadContext()
        {
            return Contexts.GetOrAdd(Environment.CurrentManagedThreadId, id => new MathUtilitiesContext());
        }
        
        public readonly Vector3 Dir1 = new Vector3();
        public readonly Vector3 Dir2 = new Vector3();
        public readonly Vector3 V02 = new Vector3();
        public readonly Vector3 Temp1 = new Vector3();
        public readonly Vector3 Temp2 = new Vector3();
        public readonly Vector3 Normal = new Vector3();
    }
}
