/*
 * Carries a 3D base point as a bare transform with no geometry. No snap points are produced here,
 * and the IElement3d model hooks are empty. Copy, Clone and the dictionary methods carry only the
 * Transform3d beyond the base element state.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 三维基点
    /// 不用绘制，不用捕捉
    /// </summary>
    public class LcBasePoint3d : LcElement, IElement3d
    {
        object _action = null;
        public object Rt3DAction
        {
            get
            {
                // Resolved from LcDocument.Element3dActions by Type on first read and cached once
                // found.
                if (_action == null)
                {
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                }
                return _action;
            }
        }
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                // The list is returned as it is; this class adds no points to it, and the Count
                // read has no effect on the result.
                var _=snap3dPoints.Count;
                return snap3dPoints;
            }
            
        }

        public Transform3d Transform3d { get; set; }
        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();

        public LcBasePoint3d() : base()
        {
            Type = BuiltinElementType.BasePoint3d;
        }

      

        #region IElement3d接口实现

        public void OnModelCreateAfter(ModelObject node) { }

        public void OnNodeRenderAfter(ModelNode node) { }

        public void OnModelRemoveAfter(ModelObject node) { }

        public void OnModelChangeAfter(ModelObject node) { }

        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            this.DefaultOnModelBatchNotify(groupedNodes);
        }

        #endregion

        #region 图元属性
        /// <summary>
        /// Hides the base ResetCache with an empty body; this class keeps nothing to clear.
        /// </summary>
        public new void ResetCache()
        {
        }
        #endregion

        #region 图元动态粘贴
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcBasePoint3d pt = src as LcBasePoint3d;
            // The transform is cloned, or left null when the source has none, so the two points do
            // not share one Transform3d.
            Transform3d = pt.Transform3d?.Clone();
        }

        public override LcElement Clone()
        {
            LcBasePoint3d point = new LcBasePoint3d();
            point.Copy(this);
            return point;
        }
        #endregion

        #region 序列化
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Transform3d", Transform3d);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Restores only the transform; the snap list stays empty.
            Transform3d = props.GetTransform3("Transform3d");
        }
        #endregion

    }
}
