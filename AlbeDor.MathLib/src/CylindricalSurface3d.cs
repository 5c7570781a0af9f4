/*
 * Models a cylindrical or tapered side surface between a bottom arc centred at Origin and a top
 * arc Height further along the axis Normal, with separate top and bottom radii. One constructor
 * builds both arcs from scalar parameters; the other copies centres, radii, normals and x axes
 * from two existing arcs. Each constructor stores one profile loop of arc, line, arc, line.
 * Trianglate reads the arcs back at OuterLoop[0] and OuterLoop[2], samples both and stitches them
 * into a quad strip with radial normals, with Reversal flipping the winding. IntersectPlane sorts
 * a cutting plane by |normal · axis| into parallel, perpendicular and oblique cases, each handled
 * by its own helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 圆柱面
    /// </summary>
    public class CylindricalSurface3d : Surface3d
    {
        public double RadiusTop { get; private set; }
        public double RadiusBottom { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        public double Height { get; private set; }
        public Vector3 Origin { get; private set; }
        public Vector3 Normal { get; private set; } // 圆柱轴线方向
        public int RadialSegments { get; private set; }
        /// <summary>
        /// Reversal selects the triangle winding in Trianglate; the arc-pair constructor derives it
        /// from the bottom arc's clockwise flag.
        /// </summary>
        public bool Reversal { get; private set; }

        /// <summary>
        /// The bottom arc gets the angles in swapped order plus a true flag. The two lines join
        /// topArc.End to bottomArc.Start and bottomArc.End to topArc.Start, so the loop chains top
        /// arc, side, bottom arc, side.
        /// </summary>
        public CylindricalSurface3d(double radiusTop, double radiusBottom, double height,
            double startAngle, double endAngle, Vector3 origin, Vector3 normal, int radialSegments = 32, bool reversal = false)
        {
            RadiusTop = radiusTop;
            RadiusBottom = radiusBottom;
            Height = height;
            StartAngle = startAngle;
            EndAngle = endAngle;
            Origin = origin;
            Normal = normal;
            RadialSegments = radialSegments;
            Reversal = reversal;
            var topCenter = origin.Clone().AddScaledVector(normal.Normalize(), height);
            // Scaling by 0 leaves the bottom centre at origin.
            var bottomCenter = origin.Clone().AddScaledVector(normal.Normalize(), 0);
            Arc3d topArc = new Arc3d(topCenter, radiusTop, startAngle, endAngle);
            // computeStartAndEndPoint has to run on both arcs before the loop below reads their
            // Start and End as line endpoints.
            topArc.computeStartAndEndPoint();
            Arc3d bottomArc = new Arc3d(bottomCenter, radiusBottom, endAngle, startAngle, true);
            bottomArc.computeStartAndEndPoint();

            //轮廓
            Profiles = new List<Profile3>()
            {
                new Profile3()
                {
                    OuterLoop = new List<Curve3d>()
                    {
                        topArc,
                        new Line3d(topArc.End,bottomArc.Start),
                        bottomArc,
                        new Line3d(bottomArc.End,topArc.Start)
                    }
                }
            };
        }
        /// <summary>
        /// Height is the distance between the centres, and Normal is the unit vector from the
        /// bottom centre to the top centre. For a clockwise bottom arc, its start and end angles
        /// are stored swapped. Reversal is isBackFace XOR the bottom arc's clockwise flag: a
        /// clockwise arc gives true without isBackFace and false with it.
        /// </summary>
        public CylindricalSurface3d(Arc3d bottomArc, Arc3d topArc, bool isBackFace = false)
        {
            RadiusTop = topArc.Radius;
            RadiusBottom = bottomArc.Radius;
            Height = bottomArc.Center.DistanceTo(topArc.Center);
            StartAngle = bottomArc.IsClockwise ? bottomArc.EndAngle : bottomArc.StartAngle;
            EndAngle = bottomArc.IsClockwise ? bottomArc.StartAngle : bottomArc.EndAngle;
            Origin = bottomArc.Center.Clone();
            Normal = topArc.Center.Clone().Sub(bottomArc.Center).Normalize();
            RadialSegments = 32;
            Reversal = isBackFace ? !bottomArc.IsClockwise : bottomArc.IsClockwise;

            var newTopArc = new Arc3d(topArc.Center.Clone(), RadiusTop, StartAngle, EndAngle);
            // The new arcs take the source arcs' Normal and XAxis, so they lie in the same planes
            // and measure angles from the same reference direction as the inputs.
            newTopArc.Normal = topArc.Normal.Clone();
            newTopArc.XAxis = topArc.XAxis.Clone();

            var newBottomArc = new Arc3d(bottomArc.Center.Clone(), RadiusBottom, EndAngle, StartAngle, true);
            newBottomArc.Normal = bottomArc.Normal.Clone();
            newBottomArc.XAxis = bottomArc.XAxis.Clone();

            //轮廓
            Profiles = new List<Profile3>()
            {
                new Profile3()
                {
                    // Here the bottom arc is OuterLoop[0] and the top arc is OuterLoop[2], the
                    // reverse of the other constructor, so Trianglate's topArc variable holds the
                    // bottom arc for surfaces built this way. The side lines take their ends from
                    // each arc's own GetPoints(1) list rather than from Start and End.
                    OuterLoop = new List<Curve3d>()
                    {
                        newBottomArc,
                        new Line3d(newBottomArc.GetPoints(1).LastOrDefault(),newTopArc.GetPoints(1).FirstOrDefault()),
                        newTopArc,
                        new Line3d(newTopArc.GetPoints(1).LastOrDefault(),newBottomArc.GetPoints(1).FirstOrDefault())
                    }
                }
            };
        }

        /// <summary>
        /// Both arcs are sampled at the same LOD and are expected to give the same number of
        /// points. Bottom points are read in reverse index order, matching the swapped angles the
        /// bottom arc was built with. Example with 4 points per arc (3 segments): quad 0 uses top
        /// points 0 and 1 with bottom points 3 and 2. Every quad adds 4 unshared vertices and 2
        /// triangles.
        /// </summary>
        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            ListEx<Vector3> vertices = new ListEx<Vector3>();
            ListEx<int> faces = new ListEx<int>();
            var topArc = Profiles[0].OuterLoop[0] as Arc3d;
            var bottomArc = Profiles[0].OuterLoop[2] as Arc3d;
            var topPoints = SolidExt.GetPoints(topArc, lod);
            var bottomPoints = SolidExt.GetPoints(bottomArc, lod);
            var segments = topPoints.Count - 1;
            ListEx<Vector3> normals = new ListEx<Vector3>();

            // 生成侧面顶点和三角形面
            for (int i = 0; i < segments; i++)
            {
                // 侧面顶点
                var topPoint = topPoints[i].Clone();
                var topPointNext = topPoints[i + 1].Clone();
                var bottomPoint = bottomPoints[segments - i - 1].Clone();
                var bottomPointNext = bottomPoints[segments - i].Clone();
                vertices.Push(topPoint, topPointNext, bottomPointNext, bottomPoint);
                // Normals point radially from the centre of OuterLoop[0]. bottomPointNext pairs
                // with topPoint and bottomPoint pairs with topPointNext, so they reuse normal and
                // normalNext in that order.
                var normal = new Vector3().SubVectors(topPoint, topArc.Center).Normalize();
                var normalNext = new Vector3().SubVectors(topPointNext, topArc.Center).Normalize();
                normals.Push(normal, normalNext, normal, normalNext);

                // 侧面两个三角形
                var startIndex = vertices.Count;
                // startIndex is taken after the push, so startIndex − 4 through − 1 are topPoint,
                // topPointNext, bottomPointNext and bottomPoint. The default winding gives (top,
                // bottomNext, bottom) and (top, bottom, topNext). Reversal swaps the last two
                // indices of each triangle, flipping which side faces forward.
                if (Reversal)
                {
                    faces.Push(startIndex - 4, startIndex - 1, startIndex - 2);
                    faces.Push(startIndex - 4, startIndex - 3, startIndex - 1);
                }
                else
                {
                    faces.Push(startIndex - 4, startIndex - 2, startIndex - 1);
                    faces.Push(startIndex - 4, startIndex - 1, startIndex - 3);
                }
            }

            var verticesArray = GeoUtil.GenerateVertexArr(vertices);
            var normalsArray = GeoUtil.GenerateVertexArr(normals);
            return new TrianglateResult(verticesArray, faces.ToArray(), normalsArray, null);
        }
        public override void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            var matrix = new Matrix4().MakeRotationAxis(axis, angle);
            foreach (var profile in Profiles)
            {
                profile.RotateRoundAxis(origin, axis, angle);
            }
        }
        public override List<Curve3d> IntersectPlane(Plane plane, double tolerance = 1E-08)
        {
            List<Curve3d> result = new List<Curve3d>();

            // 获取圆柱的参数
            Vector3 axisDirection = Normal.Normalize();
            // cosTheta is |plane normal · unit axis|. Near 0 the plane contains the axis
            // direction; near 1 it is perpendicular to the axis. Example: axis (0,0,1) with normal
            // (1,0,0) gives 0 and takes the line branch, while normal (0,0,1) gives 1 and takes
            // the circle branch.
            double cosTheta = Math.Abs(plane.Normal.Dot(axisDirection));
            Vector3 bottomCenter = Origin;
            Vector3 topCenter = Origin.Clone().AddScaledVector(axisDirection, Height);

            // 判断平面与圆柱轴线的夹角
            if (cosTheta < tolerance)
            {
                // 平面平行于轴线（或接近平行）
                // 相交结果是直线
                var parallelResult = IntersectWithParallelPlane(plane, bottomCenter, axisDirection, tolerance);
                result.AddRange(parallelResult);
            }
            else if (cosTheta > 1 - tolerance)
            {
                // 平面垂直于轴线（法线与轴线共线）
                // 相交结果是圆
                var circle = IntersectWithPerpendicularPlane(plane, bottomCenter, axisDirection, tolerance);
                if (circle != null)
                {
                    result.Add(circle);
                }
            }
            else
            {
                // 平面与轴线相交成一定角度
                // 相交结果是椭圆
                var ellipse = IntersectWithObliquePlane(plane, bottomCenter, axisDirection, cosTheta, tolerance);
                result.AddRange(ellipse);
            }

            return result;
        }

        /// <summary>
        /// 处理平行于轴线的平面相交
        /// </summary>
        private List<Curve3d> IntersectWithParallelPlane(Plane plane, Vector3 bottomCenter, Vector3 axisDirection, double tolerance)
        {
            // Only RadiusBottom and the bottom centre are used. The distance from the bottom
            // centre to the plane decides the case: beyond radius + tolerance gives an empty list,
            // within tolerance of the radius gives one tangent line, and anything else gives two
            // lines.
            List<Curve3d> result = new List<Curve3d>();

            // 计算平面到轴线的投影距离
            double distanceToBottom = plane.DistanceToPoint(bottomCenter);

            if (Math.Abs(distanceToBottom) > RadiusBottom + tolerance)
            {
                // 平面与圆柱不相交
                return result;
            }

            if (Math.Abs(Math.Abs(distanceToBottom) - RadiusBottom) < tolerance)
            {
                // 平面与圆柱相切
                // 需要找到切线方向
                Vector3 tangentPoint = plane.ProjectPoint(bottomCenter);
                // The tangent line starts at the bottom centre's projection onto the plane and
                // runs Height along the axis.
                Vector3 tangentDirection = axisDirection;

                // 创建切线
                var tangentLine = new Line3d(tangentPoint, tangentPoint.Clone().AddScaledVector(tangentDirection, Height));
                result.Add(tangentLine);
                return result;
            }

            // 平面与圆柱相交，得到两条平行于轴线的直线
            double distance = Math.Sqrt(RadiusBottom * RadiusBottom - distanceToBottom * distanceToBottom);

            // 计算平面在底部圆面上与圆柱的交点
            Vector3 planeNormalProjected = plane.Normal.Clone().Cross(axisDirection).Normalize();
            if (planeNormalProjected.Length() < tolerance)
            {
                return result;
            }

            // 两个交点
            Vector3 point1 = plane.ProjectPoint(bottomCenter).AddScaledVector(planeNormalProjected, distance);
            Vector3 point2 = plane.ProjectPoint(bottomCenter).AddScaledVector(planeNormalProjected, -distance);

            // 创建两条平行于轴线的直线
            var line1 = new Line3d(point1, point1.Clone().AddScaledVector(axisDirection, Height));
            var line2 = new Line3d(point2, point2.Clone().AddScaledVector(axisDirection, Height));

            result.Add(line1);
            result.Add(line2);

            return result;

        }

        /// <summary>
        /// 处理垂直于轴线的平面相交
        /// </summary>
        private Curve3d IntersectWithPerpendicularPlane(Plane plane, Vector3 bottomCenter, Vector3 axisDirection, double tolerance)
        {
            // 平面垂直于轴线，相交结果是圆
            // 圆心是轴线与平面的交点
            Line3d axisLine = new Line3d(bottomCenter, bottomCenter.Clone().Add(axisDirection));
            // The circle centre is where the axis line meets the plane. It must lie between
            // −tolerance and Height + tolerance along the axis from the bottom centre, or null is
            // returned. The radius used is RadiusBottom whatever the cut height.
            Vector3 intersection = plane.IntersectLine(axisLine);

            if (intersection == null)
                return null;

            // 验证交点是否在圆柱高度范围内
            double pointHeight = intersection.Clone().Sub(bottomCenter).Dot(axisDirection);
            if (pointHeight < -tolerance || pointHeight > Height + tolerance)
                return null;

            // 创建圆（使用底部半径）
            return new Circle3d(intersection, RadiusBottom);
        }

        /// <summary>
        /// 处理与轴线成一定角度的平面相交
        /// 相交结果是椭圆
        /// </summary>
        private List<Curve3d> IntersectWithObliquePlane(Plane plane, Vector3 bottomCenter, Vector3 axisDirection,
            double cosTheta, double tolerance)
        {
            // cosTheta arrives strictly between tolerance and 1 − tolerance, because
            // IntersectPlane sends the other cases elsewhere, so sinTheta is positive and the
            // division by it is finite.
            List<Curve3d> curves = new List<Curve3d>();
            double sinTheta = Math.Sqrt(1 - cosTheta * cosTheta);
            double majorRadius = RadiusBottom / sinTheta;
            double minorRadius = RadiusBottom;
            Line3d axisLine = new Line3d(bottomCenter, bottomCenter.Clone().Add(axisDirection));
            Vector3 center = plane.IntersectLine(axisLine);

            if (center == null)
                return curves;

            // 计算椭圆的主轴方向
            Vector3 minorAxisDirection = plane.Normal.Clone().Cross(axisDirection).Normalize();
            // minor = n × axis is perpendicular to both vectors, so it lies in the plane across
            // the axis; major = n × minor also lies in the plane and is perpendicular to minor.
            Vector3 majorAxisDirection = plane.Normal.Clone().Cross(minorAxisDirection).Normalize();

            // 离散化椭圆，采样点数
            int segments = 100;
            var ellipsePoints = SampleEllipse(
                center, majorAxisDirection, minorAxisDirection,
                majorRadius, minorRadius, segments);

            // 验证每一点是否在圆柱高度范围内
            var validPoints = new List<Vector3>();
            foreach (var point in ellipsePoints)
            {
                // A sample is kept only if its height above the bottom centre along the axis lies
                // in [−tolerance, Height + tolerance]. Fewer than 2 kept points give an empty
                // list, 10 or more pass the analytic parameters to CreateEllipse3d, and 2 to 9 are
                // joined as consecutive segments.
                double height = point.Clone().Sub(bottomCenter).Dot(axisDirection);
                if (height >= -tolerance && height <= Height + tolerance)
                {
                    validPoints.Add(point);
                }
            }

            if (validPoints.Count < 2)
                return curves;

            // 根据采样点创建曲线
            if (validPoints.Count >= 10)
            {
                var ellipse = CreateEllipse3d(center, majorAxisDirection, minorAxisDirection, majorRadius, minorRadius);
                curves.Add(ellipse);
            }
            else
            {
                // 点较少时，创建线性段
                for (int i = 0; i < validPoints.Count - 1; i++)
                {
                    curves.Add(new Line3d(validPoints[i], validPoints[i + 1]));
                }
            }

            return curves;
        }

        /// <summary>
        /// 采样椭圆点
        /// </summary>
        private List<Vector3> SampleEllipse(Vector3 center, Vector3 majorAxis, Vector3 minorAxis,
            double majorRadius, double minorRadius, int segments)
        {
            // Returns segments + 1 points because i includes segments, and the last point, at 2π,
            // repeats the first. Example with segments = 4: angles 0, π/2, π, 3π/2 and 2π.
            List<Vector3> points = new List<Vector3>();
            double angleStep = 2 * Math.PI / segments;

            for (int i = 0; i <= segments; i++)
            {
                double angle = i * angleStep;
                Vector3 point = center.Clone()
                    .AddScaledVector(majorAxis, majorRadius * Math.Cos(angle))
                    .AddScaledVector(minorAxis, minorRadius * Math.Sin(angle));
                points.Add(point);
            }

            return points;
        }

        /// <summary>
        /// 创建椭圆3D曲线
        /// </summary>
        private Curve3d CreateEllipse3d(Vector3 center, Vector3 majorAxis, Vector3 minorAxis,
            double majorRadius, double minorRadius)
        {
            // 椭圆的起点和终点
            var startPoint = center.Clone().AddScaledVector(majorAxis, majorRadius);
            var endPoint = center.Clone().AddScaledVector(majorAxis, -majorRadius);
            var axisPoint = center.Clone().AddScaledVector(minorAxis, minorRadius);

            // When the two radii agree within 1e-8, the section is returned as a circle about
            // center with that radius.
            if (Math.Abs(majorRadius - minorRadius) < 1E-08)
            {
                return new Circle3d(center, majorRadius);
            }

            return null;
        }
    }
}
