/*
 * Extends the line with a true 3D constructor and a helper that joins two lines into a three-point
 * polyline through their corner. To find the corner, both lines are moved into a frame whose X
 * follows the first line and whose Z is normal to both. They are intersected there in 2D, and the
 * point is then moved back.
 */
using System;
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    //空间折线
    public class GmLine3 : GmLine
    {
        /// <summary>
        /// The base constructor stores a z = 0 copy, which the body then replaces with the full 3D
        /// points.
        /// </summary>
        public GmLine3(double startX, double startY, double startZ, double endX, double endY, double endZ) :
                base(startX, startY, endX, endY)
        {
            this.start = new Vector3(startX, startY, startZ);
            this.end = new Vector3(endX, endY, endZ);
        }

        public GmLine3(Vector3 sp, Vector3 ep) : base(sp, ep)
        {
        }
        //2d 折线转换为3d 顶点坐标：3个
        public static ListEx<Vector3> MergeToPolyLinePoints(GeometryMaker gm, GmLine3 lin0, GmLine3 lin1)
        {
            Vector3 dir0 = lin0.end.Clone().Sub(lin0.start).Normalize();
            Vector3 dir1 = lin1.end.Clone().Sub(lin1.start).Normalize();
            // _z is normal to the plane that holds both directions. The lines must lie in one
            // plane for the 2D intersection to match the 3D corner.
            Vector3 _z = dir0.Clone().Cross(dir1);
            Vector3 _x = dir0.Clone();
            GmCoord coord = new GmCoord(new Vector3(), _x, null, _z);
            Vector3 lpoint0start = lin0.start.Clone().ApplyMatrix4(coord.inverseMatrix);
            Vector3 lpoint0end = lin0.end.Clone().ApplyMatrix4(coord.inverseMatrix);
            Vector3 lpoint1start = lin1.start.Clone().ApplyMatrix4(coord.inverseMatrix);
            Vector3 lpoint1end = lin1.end.Clone().ApplyMatrix4(coord.inverseMatrix);
            GmUtility tool = new GmUtility(gm);
            tool.lineIntersecLine(lpoint0start.X, lpoint0start.Y, lpoint0end.X, lpoint0end.Y, lpoint1start.X, lpoint1start.Y, lpoint1end.X, lpoint1end.Y,
                out double x, out double y);
            // The corner keeps the local Z of the first line's start, which both lines share when
            // they are coplanar.
            Vector3 localPoint = new Vector3(x, y, lpoint0start.Z);
            Vector3 worldPoint = localPoint.ApplyMatrix4(coord.matrix);
            ListEx<Vector3> points = new ListEx<Vector3>();
            // The result is the first line's start, the corner and then the second line's end; the
            // two inner endpoints are replaced by the corner.
            points.Add(lin0.start.Clone());
            points.Add(worldPoint);
            points.Add(lin1.end.Clone());
            return points;
        }
    }
}
