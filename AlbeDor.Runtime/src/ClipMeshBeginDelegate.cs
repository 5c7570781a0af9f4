using AlbeDor.MathLib;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 剪切三角计算完成，剪切面前
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="clipPlane"></param>
    /// <param name="remainTris"></param>
    public delegate void ClipMeshBeginDelegate(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<Polygon> skipClipTris);
}
