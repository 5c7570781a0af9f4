/*
 * Defines a 3D linear dimension element whose start point, end point, label text and label
 * position live in private fields and change only through the SetProps pipeline keyed by the PN_
 * constants. Each setter hands its id and value to SetProp, which raises before and after change
 * notifications around the field write, and GetProp reads the values back by the same ids.
 * Serialization writes the four values plus an optional Transform3d. Reading back goes through the
 * setters, so the same notifications fire.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    using global::System.Dynamic;
    public class LcLinearSize3d : LcElement, IElement3d {

        /// <summary>
        /// Property ids shared by the setters, SetProp and GetProp; each property must use the same
        /// id in all three places.
        /// </summary>
        public const int PN_Start = 10111;
        public const int PN_End = 10112;
        public const int PN_Text = 10113;
        public const int PN_TextPos = 10114;

        Vector3 start;
        Vector3 end;
        string text;
        Vector3 textPos;
        object _action;

        #region Properties
        public Vector3 Start {
            get { return start; }
            set {
                this.SetProps((PN_Start, value));
            }
        }
        public Vector3 End {
            get { return end; }
            set {
                this.SetProps((PN_End, value));
            }
        }
        public string Text {
            get { return text; }
            set {
                this.SetProps((PN_Text, value));
            }
        }
        public Vector3 TextPos {
            get { return textPos; }
            set {
                this.SetProps((PN_TextPos, value));
            }
        }

        #endregion

        /// <summary>
        /// Builds a 2D box around the 2D forms of Start, End and TextPos, so all three must be set
        /// before this is called.
        /// </summary>
        public override Box2 GetBoundingBox() {
            return new Box2().ExpandByPoints(Start.ToVector2(), End.ToVector2(), TextPos.ToVector2());
        }

        /// <summary>
        /// The base class handles its own ids first, and only when it returns false are this
        /// element's ids tried. An unknown id returns false so the caller can tell it was not
        /// applied. Only a Start change also calls ResetCache.
        /// </summary>
        protected override bool SetProp(int propId, object propVal) {
            if (base.SetProp(propId, propVal)) {
                return true;
            }
            switch (propId) {
                case PN_Start: this.OnPropertyChangedBefore("Start", this.start, propVal); this.start = (Vector3)propVal;
                    this.ResetCache(); this.OnPropertyChangedAfter("Curve3d", this.start, propVal); break;

                case PN_End: this.OnPropertyChangedBefore("End", this.end, propVal); this.end = (Vector3)propVal;
                    this.OnPropertyChangedAfter("Curve3d", this.end, propVal); break;

                case PN_Text: this.OnPropertyChangedBefore("Text", this.text, propVal); this.text = (string)propVal;
                    this.OnPropertyChangedAfter("Curve3d", this.text, propVal); break;

                case PN_TextPos: this.OnPropertyChangedBefore("TextPos", this.textPos, propVal); this.textPos = (Vector3)propVal;
                    this.OnPropertyChangedAfter("Curve3d", this.textPos, propVal); break;

                default: return false;
            }
            return true;
        }
        /// <summary>
        /// Starts from the base result and overrides it for this element's four ids, so any other
        /// id returns whatever the base gave.
        /// </summary>
        protected override object GetProp(int propId) {
            var ret = base.GetProp(propId);
            switch (propId) {
                case PN_Start: ret = this.start; break;
                case PN_End: ret = this.end; break;
                case PN_Text: ret = this.text; break;
                case PN_TextPos: ret = this.textPos; break;
            }
            return ret;
        }

        #region Runtime3d
        public Transform3d Transform3d { get; set; }
        #endregion
        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();
        public LcLinearSize3d() {
            this.Type = BuiltinElementType.LinearSize3d;
        }
        /// <summary>
        /// Allocates the three vectors before Copy because Copy writes into the existing Start, End
        /// and TextPos objects through Vector3.Copy. On a fresh instance those fields are null.
        /// </summary>
        public override LcElement Clone() {
            var res = new LcLinearSize3d();
            res.start = new Vector3();
            res.end = new Vector3();
            res.textPos = new Vector3();
            res.Copy(this);
            return res;
        }
        /// <summary>
        /// Points are copied by value into this element's existing vectors, so those vectors must
        /// be non-null. Text goes through its setter, and Transform3d is cloned, or becomes null
        /// when the source has none.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src); var s = src as LcLinearSize3d;
            this.Start.Copy(s.Start);
            this.End.Copy(s.End);
            this.TextPos.Copy(s.TextPos);
            this.Text = s.Text;
            this.Transform3d = s.Transform3d?.Clone();
        }

        public object Rt3DAction {
            get {
                if (_action == null)
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                return _action;
            }
        }

        public ListEx<Vector3> Snap3dPoints {
            get {
                var count = this.snap3dPoints.Count;
                return this.snap3dPoints;
            }
        }

        public void ResetCache() {
        }

        /// <summary>
        /// Dictionary.Add throws if base.ToDictionary already added any of these keys. Transform3d
        /// is written only when set.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            dict.Add("Start", this.Start);
            dict.Add("End", this.End);
            dict.Add("Text", this.Text);
            dict.Add("TextPos", this.TextPos);
            if (this.Transform3d != null)
                dict.Add("Transform3d", this.Transform3d);
            return dict;
        }

        /// <summary>
        /// Every key is optional, and a missing key leaves the current value. Each value read goes
        /// through its setter, so it raises change notifications. A missing Transform3d keeps
        /// whatever transform is already present.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            if(props.TryGetValue("Start", out var startPoint)) {
                this.Start = startPoint.ToVector3();
            }
            if (props.TryGetValue("End", out var endPoint)) {
                this.End = endPoint.ToVector3();
            }
            if (props.TryGetValue("Text", out var txt)) {
                this.Text = txt.ToString();
            }
            if (props.TryGetValue("TextPos", out var txtPoint)) {
                this.TextPos = txtPoint.ToVector3();
            }
            if (props.TryGetValue("Transform3d", out var trans)) {
                this.Transform3d = trans.ToTransform3();
            }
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
