/*
 * Holds an elliptical arc in 3D as a planar ellipse (radii, Rotation, start and end angles,
 * direction) placed at Center and tilted so its local +Z meets Normal. GetPoints samples the 2D
 * ellipse about the origin, rotates the samples from +Z onto Normal, then translates them by
 * Center. ProjectToPlane projects the center, scales RadiusY by the cosine between the two
 * normals, and takes the new rotation by measuring the mapped major axis against the plane's U
 * axis; the result is an Ellipse2d. Translate and the matrix transform change this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 椭圆线类(文档上没有)
    /// </summary>
    public class Ellipse3d : Curve3d
    {
        public override Curve3dType Type { get { return Curve3dType.Ellipse3d; } }
        /// <summary>
        /// 是否顺时针绘制
        /// </summary>
        public bool IsClockwise { get; set; } 
        /// <summary>
        /// Both may be null after the default constructor; sampling, Translate, transforms and
        /// projection read them without checks.
        /// </summary>
        public Vector3 Center { get; set; }
        public Vector3 Normal { get; set; }
        /// <summary>
        /// 椭圆旋转角度（X轴旋转角度）
        /// </summary>
        public double Rotation { get; set; }
        /// <summary>
        /// 椭圆长半轴
        /// </summary>
        public double RadiusX { get; set; }
        /// <summary>
        /// 椭圆短半轴
        /// </summary>
        public double RadiusY { get; set; }
        /// <summary>
        /// 起始角度
        /// </summary>
        public double StartAngle { get; set; }
        /// <summary>
        /// 结束角度
        /// </summary>
        public double EndAngle { get; set; } = System.Math.PI * 2;
        /// <summary>
        /// Leaves Center and Normal null, the angles at 0 to 2π, and both radii at 0.
        /// </summary>
        public Ellipse3d()
        {

        }
        public override Curve3d Clone()
        {
            Ellipse3d ret = new Ellipse3d();
            ret.Copy(this);
            return ret;
        }

        /// <summary>
        /// src is cast with as, so it is expected to be an Ellipse3d; the vectors are taken through
        /// Clone when present.
        /// </summary>
        public override void Copy(Curve3d src)
        {
            Ellipse3d other = src as Ellipse3d;
            this.IsClockwise = other.IsClockwise;
            this.Center = other.Center?.Clone();
            this.Rotation = other.Rotation;
            this.RadiusX = other.RadiusX;
            this.RadiusY = other.RadiusY;
            this.StartAngle = other.StartAngle;
            this.EndAngle = other.EndAngle;
            this.Normal = other.Normal?.Clone();
        }

        public override Curve3d Translate(Vector3 offset)
        {
            // Moves the center in place; Normal is a direction and does not change.
            this.Center.Add(offset);
            return this;
        }

        public override List<Vector3> GetPoints(int div = 32)
        {
            #region 确定椭圆分段
            if (div <= 0)
            {
                // A non-positive div derives the count from the larger radius times 2π divided by
                // the angular span, with a floor of 5; e.g. radius 3 over a half turn gives 3·2π/π
                // = 6 segments.
                div = (int)(Math.Ceiling(Math.Max(RadiusX, RadiusY) * Math.PI * 2 / (this.EndAngle - this.StartAngle)));
                if (div < 5)
                {
                    div = 5;
                }
            }
            #endregion

            #region 求椭圆各点
            // Z × Normal is the axis and their angle is the amount that tilts the XY samples onto
            // Normal. E.g. Normal (1,0,0) gives axis (0,1,0) and angle π/2, so sample (1,0,0) goes
            // to (0,0,-1) and local +Z goes to (1,0,0).
            Vector3 axis = new Vector3(0, 0, 1).Cross(Normal).Normalize();
            double angleZ = new Vector3(0, 0, 1).AngleTo(Normal);
            Matrix4 matrix = new Matrix4();
            matrix.MakeRotationAxis(axis,angleZ);
            Matrix4 matrix2 = new Matrix4();
            matrix2.MakeTranslation(Center.X, Center.Y, Center.Z);
            List<Vector3> poitns = new List<Vector3>();
            // Builds div + 1 values of t from 0 to 1, so both ends are included. Each is passed to
            // Ellipse2d.getEllipsePoint with a zero center, the angle range, Rotation and the
            // direction.
            for (int i = 0; i <= div; i++)
            {
                double t = i / (double)div;
                Vector2 p= Ellipse2d.getEllipsePoint(new Vector2(),RadiusX,RadiusY,StartAngle,EndAngle,Rotation,IsClockwise, t);
                poitns.Add(p.ToVector3());
            }
            // The rotation is applied before the translation, so the ellipse tilts about its own
            // center and then moves to Center.
            return poitns.Select(n => {                                               
                                return n.ApplyMatrix4(matrix).ApplyMatrix4(matrix2);
                                }).ToList();
            #endregion
        }
              
        /// <summary>
        /// 应用矩阵变换到椭圆
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns>返回自身以便链式调用</returns>
        public Ellipse3d ApplyMatrix4(Matrix4 matrix)
        {
            // Typed wrapper over ApplyMatrix4Core; the cast holds because the core returns this.
            return (Ellipse3d)ApplyMatrix4Core(matrix); ;
        }
        protected override Curve3d ApplyMatrix4Core(Matrix4 matrix)
        {
            // Only Center and Normal change; the radii and Rotation are not touched by the matrix.
            Center.ApplyMatrix4(matrix);           
            // The normal is a direction: only the linear part of the matrix applies, and the
            // result is renormalized.
            Normal.TransformDirection(matrix);  // 确保方向矢量归一化
            return this;
        }

        public override Curve2d ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            // 如果未指定方向，使用平面法线的反方向作为投影方向
            if (direction == null)
            {
                // The direction only affects where the center lands; the shape comes from the
                // normals.
                direction = -plane.Normal;
            }

            // 步骤1：将椭圆中心投影到平面上作为投影后椭圆的中心
            Vector3 projectedCenter = ProjectPointToPlane(this.Center, plane, direction);
            // The center's line fails to meet the plane when the direction is parallel to it or
            // the plane lies beyond 1e6 units.
            if (projectedCenter == null)
            {
                // 如果中心投影失败，返回null或处理异常情况
                return null;
            }

            // 步骤2：将投影后的中心转换为二维坐标
            Vector2 centerUV = PointToUV(projectedCenter, plane);

            // 步骤3：计算椭圆法线与平面法线的夹角，用于计算投影后的椭圆半长轴半短轴
            /*
                1. 夹角计算：
                法线夹角 θ = arccos(|n₁·n₂|)
                如果 θ = 0°（法线平行）：退化为平移（无缩放）
                如果 θ = 90°（法线垂直）：退化为线段（短轴=0）
                一般情况：短轴(RadiusY_Proj) = RadiusY × cos(θ)
                法线之间的夹角cos(θ) = |n₁·n₂|
            */
            double cosTheta = Math.Abs(this.Normal.Dot(plane.Normal));

            // 步骤4：计算投影的旋转角度
            /*
             * 关键要素：
                参考方向 v_ref（圆A上的参考方向，投影到平面后成为投影椭圆的长轴方向）
                新旋转角度 = atan2( cross_product · n₂ , dot_product )
                其中：
                dot_product = v_ref_proj · u_red
                cross_product = v_ref_proj × u_red = (v_ref_proj × n₂) · u_red
            */

            // 定义本地参考方向（原始椭圆长轴方向）
            // 椭圆长轴方向（初始朝向）
            Vector3 localAxis = new Vector3(
                Math.Cos(this.Rotation),
                Math.Sin(this.Rotation),
                0
            );


            // 应用旋转并投影到平面
            Vector3 rotatedAxis = localAxis
                .TransformDirection(this.GetLocalMatrix())
                .Clone()               
                .ProjectOnPlane(plane.Normal) 
                .Normalize();

            // 平面U轴方向
            Vector3 uBlue = GetUAxis(plane);

            // 计算角度差（使用叉乘方向判断）
            double dot = rotatedAxis.Dot(uBlue);
            // Signed angle from the plane's U axis to the projected major axis. n × U is the V
            // axis of PointToUV, so the angle is in the same UV frame as centerUV. E.g. a major
            // axis along n × U gives π/2.
            double cross = rotatedAxis.Dot(plane.Normal.Clone().Cross(uBlue));
            double angle = Math.Atan2(cross, dot); // 返回[-π,π]弧度

            // 创建2D椭圆对象
            double projectedRadiusX = this.RadiusX;
            // Only the minor radius shrinks; e.g. RadiusY 4 with normals 60° apart becomes 4 · 0.5
            // = 2, while RadiusX keeps its value.
            double projectedRadiusY = this.RadiusY * cosTheta; // 短轴缩放         
            Ellipse2d  ret=new Ellipse2d (
                centerUV.X,
                centerUV.Y,
                projectedRadiusX,
                projectedRadiusY,
                this.StartAngle,  // StartAngle
                this.EndAngle, // EndAngle
                this.IsClockwise,// isClockWise
                angle  // 绕Z轴的旋转角度
            );
            return ret;
        }
        /// <summary>
        /// 获取局部矩阵（替代旋转矩阵）
        /// 
        /// 矩阵变换流程：
        /// 1. 先旋转到目标方向
        /// 2. 再平移到中心位置
        /// 
        /// 数学表达式：T(Center) * R(rotation) * 局部点
        /// </summary>
        private Matrix4 GetLocalMatrix()
        {
            // 计算旋转轴（垂直于Z轴和法线方向）
            // 叉乘得到垂直于两个向量的轴
            Vector3 axis = new Vector3(0, 0, 1)
                .Cross(this.Normal)
                .Normalize();

            // 计算旋转角度（Z轴和法线方向的夹角）
            // 使用反余弦函数，范围[0, π]
            double angleZ = new Vector3(0, 0, 1)
                .AngleTo(this.Normal);

            // 第一步：创建旋转矩阵（绕计算的轴旋转）
            // 使用轴角创建3x3旋转部分，并扩展为4x4矩阵
            Matrix4 rotationMatrix = new Matrix4();
            // Same axis and angle as the tilt used in GetPoints, so the projected major axis
            // matches the sampled ellipse.
            rotationMatrix.MakeRotationAxis(axis, angleZ);

            // 第二步：创建平移矩阵（将椭圆移到3D位置）
            Matrix4 translationMatrix = new Matrix4();
            // The projection uses this matrix only through TransformDirection, which applies its
            // linear part, so the translation does not affect the angle.
            translationMatrix.MakeTranslation(
                this.Center.X,
                this.Center.Y,
                this.Center.Z
            );

            // 组合变换：先旋转后平移
            return rotationMatrix.Multiply(translationMatrix);
        }
        /// <summary>
        /// Projects along a segment running 1e6 units each way; returns null when IntersectLine
        /// finds no hit.
        /// </summary>
        private static Vector3 ProjectPointToPlane(Vector3 point, Plane plane, Vector3 direction)
        {
            // 创建一条足够长的射线（从点沿投影方向两侧延伸）
            Vector3 farPoint = point.Clone().AddScaledVector(direction, 1e6);
            Line3d ray = new Line3d(point.Clone().AddScaledVector(direction, -1e6), farPoint);

            // 计算射线与平面的交点
            return plane.IntersectLine(ray, null);
        }

        // 辅助方法：将3D点转换为平面坐标系下的2D点
        private static Vector2 PointToUV(Vector3 point, Plane plane)
        {
            // 构建平面局部坐标系
            Vector3 n = plane.Normal;
            // Same frame as Curve3d.PointToUV and as GetUAxis below. These must agree, or the
            // center and the rotation angle end up in different frames.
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

        /// <summary>
        /// 获取平面局部坐标系的U轴单位向量
        /// </summary>
        /// <param name="plane">投影平面</param>
        /// <returns>平面的U轴单位向量</returns>
        private static Vector3 GetUAxis(Plane plane)
        {
            // 构建平面局部坐标系（与PointToUV保持一致）
            Vector3 n = plane.Normal;
            // Repeats the uAxis choice of PointToUV, so the rotation is measured against the same
            // axis the center's u coordinate uses.
            Vector3 uAxis;

            // 计算正交基
            if (Math.Abs(n.X) < Math.Abs(n.Y) && Math.Abs(n.X) < Math.Abs(n.Z))
                uAxis = new Vector3(0, -n.Z, n.Y).Normalize();
            else if (Math.Abs(n.Y) < Math.Abs(n.Z))
                uAxis = new Vector3(-n.Z, 0, n.X).Normalize();
            else
                uAxis = new Vector3(-n.Y, n.X, 0).Normalize();

            return uAxis;
        }

        public override bool Equals(Curve3d obj)
        {
            // Identity only: two separate ellipses with equal fields are unequal.
            return ReferenceEquals(this, obj);
        }
    }
}
