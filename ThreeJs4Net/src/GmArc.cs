/*
 * Describes a circular arc in the XY plane by its center, radius and two angles. Every constructor
 * normalizes the angles so their order encodes the direction: a clockwise arc ends below its start
 * angle, and a counterclockwise arc starts at or below its end angle. toPoints samples the arc at
 * angles supplied by the GeometryMaker settings and caches the result. toNormals builds on those
 * cached points.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmArc : GmCurve
    {
        public Vector3 center;
        public double startAngle;
        public double endAngle;
        public double radius;
        public bool clockwise;
        /// <summary>
        /// Builds the arc from its chord endpoints. centerLeft places the center to the left of the
        /// start-to-end direction, and pathLeft becomes the clockwise flag.
        /// </summary>
        public GmArc(double startX, double startY, double endX, double endY, double radius, bool centerLeft, bool pathLeft):base(GmCurveType.Arc)
        {

            Vector3 start = new Vector3(startX, startY);
            Vector3 end = new Vector3(endX, endY);
            this.radius = radius;

            Vector3 d = end.Clone().Sub(start);
            double len = d.Length();
            Vector3 unitd = d.DivScalar(len);
            // Crossing +Z with the chord direction gives its left-hand perpendicular; for example,
            // a direction of (1,0,0) gives (0,1,0).
            Vector3 unitn =
                    new Vector3(0, 0, 1)
                    .Cross(unitd);
            Vector3 mid = new Vector3((start.X + end.X) / 2, (start.Y + end.Y) / 2);
            // h is the distance from the chord midpoint to the center, so radius must be at least
            // half the chord length or the square root is of a negative number. For example, start
            // (0,0), end (2,0) and radius √2 give h=1, and centerLeft puts the center at (1,1).
            double h = Math.Sqrt(radius * radius - len * len / 4);
            if (centerLeft)
            {
                this.center = mid.Add(unitn.Clone().MulScalar(h));
            }
            else
            {
                this.center = mid.Add(unitn.Clone().Negate().MulScalar(h));
            }
            this.clockwise = pathLeft;
            double s = new Vector2(start.X - center.X, start.Y - center.Y).Angle();
            double e = new Vector2(end.X - center.X, end.Y - center.Y).Angle();
            // Shifting one angle by 2π makes a clockwise sweep decrease: s=0.5 with e=1.0 becomes
            // e≈-5.28, a 5.78 rad sweep. Equal angles are left as they are, which gives a zero
            // sweep.
            if (this.clockwise)
            {
                // 顺时针
                if (s < e)
                {
                    e -= System.Math.PI * 2;
                }
            }
            else
            {
                // 逆时针
                if (s > e)
                {
                    s -= System.Math.PI * 2;
                }
            }
            this.startAngle = s;
            this.endAngle = e;
        }
        public GmArc(double centerX, double centerY, double radius, double startAngle,
                double endAngle, bool clockwise)
            : base(GmCurveType.Arc)
        {
            this.center = new Vector3(centerX, centerY);
            this.radius = radius;
            this.clockwise = clockwise;
            if (this.clockwise)
            {
                // 顺时针
                if (startAngle < endAngle)
                {
                    endAngle -= System.Math.PI * 2;
                }
            }
            else
            {
                // 逆时针
                if (startAngle > endAngle)
                {
                    startAngle -= System.Math.PI * 2;
                }
            }
            this.startAngle = startAngle;
            this.endAngle = endAngle;
        }
        public GmArc(Vector3 _center,
                double radius, double startAngle,
                double endAngle, bool clockwise)
            : base(GmCurveType.Arc)
        {
            this.center = _center;
            this.radius = radius;
            this.clockwise = clockwise;
            if (this.clockwise)
            {
                // 顺时针
                if (startAngle < endAngle)
                {
                    endAngle -= System.Math.PI * 2;
                }
            }
            else
            {
                // 逆时针
                if (startAngle > endAngle)
                {
                    startAngle -= System.Math.PI * 2;
                }
            }
            this.startAngle = startAngle;
            this.endAngle = endAngle;
        }
        /// <summary>
        /// The first call caches the points, so a later call with a different hasEnd still gets the
        /// first list. When hasEnd is false the last sampled angle is dropped, and the end point is
        /// left out.
        /// </summary>
        public override ListEx<Vector3> toPoints(GeometryMaker gm, bool hasEnd)
        {
            if (this.points != null)
            {
                return this.points;
            }
            // getDivAngles returns the sample angles from start to end and may update the
            // inherited divCount through ref.
            var angles = gm.setting.getDivAngles(this.startAngle, this.endAngle, this.radius, ref divCount, clockwise);
            ListEx<Vector3> points = new ListEx<Vector3>();
            int count = hasEnd ? angles.Length : angles.Length - 1;
            for (int i = 0; i < count; i++)
            {
                double angle = angles[i];
                double cos = System.Math.Cos(angle);
                double sin = System.Math.Sin(angle);
                double x = radius * cos + center.X;
                double y = radius * sin + center.Y;
                points.Push(new Vector3(x, y, 0));
            }
            this.points = points;
            return points;
        }
        /// <summary>
        /// Needs at least two points. The cross product of the radial direction at the first point
        /// with the direction of travel is positive in Z for counterclockwise travel, and in that
        /// case the radial normals are flipped inward. As a result, every normal points to the left
        /// of the direction of travel. For example, with the center at the origin, starting at
        /// (1,0) and moving counterclockwise, the normal there is (-1,0).
        /// </summary>
        public override ListEx<Vector3> toNormals(GeometryMaker gm, bool hasEnd)
        {
            if (this.normals != null)
            {
                return this.normals;
            }
            ListEx<Vector3> points = this.toPoints(gm, hasEnd);
            ListEx<Vector3> normals = new ListEx<Vector3>();
            Vector3 unit1 = new Vector3().SubVectors(points[1], points[0]).Normalize();
            Vector3 axis = new Vector3().SubVectors(points[0], center).Normalize();
            axis.Cross(unit1);
            bool plus = axis.Z > 0;
            foreach (var point in points)
            {
                Vector3 normal = new Vector3().SubVectors(point, center)
                    .Normalize();
                if (plus)
                {
                    normal.Negate();
                }
                normals.Add(normal);
            }
            this.normals = normals;
            return normals;
        }
    }
}
