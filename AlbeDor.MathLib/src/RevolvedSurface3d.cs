/*
 * Models a surface made by rotating a source curve around the axis through Origin between two
 * angles. The constructor samples the curve's end points, drops each onto the axis, and builds one
 * closed boundary profile from two arcs and two rotated copies of the curve. IntersectPlane
 * samples the source curve, cuts each sample's circle of revolution with the plane, sorts the hits
 * by angle around the axis and joins them into an open polyline. Trianglate sweeps the curve
 * samples in Revolve3d.TempSegments equal angular steps and emits two unshared triangles per quad,
 * adding normals for arc and line source curves. GetProjectionPoint is shared by the constructor
 * and IntersectPlane to find each point's foot on the axis.
 */
using AlbeDor.MathLib;

namespace AlbeDor.MathLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Curve, Origin, Axis and both angles are fixed after construction; the inherited Profiles
    /// list is the one the constructor builds from them.
    /// </summary>
    public class RevolvedSurface3d : Surface3d
    {

        /// <summary>
        /// 旋转源曲线
        /// </summary>
        public Curve3d Curve
        {
            get;
            private set;
        }

        /// <summary>
        /// 旋转零点
        /// </summary>
        public Vector3 Origin
        {
            get;
            private set;
        }
        /// <summary>
        /// 旋转轴
        /// </summary>
        public Vector3 Axis
        {
            get;
            private set;
        }

        /// <summary>
        /// 起始旋转角度
        /// </summary>
        public double StartAngle
        {
            get;
            private set;
        }

        /// <summary>
        /// 结束选择角度
        /// </summary>
        public double EndAngle
        {
            get;
            private set;
        }


        /// <summary>
        /// curve.GetPoints() must return at least one point, since First and Last are taken from
        /// it; Axis is expected to be a unit vector because GetProjectionPoint scales it by a
        /// length.
        /// </summary>
        public RevolvedSurface3d(Curve3d curve, Vector3 origin, Vector3 axis, Double startAngle, double endAngle)
        {

            Curve = curve;
            Origin = origin;
            Axis = axis;
            StartAngle = startAngle;
            EndAngle = endAngle;

            //分别计算点到轴向的距离r和点到轴向投影点

            var points = curve.GetPoints();
            // Only the two end samples matter here: they fix the centers and radii of the two
            // boundary arcs.
            var firstPoint = points.First();
            var lastPoint = points.Last();
            var firstPointProjPoint = GetProjectionPoint(firstPoint);
            var lastPointProjPoint = GetProjectionPoint(lastPoint);

            //点相对于轴向的旋转角度  

            var tempStartAngle = startAngle;
            var tempEndAngle = endAngle;

            // Uses only X and Y through ToVector2, so the side test ignores Z and assumes the axis
            // is not vertical in that projection.
            var halfLeft = Line2d.PointLocation(firstPoint.ToVector2(), Origin.ToVector2(), (Origin + Axis).ToVector2());
            // PointLocation gives the side of the first point against the axis line in XY; a
            // negative result adds π to both angles, so a sweep from 0 to π/2 becomes π to 3π/2.
            if (halfLeft < 0)
            {
                tempStartAngle += Math.PI;
                tempEndAngle += Math.PI;
            }

            // The arcs at the two ends of the curve are built with opposite orientation, so the
            // four curves form a closed loop: top, end side, bottom, reversed start side.
            var topCurve = new Arc3d(firstPointProjPoint, firstPoint.DistanceTo(firstPointProjPoint), tempStartAngle, tempEndAngle, false) { Normal = axis };
            var bottomCurve = new Arc3d(lastPointProjPoint, lastPoint.DistanceTo(lastPointProjPoint), tempEndAngle, tempStartAngle, true) { Normal = axis };

            //辅助曲线 方便计算
            var copyLineCurve1 = curve.Clone().RotateRoundAxis(origin, axis, startAngle).Reverse();
            var copyLineCurve2 = curve.Clone().RotateRoundAxis(origin, axis, endAngle);

            this.Profiles = new List<Profile3>() { 
                new Profile3 { OuterLoop = new List<Curve3d>{ topCurve, copyLineCurve2, bottomCurve, copyLineCurve1} } 
            };
        }

        private Vector3 GetProjectionPoint(Vector3 vec)
        {
            // Projects onto the axis line using the angle to Axis; this assumes Axis has unit
            // length and vec is not equal to Origin.
            var r = (vec - Origin).Normalize().AngleTo(Axis);
            // For Origin (0,0,0), Axis (0,0,1) and vec (3,0,4): the distance is 5, cos r is 4/5,
            // so p is 4 and the foot is (0,0,4).
            var p = vec.DistanceTo(Origin) * Math.Cos(r);
            return Origin + Axis * p;
        }

        public override List<Curve3d> IntersectPlane(Plane plane, double tolerance = 1e-8)
        {
            var resultCurves = new List<Curve3d>();

            // Each of 50 sample points sweeps a circle around the axis, and that circle is cut
            // with the plane.
            var points = Curve.GetPoints(50);
            var intersectionPoints = new List<Vector3>();

            foreach (var point in points)
            {
                var projectPoint = GetProjectionPoint(point);
                var radius = point.DistanceTo(projectPoint);
                // A sample on the axis sweeps no circle, so it counts only if it lies on the plane
                // itself.
                if (radius < tolerance)
                {
                    // 点在轴线上，检查是否与平面相交
                    if (Math.Abs(plane.DistanceToPoint(point)) < tolerance)
                    {
                        intersectionPoints.Add(point.Clone());
                    }
                }
                else
                {
                    // 计算圆在平面上的交点
                    var circleIntersections = IntersectCircleWithPlane(projectPoint, radius, Axis, plane, tolerance);
                    intersectionPoints.AddRange(circleIntersections);
                }
            }

            // Fewer than two hits return an empty list, since one point cannot form a segment.
            if (intersectionPoints.Count >= 2)
            {
                //排序点
                var sortedPoints = SortPointsByAngle(intersectionPoints, Origin, Axis);

                //先采用折线链表示
                for (int i = 0; i < sortedPoints.Count - 1; i++)
                {
                    resultCurves.Add(new Line3d(sortedPoints[i], sortedPoints[i + 1]));
                }
            }

            return resultCurves;
        }

        private List<Vector3> IntersectCircleWithPlane(Vector3 center, double radius, Vector3 normal, Plane plane, double tolerance)
        {
            var results = new List<Vector3>();

            // Signed distance from the circle's center to the plane; the sign is used below to
            // step toward the plane.
            var distanceToCenter = plane.DistanceToPoint(center);
            // For radius 2 and a center 3 from the plane, the circle never reaches it, so no
            // points are returned.
            if (Math.Abs(distanceToCenter) > radius + tolerance)
            {
                return results; // 圆与平面不相交
            }

            // When the plane touches the circle, it is treated as one tangent point.
            if (Math.Abs(Math.Abs(distanceToCenter) - radius) < tolerance)
            {
                // 圆与平面相切
                var tangentPoint = plane.ProjectPoint(center);
                results.Add(tangentPoint);
                return results;
            }

            // 计算交线
            var intersectionLineDirection = normal.Clone().Cross(plane.Normal).Normalize();
            // Parallel planes give a near-zero cross product, so the circle is either in the
            // cutting plane or apart from it.
            if (intersectionLineDirection.Length() < tolerance)
            {
                // 平面与圆平行
                if (Math.Abs(distanceToCenter) < tolerance)
                {
                    // 圆在平面上，采样圆上的点
                    return SampleCircle(center, radius, normal, 20);
                }
                return results; // 平行但不重合，无交点
            }

            // 计算圆上与交线平行的两个点
            var offsetDirection = normal.Clone().Cross(intersectionLineDirection).Normalize();
            // Signed step from the center to the cut line; if offsetDirection equals the plane
            // normal and the distance is -1, the step is 1.
            var offsetToLine = -distanceToCenter / offsetDirection.Dot(plane.Normal);
            // Half the chord length by Pythagoras: radius 2 and step 1 give sqrt(3), so the two
            // hits sit sqrt(3) either side of lineCenter.
            var distanceToIntersectionStartLine = Math.Sqrt(radius * radius - offsetToLine * offsetToLine);
            var lineCenter = center.Clone().AddScaledVector(offsetDirection, offsetToLine);

            var point1 = lineCenter.Clone().AddScaledVector(intersectionLineDirection, distanceToIntersectionStartLine);
            var point2 = lineCenter.Clone().AddScaledVector(intersectionLineDirection, -distanceToIntersectionStartLine);

            if (point1.DistanceTo(center) - radius < tolerance)
            {
                results.Add(point1);
            }
            if (point2.DistanceTo(center) - radius < tolerance)
            {
                results.Add(point2);
            }

            return results;
        }

        private List<Vector3> SampleCircle(Vector3 center, double radius, Vector3 normal, int segments)
        {
            var points = new List<Vector3>();
            // 创建垂直于法线的坐标系
            Vector3 u, v;
            // u is built by zeroing the smallest component of the normal; for normal (0,0,1) the
            // second branch applies and gives u = (-1,0,0).
            if (Math.Abs(normal.X) < Math.Abs(normal.Y) && Math.Abs(normal.X) < Math.Abs(normal.Z))
            {
                u = new Vector3(0, -normal.Z, normal.Y).Normalize();
            }
            else if (Math.Abs(normal.Y) < Math.Abs(normal.Z))
            {
                u = new Vector3(-normal.Z, 0, normal.X).Normalize();
            }
            else
            {
                u = new Vector3(-normal.Y, normal.X, 0).Normalize();
            }

            // v completes the in-plane frame; it has unit length when normal and u are unit and
            // perpendicular.
            v = normal.Clone().Cross(u);

            var angleStep = 2 * Math.PI / segments;

            // The loop uses <= so the first point is repeated at the end, which closes the circle:
            // segments+1 points.
            for (int i = 0; i <= segments; i++)
            {
                var angle = i * angleStep;
                var point = center.Clone().AddScaledVector(u, radius * Math.Cos(angle)).AddScaledVector(v, radius * Math.Sin(angle));
                points.Add(point);
            }

            return points;
        }

        private List<Vector3> SortPointsByAngle(List<Vector3> points, Vector3 axisOrigin, Vector3 axisDirection)
        {
            var pointsWithAngles = new List<(Vector3 point, double angle)>();

            // 创建一个参考向量（垂直于旋转轴）
            Vector3 referenceVector;
            // The helper vector is flattened onto the plane perpendicular to the axis below, so
            // every angle is measured from a direction at right angles to the axis.
            if (Math.Abs(axisDirection.X) < Math.Abs(axisDirection.Y))
            {
                referenceVector = new Vector3(1, 0, 0);
            }
            else
            {
                referenceVector = new Vector3(0, 1, 0);
            }

            // 确保参考向量垂直于旋转轴
            referenceVector = referenceVector.ProjectOnPlane(axisDirection).Normalize();

            foreach (var point in points)
            {
                // 计算点到旋转中心的向量
                var relativePoint = point.Clone().Sub(axisOrigin);

                // 将点投影到垂直于旋转轴的平面上
                var projectedPoint = relativePoint.ProjectOnPlane(axisDirection).Normalize();

                // 计算与参考向量之间的角度
                var angle = referenceVector.AngleTo(projectedPoint);

                // 确定角度的方向（顺时针或逆时针）
                if (referenceVector.Clone().Cross(projectedPoint).Dot(axisDirection) < 0)
                {
                    // Maps the angle to [0, 2π) going counter-clockwise around axisDirection.
                    angle = 2 * Math.PI - angle;
                }

                pointsWithAngles.Add((point, angle));
            }

            // 按照角度排序
            return pointsWithAngles.OrderBy(p => p.angle).Select(p => p.point).ToList();
        }


        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            // The sweep is split into TempSegments equal steps; a sweep of π with 4 segments gives
            // steps of π/4.
            double angle = EndAngle - StartAngle;
            // The return value is discarded, so angle stays EndAngle-StartAngle.
            MathEx.NormalizeAngle(angle);
            var angle_conut = angle / Revolve3d.TempSegments;
            ListEx<Vector3> newVertexes = new ListEx<Vector3>();
            ListEx<Vector3> newNormals = new ListEx<Vector3>();
            ListEx<Int32> indices = new ListEx<Int32>();

            var points = Curve.GetPoints(lod);
            // A center is known only for an arc, whose rotated center gives radial normals; a line
            // gets normals from its rotated direction instead.
            var curveCenter = null as Vector3;
            var isLine = false;

            if (Curve is Arc3d arc)
            {
                curveCenter = arc.Center;
            }
            else if (Curve is Line3d)
            {
                isLine = true;
            }

            for (int i = 0; i < points.Count; i++)
            {
                // The wrap to the start also joins the last sample back to the first, as needed
                // for closed curves.
                var j = (i + 1) % points.Count;
                // Each k covers the band between k and k+1 steps; the rotation is measured from
                // the curve's own position, not from StartAngle.
                for (int k = 0; k <= Revolve3d.TempSegments - 1; k++)
                {
                    //创建四边形小平面
                    var l = k + 1;
                    // p1 and p2 are the edge i to j at step k; p3 and p4 are the same edge one
                    // step further round.
                    var p1 = points[i].Clone().RotateRoundAxis(Origin, Axis, k * angle_conut);
                    var p2 = points[j].Clone().RotateRoundAxis(Origin, Axis, k * angle_conut);
                    var p3 = points[i].Clone().RotateRoundAxis(Origin, Axis, l * angle_conut);
                    var p4 = points[j].Clone().RotateRoundAxis(Origin, Axis, l * angle_conut);

                    //计算三角面
                    var index = newVertexes.Count;
                    // Each triangle gets its own three vertices with no sharing, so every quad
                    // adds 6 vertices.
                    indices.Push(index, index + 1, index + 2);
                    newVertexes.Push(p1, p3, p2);

                    index = newVertexes.Count;
                    indices.Push(index, index + 1, index + 2);
                    newVertexes.Push(p3, p4, p2);

                    //计算法线
                    if (curveCenter != null)
                    {
                        var c1 = curveCenter.Clone().RotateRoundAxis(Origin, Axis, k * angle_conut);
                        var c2 = curveCenter.Clone().RotateRoundAxis(Origin, Axis, l * angle_conut);
                        //法线是center到点的向量
                        var n1 = new Vector3().SubVectors(p1, c1).Normalize();
                        var n2 = new Vector3().SubVectors(p2, c1).Normalize();
                        var n3 = new Vector3().SubVectors(p3, c2).Normalize();
                        var n4 = new Vector3().SubVectors(p4, c2).Normalize();
                        // The normal order must match the vertex order p1,p3,p2 / p3,p4,p2 just
                        // above.
                        newNormals.Push(n1, n3, n2);
                        newNormals.Push(n3, n4, n2);
                    }
                    else if (isLine)
                    {
                        var line = Curve as Line3d;
                        // The direction is rotated about the world origin because only its
                        // orientation matters; n1 equals n2 and n3 equals n4 since both ends of
                        // the edge share one direction.
                        var lineDir = line.End - line.Start;
                        var newLineDir1 = lineDir.Clone().RotateRoundAxis(new Vector3(), Axis, k * angle_conut);
                        var newLineDir2 = lineDir.Clone().RotateRoundAxis(new Vector3(), Axis, l * angle_conut);
                        var n1 = newLineDir1.Clone().Cross(Axis).Normalize();
                        var n2 = newLineDir1.Clone().Cross(Axis).Normalize();
                        var n3 = newLineDir2.Clone().Cross(Axis).Normalize();
                        var n4 = newLineDir2.Clone().Cross(Axis).Normalize();
                        newNormals.Push(n1, n3, n2);
                        newNormals.Push(n3, n4, n2);
                    }
                }

            }
            // Vertices and normals are flattened into coordinate arrays in the same order, so the
            // two arrays stay index-aligned with the triangle indices.
            var positions = GeoUtil.GenerateVertexArr(newVertexes);
            var normals = GeoUtil.GenerateVertexArr(newNormals);
            return new TrianglateResult(positions, indices.ToArray(), normals, null);
        }
    }
}
