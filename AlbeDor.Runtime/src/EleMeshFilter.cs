using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 模型实例的有效网格过滤事件
    /// </summary>
    /// <param name="node">模型实例</param>
    /// <param name="vaildMesh">有效网格列表，输入已经经过默认过滤，如果是创建空数据，默认过滤无效。</param>
    /// <returns>返回有效网格列表</returns>
    public delegate MeshFilterRtn EleMeshFilter(ModelNode node, ListEx<Mesh> vaildMesh);
}
