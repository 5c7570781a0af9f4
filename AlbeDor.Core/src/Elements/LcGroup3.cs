/*
 * Defines a 3D group element that adds a transform, a lazily looked-up render action and a snap
 * point list on top of LcGroup. Translate and RotateQua act only on member elements that are
 * LcSolid3d, then mark the group changed and reset its bounding box. The model callbacks are
 * empty, except batch notifications, which go to the shared default handler.
 */
using System.Collections;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    public class LcGroup3 : LcGroup, IElement3d {

        #region ViewObject

        #region Runtime3d

        public Transform3d Transform3d { get; set; }

        #endregion
        #endregion

        public LcGroup3() {
            this.Type = BuiltinElementType.Group3;
        }

        private object _action;
        /// <summary>
        /// Looked up by element Type in LcDocument.Element3dActions on first read and cached. If
        /// there is no entry, the field stays null and the lookup repeats on each read; once found,
        /// the value stays even if Type later changes.
        /// </summary>
        public object Rt3DAction {
            get {
                if (_action == null)
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                return _action;
            }
        }
        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();
        public ListEx<Vector3> Snap3dPoints {
            get {
                var count = this.snap3dPoints.Count;
                return this.snap3dPoints;
            }
        }

        public void ResetCache() {
        }

        /// <summary>
        /// Members that are not LcSolid3d are skipped without notice. The bounding box is reset
        /// after the moves so it reflects the new positions.
        /// </summary>
        public void Translate(double dx, double dy, double dz) {
            foreach (var e in this.Elements) {
                (e as LcSolid3d)?.Translate(dx, dy, dz);
            }
            this.DirtyType = DirtyType.Change;
            this.ResetBoundingBox();
        }
        /// <summary>
        /// Sets each solid's rotation from the quaternion instead of combining it with the current
        /// rotation. The work is done on a clone of the solid's transform, which then replaces the
        /// old one, so the previous Transform3d object is left unchanged.
        /// </summary>
        public void RotateQua(Quaternion quaternion) {
            foreach (var e in this.Elements) {
                if(e is LcSolid3d sld) {
                    var clone = sld.Transform3d.Clone();
                    clone.Euler.SetFromQuaternion(quaternion);
                    clone.Update();
                    sld.Transform3d = clone;
                }
            }
            this.DirtyType = DirtyType.Change;
            this.ResetBoundingBox();
        }

        /// <summary>
        /// When this group has no transform, the source's is cloned so the two never share an
        /// object. When both have one, the source's values are copied into the existing object.
        /// When both are null, it stays null.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src); var s = src as LcGroup3;
            this.Type = s.Type;
            if (this.Transform3d == null) {
                if(s.Transform3d != null) {
                    this.Transform3d = s.Transform3d.Clone();
                }
            } else  {
                if (s.Transform3d != null) {
                    this.Transform3d.Copy(s.Transform3d);
                } else {
                    this.Transform3d.IsIdentity();
                }
            }
        }
        public override LcElement Clone() {
            var res = new LcGroup3();
            res.Copy(this);
            return res;
        }

        public void OnModelCreateAfter(ModelObject node)  {
        }

        public void OnNodeRenderAfter(ModelNode node) {
        }

        public void OnModelRemoveAfter(ModelObject node) {
        }

        public void OnModelChangeAfter(ModelObject node) {
        }

        /// <summary>
        /// 处理批量模型变更通知
        /// </summary>
        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes) {
            IElement3dExtensions.DefaultOnModelBatchNotify(this, groupedNodes);
        }
    }
}
