/*
 * Contract for elements that also have a 3D form: a cached action object, 3D snap points and a
 * settable 3D transform. It also has callbacks run after model nodes are created, rendered,
 * removed, changed or batch-notified.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 接口二、三维元素
    /// </summary>
    public interface IElement3d
    {
        object Rt3DAction { get; }
        /// <summary>
        /// 三维捕捉点
        /// </summary>
        ListEx<Vector3> Snap3dPoints { get; }
        void ResetCache();
        void OnModelCreateAfter(ModelObject node);
        void OnNodeRenderAfter(ModelNode node);
        void OnModelRemoveAfter(ModelObject node);
        void OnModelChangeAfter(ModelObject node);
        void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes);
        Transform3d Transform3d { get; set; }
    }
}
