using AlbeDor.MathLib;
using Clipper2Lib;

namespace ThreeJs4Net.projection
{
    /// <summary>What the silhouette generator returns: the filled outline, its edges, or both.</summary>
    public enum SilhouetteOutput
    {
        Mesh,
        LineSegments,
        Both,
    }

    /// <summary>
    /// Outline of a geometry seen from above (along -Y): the triangles facing up (all of them when DoubleSided)
    /// are flattened onto the X-Z plane and united; the result is a flat mesh, its edge lines, or both.
    /// </summary>
    public class SilhouetteGenerator
    {
        public bool DoubleSided;
        public SilhouetteOutput Output = SilhouetteOutput.Mesh;
        /// <summary>Scale of coordinates to the integers of the polygon union.</summary>
        public long IntScalar = 1000000000;
        /// <summary>Larger triangles first: the union converges with fewer vertices.</summary>
        public bool SortTriangles;

        /// <summary>A BufferGeometry (Mesh or LineSegments output), or object[] { mesh, edges } for Both.</summary>
        public object Generate(BufferGeometry geometry)
        {
            var pos = geometry.attributes.position;
            var index = geometry.index;
            int triCount = index != null ? index.count / 3 : pos.count / 3;
            var triangles = new List<(Path64 path, double area)>();
            var a = new Vector3(); var b = new Vector3(); var c = new Vector3();
            for (int t = 0; t < triCount; t++)
            {
                int ia = index != null ? index.getIntX(t * 3) : t * 3;
                int ib = index != null ? index.getIntX(t * 3 + 1) : t * 3 + 1;
                int ic = index != null ? index.getIntX(t * 3 + 2) : t * 3 + 2;
                a.FromBufferAttribute(pos, ia);
                b.FromBufferAttribute(pos, ib);
                c.FromBufferAttribute(pos, ic);
                var normal = Triangle.GetNormal(a, b, c, new Vector3());
                if (!DoubleSided && normal.Y <= 0) continue;
                double area = Math.Abs((b.X - a.X) * (c.Z - a.Z) - (c.X - a.X) * (b.Z - a.Z)) / 2;
                if (area == 0) continue;
                var path = new Path64
                {
                    new Point64((long)(a.X * IntScalar), (long)(a.Z * IntScalar)),
                    new Point64((long)(b.X * IntScalar), (long)(b.Z * IntScalar)),
                    new Point64((long)(c.X * IntScalar), (long)(c.Z * IntScalar)),
                };
                triangles.Add((path, area));
            }
            if (SortTriangles) triangles.Sort((x, y) => y.area.CompareTo(x.area));

            var clipper = new Clipper64();
            var subject = new Paths64();
            foreach (var (path, _) in triangles) subject.Add(path);
            clipper.AddSubject(subject);
            var tree = new PolyTree64();
            clipper.Execute(Clipper2Lib.ClipType.Union, Clipper2Lib.FillRule.NonZero, tree);

            BufferGeometry mesh = null, edges = null;
            if (Output != SilhouetteOutput.LineSegments) mesh = ToMesh(tree);
            if (Output != SilhouetteOutput.Mesh) edges = ToEdges(tree);
            if (Output == SilhouetteOutput.Both) return new object[] { mesh, edges };
            return mesh ?? edges;
        }

        private ListEx<Vector2> ToPoints(Path64 path)
        {
            var pts = new ListEx<Vector2>();
            foreach (var p in path) pts.Add(new Vector2(p.X / (double)IntScalar, p.Y / (double)IntScalar));
            return pts;
        }

        private IEnumerable<PolyPath64> Outers(PolyPath64 node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var child = node.Child(i);
                if (!child.IsHole) yield return child;
                foreach (var deeper in Outers(child)) yield return deeper;
            }
        }

        private BufferGeometry ToMesh(PolyTree64 tree)
        {
            var vertices = new List<double>();
            var indices = new List<int>();
            foreach (var outer in Outers(tree))
            {
                var contour = ToPoints(outer.Polygon);
                var holes = new ListEx<ListEx<Vector2>>();
                for (int i = 0; i < outer.Count; i++) holes.Add(ToPoints(outer.Child(i).Polygon));
                if (!ShapeUtils.isClockWise(contour)) contour.Reverse();
                foreach (var h in holes) if (ShapeUtils.isClockWise(h)) h.Reverse();
                var faces = ShapeUtils.triangulateShape(contour, holes);
                int offset = vertices.Count / 3;
                foreach (var v in contour.Concat(holes.SelectMany(h => h)))
                {
                    vertices.Add(v.X); vertices.Add(0); vertices.Add(v.Y);
                }
                foreach (var f in faces) indices.AddRange(f.Select(i => i + offset));
            }
            var geometry = new BufferGeometry();
            geometry.setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3));
            geometry.setIndex(indices.ToArray());
            return geometry;
        }

        private BufferGeometry ToEdges(PolyTree64 tree)
        {
            var vertices = new List<double>();
            void AddLoop(Path64 path)
            {
                var pts = ToPoints(path);
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    var q = pts[(i + 1) % pts.Count];
                    vertices.AddRange(new[] { p.X, 0, p.Y, q.X, 0, q.Y });
                }
            }
            void Walk(PolyPath64 node)
            {
                for (int i = 0; i < node.Count; i++)
                {
                    var child = node.Child(i);
                    AddLoop(child.Polygon);
                    Walk(child);
                }
            }
            Walk(tree);
            var geometry = new BufferGeometry();
            geometry.setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3));
            return geometry;
        }
    }
}
