/*
 * Wraps an Ellipse2d curve as a document element: its geometry is read straight from that curve
 * and written through numbered property ids. Each setter hands an id/value pair to SetProps, and
 * SetProp then raises a before-change notification, writes the Ellipse2d field, raises an
 * after-change notification and resets the bounding box. A separate AxisX vector lives outside the
 * curve and is rebuilt from Rotation after a rotation change, a copy, a mirror or a rotation.
 * ToDictionary and FromDictionary persist AxisX and Rotation on top of whatever the base element
 * writes.
 */
using AlbeDor.MathLib;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    #region Ellipse
    public class LcEllipse : LcCurve2d
    {
        /// <summary>
        /// Property ids that SetProp and GetProp switch on. They must not clash with ids the base
        /// class handles, because base.SetProp and base.GetProp are consulted first.
        /// </summary>
        public const int PN_Center = 10120;
        public const int PN_RadiusX = 10121;
        public const int PN_RadiusY = 10122;
        public const int PN_Rotation = 10123;
        public const int PN_StartAngle = 10124;
        public const int PN_EndAngle = 10125;
        public const int PN_IsClockwise = 10126;

        /// <summary>
        /// Not part of the Ellipse2d. SetProp, Copy, Mirror and Rotate rebuild it by calling Set(1,
        /// 0) and then RotateAround the origin by Rotation on the vector held here.
        /// </summary>
        private Vector2 _axisX = Vector2.UnitX;
        /// <summary>
        /// 圆心
        /// </summary>
        public Vector2 Center 
        {
            // Returns the curve's own vector, and Vector2 is a reference type because SetProp uses
            // an as-cast on it. To move the centre, assign a new vector through the setter so the
            // change goes through SetProps instead of editing the returned instance.
            get => Ellipse.Center;
            set => SetProps((PN_Center, value));
        }
        public Vector2 AxisX 
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _axisX;
            // Replaces the held instance, so a vector assigned here is the one that later
            // Set/RotateAround calls act on.
            set => _axisX = value;
        }
        /// <summary>
        /// 旋转角度
        /// </summary>
        public double Rotation 
        {
            get => Ellipse.Rotation;
            set => SetProps((PN_Rotation, value));
        }
        public double RadiusX 
        {
            get => Ellipse.RadiusX;
            set => SetProps((PN_RadiusX, value));
        }
        public double RadiusY
        {
            get => Ellipse.RadiusY;
            set => SetProps((PN_RadiusY, value));
        }
        public double StartAngle 
        {
            get => Ellipse.StartAngle;
            set => SetProps((PN_StartAngle, value));
        }
        /// <summary>
        /// 终止角度
        /// </summary>
        public double EndAngle 
        {
            get => Ellipse.EndAngle;
            set => SetProps((PN_EndAngle, value));
        }
        /// <summary>
        /// 是否顺时针
        /// </summary>
        public bool IsClockwise 
        {
            get => Ellipse.IsClockwise;
            set => SetProps((PN_IsClockwise, value));
        }
        /// <summary>
        /// Every geometry getter goes through this cast, which gives null if Curve holds anything
        /// other than an Ellipse2d.
        /// </summary>
        public Ellipse2d Ellipse => Curve as Ellipse2d;
        public LcEllipse() : base()
        {
            Curve = new Ellipse2d();
            Type = BuiltinElementType.Ellipse;
        }
        /// <summary>
        /// Each argument goes through its setter, so each one raises its own change notifications.
        /// The default angles 0 to 2π span a full turn, and IsClockwise is always reset to false.
        /// </summary>
        public LcEllipse(Vector2 center, double radiusX, double radiusY, double rotation, double startAngle = 0, double endAngle = Math.PI * 2) : this()
        {
            Center = center;
            Rotation = rotation;
            RadiusX = radiusX;
            RadiusY = radiusY;
            StartAngle = startAngle;
            EndAngle = endAngle;
            IsClockwise = false;
        }
        public override LcElement Clone()
        {
            // Requires Document to be set, because the copy is created by the document, filled
            // from this element, and then initialised against the same document.
            var ret = Document.CreateObject<LcEllipse>();
            ret.Copy(this);
            ret.Initilize(Document);
            return ret;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // Rotation is read after base.Copy has run, so AxisX follows the rotation this element
            // now holds.
            AxisX.Set(1, 0).RotateAround(0, 0, Rotation);
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // Ids the base class recognises are handled there first. Returning false for an
            // unknown id tells the caller nothing was set.
            if (base.SetProp(propId, propVal)) return true;
            switch (propId)
            {
                case PN_Center:
                    {
                        var oldVal = Center;
                        OnPropertyChangedBefore(nameof(Center), oldVal, propVal);
                        // The as-cast turns a value of any other type into null instead of
                        // throwing. The other cases unbox, so they need exactly a boxed double or
                        // bool, and a boxed int fails.
                        Ellipse.Center = propVal as Vector2;
                        // The after-notification re-reads Center, so it reports the value as the
                        // Ellipse2d stored it rather than the raw propVal. The other cases do the
                        // same.
                        OnPropertyChangedAfter(nameof(Center), oldVal, Center);
                    }
                    break;
                case PN_Rotation:
                    {
                        var oldVal = Rotation;
                        OnPropertyChangedBefore(nameof(Rotation), oldVal, propVal);
                        var rotation = (double)propVal;
                        Ellipse.Rotation = rotation;
                        // AxisX is rebuilt before the after-notification, so listeners already see
                        // an axis that matches the new rotation.
                        AxisX.Set(1, 0).RotateAround(0, 0, rotation);
                        OnPropertyChangedAfter(nameof(Rotation), oldVal, Rotation);
                    }
                    break;
                case PN_RadiusX:
                    {
                        var oldVal = RadiusX;
                        OnPropertyChangedBefore(nameof(RadiusX), oldVal, propVal);
                        Ellipse.RadiusX = (double)propVal;
                        OnPropertyChangedAfter(nameof(RadiusX), oldVal, RadiusX);
                    }
                    break;
                case PN_RadiusY:
                    {
                        var oldVal = RadiusY;
                        OnPropertyChangedBefore(nameof(RadiusY), oldVal, propVal);
                        Ellipse.RadiusY = (double)propVal;
                        OnPropertyChangedAfter(nameof(RadiusY), oldVal, RadiusY);
                    }
                    break;
                case PN_StartAngle:
                    {
                        var oldVal = StartAngle;
                        OnPropertyChangedBefore(nameof(StartAngle), oldVal, propVal);
                        Ellipse.StartAngle = (double)propVal;
                        OnPropertyChangedAfter(nameof(StartAngle), oldVal, StartAngle);
                    }
                    break;
                case PN_EndAngle:
                    {
                        var oldVal = EndAngle;
                        OnPropertyChangedBefore(nameof(EndAngle), oldVal, propVal);
                        Ellipse.EndAngle = (double)propVal;
                        OnPropertyChangedAfter(nameof(EndAngle), oldVal, EndAngle);
                    }
                    break;
                case PN_IsClockwise:
                    {
                        var oldVal = IsClockwise;
                        OnPropertyChangedBefore(nameof(IsClockwise), oldVal, propVal);
                        Ellipse.IsClockwise = (bool)propVal;
                        OnPropertyChangedAfter(nameof(IsClockwise), oldVal, IsClockwise);
                    }
                    break;
                default: return false;
            }
            // Reached only for a handled id, so an unknown id leaves the cached bounding box as it
            // was.
            ResetBoundingBox();
            return true;
        }
        protected override object GetProp(int propId)
        {
            // A non-null base result wins. The values below are boxed, so a handled id never
            // returns null and an unknown id falls through to null.
            var value = base.GetProp(propId);
            if (value != null) return value;
            switch (propId)
            {
                case PN_Center:
                    return Center;
                case PN_Rotation:
                    return Rotation;
                case PN_RadiusX:
                    return RadiusX;
                case PN_RadiusY:
                    return RadiusY;
                case PN_StartAngle:
                    return StartAngle;
                case PN_EndAngle:
                    return EndAngle;
                case PN_IsClockwise:
                    return IsClockwise;
                default:
                    return value;
            }
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The base transform can change Rotation, so AxisX is rebuilt from it afterwards.
            // Rotate below follows the same order.
            base.Mirror(axisStart, axisEnd);
            AxisX.Set(1, 0).RotateAround(0, 0, Rotation);
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            base.Rotate(basePoint, rotateAngle);
            AxisX.Set(1, 0).RotateAround(0, 0, Rotation);
        }
        public override System.Collections.Generic.Dictionary<string, PropertyObject> ToDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Dictionary.Add throws if the base already wrote either key.
            dict.Add("AxisX", AxisX);
            dict.Add("Rotation", Rotation);
            return dict;
        }
        public override void FromDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> props)
        {
            // Reads back the two keys ToDictionary adds, with Rotation assigned through its setter
            // after AxisX.Copy has run.
            base.FromDictionary(props);
            AxisX.Copy(props.GetVector2("AxisX"));
            Rotation = props.GetDouble("Rotation");
        }
        public override System.Collections.Generic.List<Vector2> GetStartPEndP()
        {
            // Returns exactly two points, start first and end second, computed by Ellipse2d's
            // static helpers from the wrapped curve.
            System.Collections.Generic.List<Vector2> list = new System.Collections.Generic.List<Vector2>();
            LcEllipse tmp_ellipse = this;
            list.Add(Ellipse2d.GetEllipseSP(tmp_ellipse.Ellipse));
            list.Add(Ellipse2d.GetEllipseEP(tmp_ellipse.Ellipse));
            return list;
        }
    }
    #endregion Ellipse
}
