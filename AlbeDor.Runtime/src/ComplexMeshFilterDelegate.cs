using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 模型实例的有效网格过滤前事件
    /// </summary>
    /// <param name="ele"></param>
    /// <param name="validMesh"></param>
    public delegate void ComplexMeshFilterDelegate(ModelNode ele, ListEx<Mesh> validMesh);
}
