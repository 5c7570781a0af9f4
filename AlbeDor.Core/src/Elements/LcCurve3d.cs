/*
 * Wraps a Curve3d geometry object as a document element with a work plane, a sketch plane id and a
 * transform. Curve3d and SketchPlaneId are written through SetProps with property ids. SetProp
 * raises before and after notifications and informs bound 3D dimensions, and GetProp reads the
 * values back. Translate replaces the curve through the setter, while Copy writes the fields
 * directly. LcCircle3d builds on this class by overriding GetPoints and reusing Copy.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 3D二义图元类
    /// </summary>
    public class LcCurve3d : LcElement, IElement3d
    {
        /// <summary>
        /// Property ids handled in SetProp and GetProp.
        /// </summary>
        public const int PN_Curve = 10111;
        public const int PN_SketchPlaneId = 10112;

        Curve3d curve3d;

        public Curve3d Curve3d
        {
            get
            {
                return curve3d;
            }
            set
            {
                SetProps((PN_Curve, value));
            }
        }

        /// <summary>
        /// 工作平面
        /// </summary>
        public LcWorkPlane3d WorkPlane;

        long _sketchPlaneId;
        /// <summary>
        /// 草图平面ID
        /// </summary>
        public long SketchPlaneId
        {
            get
            {
                return _sketchPlaneId;
            }
            set
            {
                SetProps((PN_SketchPlaneId, value));
            }
        }

        /// <summary>
        /// The flag is stored on the curve itself, so Curve3d must be set before it is read or
        /// written.
        /// </summary>
        public bool IsRefLine
        {
            get => Curve3d.IsRefLine;
            set => Curve3d.IsRefLine = value;
        }

        public Transform3d Transform3d { get; set; }

        object _action = null;
        public object Rt3DAction
        {
            get
            {
                if (_action == null)
                {
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                }
                return _action;
            }
        }

        /// <summary>
        /// Projects the curve's points to 2D with ToVector2 and grows an empty box around them, so
        /// the Z coordinate does not affect the result.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 box = new Box2();
            box.ExpandByPoints(Curve3d.GetPoints().Select(n => n.ToVector2()).ToArray());

            return box;
        }
        #region Prop接口实现

        /// <summary>
        /// The base handles the id first; only when it declines are the curve and sketch-plane ids
        /// handled here. Both cases notify bound dimensions between the before and after
        /// notifications. The method returns true in every case.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Curve:
                        {
                            Curve3d oldVal = curve3d;
                            OnPropertyChangedBefore("Curve3d", oldVal, propVal);

                            // A cast rather than as, so a value that is not a Curve3d throws
                            // instead of becoming null.
                            curve3d = (Curve3d)propVal;

                            //曲线类型可能发生变化，需更新捕捉点缓存
                            ResetCache();

                            BingDimmensions3?.ForEach(d => d.OnReferenceEleChange(this));
                            OnPropertyChangedAfter("Curve3d", oldVal, propVal);
                            break;
                        }

                    case PN_SketchPlaneId:
                        {
                            long oldVal = _sketchPlaneId;

                            OnPropertyChangedBefore("SketchPlaneId", oldVal, propVal);

                            _sketchPlaneId = (long)propVal;

                            BingDimmensions3?.ForEach(d => d.OnReferenceEleChange(this));
                            OnPropertyChangedAfter("SketchPlaneId", oldVal, propVal);
                            break;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the base value first and replaces it for the two ids owned here.
        /// </summary>
        protected override object GetProp(int propId)
        {
            object value = base.GetProp(propId);
            switch (propId)
            {
                case PN_Curve:
                    value = curve3d;
                    break;
                case PN_SketchPlaneId:
                    value = _sketchPlaneId;
                    break;
            }
            return value;
        }

        #endregion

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

        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();

        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                var count = snap3dPoints.Count;
                return snap3dPoints;
            }

        }
        public virtual void Translate(Vector3 offset)
        {
            // Translates a clone and assigns it back through the setter. Listeners therefore
            // receive the old and new curves as distinct objects, and the previous curve object is
            // not changed.
            Curve3d = Curve3d.Clone().Translate(offset);
        }

        public new void ResetCache()
        {
        }

        #region 图元动态粘贴
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcCurve3d div = (LcCurve3d)src;
            // Type is copied as well, so a copy takes the source's tag; a reference-curve circle
            // stays one.
            Type = div.Type;

            // Copies into the existing curve when one is set, which must be compatible with the
            // source's curve; otherwise the source's curve is cloned.
            if (curve3d == null)
            {
                if (div.Curve3d != null) curve3d = div.Curve3d.Clone();
            }
            else Curve3d.Copy(div.Curve3d);

            if (WorkPlane == null)
            {
                if (div.WorkPlane != null)
                    WorkPlane = div.WorkPlane.Clone() as LcWorkPlane3d;
            }
            else WorkPlane.Copy(div.WorkPlane);

            // Set after the curve is in place because the flag lives on Curve3d. The sketch-plane
            // id goes straight to the field, skipping notifications as the curve does above.
            IsRefLine = div.IsRefLine;
            _sketchPlaneId = div.SketchPlaneId;
            // If this element already has a transform and the source has none, it becomes a fresh
            // Transform3d rather than null.
            if (Transform3d == null)
            {
                if (div.Transform3d != null) Transform3d = div.Transform3d.Clone();

            }
            else
            {
                if (div.Transform3d != null)
                    Transform3d.Copy(div.Transform3d);
                else
                    Transform3d = new Transform3d();
            }
        }

        public override LcElement Clone()
        {
            LcCurve3d div = new LcCurve3d();
            div.Copy(this);
            return div;
        }

        /// <summary>
        /// Returns null here; LcCircle3d overrides it to sample points.
        /// </summary>
        public virtual List<Vector3> GetPoints()
        {
            return null;
        }
        #endregion

        #region 序列化
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Curve3d is restored through its setter and raises notifications. SketchPlaneId
            // defaults to 0 when the key is absent, which matches ToDictionary omitting a zero id.
            Curve3d = props.GetCurve3d("Curve3d");
            WorkPlane = props.GetElement<LcWorkPlane3d>("WorkPlane", Document);
            Transform3d = props.GetTransform3("Transform3d");
            _sketchPlaneId = props.ContainsKey("SketchPlaneId") ? props.GetLong("SketchPlaneId") : 0;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Curve3d", Curve3d);
            dict.Add("WorkPlane", WorkPlane);
            dict.Add("Transform3d", Transform3d);

            if (SketchPlaneId != 0) dict.Add("SketchPlaneId", SketchPlaneId);
            return dict;
        }
        #endregion
    }
}
