using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>An object that computes its own bounding box and sphere (as geometries and instanced meshes do).</summary>
    public interface IBounding
    {
        void computeBoundingBox();
        void computeBoundingSphere();
    }

    /// <summary>A block reference in a stream render queue: the block's queue, its placement and clip.</summary>
    public class StreamRenderContainerRef
    {
        public bool IsXref;
        public StreamRenderQueue RenderQueue;
        public Matrix3 Matrix;
        public Matrix3 InvertMatrix;
        public ClipRegion ClipRegion;
    }

    /// <summary>Whether a 2D segment shows in a view box.</summary>
    public static class VisibilityChecker
    {
        /// <summary>True when the segment (x1, y1)-(x2, y2) touches the box (Liang-Barsky clipping).</summary>
        public static bool LineSegIsVisible(double x1, double y1, double x2, double y2, Box2 box)
        {
            double t0 = 0, t1 = 1;
            double dx = x2 - x1, dy = y2 - y1;
            bool Clip(double p, double q)
            {
                if (p == 0) return q >= 0;
                double r = q / p;
                if (p < 0)
                {
                    if (r > t1) return false;
                    if (r > t0) t0 = r;
                }
                else
                {
                    if (r < t0) return false;
                    if (r < t1) t1 = r;
                }
                return true;
            }
            return Clip(-dx, x1 - box.Min.X) && Clip(dx, box.Max.X - x1)
                && Clip(-dy, y1 - box.Min.Y) && Clip(dy, box.Max.Y - y1);
        }
    }

    /// <summary>Ray (start + t dir, t ≥ 0) against an axis-aligned 2D box.</summary>
    public static class RayBoxIntersection
    {
        public static bool RayIntersectsBox(Vector2 start, Vector2 dir, Box2 box)
        {
            double tMin = 0, tMax = double.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                double o = axis == 0 ? start.X : start.Y;
                double d = axis == 0 ? dir.X : dir.Y;
                double min = axis == 0 ? box.Min.X : box.Min.Y;
                double max = axis == 0 ? box.Max.X : box.Max.Y;
                if (d == 0)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                double ta = (min - o) / d, tb = (max - o) / d;
                if (ta > tb) (ta, tb) = (tb, ta);
                tMin = Math.Max(tMin, ta);
                tMax = Math.Min(tMax, tb);
                if (tMin > tMax) return false;
            }
            return true;
        }
    }

    /// <summary>An attribute advanced once per instance.</summary>
    public class InstancedBufferAttribute : BufferAttribute
    {
        public int meshPerAttribute;

        public InstancedBufferAttribute(double[] array, int itemSize, bool normalized = false, int meshPerAttribute = 1) : base(array, itemSize, normalized)
        {
            this.meshPerAttribute = meshPerAttribute;
        }
    }

    /// <summary>three.js SphereGeometry: a UV sphere.</summary>
    public class SphereGeometry : BufferGeometry
    {
        public SphereGeometry(double radius = 1, int widthSegments = 32, int heightSegments = 16, double phiStart = 0, double phiLength = Math.PI * 2, double thetaStart = 0, double thetaLength = Math.PI)
        {
            type = "SphereGeometry";
            widthSegments = Math.Max(3, widthSegments);
            heightSegments = Math.Max(2, heightSegments);
            double thetaEnd = Math.Min(thetaStart + thetaLength, Math.PI);
            var vertices = new List<double>();
            var normals = new List<double>();
            var uvs = new List<double>();
            var indices = new List<int>();
            var grid = new List<int[]>();
            int index = 0;
            for (int iy = 0; iy <= heightSegments; iy++)
            {
                var row = new int[widthSegments + 1];
                double v = iy / (double)heightSegments;
                double uOffset = iy == 0 && thetaStart == 0 ? 0.5 / widthSegments : iy == heightSegments && thetaEnd == Math.PI ? -0.5 / widthSegments : 0;
                for (int ix = 0; ix <= widthSegments; ix++)
                {
                    double u = ix / (double)widthSegments;
                    double x = -radius * Math.Cos(phiStart + u * phiLength) * Math.Sin(thetaStart + v * thetaLength);
                    double y = radius * Math.Cos(thetaStart + v * thetaLength);
                    double z = radius * Math.Sin(phiStart + u * phiLength) * Math.Sin(thetaStart + v * thetaLength);
                    vertices.Add(x); vertices.Add(y); vertices.Add(z);
                    var n = new Vector3(x, y, z).Normalize();
                    normals.Add(n.X); normals.Add(n.Y); normals.Add(n.Z);
                    uvs.Add(u + uOffset); uvs.Add(1 - v);
                    row[ix] = index++;
                }
                grid.Add(row);
            }
            for (int iy = 0; iy < heightSegments; iy++)
            {
                for (int ix = 0; ix < widthSegments; ix++)
                {
                    int a = grid[iy][ix + 1], b = grid[iy][ix], c = grid[iy + 1][ix], d = grid[iy + 1][ix + 1];
                    if (iy != 0 || thetaStart > 0) { indices.Add(a); indices.Add(b); indices.Add(d); }
                    if (iy != heightSegments - 1 || thetaEnd < Math.PI) { indices.Add(b); indices.Add(c); indices.Add(d); }
                }
            }
            setIndex(indices.ToArray());
            setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3));
            setAttribute("normal", new Float32BufferAttribute(normals.ToArray(), 3));
            setAttribute("uv", new Float32BufferAttribute(uvs.ToArray(), 2));
        }
    }

    /// <summary>three.js ArrowHelper: a line with a cone head pointing along dir from origin.</summary>
    public class ArrowHelper : Object3D
    {
        public LineSegments line;
        public Mesh cone;

        public ArrowHelper(Vector3 dir = null, Vector3 origin = null, double length = 1, uint color = 0xffff00, double headLength = -1, double headWidth = -1)
        {
            type = "ArrowHelper";
            dir ??= new Vector3(0, 0, 1);
            origin ??= new Vector3();
            if (headLength < 0) headLength = 0.2 * length;
            if (headWidth < 0) headWidth = 0.2 * headLength;
            position.Copy(origin);
            var lineGeometry = new BufferGeometry();
            lineGeometry.setAttribute("position", new Float32BufferAttribute(new double[] { 0, 0, 0, 0, length - headLength, 0 }, 3));
            line = new LineSegments(lineGeometry, new LineBasicMaterial { color = new Color((int)color), toneMapped = false });
            Add(line);
            // Cone along +Y: apex at length, base circle at length - headLength.
            int segments = 5;
            var verts = new List<double> { 0, length, 0, 0, length - headLength, 0 };
            var idx = new List<int>();
            for (int i = 0; i < segments; i++)
            {
                double a = 2 * Math.PI * i / segments;
                verts.Add(headWidth * 0.5 * Math.Sin(a)); verts.Add(length - headLength); verts.Add(headWidth * 0.5 * Math.Cos(a));
            }
            for (int i = 0; i < segments; i++)
            {
                int p = 2 + i, q = 2 + (i + 1) % segments;
                idx.AddRange(new[] { 0, p, q, 1, q, p });
            }
            var coneGeometry = new BufferGeometry();
            coneGeometry.setAttribute("position", new Float32BufferAttribute(verts.ToArray(), 3));
            coneGeometry.setIndex(idx.ToArray());
            cone = new Mesh(coneGeometry, new MeshBasicMaterial { color = new Color((int)color), toneMapped = false });
            Add(cone);
            // Turn +Y onto dir.
            var d = dir.Clone().Normalize();
            if (d.Y < -0.99999) quaternion = new Quaternion(1, 0, 0, 0);
            else if (d.Y <= 0.99999) quaternion = new Quaternion().SetFromAxisAngle(new Vector3(d.Z, 0, -d.X).Normalize(), Math.Acos(d.Y));
        }
    }

    /// <summary>A flat triangulated outline with holes, from point lists (the shape and holes are used as given).</summary>
    public class ShapePointsGeometry : BufferGeometry
    {
        public ShapePointsGeometry(ListEx<Vector2> shape, ListEx<ListEx<Vector2>> holes)
        {
            type = "ShapePointsGeometry";
            holes ??= new ListEx<ListEx<Vector2>>();
            var faces = ShapeUtils.triangulateShape(shape, holes);
            var all = new List<Vector2>(shape);
            foreach (var h in holes) all.AddRange(h);
            var vertices = new List<double>();
            var normals = new List<double>();
            var uvs = new List<double>();
            foreach (var v in all)
            {
                vertices.Add(v.X); vertices.Add(v.Y); vertices.Add(0);
                normals.Add(0); normals.Add(0); normals.Add(1);
                uvs.Add(v.X); uvs.Add(v.Y);
            }
            setIndex(faces.SelectMany(f => f).ToArray());
            setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3));
            setAttribute("normal", new Float32BufferAttribute(normals.ToArray(), 3));
            setAttribute("uv", new Float32BufferAttribute(uvs.ToArray(), 2));
        }
    }

    /// <summary>three.js Earcut: triangles of a flat polygon with holes given as a coordinate array.</summary>
    public static class Earcut
    {
        /// <summary>data: x, y (, z...) per vertex, dim values each; holeIndices: first vertex of each hole.</summary>
        public static ListEx<int> triangulate(IList<double> data, IList<int> holeIndices, int dim = 2)
        {
            int vertexCount = data.Count / dim;
            var outlineEnd = holeIndices != null && holeIndices.Count > 0 ? holeIndices[0] : vertexCount;
            ListEx<Vector2> Points(int from, int to)
            {
                var pts = new ListEx<Vector2>();
                for (int i = from; i < to; i++) pts.Add(new Vector2(data[i * dim], data[i * dim + 1]));
                return pts;
            }
            var contour = Points(0, outlineEnd);
            var holes = new ListEx<ListEx<Vector2>>();
            for (int h = 0; holeIndices != null && h < holeIndices.Count; h++)
            {
                int end = h + 1 < holeIndices.Count ? holeIndices[h + 1] : vertexCount;
                holes.Add(Points(holeIndices[h], end));
            }
            var faces = ShapeUtils.triangulateShape(contour, holes);
            return faces.SelectMany(f => f).ToListEx();
        }
    }

    public static class StringSliceExt
    {
        /// <summary>JS slice: the characters from start up to (not including) end; negative values count from the end.</summary>
        public static string slice(this string s, int start, int? end = null)
        {
            int len = s.Length;
            int from = start < 0 ? Math.Max(len + start, 0) : Math.Min(start, len);
            int to = end == null ? len : end < 0 ? Math.Max(len + end.Value, 0) : Math.Min(end.Value, len);
            return to > from ? s.Substring(from, to - from) : "";
        }
    }
}
