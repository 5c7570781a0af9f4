using AlbeDor.MathLib;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 剪切三角计算完成，剪切面后
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="clipPlane"></param>
    /// <param name="remainTris"></param>
    /// <param name="clipedTris"></param>
    public delegate void ClipMeshEndDelegate(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<int> clipedTris);
}
