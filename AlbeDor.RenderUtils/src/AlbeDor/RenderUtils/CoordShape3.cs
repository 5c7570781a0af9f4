/*
 * Turns a 2D Shape into outline pieces placed in 3D, each kept as both 2D points and points
 * transformed by coordMatrix at height z. The constructor samples the outline with getPoints(12).
 * When the shape has holes, it subtracts every hole from the outline with ClipperWrapper, and each
 * resulting piece keeps its own remaining holes. When there are no holes, the whole outline is a
 * single piece.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    public sealed class CoordShape3
    {
        public Shape shape;
        public ListEx<ListEx<Vector2>> Points2d;
        public ListEx<ListEx<ListEx<Vector2>>> Holes2d;
        public Matrix4 coordMatrix;
        public double z;
        public ListEx<ListEx<ListEx<Vector3>>> Holes;
        public ListEx<ListEx<Vector3>> Points;

        public CoordShape3(Shape shape, Matrix4 coordMatrix, double z)
        {
            this.shape = shape;
            this.coordMatrix = coordMatrix;
            this.z = z;
            // Points2d, Points, Holes2d and Holes are parallel lists, where entry k of each
            // describes the same piece, so every branch pushes to all four together.
            var points2d = Points2d = new ListEx<ListEx<Vector2>>();
            var points = Points = new ListEx<ListEx<Vector3>>();
            var holes2d = Holes2d = new ListEx<ListEx<ListEx<Vector2>>>();
            var holes = Holes = new ListEx<ListEx<ListEx<Vector3>>>();

            //处理带孔洞的截面
            var shape2DPoints = this.shape.getPoints(12);
            // A null holes list makes the comparison null, which is not greater than 0, so it
            // takes the plain branch.
            if (this.shape.holes?.Count > 0)
            {
                var clipper = new ClipperWrapper();
                clipper.Set(new List<List<Vector2>>() { shape2DPoints.ToList() });
                var clips = this.shape.holes.Select(p => p.getPoints(12).ToList()).ToList();
                clipper.Clips.AddRange(clips);
                // The difference can yield several pieces: a hole that cuts the outline in two
                // gives two entries in list.
                clipper.Execute(BoolOpType.Difference);
                var list = clipper.GetShapes();
                for (var j = 0; j < list.Count; j++)
                {
                    var item = list[j];
                    points2d.Push(item.Points.ToListEx());
                    // Each 2D point becomes (x, y, z) and is then moved by coordMatrix into the
                    // piece's 3D placement.
                    points.Push(item.Points.Select(p => new Vector3(p, z).ApplyMatrix4(coordMatrix)).ToListEx());
                    holes2d.Push(item.Holes.Select(h => h.Points.ToListEx()).ToListEx());
                    holes.Push(item.Holes.Select(h => h.Points.Select(p => new Vector3(p, z).ApplyMatrix4(coordMatrix)).ToListEx()).ToListEx());
                }
            }
            else
            {
                points2d.Push(shape2DPoints);
                points.Push(shape2DPoints.Select(p => new Vector3(p, z).ApplyMatrix4(coordMatrix)).ToListEx());
                // An empty hole list keeps the four parallel lists the same length.
                holes2d.Push(new ListEx<ListEx<Vector2>>());
                holes.Push(new ListEx<ListEx<Vector3>>());
            }
        }
    }
}
