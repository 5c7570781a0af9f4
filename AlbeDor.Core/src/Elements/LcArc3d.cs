using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    public class LcArc3d : LcCurve3d
    {
        /// <summary>
        /// Cast with as, so Arc is null when Curve3d holds anything other than an Arc3d.
        /// </summary>
        public AlbeDor.MathLib.Arc3d Arc => Curve3d as AlbeDor.MathLib.Arc3d;
        /// <summary>
        /// Wraps an Arc3d as a document element, and every geometric property reads and writes
        /// straight through to the Arc3d that the parameterless constructor puts in Curve3d. The
        /// other constructor chains to it, fills the arc and can retag the element as a reference
        /// curve. Copy moves every arc field, and Clone starts from a new element with its own
        /// Arc3d, so the clone has a separate geometry object.
        /// </summary>
        public Vector3 Center
        {
            get => Arc.Center;
            set
            {
                Arc.Center = value;
            }
        }
        public double Radius
        {
            get => Arc.Radius;
            set => Arc.Radius = value;
        }
        public double StartAngle
        {
            get => Arc.StartAngle;
            set => Arc.StartAngle = value;
        }
        public double EndAngle
        {
            get => Arc.EndAngle;
            set => Arc.EndAngle = value;
        }
        public Vector3 Normal
        {
            get => Arc.Normal;
            set => Arc.Normal=value; 
        }
        public Vector3 XAxis
        {
            get => Arc.XAxis;
            set => Arc.XAxis=value;
        }

        public bool IsClockwise 
        {
            get=>Arc.IsClockwise;
            set => Arc.IsClockwise=value;
        }
        /// <summary>
        /// Uses the absolute span, so the order of the angles does not matter; for example,
        /// StartAngle 0 and EndAngle 2π gives a span of 2π and counts as closed.
        /// </summary>
        public bool IsClosed => Math.Abs(EndAngle - StartAngle) >= Math.PI * 2.0;
        public LcArc3d()
        {
            this.Type = BuiltinElementType.LcArc3;
            Curve3d = new Arc3d();
        }
        /// <summary>
        /// Normal and XAxis are not parameters and keep the values of the new Arc3d.
        /// </summary>
        public LcArc3d(Vector3 center, double radius, double startAngle, double endAngle,bool isClockwise=false, bool isRefLine=false) : this()
        {
            this.Center = center;
            this.Radius = radius;
            this.StartAngle = startAngle;
            this.EndAngle = endAngle;
            this.IsClockwise= isClockwise;
            // Replaces the LcArc3 type that this() set.
            if (isRefLine)
            {
                this.Type = BuiltinElementType.LcReferCurve3;
            }
        }
        /// <summary>
        /// Samples a fresh Arc3d built with this arc's Normal and XAxis, so the points follow this
        /// arc's orientation.
        /// </summary>
        public override List<Vector3> GetPoints()
        {
            return new Arc3d() { Center = Center, Radius = Radius, StartAngle = StartAngle, EndAngle = EndAngle, IsClockwise = IsClockwise, Normal = Normal, XAxis = XAxis }.GetPoints(0);
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);

            // src must be an LcArc3d; the as cast gives null otherwise.
            var arc = src as LcArc3d;
            this.Center = arc.Center;
            this.Radius = arc.Radius;
            this.StartAngle = arc.StartAngle;
            this.EndAngle = arc.EndAngle;
            this.IsClockwise = arc.IsClockwise;
            this.Normal = arc.Normal;
            this.XAxis = arc.XAxis;
        }

        public override LcElement Clone()
        {
            // Copy writes into the Arc3d created by the constructor, so this arc's geometry object
            // is not reused.
            var clone = new LcArc3d();
            clone.Copy(this);
            return clone;
        }

    }
}
