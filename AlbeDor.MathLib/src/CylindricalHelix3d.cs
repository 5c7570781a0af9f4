/*
 * Samples and projects a cylindrical helix defined by Center, Axis, Radius, Pitch and TotalAngle.
 * GetPoints builds an orthonormal frame from Axis and walks the angle from 0 to TotalAngle, rising
 * Pitch per full turn. ProjectToPlane reuses those samples at 100 steps and casts each one along a
 * direction onto the plane. It converts the hits to plane UV coordinates and uses them as control
 * points of a cubic spline with a uniform knot vector. The default constructor gives one
 * counter-clockwise turn of radius 1 and pitch 1 about +Z through the origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 表示三维柱面螺旋曲线
    /// </summary>
    public class CylindricalHelix3d : Curve3d
    { 
        /// <summary>
        /// 螺旋中心点
        /// </summary>
        public Vector3 Center { get; set; }

        /// <summary>
        /// 螺旋轴向向量（标准化）
        /// </summary>
        public Vector3 Axis { get; set; }

        /// <summary>
        /// 螺旋半径
        /// </summary>
        public double Radius { get; set; }

        /// <summary>
        /// 螺距（轴向上升量）
        /// </summary>
        public double Pitch { get; set; }

        /// <summary>
        /// 总旋转角度（弧度）
        /// </summary>
        public double TotalAngle { get; set; }

        /// <summary>
        /// 旋转方向（true=顺时针，false=逆时针）
        /// </summary>
        public bool IsClockwise { get; set; }

        public override Curve3dType Type { get { return Curve3dType.CylindricalHelix3d; } }
        /// <summary>
        /// 构造函数
        /// </summary>
        public CylindricalHelix3d() {
            Center= new Vector3();
            Axis = new Vector3(0, 0, 1);
            Radius = 1.0;
            Pitch = 1.0;
            TotalAngle = 2 * Math.PI;
            IsClockwise = false;
        }
        public override void Copy(Curve3d src)
        {
            CylindricalHelix3d other = src as CylindricalHelix3d;
            // A source that is not a helix leaves this one unchanged; Center and Axis are taken
            // through Clone.
            if (other == null) return;

            Center = other.Center.Clone();
            Axis = other.Axis.Clone();
            Radius = other.Radius;
            Pitch = other.Pitch;
            TotalAngle = other.TotalAngle;
            IsClockwise = other.IsClockwise;
        }
        public override Curve3d Clone()
        {
            CylindricalHelix3d ret= new CylindricalHelix3d();
            ret.Copy(this);
            return ret;
        }
        public override Curve3d Translate(Vector3 offset)
        {
            // Moves Center in place through Add; the axis, radius and pitch do not depend on
            // position.
            this.Center.Add(offset);
            return this;
        }

        #region GetPoints
        /// <summary>
        /// Returns div + 1 points with both ends included; e.g. the default div of 50 gives 51
        /// points. A div of 0 makes angleStep infinite or NaN, and that value carries into every
        /// point.
        /// </summary>
        public override List<Vector3> GetPoints(int div = 50)
        {
            List<Vector3> result = new List<Vector3>();
            double angleStep = TotalAngle / div;

            // 计算轴向基向量
            Vector3 localZ = Axis.Clone().Normalize();

            // 构建局部坐标系
            Vector3 localX;
            // Zeroes the axis component of smallest magnitude to get a vector perpendicular to
            // localZ that cannot vanish. E.g. the default Axis (0,0,1) takes the second branch:
            // localX = (-1,0,0) and localY = Z × X = (0,-1,0).
            if (Math.Abs(localZ.X) < Math.Abs(localZ.Y) &&
        Math.Abs(localZ.X) < Math.Abs(localZ.Z))
            {
                localX = new Vector3(0, -localZ.Z, localZ.Y).Normalize();
            }
            else if (Math.Abs(localZ.Y) < Math.Abs(localZ.Z))
            {
                localX = new Vector3(-localZ.Z, 0, localZ.X).Normalize();
            }
            else
            {
                localX = new Vector3(-localZ.Y, localZ.X, 0).Normalize();
            }

            Vector3 localY = localZ.Clone().Cross(localX);

            for (int i = 0; i <= div; i++)
            {
                // Clockwise negates only the angle, not the rise, so the helix still climbs along
                // +Axis.
                double angle = i * angleStep * (IsClockwise ? -1 : 1);
                // The rise is Pitch per full turn, so two turns rise 2*Pitch; e.g. one turn,
                // div=100, i=50 gives Pitch/2.
                double height = (i * angleStep * Pitch) / (2 * Math.PI);

                // localX marks angle 0, so with the default frame the first point is Center +
                // (-Radius, 0, 0).
                Vector3 point = Center
                    .Clone()
                    .AddScaledVector(localX, Radius * Math.Cos(angle))
                    .AddScaledVector(localY, Radius * Math.Sin(angle))
                    .AddScaledVector(localZ, height);

                result.Add(point);
            }

            return result;
        }
        #endregion

        #region ProjectToPlane
        public override Curve2d ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            // 如果未指定方向，使用平面法线的反方向作为投影方向
            if (direction == null)
            {
                // The sign of the default direction does not matter, because the projection line
                // extends both ways from each point.
                direction = -plane.Normal;
            }

            // 生成高精度的螺线上点（100个点）
            List<Vector3> points3d = this.GetPoints(100);

            // 投影到指定平面上
            List<Vector2> points2d = new List<Vector2>();
            // Samples whose line misses the plane (IntersectLine gives null) are skipped, so the
            // spline can have fewer than 101 control points. With fewer than 2 hits the result is
            // null.
            foreach (var pointOnSpiral in points3d)
            {
                // 计算射线交点（从点沿投影方向延伸）
                Vector3 intersection = ProjectPointToPlane(pointOnSpiral, plane, direction);
                if (intersection != null)
                {
                    // 转换为平面坐标系下的2D点（使用平面的UV坐标系）
                    points2d.Add(PointToUV(intersection, plane));
                }
            }

            // 如果点不足，返回null
            if (points2d.Count < 2)
                return null;

            // 创建Spline2d对象（使用平滑连接的控制点）
            return new Spline2d
            {
                Degree = 3, // 样条阶数
                ControlPoints = points2d,
                // 使用统一的节点向量
                Knots = CreateKnotVector(points2d.Count, 3),
                // 所有权重为1.0（非有理样条）
                Weights = Enumerable.Repeat(1.0, points2d.Count).ToList(),
                // 关键点：首尾点
                StartPoint = points2d.First(),
                EndPoint = points2d.Last()
            };
        }

        // 辅助方法：生成节点向量（均匀分布）
        private List<double> CreateKnotVector(int numPoints, int degree)
        {
            var knots = new List<double>();
            // A B-spline needs control points + degree + 1 knots; e.g. 101 points at degree 3 give
            // 105 knots spaced 1/104 apart from 0 to 1, with no repeated end knots.
            int knotCount = numPoints + degree + 1;

            // 均匀节点向量
            for (int i = 0; i < knotCount; i++)
            {
                knots.Add((double)i / (knotCount - 1));
            }

            return knots;
        }
        // 辅助方法：将3D点投影到平面
        private static Vector3 ProjectPointToPlane(Vector3 point, Plane plane, Vector3 direction)
        {
            // 创建一条足够长的线段（经过螺线上点，沿投影方向两侧延伸）
            Vector3 farPoint = point.Clone().AddScaledVector(direction, 1e6);
            // The line runs 1e6 units each way along direction and is passed as a segment, so a
            // plane farther than that along the direction is not reached.
            Vector3 backPoint = point.Clone().AddScaledVector(direction, -1e6);
            Line3d ray = new Line3d(backPoint, farPoint);

            // 计算射线与平面的交点
            return plane.IntersectLine(ray, null);
        }

        // 辅助方法：将3D点转换为平面坐标系下的2D点
        private static Vector2 PointToUV(Vector3 point, Plane plane)
        {
            // 构建平面局部坐标系
            Vector3 n = plane.Normal;
            // Same frame construction as Curve3d.PointToUV, which this private copy hides inside
            // the helix.
            Vector3 uAxis, vAxis;

            // 计算正交基
            if (Math.Abs(n.X) < Math.Abs(n.Y) && Math.Abs(n.X) < Math.Abs(n.Z))
                uAxis = new Vector3(0, -n.Z, n.Y).Normalize();
            else if (Math.Abs(n.Y) < Math.Abs(n.Z))
                uAxis = new Vector3(-n.Z, 0, n.X).Normalize();
            else
                uAxis = new Vector3(-n.Y, n.X, 0).Normalize();

            vAxis = n.Clone().Cross(uAxis);

            // 投影到平面坐标系
            Vector3 origin = plane.CoplanarPoint(new Vector3());
            double u = point.Clone().Sub(origin).Dot(uAxis);
            double v = point.Clone().Sub(origin).Dot(vAxis);

            return new Vector2(u, v);

        }
        #endregion

        #region Equal
        public override bool Equals(Curve3d obj)
        {
            var other = obj as CylindricalHelix3d;
            if (other == null) return false;

            // Center and Axis are compared with Vector3 equality, and radius and pitch within
            // 1e-8. TotalAngle and IsClockwise do not take part.
            return Center.Equals(other.Center) &&
                   Axis.Equals(other.Axis) &&
                   Math.Abs(Radius - other.Radius) < 1e-8 &&
                   Math.Abs(Pitch - other.Pitch) < 1e-8;
        } 
        #endregion
    }
}
