/*
 * Adapts a GmPath to the GmLoop interface by forwarding center, points, XY data and segment counts
 * to the wrapped path, while holes and transform come from GmLoop. Cloning deep-copies the path
 * commands and clones every hole.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmPathLoop : GmLoop
    {
        private GmPath path;

        public override bool isClosed { get => path.isClosed; }

        /// <summary>
        /// Leaves path null, so the path-based members need it set through copyTo before use.
        /// </summary>
        public GmPathLoop(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
        }

        public GmPathLoop(GeometryMaker gm, string id, GmPath path)
        {
            this.gm = gm;
            this.id = id;
            this.path = path;
        }

        public override Vector3 getCenter()
        {
             return path.getCenter();
        }

        public override void copyTo(GmLoop destLoop)
        {
            base.copyTo(destLoop);
            // destLoop must be a GmPathLoop; any other type makes s null and the next line throws.
            var s = (destLoop as GmPathLoop);
            s.path = path.clone();
           
            foreach (var hole in this.holes)
            {
                s.holes.Push(hole.clone());
            }
        }

        public override GmLoop clone()
        {
            var newid = Guid.NewGuid().ToString();
            var s = new GmPathLoop(this.gm, newid);
            this.copyTo(s);
            // Replaces the baseId copied by copyTo, so the clone refers back to its source's id.
            s.baseId = this.id;
            return s;
        }

        public override ListEx<Vector3> toPoints()
        {
            return path.genPoints().points;
        }

        public override double[] getXYArray()
        {
            return path.getXYArray();
        }

        public override ListEx<GmCurve> toCurves()
        {
            return base.toCurves();
        }

        public override int[] getDivCount()
        {
            return path.getDivCount();
        }

        public override void setDivCount(int[] divCounts)
        {
            path.setDivCount(divCounts);
        }
    }
}
