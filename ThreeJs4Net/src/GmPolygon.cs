/*
 * A loop defined by an explicit vertex list, built from vectors or from a flat x,y argument list.
 * Center and XY data come straight from the stored points, and toPoints rebuilds them through
 * GmUtility with Z set to 0. Cloning copies the vertices into new vectors and clones each hole.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmPolygon : GmLoop
    {
        public ListEx<Vector3> points;

        /// <summary>
        /// Used by GmPlane to wrap a point list for flattening; gm and id stay null.
        /// </summary>
        internal GmPolygon(ListEx<Vector3> points)
        {
            this.points = points;
        }

        public GmPolygon(GeometryMaker gm,string id)
        {
            this.gm = gm;
            this.id = id;
        }

        public GmPolygon(GeometryMaker gm,string id, params Vector3[] points)
        {
            this.gm = gm;
            this.id = id;
            this.points = new ListEx<Vector3>();
            this.points.AddRange(points);
        }

        public GmPolygon(GeometryMaker gm, string id, params object[] xys)
        {
            this.gm = gm;
            this.id = id;

            // Any string argument marks the loop as needing its arguments calculated; the scan
            // stops at the first one found.
            for (int i = 0; i < xys.Length; i++)
            {
                if (xys[i] is string)
                {
                    this.needCalArgs = true;
                    break;
                }
            }

            this.points = new ListEx<Vector3>();

            // Values are read as x,y pairs, so the count must be even; (0,0,10,0,10,5) gives three
            // points.
            for (int i = 0; i < xys.Length; i += 2)
            {
                points.Push(new Vector3(Convert.ToDouble(xys[i]), Convert.ToDouble(xys[i + 1]), 0));
            }
        }

        public override Vector3 getCenter()
        {
            double x = 0, y = 0;
            foreach (var pt in points)
            {
                x += pt.X;
                y += pt.Y;
            }
            // A plain vertex average, not an area centroid; an empty list gives NaN from 0/0.
            return new Vector3(x/points.Length, y/points.Length, 0);
        }

        public override bool isRevese()
        {
            ListEx<Vector2> pts2d = new ListEx<Vector2>();
            (points != null && points.Count != 0 ? points : toPoints()).ForEach(o => { pts2d.Add(new Vector2(o.X, o.Y)); });
            return GmUtility.isRevese(pts2d);
        }

        public override void copyTo(GmLoop destLoop)
        {
            base.copyTo(destLoop);
            var s = (destLoop as GmPolygon);
            s.points = new ListEx<Vector3>();
            foreach (var pt in this.points)
            {
                // Each copy is a new vector built from the source's X and Y.
                s.points.Push(new Vector3(pt.X, pt.Y));
            }
            foreach (var hole in this.holes)
            {
                s.holes.Push(hole.clone());
            }
        }

        public override GmLoop clone()
        {
            var newid = Guid.NewGuid().ToString();
            var s = new GmPolygon(this.gm, newid);
            this.copyTo(s);
            s.baseId = this.id;
            return s;
        }

        public override ListEx<Vector3> toPoints()
        {
            var datas = new ListEx<Vector3>();
            ListEx<Vector2> pts2d = GmUtility.point3dTo2d(points);
            foreach (var pt2d in pts2d)
            {
                datas.Add(new Vector3(pt2d.X, pt2d.Y, 0));
            }
            return datas;
        }

        /// <summary>
        /// Reads the stored points directly rather than through toPoints, giving x0,y0,x1,y1 and so
        /// on.
        /// </summary>
        public override double[] getXYArray()
        {
            var datas = new ListEx<double>();
            foreach (var pt in points)
            {
                datas.Push(pt.X, pt.Y);
            }
            return datas.ToArray();
        }

        public override ListEx<GmCurve> toCurves()
        {
            return base.toCurves();
        }
    }
}
