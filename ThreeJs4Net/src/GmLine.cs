/*
 * Describes a straight segment by its start and end points. Its constructors take 2D, polar and 3D
 * input, and 2D input is placed in the z = 0 plane. toPoints and toNormals give the vertices and
 * in-plane normals used when curves are turned into points. toPoints caches its result, and
 * direction caches the unit vector from start to end.
 */
using System;
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    //线曲线
    public class GmLine : GmCurve
    {
        public Vector3 start;

        public Vector3 end;
        private Vector3 dir;
        public Vector3 direction
        {
            get
            {
                if (this.dir == null)
                {
                    // The direction is computed on first read and kept, so later changes to start
                    // or end do not change it.
                    this.dir = this.end.Clone().Sub(this.start).Normalize();
                }
                return this.dir;
            }
        }
        //构造线曲线，设定起始点
        public GmLine(Vector3 sp, Vector3 ep) : base(GmCurveType.Line)
        {
            this.start = sp;
            this.end = ep;
        }

        public GmLine(double x, double y, double angle, double length, bool fromAngle) : base(GmCurveType.Line)
        {
            // For example, (x, y) = (1, 1) with angle π/2 and length 2 gives an end of about (1,
            // 3, 0); the angle is in radians.
            double ex = x + Math.Cos(angle) * length;
            double ey = y + Math.Sin(angle) * length;
            this.start = new Vector3(x, y,0);
            this.end = new Vector3(ex, ey,0);
        }

        //构造线曲线
        public GmLine(double startX, double startY, double endX, double endY) : base(GmCurveType.Line)
        {
            this.start = new Vector3(startX, startY, 0);
            this.end = new Vector3(endX, endY, 0);

        }
        //构造指定起点坐标，设定起始点
        public GmLine(double startX, double startY, double startZ, double endX, double endY, double endZ) : base(GmCurveType.Line)
        {
            this.start = new Vector3(startX, startY, startZ);
            this.end = new Vector3(endX, endY, endZ);
        }
        //2d 折线转换为3d 顶点坐标：2个
        public override ListEx<Vector3> toPoints(GeometryMaker gm, bool hasEnd)
        {
            // The first call fixes the result, so later calls return the same list whatever hasEnd
            // they pass.
            if (this.points != null) return this.points;
            this.state = GmState.Tessellated;
            this.points = new ListEx<Vector3>();

            // hasEnd chooses between returning both points and returning only the start point.
            if (hasEnd)
            {
                this.points.Push(new Vector3[] { this.start.Clone(), this.end.Clone() });
            }
            else
            {
                this.points.Push(new Vector3[] { this.start.Clone() });
            }

            return this.points;
        }
        public override ListEx<Vector3> toNormals(GeometryMaker gm, bool hasEnd)
        {
            Vector3 v0 = this.end.Clone().Sub(this.start).Normalize();
            // Crossing world Z with the direction turns it a quarter turn counterclockwise in the
            // XY plane; for example, direction (1,0,0) gives (0,1,0).
            Vector3 v1 = new Vector3(0, 0, 1).Cross(v0);
            // The number of normals matches the number of points toPoints returns for the same
            // hasEnd. The second normal is a copy, so the two can be changed separately.
            if (hasEnd)
            {
                ListEx<Vector3> normals = new ListEx<Vector3>();
                normals.Add(v1);
                normals.Add(v1.Clone());
                return normals;
            }
            else
            {
                ListEx<Vector3> normals = new ListEx<Vector3>();
                normals.Add(v1);
                return normals;
            }
        }
    }
}
