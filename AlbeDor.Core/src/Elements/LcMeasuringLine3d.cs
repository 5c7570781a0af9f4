/*
 * Keeps a 3D measuring line as two points and its optional Transform3d. Property setters go
 * through SetProps into SetProp, which assigns the field and raises before and after change
 * events, and GetProp reads the same ids back. Clone builds a blank element and relies on Copy to
 * allocate and fill the points. ToDictionary and FromDictionary save and load the points, and
 * loading goes through the setters, so change events fire. Rt3DAction finds its action by element
 * Type in LcDocument.Element3dActions, and batch notifications go to the shared default handler.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    using global::System.Dynamic;
    /// <summary>
    /// Measuring line in 3D made of two points, with the same change-tracking pattern as
    /// LcLinearSize3d.
    /// </summary>
    public class LcMeasuringLine3d : LcElement, IElement3d {

        /// <summary>
        /// Ids that SetProps hands to SetProp and GetProp; base.SetProp is tried first, so they
        /// take effect only for ids the base does not claim.
        /// </summary>
        public const int PN_Start = 10111;
        public const int PN_End = 10112;

        /// <summary>
        /// Both stay null on a new element until a setter or Copy assigns them.
        /// </summary>
        Vector3 start;
        Vector3 end;
        object _action;

        #region Properties
        public Vector3 Start {
            get { return start; }
            set {
                // Writes through SetProps rather than the field, so every assignment raises change
                // events.
                this.SetProps((PN_Start, value));
            }
        }
        public Vector3 End {
            get { return end; }
            set {
                this.SetProps((PN_End, value));
            }
        }
        #endregion

        /// <summary>
        /// Projection to 2D drops Z. Both points must be non-null.
        /// </summary>
        public override Box2 GetBoundingBox() {
            return new Box2().ExpandByPoints(Start.ToVector2(), End.ToVector2());
        }

        /// <summary>
        /// As in LcLinearSize3d, After events are raised under the name "Curve3d", and only a
        /// change to Start resets the cache.
        /// </summary>
        protected override bool SetProp(int propId, object propVal) {
            // A true result from the base means it handled the id, and the local switch is
            // skipped.
            if (base.SetProp(propId, propVal)) {
                return true;
            }
            switch (propId) {
                // The After event gets this.start after assignment, so both its values are the new
                // point: with start A set to B, the events are Before("Start", A, B) and
                // After("Curve3d", B, B).
                case PN_Start: this.OnPropertyChangedBefore("Start", this.start, propVal); this.start = (Vector3)propVal;
                    this.ResetCache(); this.OnPropertyChangedAfter("Curve3d", this.start, propVal); break;

                case PN_End: this.OnPropertyChangedBefore("End", this.end, propVal); this.end = (Vector3)propVal;
                    this.OnPropertyChangedAfter("Curve3d", this.end, propVal); break;

                // Returning false tells the caller the id was not handled here.
                default: return false;
            }
            return true;
        }
        protected override object GetProp(int propId) {
            // For the ids below the base result is replaced; any other id keeps whatever the base
            // returned.
            var ret = base.GetProp(propId);
            switch (propId) {
                case PN_Start: ret = this.start; break;
                case PN_End: ret = this.end; break;
            }
            return ret;
        }

        #region Runtime3d
        public Transform3d Transform3d { get; set; }
        #endregion
        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();
        public LcMeasuringLine3d() {
            this.Type = BuiltinElementType.MeasuringLine3d;
        }
        public override LcElement Clone() {
            // The new element has null points; Copy allocates them before copying.
            var res = new LcMeasuringLine3d();
            res.Copy(this);
            return res;
        }
        /// <summary>
        /// Copies into the existing Start and End instances, creating them first when a freshly
        /// built element does not have them yet.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src); var s = src as LcMeasuringLine3d;
            this.start = this.start ?? new Vector3();
            this.end = this.end ?? new Vector3();
            // Copies values into this element's vectors; the source's Start and End must be
            // non-null.
            this.Start.Copy(s.Start);
            this.End.Copy(s.End);
            this.Transform3d = s.Transform3d?.Clone();
        }

        public object Rt3DAction {
            get {
                // The result is cached only when found; a missing entry leaves _action null, so
                // the lookup runs again on every read.
                if (_action == null)
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                return _action;
            }
        }

        /// <summary>
        /// Hands out the same list as the public snap3dPoints field, so changes through either one
        /// are seen by both.
        /// </summary>
        public ListEx<Vector3> Snap3dPoints {
            get {
                var count = this.snap3dPoints.Count;
                return this.snap3dPoints;
            }
        }

        public void ResetCache() {
        }

        /// <summary>
        /// Transform3d is written only when set.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            dict.Add("Start", this.Start);
            dict.Add("End", this.End);
            if (this.Transform3d != null)
                dict.Add("Transform3d", this.Transform3d);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            // Keys that are missing leave the current values as they are.
            if (props.TryGetValue("Start", out var startPoint)) {
                this.Start = startPoint.ToVector3();
            }
            if (props.TryGetValue("End", out var endPoint)) {
                this.End = endPoint.ToVector3();
            }
            if (props.TryGetValue("Transform3d", out var trans)) {
                this.Transform3d = trans.ToTransform3();
            }
        }

        /// <summary>
        /// These model hooks do nothing for this element.
        /// </summary>
        public void OnModelCreateAfter(ModelObject node) {
        }

        public void OnNodeRenderAfter(ModelNode node) {
        }

        public void OnModelRemoveAfter(ModelObject node) {
        }

        public void OnModelChangeAfter(ModelObject node) {
        }

        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes) {
            // Uses the shared default handling for grouped dirty nodes.
            IElement3dExtensions.DefaultOnModelBatchNotify(this, groupedNodes);
        }
    }
}
