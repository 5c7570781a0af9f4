/*
 * Describes an ellipsoid by its centre Origin and semi-axes ARadius (x), BRadius (y) and CRadius
 * (z), with StartAngle and EndAngle bounding the triangulated sweep. The constructor only stores
 * these values and builds no profiles. Trianglate samples an ellipse of radii ARadius and CRadius
 * about Origin with normal −y. For each sample it builds a half-ellipse from −π/2 to π/2 whose
 * radii are the sample's distance from Origin and BRadius, then stitches each half-ellipse to the
 * previous one with two triangles per cell.
 */
using MathNet.Numerics.LinearAlgebra.Single;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 椭球面
    /// </summary>
    public class EllipsoidSurface3d : Surface3d
    {
        public Vector3 Origin { get; private set; }
        //x 半径，y 半径，Z 半径
        public double ARadius { get; private set; }
        public double BRadius { get; private set; }
        public double CRadius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        public int RadialSegments { get; private set; }
        public EllipsoidSurface3d(Vector3 origin, double aRadius, double bRadius, double cRadius, double startAngle, double endAngle, int radialSegments = 32)
        {
            Ellipse3d abszEllipse = new Ellipse3d();
            Origin = origin;
            ARadius = aRadius;
            BRadius = bRadius;
            CRadius = cRadius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            RadialSegments = radialSegments;
        }

        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            ListEx<Vector3> vertices = new ListEx<Vector3>();
            ListEx<int> faces = new ListEx<int>();
            List<Vector3> vertices1 = new List<Vector3>();
            List<Vector3> vertices2 = new List<Vector3>();
            List<Vector3> vertices3 = new List<Vector3>();
            var aEllipse = new Ellipse3d() { Center = Origin, StartAngle = StartAngle, EndAngle = EndAngle, RadiusX = ARadius, RadiusY = CRadius, Normal = new Vector3(0, -1, 0) }
            ;
            var points = SolidExt.GetPoints(aEllipse, lod);

            var count = points.Count - 1;

            for (int i = 0; i < points.Count; i++)
            {
                var item = points[i];
                var dis = item.DistanceTo(Origin);
                var dir = item.Clone().Sub(Origin).Normalize();
                // The normal is dir × y axis, so each half-ellipse lies in the plane spanned by
                // the direction to the sample and the y axis.
                var bEllipse = new Ellipse3d() { Center = Origin, RadiusX = dis, RadiusY = BRadius, StartAngle = -Math.PI / 2, EndAngle = Math.PI / 2, Normal = dir.Cross(new Vector3(0, 1, 0)), };
                var points1 = bEllipse.GetPoints(count);
                if (i > 0)
                {
                    var start = vertices.Count;
                    for (int k = 1; k < points1.Count; k++)
                    {
                        // The indexing assumes every row appended below holds count + 1 points, so
                        // start − count − 1 is the first vertex of the previous row. Example with
                        // count = 4: the second row starts at 5, and k = 1 gives triangles (0, 1,
                        // 5) and (1, 6, 5).
                        faces.Push((start - count - 1 + k - 1), (start - count - 1 + k), (start + k - 1));
                        faces.Push((start - count - 1 + k), (start + k), (start + k - 1));
                    }
                }
                vertices.AddRange(points1);
            }
            var result = string.Join("|", vertices.Select(x => (x.X.ToString("F4") + "," + x.Y.ToString("F4") + "," + x.Z.ToString("F4"))));
            return new TrianglateResult(GeoUtil.GenerateVertexArr(vertices), faces.ToArray(), null, null);
        }
    }
}
