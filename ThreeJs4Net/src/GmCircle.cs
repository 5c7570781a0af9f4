/*
 * Describes a circle in the XY plane, given by center and radius, as a loop that can be turned
 * into points. The outline methods ask gm.setting.getDivAngles for sample angles over one full
 * turn. They compute radius times cos and sin around the center and reverse the order when
 * clockwise is set. toPoints and toReducingPoints also pass the points through applyTransform,
 * while getXYArray returns untransformed coordinates. clone and copyTo duplicate the circle with a
 * new GUID id and cloned holes.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace ThreeJs4Net
{
    public class GmCircle : GmLoop
    {
        /// <summary>
        /// Points are built from center.X and center.Y only, using the two-argument Vector3
        /// constructor.
        /// </summary>
        Vector3 center;
        public double radius;

        /// <summary>
        /// Leaves center null and radius 0; clone relies on copyTo to fill them.
        /// </summary>
        public GmCircle(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
        }

        public GmCircle(GeometryMaker gm, string id, Vector3 center, double radius, bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.center = center;
            this.radius = radius;
            this.clockwise = clockwise;
        }

        public GmCircle(GeometryMaker gm, string id, double cx, double cy, double radius, bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.center = new Vector3(cx, cy, 0);
            this.radius = radius;
            this.clockwise = clockwise;
        }

        public override Vector3 getCenter()
        {
            // Hands out a clone rather than the stored vector.
            return center.Clone();
        }

        public override void copyTo(GmLoop destLoop)
        {
            base.copyTo(destLoop);
            GmCircle destCircle = destLoop as GmCircle;
            // The center is cloned rather than shared with the source.
            destCircle.center = this.center.Clone();
            destCircle.radius = this.radius;
            foreach (var item in holes)
            {
                destCircle.holes.Push(item.clone());
            }
        }

        public override GmLoop clone()
        {
            string newid = Guid.NewGuid().ToString();
            GmCircle loopClone = new GmCircle(this.gm, newid);
            this.copyTo(loopClone);
            loopClone.baseId = this.id;
            return loopClone;
        }

        public override ListEx<Vector3> toPoints()
        {
            // tmpDivCount is passed by ref, so getDivAngles can update the inherited counter. For
            // example, if it returned the angles 0, π/2, π and 3π/2, then radius 2 and center
            // (1,0) would give (3,0), (1,2), (-1,0), (1,-2).
            ListEx<double> angles = this.gm.setting.getDivAngles(0, Math.PI * 2, radius, ref tmpDivCount);
            ListEx<Vector3> points = new ListEx<Vector3>();
            foreach (double a in angles)
            {
                double cx = this.radius * Math.Cos(a) + center.X;
                double cy = this.radius * Math.Sin(a) + center.Y;
                points.Add(new Vector3(cx, cy));
            }
            // Clockwise reverses the finished list, so the first point becomes the one at the last
            // sampled angle.
            if (clockwise)
            {
                points.Reverse();
            }
            applyTransform(points);
            return points;
        }
        public override ListEx<Vector3> toReducingPoints(double reducing_radius)
        {
            // reducing_radius only picks the subdivision; the coordinates below still use
            // this.radius. The ring therefore keeps this circle's size but takes the angle count
            // chosen for reducing_radius.
            ListEx<double> angles = this.gm.setting.getDivAngles(0, Math.PI * 2, reducing_radius, ref tmpDivCount);
            ListEx<Vector3> points = new ListEx<Vector3>();
            foreach (double a in angles)
            {
                double cx = this.radius * Math.Cos(a) + center.X;
                double cy = this.radius * Math.Sin(a) + center.Y;
                points.Add(new Vector3(cx, cy));
            }
            if (clockwise)
            {
                points.Reverse();
            }
            applyTransform(points);
            return points;
        }

        public override double[] getXYArray()
        {
            ListEx<double> points = new ListEx<double>();
            // Recomputes the same angles instead of reading toPoints, walking them backwards when
            // clockwise. No transform is applied, so the pairs are in the circle's own
            // coordinates.
            ListEx<double> angles = this.gm.setting.getDivAngles(0, Math.PI * 2, radius, ref tmpDivCount);
            if (clockwise)
            {
                for (int i = angles.Length - 1; i >= 0; i--)
                {
                    double cx = this.radius * Math.Cos(angles[i]) + center.X;
                    double cy = this.radius * Math.Sin(angles[i]) + center.Y;
                    points.Push(cx, cy);
                }
            }
            else
            {
                for (int j = 0; j < angles.Length; j++)
                {
                    double cx = this.radius * Math.Cos(angles[j]) + center.X;
                    double cy = this.radius * Math.Sin(angles[j]) + center.Y;
                    points.Push(cx, cy);
                }
            }
            return points.ToArray();
        }

        public override ListEx<GmCurve> toCurves()
        {
            return base.toCurves();
        }

        /// <summary>
        /// Maps each requested angle, not the divided angles, to its point on the circle.
        /// Dictionary.Add throws on a repeated angle. applyTransform is given a list built from the
        /// dictionary's values.
        /// </summary>
        public Dictionary<double, Vector3> GetPointsByAngles(List<double> angles)
        {
            Dictionary<double, Vector3> points = new Dictionary<double, Vector3>();
            foreach (double a in angles)
            {
                double cx = this.radius * Math.Cos(a) + center.X;
                double cy = this.radius * Math.Sin(a) + center.Y;
                points.Add(a, new Vector3(cx, cy));
            }
            this.applyTransform(points.Values.ToListEx());
            return points;
        }
    }
}
