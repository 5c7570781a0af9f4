/*
 * Describes a circular arc that lies in a horizontal plane through a 3D center, and samples it
 * into cached points. It uses the same angle normalization as GmArc, so the order of the two
 * angles encodes whether the arc is clockwise.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmArc3 : GmCurve
    {
        public Vector3 center;
        public Vector3 startPoint;
        public Vector3 endPoint;
        public double startAngle;
        public double endAngle;
        public double radius;
        public bool clockwise;

        public GmArc3(
                 Vector3 _center, Vector3 sp, Vector3 ep,
                 double radius, double startAngle, double endAngle, bool clockwise)
            : base(GmCurveType.Arc)
        {
            this.center = _center;
            startPoint = sp;
            endPoint = ep;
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
        /// As in GmArc, the first call fixes the cached list, including whether the end point was
        /// kept.
        /// </summary>
        public override ListEx<Vector3> toPoints(GeometryMaker gm, bool hasEnd)
        {
            if (this.points != null)
            {
                return this.points;
            }
            var angles = gm.setting.getDivAngles(this.startAngle, this.endAngle, this.radius,ref divCount,clockwise);
            ListEx<Vector3> points = new ListEx<Vector3>();
            int count = hasEnd ? angles.Length : angles.Length - 1;
            for(int i = 0; i < count; i++)
            {
                double angle = angles[i];
                double cos = System.Math.Cos(angle);
                double sin = System.Math.Sin(angle);
                // Angle a maps to center + (r·cos a, 0, -r·sin a), so increasing angles turn from
                // +X toward -Z, a positive rotation about +Y; for example, a=π/2 gives center +
                // (0,0,-r).
                double x = radius * cos;
                double z = radius * sin;
                points.Push(center.Clone().Add(new Vector3(x, 0, -z)));
            }
            this.points = points;
            return points;
        }
    }
}
