/*
 * Models a full circle of radius Radius around Center, with u in [0,1] mapped to the angle 2πu in
 * the XY plane, so the start (u=0) and end (u=1) are the same point. Point, tangent,
 * closest-parameter and XY-flattening queries all read Radius and Center. Point queries and
 * transforms take a null Center as the origin, while the closest-parameter query fails on it.
 * GetPoints samples the circle with a count that UseFixedDiv can pin through the fixediv field,
 * until UnuseFixedDiv resets it. Translate and the matrix transform change Center on this instance
 * and return it, while Clone builds a new circle through Copy.
 */
using MathNet.Numerics.Integration;
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{ 
    /// <summary>
    /// 三维空间中的圆类
    /// </summary>
    public class Circle3d : Curve3d
    {
        public override Curve3dType Type
        {
            get { return Curve3dType.Circle3d; }
        }
        /// <summary>
        /// 圆的半径
        /// </summary>
        public double Radius { get; set; }
        /// <summary>
        /// 圆的中心点
        /// </summary>
        public Vector3 Center { get; set; }
        /// <summary>
        /// Sentinel -1 means no fixed count; any other value replaces the div argument of
        /// GetPoints.
        /// </summary>
        private int fixediv=-1;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="radius">圆的半径</param>
        public Circle3d(double radius)
        {
            Radius = radius;
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public Circle3d()
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="center">圆的中心点</param>
        /// <param name="radius">圆的半径</param>
        public Circle3d(Vector3 center, double radius)
        {
            Center = center;
            Radius = radius;
        }
        /// <summary>
        /// 转换成Circle2d(在XOY平面上)
        /// </summary>
        /// <returns></returns>
        public override Curve2d ToCurve2d()
        {
            Vector2 center2d =Center.ToVector2();
            return new Circle2d( center2d,Radius);
        }
        /// <summary>
        /// Pins GetPoints to div samples whatever argument it receives; e.g. after UseFixedDiv(8),
        /// GetPoints(5) yields 8 points.
        /// </summary>
        public void UseFixedDiv(int div)
        {
            fixediv = div;
        }
        /// <summary>
        /// Restores the -1 sentinel so GetPoints honors its argument again.
        /// </summary>
        public void UnuseFixedDiv()
        {
            fixediv = -1;
        }
        /// <summary>
        /// src is cast with as, so it is expected to be a Circle3d; the center is taken through
        /// Clone, and a null center stays null.
        /// </summary>
        public override void Copy(Curve3d src)
        {
            Circle3d other = src as Circle3d;
            // 复制半径
            this.Radius = other.Radius;
            this.Center = other.Center?.Clone();
        }
        /// <summary>
        /// Builds an empty circle and fills it through Copy, so Copy decides which state a clone
        /// carries; fixediv is not part of it.
        /// </summary>
        public override Curve3d Clone()
        {
            Circle3d ret = new Circle3d();
            ret.Copy(this);
            return ret;
        }
        public override Curve3d Translate(Vector3 offset)
        {
            // Mutates this circle in place; a null Center is taken as the origin before the offset
            // is applied.
            this.Center = (this.Center ?? new Vector3()).Add(offset);
            return this;
        }
        /// <summary>
        /// 应用矩阵变换到圆（中心点等）
        /// </summary>
        /// <param name="matrix">变换矩阵</param>
        /// <returns>返回自身以便链式调用</returns>
        public Circle3d ApplyMatrix4(Matrix4 matrix)
        {
            // Typed wrapper over ApplyMatrix4Core; the cast holds because the core returns this.
            return (Circle3d)ApplyMatrix4Core(matrix); ;
        }
        protected override Curve3d ApplyMatrix4Core(Matrix4 matrix)
        {
            // Only the center goes through the matrix; Radius is left as it is.
            this.Center = (this.Center ?? new Vector3()).ApplyMatrix4(matrix);
            return this;
        }
        #region Implementing CurveBase3d

        public override Vector3 GetStartPoint()
        {
            // 圆的起点约定为参数t=0对应的点
            return GetPointAt(0);
        }
        public override Vector3 GetEndPoint()
        {
            // 圆的终点约定为参数t=1对应的点
            return GetPointAt(1);
        }

        /// <summary>
        /// Angle is measured from +X, counter-clockwise in XY, then Center is added; e.g. Radius 2
        /// and u=0.25 give angle π/2 and point (0,2,0) plus Center. When optioinTarget is given,
        /// that vector is overwritten and returned.
        /// </summary>
        public override Vector3 GetPointAt(double u, Vector3 optioinTarget = null)
        {
            double angle = u * Math.PI * 2;
            Vector3 point = optioinTarget ?? new Vector3();
            point.Set(
                Radius * Math.Cos(angle), // x 坐标
                Radius * Math.Sin(angle), // y 坐标
                0                        // z 坐标（固定为0）
            );
            return point.Add(Center ?? new Vector3());
        }

        /// <summary>
        /// Returns the unit direction of increasing u at angle 2πu, independent of Radius and
        /// Center; e.g. u=0 gives (0,1,0) and u=0.5 gives (0,-1,0).
        /// </summary>
        public override Vector3 GetTangentAt(double u, Vector3 optioinTarget = null)
        {
            double angle = u * Math.PI * 2;
            Vector3 tangent = optioinTarget ?? new Vector3();
            tangent.Set(
                -Math.Sin(angle), // dx/dt
                Math.Cos(angle), // dy/dt
                0                // dz/dt（固定为0）
            );
            return tangent;
        }

        /// <summary>
        /// 获取圆上距离给定点最近的点,参数+当前
        /// </summary>
        /// <param name="point">给定点</param>
        /// <param name="parameter">出参：圆上距离给定点最近的点的参数</param>
        /// <param name="clampToCurve">是否限制在曲线上</param>
        /// <returns>如果找到对应的参数值则返回true，否则返回false</returns>
        public override bool TryGetClosestParameter(Vector3 point, out double parameter, bool clampToCurve = true)
        {
            // 初始化参数为0，如果计算失败或不需要计算，则保持为0
            parameter = 0;

            // 检查输入点是否为空
            if (point == null || Center == null)
            {
                // 如果点或圆心为空则返回false
                return false;
            }

            // 计算给定点相对于圆心的向量
            Vector3 relativePos = point.Clone().Sub(Center);

            // 如果相对位置为零向量（圆心本身），返回参数0
            if (relativePos.X == 0 && relativePos.Y == 0)
            {
                // Only the X and Y of the offset are used, so a point's height above the circle's
                // plane does not change the result. clampToCurve has no effect. A point on the
                // axis through the center has no angle, so the parameter stays 0 and success is
                // still reported.
                return true;
            }
            // 使用 Math.Atan2 函数计算角度（范围：-π 到 π）
            double angle = Math.Atan2(relativePos.Y, relativePos.X);

            // 将角度从-π~π范围转换到0-2π范围
            // 在数学中，角度通常表示为0到2π
            if (angle < 0)
            {
                // Shifts the Atan2 result into [0, 2π); e.g. a point straight below the center on
                // -Y gives -π/2, which becomes 3π/2 and parameter 0.75.
                angle += 2 * Math.PI;
            }

            // 将角度转换为参数值（0-1范围）
            // 参数值 = 角度 / (2π)
            parameter = angle / (Math.PI * 2);

            // 注意：对于封闭曲线（如圆），参数在0和1处相同

            return true;
        }
        #endregion
        /// <summary>
        /// Samples div points evenly from angle 0 and leaves out the closing point because it would
        /// repeat the first. Points lie around the origin in XY, without Center added.
        /// </summary>
        public override List<Vector3> GetPoints(int div = 5)
        {
            if (fixediv!=-1)
            {
                div = fixediv;
            }
            List<Vector3> ret = new List<Vector3>();
            // Counts below 2 fall back to two points, at angle 0 and at angle 2π/div; e.g. div=1
            // gives (Radius,0,0) twice, up to rounding.
            if (div<2)
            {
                ret.Add(new Vector3(Radius * Math.Cos(0d / div), Radius * Math.Sin(0d / div), 0));
                ret.Add(new Vector3(Radius * Math.Cos(2*Math.PI / div), Radius * Math.Sin(2 * Math.PI / div), 0));
                return ret;
            }
            for (int i = 0; i < div; i++)
            {
                // e.g. div=4 gives (R,0,0), (0,R,0), (-R,0,0), (0,-R,0) up to rounding.
                ret.Add(new Vector3(Radius * Math.Cos(2 * Math.PI * i / div), Radius * Math.Sin(2 * Math.PI * i / div), 0));
            }
            return ret;
        }
        /// <summary>
        /// Identity only: two distinct circles with equal radius and center are unequal.
        /// </summary>
        public override bool Equals(Curve3d obj)
        {
            return ReferenceEquals(this, obj);
        }

    }
}
