/*
 * Defines the abstract base for 3D curves, plus static helpers that treat lists of curves as
 * closed profiles. Most query members have inert defaults (null, false or a chord length) that
 * concrete curves override. Copy, Equals, Clone and Translate must be supplied by every subclass.
 * ApplyMatrix4 routes to the protected ApplyMatrix4Core, so subclasses can add typed wrappers over
 * the same core. The profile helpers chain together: GetCurvePsWithoutSimpleP collects distinct
 * vertices from lines, arcs and polylines, and JudgePolyDirection reads their signed area in XY.
 * IsClockWise combines the two, and ReverseCurves flips a profile when its direction differs from
 * the one requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 三维空间变形线类
    /// </summary>
    public abstract  class Curve3d : ICloneable
    {
        /// <summary>
        /// 是否为参考线
        /// </summary>
        public bool IsRefLine { get; set; } = false;
        /// <summary>
        /// 曲线类型
        /// </summary>
        public virtual Curve3dType Type { get; protected set; }
        /// <summary>
        /// Public endpoint fields read by the default GetLength; they are separate from
        /// GetStartPoint/GetEndPoint, which subclasses compute.
        /// </summary>
        public Vector3 Start;
        public Vector3 End;
      
        /// <summary>
        /// Base returns null; GetCurvePsWithoutSimpleP depends on the overrides of the curve types
        /// it samples.
        /// </summary>
        public virtual List<Vector3> GetPoints(int div)
        {
            return null;
        }
        /// <summary>
        /// Passes 5 to the virtual int overload, so the default counts declared on overrides (32,
        /// 50) do not apply through this call.
        /// </summary>
        public virtual List<Vector3> GetPoints()
        {
           return GetPoints(5);
        }
        public abstract void Copy(Curve3d src);
        public abstract bool Equals(Curve3d obj);
        /// <summary>
        /// 克隆当前图元对象
        /// </summary>
        public abstract Curve3d Clone();
        /// <summary>
        /// Default leaves the curve unchanged and returns this. ReverseCurves and ReverseCurve call
        /// this on each element and discard the return value, so a curve is flipped only by an
        /// override that changes it in place.
        /// </summary>
        public virtual Curve3d Reverse()
        {
            return this;
        }
        /// <summary>
        /// Straight distance between the Start and End fields; a curved subclass that keeps this
        /// default reports its chord, not its arc length.
        /// </summary>
        public virtual double GetLength()
        {
            return Start.DistanceTo(End);
        }
        /// <summary>
        /// Explicit ICloneable implementation that forwards to the typed Clone, so both routes give
        /// the same kind of copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
        /// <summary>
        /// 按向量平移当前图元
        /// </summary>
        public abstract Curve3d Translate(Vector3 offset);

        /// <summary>
        /// 按XYZ分别平移当前图元
        /// </summary>
        public Curve3d Translate(double dx, double dy, double dz)
        {
           // Fills the Vector3 held by the current thread's context with (dx, dy, dz) instead of
           // allocating one, then hands it straight to the abstract Translate.
           Vector3 offset= ThreadContext.GetCurrThreadContext().Vector3.Set(dx, dy, dz);
            return Translate(offset);
        }

        /// <summary>
        /// 获取曲线的起始点
        /// </summary>
        /// <returns>曲线的起始点</returns>
        public virtual Vector3 GetStartPoint() { return null; }

        /// <summary>
        /// 获取曲线的终止点
        /// </summary>
        /// <returns>曲线的终止点</returns>
        public virtual Vector3 GetEndPoint() { return null; }

        /// <summary>
        /// 获取曲线的起始切线
        /// </summary>
        /// <returns>曲线的起始切线</returns>
        public virtual Vector3 GetStartTangent() { return null; }

        /// <summary>
        /// 获取曲线的终止切线
        /// </summary>
        /// <returns>曲线的终止切线</returns>
        public virtual Vector3 GetEndTangent() { return null; }

        /// <summary>
        /// 获取曲线的参数表示点（曲线存在参数方程）
        /// </summary>
        /// <param name="u">参数方程的参数值（范围0~1）</param>        
        /// <returns>曲线的参数表示点</returns>
        public virtual Vector3 GetPointAt(double u, Vector3 optioinTarget = null) { return null; }

        /// <summary>
        /// 获取曲线的参数表示点的切线（曲线切线存在参数方程）
        /// </summary>
        /// <param name="u">曲线的切线的参数方程的参数值（范围0~1）</param>        
        /// <returns>曲线的参数表示点的切线</returns>
        public virtual Vector3 GetTangentAt(double u, Vector3 optioinTarget = null) { return null; }

        /// <summary>
        /// 获取曲线上距离给定点最近的点,参数+当前
        /// </summary>
        /// <param name="point">给定点</param>
        /// <param name="parameter">出参：曲线上距离给定点最近的点的参数</param>
        /// <param name="clampToCurve">是否限制在曲线上</param>
        /// <returns>如果找到对应的参数值则返回true，否则返回false</returns>
        public virtual bool TryGetClosestParameter(Vector3 point, out double parameter, bool clampToCurve = true)
        {
            // Default reports failure with parameter 0 for curve types that have no closest-point
            // query.
            parameter = 0;
            return false;
        }
        /// <summary>
        /// 判断点是否在曲线上
        /// </summary>
        /// <param name="point">输入点</param>
        /// <returns></returns>
        public virtual bool IsPointOn(Vector3 point, double epsilon = 0.001)
        {
            
            // Default reports no point as on the curve, whatever epsilon is.
            return false;
        }

        /// <summary>
        /// 三维圆弧绕某轴旋转
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="axis"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public virtual Curve3d RotateRoundAxis(Vector3 origin,Vector3 axis,double angle)
        {
            // Default returns null, so callers must handle curve types without a rotation
            // override.
            return null;
        }

        /// <summary>
        /// Public entry that dispatches to ApplyMatrix4Core. Circle3d and Ellipse3d hide it with
        /// typed versions that call the same core, so both routes behave alike.
        /// </summary>
        public virtual Curve3d ApplyMatrix4(Matrix4 matrix)
        {
            return ApplyMatrix4Core(matrix); ;
        }
        protected virtual Curve3d ApplyMatrix4Core(Matrix4 matrix)
        {
            // Default returns null and changes nothing.
            return null;
        }
        public virtual Curve2d ToCurve2d()
        {
            return null;
        }
        /// <summary>
        /// 将3D曲线投影到平面上（通用精确实现）
        /// </summary>
        /// <param name="plane">目标投影平面</param>
        /// <param name="direction">投影方向（若为null则使用垂直投影）</param>
        /// <returns>平面上的2D曲线</returns>
        public virtual Curve2d ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            // Curve types with no analytic projection fail with an exception here instead of
            // returning an approximation.
            throw new NotImplementedException(
                $"Curve type {GetType().Name} must override ProjectToPlane with analytic implementation");
        }
        /// <summary>
        /// Builds a UV frame in the plane. uAxis is perpendicular to the normal and is formed by
        /// zeroing the normal's smallest-magnitude component, which keeps it from collapsing to
        /// zero. vAxis = n × uAxis. Coordinates are offsets from the plane point returned by
        /// CoplanarPoint.
        /// </summary>
        protected static Vector2 PointToUV(Vector3 point, Plane plane)
        {
            // 构建平面局部坐标系
            Vector3 n = plane.Normal;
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
            // e.g. normal (0,0,1) takes the second branch: uAxis = (-1,0,0) and vAxis = (0,0,1) ×
            // (-1,0,0) = (0,-1,0), so u = -X and v = -Y relative to the plane point.
            double u = point.Clone().Sub(origin).Dot(uAxis);
            double v = point.Clone().Sub(origin).Dot(vAxis);

            return new Vector2(u, v);
        }

        /// <summary>
        /// 方向翻转(0-0,圆弧等，1-0，2-1if, n-n+-1)
        /// </summary>
        /// <param name="curs"></param>
        /// <param name="isClockWise">默认为逆时针</param>
        /// <returns></returns>
        public static List<Curve3d> ReverseCurves(List<Curve3d> curs, bool isClockWise = false)
        {
            var newProfile = curs.Clone();
            // Flips only when IsClockWise disagrees with the requested direction. Each curve is
            // reversed and then the list order is reversed, so [A, B, C] becomes [C', B', A'].
            // With the default false, a clockwise profile comes back counter-clockwise, and a
            // counter-clockwise one keeps its order.
            if (IsClockWise(curs) != isClockWise)
            {
                for (int i = 0; i < newProfile.Count; i++)
                {
                    newProfile[i].Reverse();
                }
                newProfile.Reverse();
            }
            return newProfile;
        }

        /// <summary>
        /// 方向翻转(0-1,1-0，2-1, n-n-1)
        /// </summary>
        /// <param name="curs"></param>
        /// <returns></returns>
        public static List<Curve3d> ReverseCurve(List<Curve3d> curs)
        {
            var newProfile = curs.Clone();
            for (int i = 0; i < newProfile.Count; i++)
            {
                newProfile[i].Reverse();

            }
            // Unlike ReverseCurves, this always flips; e.g. [A, B, C] becomes [C', B', A'].
            newProfile.Reverse();
            return newProfile;
        }

        /// <summary>
        /// 轮廓方向，
        /// 顺时针为true
        /// </summary>
        /// <param name="newProfile"></param>
        /// <returns></returns>
        public static bool IsClockWise(List<Curve3d> newProfile)
        {
            // Direction comes from the distinct sampled vertices of the profile, not from its
            // curves directly.
            return JudgePolyDirection(GetCurvePsWithoutSimpleP(newProfile));
        }

        /// <summary>
        /// Shoelace sum over XY that wraps from the last vertex to the first; Z is ignored. E.g.
        /// (0,0), (1,0), (1,1) give terms 0 + 1 + 0 = 1 &gt; 0, which means counter-clockwise and
        /// false. An empty, single-point or collinear list sums to 0 and also counts as
        /// counter-clockwise.
        /// </summary>
        public static bool JudgePolyDirection(List<Vector3> vectors)
        {
            double direction = 0;
            for (int index = 0; index < vectors.Count(); ++index)
            {
                var next_index = index + 1 < vectors.Count() ? index + 1 : 0;

                direction += vectors[index].X * vectors[next_index].Y - vectors[index].Y * vectors[next_index].X;
            }
            // 叉乘的z大于0，方向为逆时针，小于0为，顺时针；
            return direction < 0;
        }

        /// <summary>
        /// Takes the start and end of each Line3d and Arc3d, so a vertex shared by two curves
        /// appears twice. A polyline contributes only the start of each segment, and other curve
        /// types add nothing.
        /// </summary>
        public static List<Vector3> GetCurvePs(List<Curve3d> curves)
        {
            List<Vector3> ret = new List<Vector3>();
            for (int i = 0; i < curves.Count; i++)
            {
                var line = curves[i] as Line3d;
                if (line != null)
                {
                    ret.AddRange(GetSE(line));
                    continue;
                }
                var arc = curves[i] as Arc3d;
                if (arc != null)
                {
                    ret.AddRange(GetSE(arc));
                    continue;
                }
                Polyline3d polyline = curves[i] as Polyline3d;
                if (polyline != null)
                {
                    foreach (Curve3d item in polyline.Curve3ds)
                    {
                        ret.Add(GetSE(item)[0]);
                    }
                }

            }
            return ret;
        }

        /// <summary>
        /// 取线的所有点(去掉直线的中点),polyline的单独处理
        /// </summary>
        /// <param name="curves"></param>
        /// <returns></returns>
        public static List<Vector3> GetCurvePsWithoutSimpleP(List<Curve3d> curves)
        {
            // Unlike GetCurvePs, this samples lines and arcs through GetPoints() with 5 divisions
            // instead of taking just their endpoints, so arc interiors take part in direction and
            // box tests.
            List<Vector3> ret = new List<Vector3>();
            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] is Line3d || curves[i] is Arc3d)
                {
                    foreach (Vector3 item in curves[i].GetPoints())
                    {
                        // Contains uses Vector3 equality, so a vertex shared by consecutive curves
                        // is kept once and the shoelace loop sees no zero-length edges.
                        if (!ret.Contains(item))
                        {
                            ret.Add(item);
                        }
                    }

                    continue;
                }
                Polyline3d polyline = curves[i] as Polyline3d;
                if (polyline != null)
                {
                    foreach (Curve3d item in polyline.Curve3ds)
                    {
                        // Only each segment's start is taken; a closed polyline's last end equals
                        // its first start.
                        var v = GetSE(item)[0];
                        if (!ret.Contains(v))
                        {
                            ret.Add(v);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Bounding box of the same vertex set used for direction tests; for arcs it covers the
        /// sampled points only.
        /// </summary>
        public static Box3 GetBox(List<Curve3d> curves)
        {
            var ps = GetCurvePsWithoutSimpleP(curves);
            return new Box3(null, null).SetFromPoints(ps);
        }

        /// <summary>
        /// Queries a fresh clone for each endpoint. The result is always [start, end], and either
        /// entry may be null for curve types that keep the base defaults.
        /// </summary>
        public static List<Vector3> GetSE(Curve3d curve)
        {
            var s = curve.Clone().GetStartPoint();
            var e = curve.Clone().GetEndPoint();
            return new List<Vector3> { s, e };
        }
        /// <summary>
        /// 判断两条曲线的SE点是否有重合
        /// </summary>
        /// <param name="curve"></param>
        /// <returns></returns>
        public bool IsSEEquals(Curve3d curve)
        {
            // True when any endpoint of one curve equals any endpoint of the other, in either
            // orientation.
            List<Vector3> vs = GetSE(this);
            List<Vector3> cs = GetSE(curve);
            if (vs[0].Equals(cs[0]) || vs[0].Equals(cs[1]) ||
                vs[1].Equals(cs[0]) || vs[1].Equals(cs[1]))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 将3d曲线集合投影到某平面上
        /// </summary>
        /// <param name="curves"></param>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static List<Curve2d> CurvesApplyMatrix(List<Curve3d> curves, Matrix4 matrix)
        {

            List<Curve2d> cs = new List<Curve2d>();
            foreach (Curve3d item in curves)
            {
                Curve3d curve3d = item.Clone();
                // The inverse is applied, so matrix is read as the target plane's frame: geometry
                // is moved from world space into that frame, and ToCurve2d then keeps X and Y. The
                // matrix is cloned before Invert, and each curve is cloned before it is
                // transformed.
                curve3d.ApplyMatrix4(matrix.Clone().Invert());
                cs.Add(curve3d.ToCurve2d());
            }
            return cs;
        }
    }
}
