/*
 * Exposes one process-wide PrimitivePool of ExtendedTriangle objects through two static
 * pass-through methods for taking a triangle out and handing it back for reuse.
 */
namespace ThreeJs4Net.bvh
{
    public static class ExtendedTrianglePool
    {
        private static readonly PrimitivePool<ExtendedTriangle> _pool =
            new PrimitivePool<ExtendedTriangle>(() => new ExtendedTriangle());

        // 从池中获取实例
        public static ExtendedTriangle GetPrimitive()
        {
            return _pool.GetPrimitive();
        }

        // 释放实例回池
        public static void ReleasePrimitive(ExtendedTriangle triangle)
        {
            _pool.ReleasePrimitive(triangle);
        }
    }
}
