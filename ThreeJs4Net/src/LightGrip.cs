/*
 * Handle to one slot, found by Index, in a GripPool. Transform and SetColor write that slot's
 * matrix or color and set the pool's update flags, and Release hands the slot back. Calls on a
 * handle whose IsAcquired is false change nothing.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class LightGrip
    {
        public readonly int Index;
        internal readonly GripPool Pool;
        public bool IsAcquired { get; internal set; }

        internal LightGrip(int index, GripPool pool)
        {
            Index = index;
            Pool = pool;
        }

        /// <summary>
        /// 释放对象池资源
        /// </summary>
        public void Release()
        {
            Pool.Release(Index);
            Pool.needUpdateMatrix = true;
            IsAcquired = false;
        }

        /// <summary>
        /// 变换
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="angle"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public LightGrip Transform(Vector2 pos, double angle, double size)
        {
            if (IsAcquired)
            {
                // The quaternion, vectors and matrix come from the thread's scratch context. When
                // angle is 0 the quaternion stays identity; otherwise it rotates by angle about
                // the Z axis.
                var ctx = ThreadContext.GetCurrThreadContext();
                Quaternion quat = ctx.EulerCtx._quaternion.Identity();
                if (angle != 0)
                {
                    quat.SetFromAxisAngle(ctx.Vector3.Set(0, 0, 1), angle);
                }
                Vector3 scl = ctx.Matrix4Ctx._v1.SetScalar(size);
                Matrix4 matrix = ctx.Matrix4Ctx._m1;
                // Places the position at z 0 and scales all three axes by size.
                matrix.Compose(ctx.Vector3.Set(pos, 0), quat, scl);
                Pool.setMatrixAt(Index, matrix);
                Pool.needUpdateMatrix = true;
            }
            return this;
        }
        /// <summary>
        /// 设置颜色
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public LightGrip SetColor(Color color)
        {
            if (IsAcquired)
            {
                Pool.setColorAt(Index, color);
                Pool.needUpdateColor = true;
            }
            return this;
        }
    }
}
