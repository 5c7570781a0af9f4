/*
 * Construction-line element whose Curve3d is an XLine3d; Origin and Dir read and write that
 * curve's Start and Dir, so they rely on Curve3d staying an XLine3d.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 构造线
    /// </summary>
    public class LcXLine3d : LcCurve3d
    {
        public Vector3 Origin
        {
            get { return this.XLine.Start; }
            set { this.XLine.Start = value; }
        }

        public Vector3 Dir
        {
            get { return this.XLine.Dir; }
            set { this.XLine.Dir = value; }
        }

        public XLine3d XLine
        {
            get { return this.Curve3d as XLine3d; }
        }

        public LcXLine3d() : base()
        {
            this.Type = BuiltinElementType.LcXLine3;
            this.Curve3d = new XLine3d();
        }

        /// <summary>
        /// Type is set again after the chained constructor and switched to the auxiliary-line type
        /// when isAux is true.
        /// </summary>
        public LcXLine3d(Vector3 origin, Vector3 dir,bool isAux=false) : this()
        {
            this.Origin = origin;
            this.Dir = dir;
            Type = BuiltinElementType.LcXLine3;
            if (isAux)
            {
                Type = BuiltinElementType.LcAuxiliaryLine3;  //辅助线
            }
        }

        /// <summary>
        /// Returns a clone of the origin as the single point.
        /// </summary>
        public override List<Vector3> GetPoints()
        {
            return new List<Vector3>() { Origin.Clone() };
        }

        /// <summary>
        /// Clones both vectors so the copy does not share them with the source.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var line = src as LcXLine3d;
            Origin = line.Origin.Clone();
            Dir = line.Dir.Clone();
        }

        public override LcElement Clone()
        {
            var g = new LcXLine3d();
            g.Copy(this);
            return g;
        }
    }
}
