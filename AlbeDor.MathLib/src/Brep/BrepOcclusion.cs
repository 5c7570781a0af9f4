/*
 * Tests whether a B-rep is hidden from a viewpoint by other B-reps, and intersects rays with its
 * faces. For each face with a surface, a ray-face hit is found in four steps. The surface is cut
 * with a plane that contains the ray, and the resulting curves are intersected with the ray
 * according to their curve type. The hits are then kept only if they lie on the surface and inside
 * the face's edges. TestOcclusion samples vertices from the target's triangulated faces and casts
 * a ray from the viewpoint to each one. For every occluder it builds a fresh tester to look for
 * hits nearer than the sample, and the share of unblocked samples becomes the visibility ratio. A
 * bounding-box frustum check offers a cheaper cull.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    // 遮挡测试结果
    public class OcclusionResult
    {
        /// <summary>
        /// Set by TestOcclusion when fewer than half of the sampled points are visible.
        /// </summary>
        public bool IsOccluded { get; set; }
        /// <summary>
        /// Smallest viewpoint-to-hit distance recorded while testing; stays double.MaxValue when no
        /// sample is blocked.
        /// </summary>
        public double OcclusionDepth { get; set; }
        public double VisibilityRatio { get; set; } // 可见性比例 0-1
        public List<BrepFace> OccludingFaces { get; set; } = new List<BrepFace>();
        public Vector3 ClosestIntersectionPoint { get; set; }
    }

    // Brep遮挡测试器
    public class BrepOcclusion
    {
        /// <summary>
        /// The solid whose faces RayIntersect, RaycastIntersect and IsInFrustum work on.
        /// </summary>
        private readonly Brep brep;
        /// <summary>
        /// A single tolerance shared by the surface-plane cut, the arc radius match, the on-surface
        /// distance test and the minimum hit distance in RaycastIntersect.
        /// </summary>
        private readonly double tolerance;

        public BrepOcclusion(Brep brep, double tolerance = 0.001)
        {
            // A null brep is rejected here, so every method can walk brep.Faces without a null
            // check; tolerance is taken as given.
            this.brep = brep ?? throw new ArgumentNullException(nameof(brep));
            this.tolerance = tolerance;
        }

        /// <summary>
        /// 射线与Brep求交
        /// </summary>
        public List<(Vector3 point, BrepFace face)> RayIntersect(Ray ray)
        {
            var intersections = new List<(Vector3 point, BrepFace face)>();

            // Faces without a Surface are passed over and add no hits.
            foreach (var face in brep.Faces)
            {
                if (face.Surface != null)
                {
                    // 使用包含射线的平面与曲面求交
                    Vector3 perpendicular = ray.Direction.Cross(new Vector3(1, 0, 0));
                    // When the ray runs along the X axis the cross product is near zero, so the Y
                    // axis is used instead. For example, (1,0,0)×(1,0,0) is zero and
                    // (1,0,0)×(0,1,0) gives (0,0,1).
                    if (perpendicular.Length() < 1e-6)
                        perpendicular = ray.Direction.Cross(new Vector3(0, 1, 0));
                    perpendicular.Normalize();

                    // The constant -n·origin makes n·p + c vanish at the ray origin. Because n is
                    // perpendicular to the direction, the whole ray lies in this plane.
                    Plane intersectionPlane = new Plane(perpendicular, -perpendicular.Dot(ray.Origin));
                    // Any point where the ray meets the surface must lie on one of these section
                    // curves, so only they need to be intersected with the ray.
                    var surfaceIntersections = face.Surface.IntersectPlane(intersectionPlane, tolerance);

                    foreach (var curve in surfaceIntersections)
                    {
                        // 检查曲线是否与射线相交
                        var curveIntersections = IntersectCurveWithRay(curve, ray);
                        foreach (var point in curveIntersections)
                        {
                            // 检查点是否在面的范围内
                            if (IsPointInFace(point, face))
                            {
                                // Hits are collected per face with no merging, so a point on an
                                // edge shared by two faces can appear once for each face.
                                intersections.Add((point, face));
                            }
                        }
                    }
                }
            }

            // 按到射线起点的距离排序
            return intersections.OrderBy(p => ray.Origin.DistanceTo(p.point)).ToList();
        }

        // 辅助方法：曲线与射线求交
        private List<Vector3> IntersectCurveWithRay(Curve3d curve, Ray ray)
        {
            // Line3d and Arc3d get their own tests; any other curve is sampled at 100 points and
            // treated as a polyline of consecutive segments.
            var intersections = new List<Vector3>();

            // 根据曲线类型执行不同的求交策略
            if (curve is Line3d line)
            {
                var intersection = IntersectLineWithRay(line, ray);
                if (intersection != null)
                    intersections.Add(intersection);
            }
            else if (curve is Arc3d arc)
            {
                var arcIntersections = IntersectArcWithRay(arc, ray);
                intersections.AddRange(arcIntersections);
            }
            else
            {
                // 通用方法：使用曲线采样离散化
                var points = curve.GetPoints(100); // 采样100个点
                // Count - 1 segments are formed, so 100 samples give 99 segments and fewer than
                // two samples give none.
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var lineSegment = new Line3d(points[i], points[i + 1]);
                    var intersection = IntersectLineWithRay(lineSegment, ray);
                    if (intersection != null)
                        intersections.Add(intersection);
                }
            }

            return intersections;
        }

        // 辅助方法：线段与射线求交（当前始终视为无交点）
        private Vector3 IntersectLineWithRay(Line3d line, Ray ray)
        {
            return null;
        }

        // 辅助方法：圆弧与射线求交
        private List<Vector3> IntersectArcWithRay(Arc3d arc, Ray ray)
        {
            // The ray meets the arc's plane at most once, so this list holds zero or one point.
            var intersections = new List<Vector3>();

            // 构造圆弧所在的平面
            Plane arcPlane = new Plane(arc.Normal, -arc.Normal.Dot(arc.Center));

            // 求射线与圆弧平面的交点
            Vector3 intersectionPoint = ray.IntersectPlane(arcPlane);
            // A null result from Ray.IntersectPlane leaves the list empty.
            if (intersectionPoint == null)
                return intersections;

            // 检查交点是否在圆弧上
            double distance = intersectionPoint.DistanceTo(arc.Center);
            // Membership is judged by the distance from the centre alone. With radius 5 and
            // tolerance 0.001, a point 5.0004 from the centre is kept and one 5.002 away is not.
            if (Math.Abs(distance - arc.Radius) < tolerance)
            {
                intersections.Add(intersectionPoint);
            }

            return intersections;
        }

        /// <summary>
        /// 判断点是否在面内
        /// </summary>
        private bool IsPointInFace(Vector3 point, BrepFace face)
        {
            // A face without a surface cannot hold the point. Otherwise the point must lie within
            // tolerance of the triangulated surface and pass an even-odd crossing test against the
            // face's edges.
            if (face.Surface == null)
                return false;

            // 1. 检查点是否在曲面范围内
            if (DistanceToSurface(point, face.Surface) > tolerance)
                return false;

            // 2. 使用射线投射法检查点是否在面的边界内
            Vector3 normal = GetFaceNormal(face);
            // 射线方向取在面内（与法向垂直），以便穿过面内的边界
            Vector3 inPlane = normal.Clone().Cross(new Vector3(1, 0, 0));
            // This uses the same axis fallback as the ray-plane construction, so a normal along X
            // still yields a usable in-plane direction.
            if (inPlane.Length() < 1e-6)
                inPlane = normal.Clone().Cross(new Vector3(0, 1, 0));
            inPlane.Normalize();
            // The test ray starts at the point itself and runs within the face plane, so it
            // crosses the face boundary, not the face.
            Ray ray = new Ray(point, inPlane);

            int intersectionCount = 0;

            // Crossings are summed over every edge that has a curve; edges without a curve add
            // nothing.
            foreach (var edge in face.Edges)
            {
                if (edge.Curve != null)
                {
                    // 对每条边计算射线交点
                    var curveIntersections = IntersectCurveWithRay(edge.Curve, ray);
                    intersectionCount += curveIntersections.Count;
                }
            }

            // Even-odd rule: an odd number of boundary crossings means inside, and zero or any
            // even count means outside.
            return intersectionCount % 2 == 1;
        }

        // 辅助方法：计算点到曲面的距离
        private double DistanceToSurface(Vector3 point, Surface3d surface)
        {
            // The surface is triangulated at High detail on every call. A missing result returns
            // double.MaxValue, which always exceeds the tolerance, so the point counts as off the
            // surface.
            var trianglateResult = surface.Trianglate(ModelLOD.High);
            if (trianglateResult == null || trianglateResult.Position == null)
                return double.MaxValue;

            double minDistance = double.MaxValue;
            // Position is a flat xyz array: three doubles per vertex. Each triangle, three entries
            // of Indices (or three vertices in a row when there are none), is measured, so a point
            // inside a large triangle is on the surface however far it is from every vertex.
            int[] indices = trianglateResult.Indices ?? Enumerable.Range(0, trianglateResult.Position.Length / 3).ToArray();
            // The i + 2 bound ignores a trailing index run shorter than a full triangle.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                // Vertex index v starts at Position[v * 3]; for example, index 4 reads its x, y
                // and z from entries 12, 13 and 14.
                Vector3[] corners = Enumerable.Range(0, 3).Select(k => new Vector3(
                    trianglateResult.Position[indices[i + k] * 3],
                    trianglateResult.Position[indices[i + k] * 3 + 1],
                    trianglateResult.Position[indices[i + k] * 3 + 2]
                )).ToArray();
                // A point whose foot falls inside the triangle is measured to its plane, any other
                // to the nearest of its three sides.
                Plane plane = new Plane().SetFromCoplanarPoints(corners[0], corners[1], corners[2]);
                // All three barycentric weights non-negative means the projected foot lies inside
                // the triangle. A null result falls through to the side distances.
                Vector3 weights = Triangle.GetBarycoord(plane.ProjectPoint(point), corners[0], corners[1], corners[2], new Vector3());
                double distance = weights != null && weights.X >= 0 && weights.Y >= 0 && weights.Z >= 0
                    ? Math.Abs(plane.DistanceToPoint(point))
                    : Enumerable.Range(0, 3).Min(k => new Line3d(corners[k], corners[(k + 1) % 3]).ClosestPointToPoint(point, true).DistanceTo(point));
                // The smallest distance over all triangles wins; with no triangles the result
                // stays double.MaxValue.
                if (distance < minDistance)
                    minDistance = distance;
            }

            return minDistance;
        }

        // 辅助方法：获取面的法向量
        private Vector3 GetFaceNormal(BrepFace face)
        {
            // A planar surface supplies its own plane normal directly.
            if (face.Surface is PlanarSurface3d plane)
                return plane.Plane.Normal;

            if (face.Edges.Count > 0)
            {
                return new Vector3(0, 0, 1); // 假设法向为Z方向
            }

            return new Vector3(0, 0, 1); // 默认方向
        }

        /// <summary>
        /// 视角遮挡测试 - 判断目标Brep是否被其他Brep遮挡
        /// </summary>
        public OcclusionResult TestOcclusion(Vector3 viewPoint, Brep targetBrep,
                                            List<Brep> occluders,
                                            double precision = 0.001)
        {
            // These defaults are the answer for a fully visible target: ratio 1, not occluded, and
            // no depth found.
            var result = new OcclusionResult
            {
                IsOccluded = false,
                VisibilityRatio = 1.0,
                OcclusionDepth = double.MaxValue
            };

            // With a null or empty occluder list the target counts as fully visible, and no
            // sampling is done.
            if (occluders == null || occluders.Count == 0)
                return result;

            // 采样目标Brep的关键点
            var samplePoints = SampleBrepPoints(targetBrep, 100);
            int visibleCount = 0;
            // If the target yields no samples, the ratio is 0.0/0, which is NaN. NaN < 0.5 is
            // false, so IsOccluded stays false.
            int totalPoints = samplePoints.Count;

            foreach (var point in samplePoints)
            {
                // 从视角到采样点的射线
                Ray ray = new Ray(viewPoint, (point.Clone().Sub(viewPoint)).Normalize());
                // The sample's distance caps the search, so an occluder behind the sample point
                // does not block it.
                double distToPoint = viewPoint.DistanceTo(point);

                bool isOccluded = false;

                // 检查射线是否与遮挡物相交
                foreach (var occluder in occluders)
                {
                    // A fresh tester is built for each occluder and sample, using precision as its
                    // tolerance. The brep this instance holds plays no part in the test.
                    BrepOcclusion occlusionTester = new BrepOcclusion(occluder, precision);
                    var intersections = occlusionTester.RaycastIntersect(ray, distToPoint);

                    if (intersections.Count > 0)
                    {
                        isOccluded = true;
                        double distToOcclusion = intersections.Min(p => viewPoint.DistanceTo(p));
                        if (distToOcclusion < result.OcclusionDepth)
                        {
                            result.OcclusionDepth = distToOcclusion;
                        }
                        // The first occluder that blocks this sample ends the search, so only its
                        // nearest hit can lower OcclusionDepth for this sample.
                        break;
                    }
                }

                if (!isOccluded)
                {
                    visibleCount++;
                }
            }

            // With 100 samples of which 30 are blocked, the ratio is 0.7 and the target is not
            // occluded; with 60 blocked it is 0.4 and the target is occluded.
            result.VisibilityRatio = (double)visibleCount / totalPoints;
            result.IsOccluded = result.VisibilityRatio < 0.5; // 可见性低于50%认为被遮挡

            return result;
        }

        /// <summary>
        /// 射线投射求交 - 射线与Brep的求交
        /// </summary>
        public List<Vector3> RaycastIntersect(Ray ray, double maxDistance)
        {
            // This uses the same plane-section approach as RayIntersect, but keeps points without
            // the inside-face test and returns them unsorted and without their faces.
            var intersections = new List<Vector3>();

            // 射线与Brep所有面进行求交
            foreach (var face in brep.Faces)
            {
                if (face.Surface != null)
                {
                    // 使用包含射线的平面与曲面求交
                    Vector3 perpendicular = ray.Direction.Cross(new Vector3(1, 0, 0));
                    if (perpendicular.Length() < 1e-6)
                        perpendicular = ray.Direction.Cross(new Vector3(0, 1, 0));
                    perpendicular.Normalize();

                    Plane intersectionPlane = new Plane(perpendicular, -perpendicular.Dot(ray.Origin));
                    var surfaceIntersections = face.Surface.IntersectPlane(intersectionPlane, tolerance);

                    foreach (var curve in surfaceIntersections)
                    {
                        // 使用IntersectCurveWithRay方法计算与射线的交点
                        var rayIntersections = IntersectCurveWithRay(curve, ray);
                        foreach (var rayIntersection in rayIntersections)
                        {
                            double distance = ray.Origin.DistanceTo(rayIntersection);
                            // Hits within tolerance of the origin are dropped, such as a viewpoint
                            // lying on a surface. Hits past maxDistance lie behind the target
                            // point.
                            if (distance <= maxDistance && distance > tolerance)
                            {
                                intersections.Add(rayIntersection);
                            }
                        }
                    }
                }
            }

            return intersections;
        }

        // 辅助方法：采样Brep表面的点
        private List<Vector3> SampleBrepPoints(Brep brep, int count)
        {
            var points = new List<Vector3>();
            // The count is split evenly across faces by integer division. For example, 100 over 6
            // faces gives 16 each, for at most 96 points. With 150 faces the division gives 0, so
            // Math.Max raises it to 1 per face.
            int pointsPerFace = brep.Faces.Count == 0 ? 0 : Math.Max(1, count / brep.Faces.Count);

            foreach (var face in brep.Faces)
            {
                if (face.Surface != null)
                {
                    // 简单采样：从三角化结果中按比例取点
                    var trianglateResult = face.Surface.Trianglate(ModelLOD.Middle);
                    if (trianglateResult != null && trianglateResult.Position != null)
                    {
                        // The first vertices of the triangulation are taken in storage order,
                        // three doubles each, until the face's quota is met. They are not spread
                        // across the face.
                        int faceStart = points.Count;
                        for (int i = 0; i < trianglateResult.Position.Length && points.Count - faceStart < pointsPerFace; i += 3)
                        {
                            points.Add(new Vector3(
                                trianglateResult.Position[i],
                                trianglateResult.Position[i + 1],
                                trianglateResult.Position[i + 2]
                            ));
                        }
                    }
                }
            }

            return points;
        }

        // ===== 视锥体优化方法 =====
        
        /// <summary>
        /// 检查Brep的包围盒是否与视锥体相交
        /// 用于快速剔除视锥外的对象
        /// </summary>
        public bool IsInFrustum(Frustum frustum)
        {
            Box3 bbox = brep.GetBoundingBox();
            // A brep with no bounding box is reported as outside the frustum.
            if (bbox == null)
                return false;
            
            return frustum.IntersectsBox(bbox);
        }
    }

    // ===== 扩展方法 =====
    public static class BrepOcclusionExtensions
    {
        // 为Brep添加遮挡测试方法
        public static BrepOcclusion CreateOcclusionTester(this Brep brep, double tolerance = 0.001)
        {
            // This is the same as calling the constructor, so a null brep throws
            // ArgumentNullException.
            return new BrepOcclusion(brep, tolerance);
        }

        // 快捷方法：直接进行遮挡测试
        public static OcclusionResult TestOcclusion(this Brep brep, Vector3 viewPoint,
                                                    Brep targetBrep,
                                                    List<Brep> occluders,
                                                    double precision = 0.001)
        {
            // The receiver brep only seeds the tester; visibility is decided by targetBrep and
            // occluders alone.
            var tester = new BrepOcclusion(brep, precision);
            return tester.TestOcclusion(viewPoint, targetBrep, occluders, precision);
        }
    }
}
