/*
 * Wraps a Line3d stored in the base Curve3d slot as a document element, with Start and End reading
 * and writing straight through to it.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements {
    public class LcLine3d : LcCurve3d {

        public Vector3 Start {
            get { return this.Line.Start; }
            set { this.Line.Start = value; }
        }
        public Vector3 End {
            get { return this.Line.End; }
            set { this.Line.End = value; }
        }

        /// <summary>
        /// Works on a clone of End, so subtracting Start and normalizing leave End unchanged. For
        /// Start (0,0,0) and End (3,4,0), the result is (0.6,0.8,0).
        /// </summary>
        public Vector3 Dir {
            get { return this.End.Clone().Sub(this.Start).Normalize(); }
        }

        public Line3d Line {
            get { return this.Curve3d as Line3d; }
        }

        public LcLine3d() {
            this.Type = BuiltinElementType.LcLine3;
            this.Curve3d = new Line3d();
        }
        public LcLine3d(Vector3 start, Vector3 end, bool isRefLine = false) : this() {
            this.Start = start;
            this.End = end;
            if (isRefLine) this.Type = BuiltinElementType.LcReferCurve3;
        }

        /// <summary>
        /// Returns clones, so callers can change these points without moving the line.
        /// </summary>
        public override List<Vector3> GetPoints() {
            return new List<Vector3>() { this.Start.Clone(), this.End.Clone() };
        }

        /// <summary>
        /// src must be an LcLine3d; otherwise the cast gives null and reading Start throws.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src); 
            var lin = src as LcLine3d;
            this.Start = lin.Start;
            this.End = lin.End;
        }

        public override LcElement Clone() {
            var clone = new LcLine3d();
            clone.Copy(this);
            return clone;
        }
    }
}
