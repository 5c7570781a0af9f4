/*
 * Represents a surface spanned by straight segments joining matching points of two curves.
 * Trianglate samples both curves to a common segment count and stitches them into a strip of
 * triangles, with vertex normals taken from face normals. IntersectPlane cuts sampled rulings with
 * a plane and chains the hits into a line or polyline.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 直纹曲面（由两条曲线构成，中间由直线连接）
    /// </summary>
    public class RuledSurface3d : Surface3d
    {
        public Curve3d Curve1 { get; private set; }
        public Curve3d Curve2 { get; private set; }

        /// <summary>
        /// 创建直纹曲面
        /// </summary>
        /// <param name="curve1">第一条曲线</param>
        /// <param name="curve2">第二条曲线</param>
        public RuledSurface3d(Curve3d curve1, Curve3d curve2)
        {
            Curve1 = curve1;
            Curve2 = curve2;
        }

        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            int seg = 10;
            var points1 = SolidExt.GetPoints(Curve1, lod);
            // The segment count comes from whichever curve samples more finely at this LOD, and
            // the other curve is resampled to match, so index i on both lists forms one ruling.
            seg = points1.Count - 1;
            var points2 = SolidExt.GetPoints(Curve2, lod);
            if (points2.Count - 1 > seg)
            {
                seg = points2.Count - 1;
                points1 = Curve1.GetPoints(seg);
            }
            else
            {
                points2 = Curve2.GetPoints(seg);
            }
            var vertices = new ListEx<Vector3>();
            vertices.AddRange(points1);
            vertices.AddRange(points2);
            var indices = new ListEx<int>();
            // Curve1 points occupy indices 0..seg and Curve2 points follow from seg+1, so seg+p is
            // Curve2's point i; e.g. seg 2 gives triangles (0,1,3) and (1,4,3) for the first
            // strip.
            for (int i = 0; i < seg; i++)
            {
                var p = i + 1;
                indices.Push(i, p, seg + p);
                indices.Push(p, seg + p + 1, seg + p);
            }
            var positions = GeoUtil.GenerateVertexArr(vertices);
            Vector3 v1 = new Vector3(), v2 = new Vector3(), v3 = new Vector3();
            Plane plane = new Plane(null, 0);
            double[] normals = new double[positions.Length];
            // Each triangle's face normal is written to all three of its vertices, so a vertex
            // shared by several triangles keeps the normal of the last one processed.
            for (int i = 0; i < indices.Count; i += 3)
            {
                v1.FromArray(positions, indices[i] * 3);
                v2.FromArray(positions, indices[i + 1] * 3);
                v3.FromArray(positions, indices[i + 2] * 3);
                var normal = plane.SetFromCoplanarPoints(v1, v2, v3).Normal;
                normal.ToArray(normals, indices[i] * 3);
                normal.ToArray(normals, indices[i + 1] * 3);
                normal.ToArray(normals, indices[i + 2] * 3);
            }
            return new TrianglateResult(positions, indices.ToArray(), normals, null);
        }

        /// <summary>
        /// 直纹曲面与平面的交线
        /// </summary>
        public override List<Curve3d> IntersectPlane(Plane plane, double tolerance = 1e-8)
        {
            var result = new List<Curve3d>();
            int segments = 100;
            var pts1 = Curve1.GetPoints(segments);
            var pts2 = Curve2.GetPoints(segments);
            var intersectPts = new List<Vector3>();
            // Pairs Curve1 and Curve2 points by index as rulings; rulings that miss the plane are
            // skipped, and the remaining hits are joined in order.
            for (int i = 0; i < pts1.Count; i++)
            {
                var p1 = pts1[i];
                var p2 = pts2[i];
                var line = new Line3d(p1, p2);
                var ip = plane.IntersectLine(line, null);
                if (ip != null) intersectPts.Add(ip);
            }
            // Fewer than two hits yields an empty list; two hits give a single line, and more give
            // one polyline of consecutive segments.
            if (intersectPts.Count >= 2)
            {
                var lineSegments = new List<Curve3d>();
                for (int i = 0; i < intersectPts.Count - 1; i++)
                {
                    lineSegments.Add(new Line3d(intersectPts[i], intersectPts[i + 1]));
                }
                if (lineSegments.Count == 1)
                {
                    result.Add(lineSegments[0]);
                }
                else
                {
                    var poly = new Polyline3d();
                    poly.Curve3ds = lineSegments;
                    result.Add(poly);
                }
            }
            return result;
        }
    }
}
