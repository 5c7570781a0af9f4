/*
 * Models a cone or partial cone whose apex sits on the z axis at Height above the origin, with a
 * base that is an arc of Radius in the z = 0 plane from StartAngle to EndAngle. The constructor
 * stores one profile whose outer loop runs from the apex to the arc start, along the base arc,
 * then from the arc end back to the apex. The other methods read the apex and the base arc back
 * from that loop by position, so its order matters. Trianglate fans triangles from the apex to
 * points sampled on the arc. IntersectPlane classifies a cutting plane by its angle to the axis
 * and hands it to one of four conic helpers, which intersect generator or axis lines with the
 * plane or sample points with GetConeSurfacePoint or SampleConeSurface.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 圆锥/圆台曲面
    /// </summary>
    public class ConicalSurface3d : Surface3d
    {
        public double Radius { get; private set; }
        public double Height { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        /// <summary>
        /// IsClosed only affects Trianglate: when true it adds a last triangle joining the final
        /// sampled arc point back to the first; the profile built by the constructor is the same
        /// either way.
        /// </summary>
        public bool IsClosed { get; private set; }


        public ConicalSurface3d(double radius, double height, double startAngle, double endAngle, bool isClose = true)
        {
            Radius = radius;
            Height = height;
            StartAngle = startAngle;
            EndAngle = endAngle;
            IsClosed = isClose;
            //底面圆弧
            Arc3d bottomArc = new Arc3d(new Vector3(), radius, startAngle, endAngle, false);
            //顶点
            Vector3 apex = new Vector3(0, 0, Height);

            // Trianglate and IntersectPlane take the apex as OuterLoop[0].Start and the base arc
            // as OuterLoop[1], so changing the order or number of curves here changes what they
            // read.
            Profiles = new List<Profile3>()
            {
                new Profile3()
                {
                    // 外边界：底面圆弧 + 两条直线（起点/终点连接到底面圆弧）
                    OuterLoop = new List<Curve3d>()
                    {
                        new Line3d(apex,  bottomArc.Start), // 起点直线
                        bottomArc,         // 底面圆弧
                        new Line3d(bottomArc.End, apex),// 终点直线
                    }
                }
            };
        }
        /// <summary>
        /// Each triangle gets its own three vertices with no sharing, and no normals or UVs are
        /// produced. Example: if the base arc yields 5 sample points, an open cone gives 4
        /// triangles (12 vertices) and a closed one gives 5, the fifth joining point 4 back to
        /// point 0.
        /// </summary>
        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            var apex = Profiles[0].OuterLoop[0].Start;
            ListEx<Vector3> vertices = new ListEx<Vector3>();
            ListEx<int> faces = new ListEx<int>();
            var bottomArcPoints = SolidExt.GetPoints(Profiles[0].OuterLoop[1], lod);
            for (int i = 0; i < bottomArcPoints.Count; i++)
            {
                // start is read before this iteration's push, so start, start + 1 and start + 2
                // are the indices of the apex and the two arc points appended at the end of the
                // loop body, even though the face is pushed first.
                int start = vertices.Count;
                int nextIndex = i + 1;
                // The last sample has no following point: an open cone stops here, and a closed
                // one wraps to index 0.
                if (nextIndex == bottomArcPoints.Count)
                {
                    //闭合
                    if (!IsClosed)
                    {
                        break;
                    }
                    nextIndex = 0;
                }
                //添加侧面面片(扇形)
                faces.Push(start, start + 1, start + 2);
                //添加顶点
                vertices.Push(apex,  bottomArcPoints[i], bottomArcPoints[nextIndex]);
            }
            return new TrianglateResult(GeoUtil.GenerateVertexArr(vertices), faces.ToArray(), null, null);
        }
        public override List<Curve3d> IntersectPlane(Plane plane, double tolerance = 1E-08)
        {
            List<Curve3d> result = new List<Curve3d>();

            // 圆锥顶点（apex）和轴线方向
            Vector3 apex = Profiles[0].OuterLoop[0].Start;
            // The axis points from the apex down toward the base plane z = 0.
            Vector3 axisDirection = new Vector3(0, 0, -1);

            // 计算半锥角（使用 atan 计算夹角）
            double semiVerticalAngle = Math.Atan(Radius / Height);

            // 计算平面法向量与轴线的夹角（已经是单位向量）
            double cosTheta = Math.Abs(plane.Normal.Dot(axisDirection));
            // The half-angle is atan(Radius / Height), for example π/4 when Radius = Height = 1.
            // cosTheta is the absolute cosine between the plane normal and the axis, so theta lies
            // in [0, π/2] and π/2 − theta is the angle between the plane itself and the axis. If
            // plane.Normal is longer than unit length, cosTheta can exceed 1 and Acos returns NaN.
            // In that case the first two tests fail, and the circle test, which uses cosTheta
            // directly, succeeds.
            double theta = Math.Acos(cosTheta);

            // 判断相交类型
            // 1. 平行于母线 → 抛物线
            if (Math.Abs((Math.PI / 2 - theta) - semiVerticalAngle) < tolerance)
            {
                var parabola = IntersectParabola(plane, apex, axisDirection, semiVerticalAngle, tolerance);
                if (parabola != null)
                {
                    result.Add(parabola);
                }
            }
            // 2. 夹角小于半锥角 → 双曲线
            else if (Math.PI / 2 - theta < semiVerticalAngle - tolerance)
            {
                var hyperbola = IntersectHyperbola(plane, apex, axisDirection, semiVerticalAngle, tolerance);
                if (hyperbola != null)
                {
                    result.Add(hyperbola);
                }
            }
            // 3. 垂直于轴线 → 圆
            else if (Math.Abs(cosTheta) > 1 - tolerance)
            {
                var circle = IntersectCircle(plane, apex, axisDirection, tolerance);
                if (circle != null)
                {
                    result.Add(circle);
                }
            }
            // 4. 其他情况 → 椭圆
            else
            {
                var ellipse = IntersectEllipse(plane, apex, axisDirection, semiVerticalAngle, tolerance);
                if (ellipse != null)
                {
                    result.Add(ellipse);
                }
            }

            return result;
        }
        /// <summary>
        /// The circle centre is where the axis meets the plane. Its radius grows linearly with the
        /// distance from the apex, since tan(atan(Radius / Height)) is Radius / Height. Example:
        /// Radius = 2, Height = 4, apex (0,0,4) and plane z = 2 give centre (0,0,2), distance 2 and
        /// radius 1. A centre farther than Height + tolerance from the apex returns null.
        /// </summary>
        private Curve3d IntersectCircle(Plane plane, Vector3 apex, Vector3 axisDirection, double tolerance)
        {
            // 创建从顶点沿轴线方向的直线
            Line3d axisLine = new Line3d(apex, apex.Clone().Add(axisDirection));

            // 计算平面与轴线的交点（圆心）
            Vector3 center = plane.IntersectLine(axisLine);
            // When IntersectLine yields no point, no circle is returned.
            if (center == null)
                return null;

            // 计算圆心到顶点的距离
            double heightFromApex = center.Clone().Sub(apex).Length();

            // 计算半径（根据相似三角形）
            double radius = heightFromApex * Math.Tan(Math.Atan(Radius / Height));

            // 验证圆心是否在圆锥高度范围内
            if (heightFromApex > Height + tolerance)
                return null;

            return new Circle3d(center, radius);
        }
        /// <summary>
        /// Casts 101 rays from the apex along generators at evenly spaced angles and intersects
        /// each with the plane. A crossing is kept when its depth below the apex along the axis
        /// lies in [−tolerance, Height + tolerance]. With three or more kept points, consecutive
        /// points are joined by segments and the last is joined back to the first.
        /// </summary>
        private Curve3d IntersectEllipse(Plane plane, Vector3 apex, Vector3 axisDirection, double semiVerticalAngle, double tolerance)
        {
            // 对于倾斜的平面，相交结果是椭圆
            // 我们需要采样圆锥表面的点，找出在平面上的点

            List<Vector3> points = new List<Vector3>();
            int segments = 100; // 采样点数

            // 采样圆锥底面圆
            for (int i = 0; i <= segments; i++)
            {
                // i runs from 0 to segments inclusive, so angles 0 and 2π both appear and the
                // first and last rays coincide.
                double angle = 2 * Math.PI * i / segments;
                // Below, cot(half-angle) along the axis is added and the sum normalized, turning
                // this horizontal direction into a unit vector along the generator at this angle.
                // For example, half-angle π/4 at angle 0 gives (1, 0, −1)/√2. The result is a
                // direction from the apex, not a point on the base.
                Vector3 radialDirection = new Vector3(Math.Cos(angle), Math.Sin(angle), 0);

                // 计算底面圆上的点
                Vector3 baseCirclePoint = radialDirection.Clone().AddScaledVector(axisDirection, 1/Math.Tan(semiVerticalAngle)).Normalize();

                // 从顶点到底面点的直线
                Line3d sideLine = new Line3d(apex, apex.Clone().Add(baseCirclePoint));

                // 计算与平面的交点
                Vector3 intersection = plane.IntersectLine(sideLine);
                if (intersection != null)
                {
                    // 检查交点是否在圆锥高度范围内
                    double heightFromApex = intersection.Clone().Sub(apex).Dot(axisDirection);
                    // heightFromApex is the projection onto the downward axis, so 0 is the apex
                    // level and Height is the base level.
                    if (heightFromApex >= -tolerance && heightFromApex <= Height + tolerance)
                    {
                        points.Add(intersection);
                    }
                }
            }

            // 如果点足够多，连接成线段
            if (points.Count >= 3)
            {
                var curves = new List<Curve3d>();
                for (int i = 0; i < points.Count - 1; i++)
                {
                    curves.Add(new Line3d(points[i], points[i + 1]));
                }
                if (points.Count > 2)
                {
                    curves.Add(new Line3d(points.Last(), points.First()));
                }
                if (curves.Count > 0)
                {
                    return curves[0];
                }
                return null;
            }

            return null;
        }
        /// <summary>
        /// 计算与圆锥面的交线（抛物线）
        /// </summary>
        private Curve3d IntersectParabola(Plane plane, Vector3 apex, Vector3 axisDirection, double semiVerticalAngle, double tolerance)
        {
            // 当平面平行于圆锥的一条母线时，相交结果是一条抛物线

            List<Vector3> parabolaPoints = new List<Vector3>();

            // 沿轴线采样
            for (int i = 0; i < 50; i++)
            {
                // heightFactor takes the 50 values 0, 0.1, …, 4.9, fixed steps that do not depend
                // on Height.
                double heightFactor = i * 0.1;

                // 计算采样点
                Vector3 conePoint = SampleConeSurface(heightFactor, semiVerticalAngle, apex, axisDirection);

                // 检查该点是否在平面上
                if (plane.DistanceToPoint(conePoint) < tolerance)
                {
                    parabolaPoints.Add(conePoint);
                }
            }

            return null;
        }
        /// <summary>
        /// 计算与圆锥面的交线（双曲线）
        /// </summary>
        private Curve3d IntersectHyperbola(Plane plane, Vector3 apex, Vector3 axisDirection, double semiVerticalAngle, double tolerance)
        {
            // 当平面与圆锥轴线夹角小于半锥角时，相交结果是双曲线

            // 采样圆锥表面的点
            List<Vector3> hyperbolaPoints = new List<Vector3>();
            int angleSegments = 100;
            int heightSegments = 50;

            // Takes 100 angles from 0 up to but not including 2π, unlike the ellipse sampler,
            // which repeats 2π.
            for (int a = 0; a < angleSegments; a++)
            {
                double angle = 2 * Math.PI * a / angleSegments;

                // heightFromApex advances from the apex in steps of Height / 50; floating-point
                // accumulation decides whether the last step lands exactly on Height.
                for (double heightFromApex = 0; heightFromApex <= Height; heightFromApex += Height / heightSegments)
                {
                    // 计算圆锥表面上的点
                    Vector3 conePoint = GetConeSurfacePoint(apex, axisDirection, semiVerticalAngle, angle, heightFromApex);

                    // 检查该点是否在平面上
                    if (Math.Abs(plane.DistanceToPoint(conePoint)) < tolerance)
                    {
                        // A grid point is kept only when its absolute distance to the plane is
                        // below tolerance.
                        hyperbolaPoints.Add(conePoint);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 获取圆锥表面上的点
        /// </summary>
        private Vector3 GetConeSurfacePoint(Vector3 apex, Vector3 axisDirection,
            double semiVerticalAngle, double angle, double heightFromApex)
        {
            // 圆锥表面参数方程
            double radiusAtHeight = heightFromApex * Math.Tan(semiVerticalAngle);
            // The radius grows linearly with heightFromApex; for example, half-angle π/4 and
            // heightFromApex 2 give radius 2. The point is the apex offset by −heightFromApex
            // along axisDirection and by that radius along the horizontal direction at angle.
            Vector3 radialDirection = new Vector3(Math.Cos(angle), Math.Sin(angle), 0);

            return apex.Clone()
                   .AddScaledVector(axisDirection, -heightFromApex)
                   .AddScaledVector(radialDirection, radiusAtHeight);
        }

        /// <summary>
        /// 采样圆锥表面
        /// </summary>
        private Vector3 SampleConeSurface(double t, double semiVerticalAngle, Vector3 apex, Vector3 axisDirection)
        {
            // Returns a point on the axis line only, the apex moved −t along axisDirection;
            // semiVerticalAngle is not used.
            return apex.Clone().AddScaledVector(axisDirection, -t);
        }
    }
}
