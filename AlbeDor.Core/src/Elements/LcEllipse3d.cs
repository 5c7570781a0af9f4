/*
 * Wraps an Ellipse3d held in the base Curve3d slot as a document element. Every geometric property
 * reads and writes straight through to that curve, so the element keeps no geometric state of its
 * own. Construction installs a fresh Ellipse3d first, which every other member depends on, and the
 * full constructor then fills it through those pass-through setters. GetPoints samples a temporary
 * copy of the curve, while Copy and Clone transfer the values one property at a time.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    public class LcEllipse3d : LcCurve3d {

        /// <summary>
        /// Returns null if Curve3d holds anything other than an Ellipse3d, and then every
        /// pass-through property below throws.
        /// </summary>
        public Ellipse3d Ellipse {
            get { return this.Curve3d as Ellipse3d; }
        }
        public Vector3 Center {
            get { return this.Ellipse.Center; }
            set { this.Ellipse.Center = value; }
        }        
        public double RadiusX {
            get { return this.Ellipse.RadiusX; }
            set { this.Ellipse.RadiusX = value; }
        }
        public double RadiusY {
            get { return this.Ellipse.RadiusY; }
            set { this.Ellipse.RadiusY = value; }
        }
        public double StartAngle {
            get { return this.Ellipse.StartAngle; }
            set { this.Ellipse.StartAngle = value; }
        }
        public double EndAngle {
            get { return this.Ellipse.EndAngle; }
            set { this.Ellipse.EndAngle = value; }
        }
        /// <summary>
        /// 是否顺时针
        /// </summary>
        public bool IsClockwise {
            get { return this.Ellipse.IsClockwise; }
            set { this.Ellipse.IsClockwise = value; }
        }
        /// <summary>
        /// 法向
        /// </summary>
        public Vector3 Normal {
            get { return this.Ellipse.Normal; }
            set { this.Ellipse.Normal = value; }
        }
        public double Rotation {
            get { return this.Ellipse.Rotation; }
            set { this.Ellipse.Rotation = value; }
        }

        public LcEllipse3d() {
            this.Type = BuiltinElementType.LcEllipse3;
            this.Curve3d = new Ellipse3d();
        }
        /// <summary>
        /// Chains to the parameterless constructor so the Ellipse3d exists before the setters below
        /// write into it. With isRefLine true, the element type becomes LcReferCurve3 instead of
        /// LcEllipse3.
        /// </summary>
        public LcEllipse3d(Vector3 center, double radiusX, double radiusY, double stAngle, double endAngle, 
            Vector3 normal, double rotation, bool isRefLine = false) : this() {
            this.Center = center;
            this.RadiusX = radiusX;
            this.RadiusY = radiusY;
            this.StartAngle = stAngle;
            this.EndAngle = endAngle;
            this.Normal = normal;
            this.Rotation = rotation;
            this.IsClockwise = isRefLine;
            if (isRefLine) this.Type = BuiltinElementType.LcReferCurve3;
        }

        /// <summary>
        /// Builds a temporary Ellipse3d from the current values and calls its GetPoints with 32.
        /// Each returned point is then shifted by Center before the list is returned, and the
        /// stored curve is not touched.
        /// </summary>
        public override List<Vector3> GetPoints() {
            var normal = this.Ellipse.Normal;

            var pns = new Ellipse3d() {
                Center = this.Ellipse.Center, RadiusX = this.RadiusX, RadiusY = this.RadiusY, 
                StartAngle = this.StartAngle, EndAngle = this.EndAngle, IsClockwise=this.IsClockwise,
                Rotation = this.Rotation, Normal = normal
            }.GetPoints(32);
            foreach(var p in pns) {
                p.Add(this.Center);
            }
            return pns;
        }

        /// <summary>
        /// src must be an LcEllipse3d; any other type makes the cast null, and the first member
        /// read throws.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src); 
            var eli = src as LcEllipse3d;
            this.Center = eli.Center;
            this.Rotation = eli.Rotation;
            this.RadiusX = eli.RadiusX;
            this.RadiusY = eli.RadiusY;
            this.StartAngle = eli.StartAngle;
            this.EndAngle = eli.EndAngle;
            this.Normal = eli.Normal;
            this.IsClockwise = eli.IsClockwise;
        }

        public override LcElement Clone() {
            var clone = new LcEllipse3d();
            clone.Copy(this);
            return clone;
        }
    }
}
