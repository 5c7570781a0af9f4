/*
 * Defines a sketch plane element that keeps its own WorkPlane but can instead defer to a reference
 * plane elsewhere in the document, found by id. Setting WorkPlane through SetProps copies the
 * plane's matrix into Transform3d and tells bound dimensions to update; setting the reference id
 * only tells the dimensions. Callers that need the plane in use pass a document to
 * GetEffectivePlane or the matrix helpers, which prefer the referenced LcWorkPlane3d and fall back
 * to the element's own plane. Loading and copying write fields directly and then rebuild
 * Transform3d.
 */
using System.Collections.Generic;
using System.Runtime;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    public class LcSketchPlane : LcElement, IElement3d {
        #region Properties
        public const int PN_WorkPlane = 10100;
        public const int PN_SourceReferencePlaneId = 10101;

        long? _sourceReferencePlaneId;
        WorkPlane _workPlane;
        public long? SourceReferencePlaneId {
            get { return _sourceReferencePlaneId; }
            set { this.SetProps((PN_SourceReferencePlaneId, value)); }
        }

        public WorkPlane WorkPlane {
            get { return _workPlane; }
            set { this.SetProps((PN_WorkPlane, value)); }
        }
        #endregion

        public Transform3d Transform3d { get; set; }


        /// <summary>
        /// Transform3d and the work plane are created here so UpdateTransform and the I/O methods
        /// find them. Writing the field directly skips change notifications.
        /// </summary>
        public LcSketchPlane() : base() {
            this.Type = BuiltinElementType.SketchPlane;
            this.IsBaseElement = true;
            this.Transform3d = new Transform3d();
            this._workPlane = new WorkPlane();
        }

        protected override bool SetProp(int propId, object propVal) {
            if (base.SetProp(propId, propVal)) {
                return true;
            }
            switch (propId) {
                #region 定义
                // Order of steps: before-notification, store the plane, rebuild Transform3d from
                // it, notify each bound dimension, then the after-notification. The bound
                // dimensions therefore run after the transform has been rebuilt.
                case PN_WorkPlane: {
                        var old = this._workPlane;
                        this.OnPropertyChangedBefore("WorkPlane", old, propVal); this._workPlane = (WorkPlane)propVal;
                        this.UpdateTransform(); this.BingDimmensions3?.ForEach(d => d.OnReferenceEleChange(this));
                        this.OnPropertyChangedAfter("WorkPlane", old, propVal); break;
                    }
                case PN_SourceReferencePlaneId: {
                        var old = this._sourceReferencePlaneId;
                        this.OnPropertyChangedBefore("SourceReferencePlaneId", old, propVal);
                        this._sourceReferencePlaneId = (long?)propVal;
                        this.BingDimmensions3?.ForEach(d => d.OnReferenceEleChange(this));
                        this.OnPropertyChangedAfter("SourceReferencePlaneId", old, propVal);
                        break;
                    }
                #endregion
                default: break;
            }
            return true;
        }
        protected override object GetProp(int propId) {
            var ret = base.GetProp(propId);
            switch (propId) {
                #region 定义
                case PN_WorkPlane: ret = this._workPlane; break;
                case PN_SourceReferencePlaneId: ret = this._sourceReferencePlaneId; break;
                #endregion
            }
            return ret;
        }

        /// <summary>
        /// Falls back to the element's own plane when no id is set, no document is given, the id
        /// finds no LcWorkPlane3d, or that plane's WorkPlane is null.
        /// </summary>
        public WorkPlane GetEffectivePlane(LcDocument document) {
            if(SourceReferencePlaneId != null && document != null) {
                var referenPlane = document.GetElementById(SourceReferencePlaneId.Value) as LcWorkPlane3d;
                if(referenPlane?.WorkPlane != null) {
                    return referenPlane.WorkPlane;
                }
            }
            return _workPlane;
        }
        public Matrix4 GetForwardMatrix(LcDocument document) {
            var record = GetEffectivePlane(document);
            return record?.TransMat?.Clone();
        }
        /// <summary>
        /// Prefers a clone of the stored inverse. Otherwise it inverts a cloned forward matrix, so
        /// the plane's own matrices are not changed. Returns null when the plane has neither
        /// matrix.
        /// </summary>
        public Matrix4 GetInverseMatrix(LcDocument document) {
            var record = GetEffectivePlane(document);
            var mat = record?.TransMatInverse?.Clone();
            if (mat == null) {
                var forward = GetForwardMatrix(document);
                if (forward == null) return null;
                return forward.Invert();
            }
            return mat;
        }

        /// <summary>
        /// Leaves Transform3d as it was when there is no plane or the plane has no matrix.
        /// </summary>
        void UpdateTransform() {
            if(this._workPlane?.TransMat != null) {
                this.Transform3d.Matrix = this._workPlane.TransMat.Clone();
            }
        }

        #region I/O
        /// <summary>
        /// The reference id is written only when set; FromDictionary turns its absence back into
        /// null.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            dict.Add("WorkPlane", this._workPlane);
            if (this.SourceReferencePlaneId != null) {
                dict.Add("SourceReferencePlaneId", this.SourceReferencePlaneId.Value);
            }
            return dict;
        }

        /// <summary>
        /// Writes fields directly, so no change notifications or dimension updates run. A missing
        /// WorkPlane becomes a new one and a missing id becomes null, and then Transform3d is
        /// rebuilt.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            this._workPlane = props.GetWorkPlane("WorkPlane") ?? new WorkPlane();
            this._sourceReferencePlaneId = (!props.ContainsKey("SourceReferencePlaneId")) ? (long?)null : props.GetLong("SourceReferencePlaneId");
            this.UpdateTransform();
        }
        #endregion

        public override LcElement Clone() {
            LcSketchPlane plane = new LcSketchPlane();
            plane.Copy(this);
            return plane;
        }
        /// <summary>
        /// Only an LcSketchPlane source copies the plane fields. The work plane is cloned, or
        /// replaced by a new one if the source's is null, and Transform3d is rebuilt from it rather
        /// than copied.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src);
            if (src is LcSketchPlane che) {
                this._workPlane = che._workPlane?.Clone() ?? new WorkPlane();
                this._sourceReferencePlaneId = che.SourceReferencePlaneId;
                this.UpdateTransform();
            }
        }

        public ListEx<Vector3> Snap3dPoints => new ListEx<Vector3>();

        public object Rt3DAction { get => null; }

        public void ResetCache() {
        }

        public void OnModelCreateAfter(ModelObject node) {
        }

        public void OnNodeRenderAfter(ModelNode node) {
        }

        public void OnModelRemoveAfter(ModelObject node) {
        }

        public void OnModelChangeAfter(ModelObject node) {
        }

        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes) {
            IElement3dExtensions.DefaultOnModelBatchNotify(this, groupedNodes);
        }
    }
}
