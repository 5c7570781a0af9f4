using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 圆弧：its geometry is the Arc2d in Curve; centre, radius, angles and the start, end and
    /// mid points read and write that arc; a new start or end point also turns its angle there.
    /// </summary>
    public class LcArc : LcCurve2d
    {
        public Arc2d Arc => base.Curve as Arc2d;

        public const int PN_Start = 10161;
        public const int PN_End = 10162;
        public const int PN_Mid = 10163;
        public const int PN_Center = 10164;
        public const int PN_Radius = 10165;
        /// <summary>Radians, as StartAngle.</summary>
        public const int PN_StartAngle = 10166;
        /// <summary>Radians, as EndAngle.</summary>
        public const int PN_EndAngle = 10167;

        public Vector2 Center
        {
            get => Arc?.Center;
            set { if (Arc != null) { Arc.Center = value; ResetBoundingBox(); } }
        }

        public double Radius
        {
            get => Arc?.Radius ?? 0;
            set { if (Arc != null) { Arc.Radius = value; ResetBoundingBox(); } }
        }

        /// <summary>Radians.</summary>
        public double StartAngle
        {
            get => Arc?.StartAngle ?? 0;
            set { if (Arc != null) { Arc.StartAngle = value; ResetBoundingBox(); } }
        }

        /// <summary>Radians.</summary>
        public double EndAngle
        {
            get => Arc?.EndAngle ?? 0;
            set { if (Arc != null) { Arc.EndAngle = value; ResetBoundingBox(); } }
        }

        public Vector2 Startp
        {
            get => Arc?.Startp;
            set { if (Arc != null) { if (value != null && Arc.Center != null) Arc.StartAngle = Arc2d.GetAngle(Arc.Center, value); Arc.Startp = value; ResetBoundingBox(); } }
        }

        public Vector2 Endp
        {
            get => Arc?.Endp;
            set { if (Arc != null) { if (value != null && Arc.Center != null) Arc.EndAngle = Arc2d.GetAngle(Arc.Center, value); Arc.Endp = value; ResetBoundingBox(); } }
        }

        public Vector2 Midp
        {
            get => Arc?.Midp;
            set { if (Arc != null) Arc.Midp = value; }
        }

        public LcArc() : base()
        {
            Type = BuiltinElementType.Arc;
            this.Curve = new Arc2d();
            this.Curve.ParentElement = this;
        }

        public LcArc(Vector2 center, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle, false) { }

        public LcArc(Vector2 center, double radius, double startAngle, double endAngle, bool isClockwise) : this()
        {
            this.Curve = new Arc2d(startAngle, endAngle, center, radius, isClockwise);
            this.Curve.ParentElement = this;
        }

        /// <summary>
        /// The point half way along the arc; the arc is taken to run from startp, so an arc whose
        /// end is startp is walked the other way round.
        /// </summary>
        public Vector2 Getmidpoint(Arc2d arc, Vector2 startp)
        {
            if (arc == null)
                return null;
            bool reversed = startp != null && arc.Endp != null && startp.Equals(arc.Endp) && !startp.Equals(arc.Startp);
            return arc.GetMidPoint(reversed ? !arc.IsClockwise : arc.IsClockwise);
        }

        /// <summary>
        /// The curve id goes to the base; the arc's points, centre, radius and angles are set
        /// through their properties, between the change notifications.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (propId == PN_Curve)
            {
                base.SetProp(propId, propVal);
                return true;
            }
            else if (base.SetProp(propId, propVal))
                return true;

            string name = PropName(propId);
            if (name == null)
                return false;
            object oldVal = GetProp(propId);
            OnPropertyChangedBefore(name, oldVal, propVal);
            switch (propId)
            {
                case PN_Start: Startp = propVal as Vector2; break;
                case PN_End: Endp = propVal as Vector2; break;
                case PN_Mid: Midp = propVal as Vector2; break;
                case PN_Center: Center = propVal as Vector2; break;
                case PN_Radius: Radius = Convert.ToDouble(propVal); break;
                case PN_StartAngle: StartAngle = Convert.ToDouble(propVal); break;
                case PN_EndAngle: EndAngle = Convert.ToDouble(propVal); break;
            }
            ResetBoundingBox();
            OnPropertyChangedAfter(name, oldVal, GetProp(propId));
            return true;
        }

        protected override object GetProp(int propId)
        {
            object val = base.GetProp(propId);
            if (val != null)
                return val;
            switch (propId)
            {
                case PN_Start: return Startp?.Clone();
                case PN_End: return Endp?.Clone();
                case PN_Mid: return Midp?.Clone();
                case PN_Center: return Center?.Clone();
                case PN_Radius: return Radius;
                case PN_StartAngle: return StartAngle;
                case PN_EndAngle: return EndAngle;
            }
            return null;
        }

        private static string PropName(int propId)
        {
            switch (propId)
            {
                case PN_Start: return nameof(Startp);
                case PN_End: return nameof(Endp);
                case PN_Mid: return nameof(Midp);
                case PN_Center: return nameof(Center);
                case PN_Radius: return nameof(Radius);
                case PN_StartAngle: return nameof(StartAngle);
                case PN_EndAngle: return nameof(EndAngle);
            }
            return null;
        }

        public override LcElement Clone()
        {
            LcArc arc = this.Document != null ? this.Document.CreateObject<LcArc>() : new LcArc();
            arc.Copy(this);
            if (this.Document != null)
                arc.Initilize(this.Document);
            return arc;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
        }
    }
}
