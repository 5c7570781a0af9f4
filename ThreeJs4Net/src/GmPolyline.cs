/*
 * An open chain of vertices used as one curve of a GmPath. It can be built from vectors, from a
 * list, or from a flat x,y list read in pairs.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmPolyline : GmCurve
    {
        public ListEx<Vector3> points;

        public GmPolyline(params Vector3[] points) : base(GmCurveType.Polyline)
        {
            this.points = new ListEx<Vector3>();
            this.points.AddRange(points);
        }

        public GmPolyline(ListEx<Vector3> points) : base(GmCurveType.Polyline)
        {
            this.points = new ListEx<Vector3>();
            this.points.AddRange(points);
        }

        public GmPolyline(params double[] xys) : base(GmCurveType.Polyline)
        {
            this.points = new ListEx<Vector3>();
            for (int i = 0; i < xys.Length; i += 2)
            {
                points.Push(new Vector3(xys[i], xys[i + 1], 0));
            }
        }

        public override ListEx<Vector3> toPoints(GeometryMaker gm, bool hasEnd)
        {
            ListEx<Vector3> pts = new ListEx<Vector3>();
            // Without the end, the last vertex is dropped so that the next curve, which starts
            // there, does not repeat it; 3 points then yield 2.
            int count = hasEnd ? points.Length : points.Length - 1;
            for (int i = 0; i < count; i++)
            {
                pts.Push(points[i].Clone());
            }
            return pts;
        }
    }
}
