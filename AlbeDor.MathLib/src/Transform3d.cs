/*
 * Holds a 3D pose as position, Euler angles, scales and a fixed pivot origin, and lazily builds a
 * 4x4 matrix from them that first shifts by the origin. Setting Position or Euler, or calling
 * Translate, Identity, Update or Copy, clears the cached matrix so the next Matrix read rebuilds
 * it. Assigning Matrix works the other way and decomposes it back into the components. A private
 * quaternion follows the Euler angles through a change subscription, and the matrix is composed
 * from it. Multiply, Premultiply and GetTransTo combine transforms by going through Matrix.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib
{
    #region 3D空间及坐标变换（转换）
    /// <summary>
    /// 三维空间变换
    /// </summary>
    public class Transform3d
    {
        /// <summary>
        /// Origin is fixed at construction and is not touched by Copy, so Clone passes it
        /// explicitly.
        /// </summary>
        public Vector3 Origin { get; }

        /// <summary>
        /// 位置
        /// </summary>
        private Vector3 _position;
        public Vector3 Position { get => _position; 
            set { _position = value; Update(); } }
        /// <summary>
        /// 方向
        /// </summary>
        private Euler _euler;
        public Euler Euler { get => _euler;
            set
            {
                // Unsubscribing from the previous Euler object before subscribing to the new one
                // stops an old angles object from still driving this quaternion; the null check
                // covers the first assignment from the constructor.
                _euler?.OffChange(EulerChange);
                _euler = value;
                _euler.OnChange(EulerChange);
                Update();
            } 
        }
        private void EulerChange()
        {
            // Keeps the quaternion used when composing Matrix in step with in-place edits to the
            // current Euler object.
            _quaternion.SetFromEuler(_euler);
        }

        /// <summary>
        /// Scales may hold negative factors; IsMirror counts them, and an odd count flips
        /// handedness: (-1, 1, 1) is mirrored, while (-1, -1, 1) is not.
        /// </summary>
        public Vector3 Scales { get; set; }

        /// <summary>
        /// 是否镜像
        /// </summary>
        public bool IsMirror => Scales.ToArray().Count(v => v < 0) % 2 != 0;

        private Matrix4 matrix;
        /// <summary>
        /// 获取变换矩阵，先平移原点到几何中心
        /// </summary>
        public Matrix4 Matrix
        {
            get 
            { 
                // The composed matrix is multiplied by a translation of -Origin, so points are
                // shifted by the origin before scale, rotation and position apply; m1 is a
                // per-thread scratch matrix reused for that translation.
                if(matrix == null)
                {
                    var m1 = ThreadContext.GetCurrThreadContext().Matrix4Ctx._m1;
                    matrix = new Matrix4().Compose(Position, _quaternion, Scales)
                        .Multiply(m1.MakeTranslation(-Origin.X, -Origin.Y, -Origin.Z));
                }
                return matrix;
            }
            set
            {
                // The assigned matrix itself becomes the cache. A clone is multiplied by the
                // +Origin translation to cancel the origin shift, then decomposed into the
                // existing Position, Euler and Scales objects before the quaternion is resynced.
                matrix = value;
                var m1 = ThreadContext.GetCurrThreadContext().Matrix4Ctx._m1;
                matrix.Clone().Multiply(m1.MakeTranslation(Origin.X, Origin.Y, Origin.Z))
                    .Decompose(Position, Euler, Scales);
                _quaternion.SetFromEuler(Euler);
            }
        }

        private Quaternion _quaternion = new Quaternion(0,0,0,1);

        public Transform3d(Vector3 origin = null, Vector3 position=null, Euler euler=null, Vector3 scales = null)
        {
            Origin = origin ?? new Vector3();
            // Position and Euler go through their setters, so the cache is cleared and the Euler
            // change subscription is set up; the defaults give an identity pose with scales of
            // one.
            Position = position ?? new Vector3();
            Euler = euler ?? new Euler(0,0,0);
            Scales = scales ?? new Vector3(1,1,1);
        }

        public Transform3d Translate(double x, double y, double z)
        {
            // Position is changed in place, which bypasses its setter, so the cache must be
            // cleared by hand.
            Position.Add(x, y, z);
            //可能旋转之后平移，此时应为空，否则导致post变换和旋转前的位置
            matrix = null;
            return this;
        }

        public Transform3d Translate(Vector3 v)
        {
            return Translate(v.X, v.Y, v.Z);
        }

        public Transform3d Identity()
        {
            Position.Set(0, 0, 0);
            Euler.Set(0, 0, 0);
            Scales.Set(1, 1, 1);
            matrix = null;
            return this;
        }

        /// <summary>
        /// 矩阵相乘，从右向左乘
        /// </summary>
        /// <param name="other"></param>
        public Transform3d Multiply(Transform3d other)
        {
            //如果是单位矩阵或无效矩阵，则直接将当前变换返回
            if (other == null || other.IsIdentity())
                return this;
            // The product is assigned back through the Matrix setter, which decomposes it into the
            // components; Premultiply does the same with the operands in the other order.
            Matrix = Matrix.Multiply(other.Matrix);
            return this;
        }

        /// <summary>
        /// 左乘
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public Transform3d Premultiply(Transform3d other)
        {
            //如果是单位矩阵或无效矩阵，则直接将当前变换返回
            if (other == null || other.IsIdentity())
                return this;
            Matrix = Matrix.Premultiply(other.Matrix);
            return this;
        }

        /// <summary>
        /// 是否只有平移变换
        /// </summary>
        /// <returns></returns>
        public bool OnlyTranslate()
        {
            // True only when all three angles are zero and all three scales are exactly one;
            // position is not checked.
            if(Euler.X != 0 || Euler.Y != 0 || Euler.Z != 0 || Scales.X != 1 || 
                Scales.X != Scales.Y || Scales.X != Scales.Z)
                return false;
            return true;
        }
        /// <summary>
        /// 判断是否是单位矩阵
        /// </summary>
        /// <returns></returns>
        public bool IsIdentity()
        {
            // Identity also requires every position component to be zero.
            if(!OnlyTranslate() || Position.X != Position.Y || Position.X != Position.Z || Position.X != 0)
                return false;
            return true;
        }

        public Transform3d Update()
        {
            matrix = null;
            return this;
        }

        public Transform3d Copy(Transform3d source)
        {
            // A null source resets this transform to identity values.
            if (source == null)
            {
                Euler.Set(0, 0, 0);
                Position.Set(0, 0, 0);
                Scales.Set(1, 1, 1);
                matrix = null;
                return this;
            }
            Euler.Copy(source.Euler);
            Position.Copy(source.Position);
            Scales.Copy(source.Scales);
            // A cached source matrix is copied only into an existing cache. If this transform has
            // none, its cache stays null and is rebuilt from the copied components on the next
            // read.
            if(source.matrix != null)
            {
                matrix?.Copy(source.Matrix);
            }
            else
            {
                matrix = null;
            }
            return this;
        }

        public Transform3d Clone()
        {
            // A fresh origin vector is used so the clone does not share the origin object.
            return new Transform3d(new Vector3(Origin.X, Origin.Y, Origin.Z)).Copy(this);
        }

        /// <summary>
        /// 从当前坐标转到目标坐标，计算出变换矩阵
        /// (from = this, to = other), fromM * x = toM * x, translate(x = to.pos - from.pos), rotate(x = from.Euler.Inversion .toEuler * x)
        /// </summary>
        /// <param name="to"></param>
        /// <returns></returns>
        public Transform3d GetTransTo(Transform3d to)
        {
            //from * m1 = to, m1 = from(-1) * to
            var r1 = Matrix.Clone().Invert();
            // r1 is the inverse of this matrix; the target's matrix is cloned and multiplied by
            // it. The product is assigned to a transform with zero origin, so no origin shift is
            // applied when it is decomposed.
            var r2 = to.Matrix.Clone().Multiply(r1);
            return new Transform3d() { Matrix = r2 };
        }
    }
    #endregion
}
