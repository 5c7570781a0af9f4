using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 圆弧：its geometry is the Arc2d in Curve; centre, radius, angles and the start, end and
    /// mid points read and write that arc.
    /// </summary>
    public class LcArc : LcCurve2d
    {
        public Arc2d Arc => base.Curve as Arc2d;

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
            set { if (Arc != null) { Arc.Startp = value; ResetBoundingBox(); } }
        }

        public Vector2 Endp
        {
            get => Arc?.Endp;
            set { if (Arc != null) { Arc.Endp = value; ResetBoundingBox(); } }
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

        public LcArc(Vector2 center, double radius, double startAngle, double endAngle) : this()
        {
            this.Curve = new Arc2d(startAngle, endAngle, center, radius, false);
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
