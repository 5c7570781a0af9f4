/*
 * Describes a U-shaped channel outline of given width, height and wall thickness, drawn in the XY
 * plane with its outer corner at the origin. Each call to toPoints rebuilds the eight outline
 * points in one of two walking orders chosen by clockwise. It passes them through applyTransform
 * and keeps the list in points, which getXYArray then reads. clone and copyTo give a copy a new
 * GUID id, the source id as baseId, and cloned holes.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmCable : GmLoop
    {
        public ListEx<Vector3> points;
        double width;
        double height;
        double thick;

        /// <summary>
        /// Leaves width, height, thick and clockwise at their defaults; clone fills them through
        /// copyTo. Unlike the face types, this loop is not added to gm.geometry.faces.
        /// </summary>
        public GmCable(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
        }

        public GmCable(GeometryMaker gm, string id, double width, double height, double thick, bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.width = width;
            this.height = height;
            this.thick = thick;
            this.clockwise = clockwise;
        }

        /// <summary>
        /// Always the local origin, which is the outer bottom-left corner of the outline, not its
        /// middle.
        /// </summary>
        public override Vector3 getCenter()
        {
            return new Vector3(0, 0, 0);
        }

        public override ListEx<Vector3> toPoints()
        {
            points = new ListEx<Vector3>();

            double thickValue = thick;
            double widthValue = width;
            double heightValue = height;
            // The clockwise order starts at the inner top of the right wall. With width 100,
            // height 50 and thick 2 it gives (98,50), (100,50), (100,0), (0,0), (0,50), (2,50),
            // (2,2), (98,2).
            if (clockwise)
            {
                //---上边线
                Vector3 cp3 = new Vector3(widthValue - thickValue, heightValue, 0);
                Vector3 cp4 = new Vector3(widthValue, heightValue, 0);
                Vector3 cp5 = new Vector3(widthValue, 0, 0);
                Vector3 cp6 = new Vector3(0, 0, 0);
                Vector3 cp7 = new Vector3(0, heightValue, 0);
                //-----下边线
                Vector3 cp8 = new Vector3(0 + thickValue, heightValue, 0);
                Vector3 cp9 = new Vector3(0 + thickValue, 0 + thickValue, 0);
                Vector3 cp10 = new Vector3(widthValue - thickValue, 0 + thickValue, 0);

                points.Push(cp3, cp4, cp5, cp6, cp7, cp8, cp9, cp10);

            }
            else
            {
                //---上边线
                Vector3 cp8 = new Vector3(0 + thickValue, heightValue, 0);
                Vector3 cp7 = new Vector3(0, heightValue, 0);
                Vector3 cp6 = new Vector3(0, 0, 0);
                Vector3 cp5 = new Vector3(widthValue, 0, 0);
                Vector3 cp4 = new Vector3(widthValue, heightValue, 0);
                Vector3 cp3 = new Vector3(widthValue - thickValue, heightValue, 0);
                //-----下边线
                Vector3 cp10 = new Vector3(widthValue - thickValue, 0 + thickValue, 0);
                Vector3 cp9 = new Vector3(0 + thickValue, 0 + thickValue, 0);

                // The other order starts at the inner top of the left wall; with the same numbers
                // it gives (2,50), (0,50), (0,0), (100,0), (100,50), (98,50), (98,2), (2,2).
                points.Push(cp8, cp7, cp6, cp5, cp4, cp3, cp10, cp9);
            }
            applyTransform(points);
            return points;
        }

        public override double[] getXYArray()
        {
            // Reads the points field, so toPoints must have run first. The pairs come from that
            // list after applyTransform, flattened as x0, y0, x1, y1, with Z dropped.
            ListEx<double> res = new ListEx<double>();
            foreach (Vector3 p in points)
            {
                res.Push(p.X, p.Y);
            }
            return res.ToArray();
        }

        public override void copyTo(GmLoop destLoop)
        {
            base.copyTo(destLoop);
            GmCable destCable = destLoop as GmCable;
            // The points list is assigned by reference, so source and copy share one list until
            // either calls toPoints, which replaces the field.
            destCable.points = this.points;
            destCable.width = this.width;
            destCable.height = this.height;
            destCable.thick = this.thick;
            foreach (var item in holes)
            {
                destCable.holes.Push(item.clone());
            }
        }

        public override GmLoop clone()
        {
            string newid = System.Guid.NewGuid().ToString();
            GmCable loopClone = new GmCable(this.gm, newid);
            this.copyTo(loopClone);
            loopClone.baseId = this.id;
            return loopClone;
        }

        public override ListEx<GmCurve> toCurves()
        {
            return base.toCurves();
        }
    }
}
