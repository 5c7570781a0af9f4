using AlbeDor.MathLib;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net
{
    /// <summary>The part of a geometry drawn: start and count of indices (or vertices).</summary>
    public class DrawRange
    {
        public int start;
        public int count = int.MaxValue;
    }

    /// <summary>
    /// three.js BufferGeometry: named vertex attributes, an optional index, material groups and bounds.
    /// BoundsTree holds a BVH built for picking, when one was attached.
    /// </summary>
    public class BufferGeometry : EventDispatcher
    {
        private static int _geometryId;

        public int id = Interlocked.Increment(ref _geometryId);
        public string uuid = Guid.NewGuid().ToString();
        public string name = "";
        public string type = "BufferGeometry";

        public BufferAttribute index;
        public BufferAttributes attributes = new BufferAttributes();
        public ListEx<GeometryGroup> groups = new ListEx<GeometryGroup>();
        public DrawRange drawRange = new DrawRange();
        public Box3 boundingBox;
        public Sphere boundingSphere;
        public GeometryBVH BoundsTree;
        public JsObj<object> userData = new JsObj<object>();
        public JsObj<object> ext = new JsObj<object>();

        public BufferAttribute getIndex() => index;

        public BufferGeometry setIndex(BufferAttribute index, bool needsUpdate = false)
        {
            this.index = index;
            if (needsUpdate && index != null) index.needsUpdate = true;
            return this;
        }

        public BufferGeometry setIndex(int[] index, bool needsUpdate = false)
        {
            return setIndex(index == null ? null : new Uint32BufferAttribute(index, 1), needsUpdate);
        }

        public BufferGeometry setIndex(IEnumerable<int> index, bool needsUpdate = false)
        {
            return setIndex(index?.ToArray(), needsUpdate);
        }

        public BufferAttribute getAttribute(string name) => attributes.TryGetValue(name, out var a) ? a : null;

        public BufferGeometry setAttribute(string name, BufferAttribute attribute, bool needsUpdate = false)
        {
            attributes[name] = attribute;
            if (needsUpdate && attribute != null) attribute.needsUpdate = true;
            return this;
        }

        public BufferGeometry deleteAttribute(string name)
        {
            attributes.Remove(name);
            return this;
        }

        public bool hasAttribute(string name) => attributes.ContainsKey(name);

        public void addGroup(int start, int count, int materialIndex = 0)
        {
            groups.Add(new GeometryGroup { Start = start, Count = count, MaterialIndex = materialIndex });
        }

        public void clearGroups() => groups.Clear();

        public void setDrawRange(int start, int count)
        {
            drawRange.start = start;
            drawRange.count = count;
        }

        public virtual BufferGeometry applyMatrix4(Matrix4 matrix)
        {
            attributes.position?.applyMatrix4(matrix);
            var normal = attributes.normal;
            if (normal != null)
            {
                var normalMatrix = new Matrix3().GetNormalMatrix(matrix);
                normal.applyNormalMatrix(normalMatrix);
                normal.needsUpdate = true;
            }
            if (attributes.position != null) attributes.position.needsUpdate = true;
            if (boundingBox != null) computeBoundingBox();
            if (boundingSphere != null) computeBoundingSphere();
            return this;
        }

        /// <summary>Older three.js name of applyMatrix4.</summary>
        public BufferGeometry applyMatrix(Matrix4 matrix) => applyMatrix4(matrix);

        public BufferGeometry translate(double x, double y, double z) => applyMatrix4(new Matrix4().MakeTranslation(x, y, z));

        public BufferGeometry scale(double x, double y, double z) => applyMatrix4(new Matrix4().MakeScale(x, y, z));

        public BufferGeometry rotateX(double angle) => applyMatrix4(new Matrix4().MakeRotationX(angle));

        public BufferGeometry rotateZ(double angle) => applyMatrix4(new Matrix4().MakeRotationZ(angle));

        /// <summary>Moves the positions by offset directly, with the bounding box moved along.</summary>
        public BufferGeometry translateQuick(Vector3 offset)
        {
            var pos = attributes.position;
            if (pos == null) return this;
            for (int i = 0; i < pos.count; i++)
                pos.setXYZ(i, pos.getX(i) + offset.X, pos.getY(i) + offset.Y, pos.getZ(i) + offset.Z);
            pos.needsUpdate = true;
            if (boundingBox != null && !boundingBox.IsEmpty())
            {
                boundingBox.Min.Add(offset);
                boundingBox.Max.Add(offset);
            }
            if (boundingSphere != null) boundingSphere.Center.Add(offset);
            return this;
        }

        public BufferGeometry setFromPoints(IEnumerable<Vector3> points)
        {
            var list = new List<double>();
            foreach (var p in points)
            {
                list.Add(p.X); list.Add(p.Y); list.Add(p.Z);
            }
            setAttribute("position", new Float32BufferAttribute(list.ToArray(), 3));
            return this;
        }

        public BufferGeometry setFromPoints(IEnumerable<Vector2> points)
        {
            return setFromPoints(points.Select(p => new Vector3(p.X, p.Y, 0)));
        }

        public void computeBoundingBox()
        {
            boundingBox ??= new Box3();
            boundingBox.MakeEmpty();
            var pos = attributes.position;
            if (pos == null) return;
            var v = new Vector3();
            for (int i = 0; i < pos.count; i++)
                boundingBox.ExpandByPoint(v.Set(pos.getX(i), pos.getY(i), pos.getZ(i)));
        }

        public void computeBoundingSphere()
        {
            boundingSphere ??= new Sphere(new Vector3(), -1);
            var pos = attributes.position;
            if (pos == null) return;
            var box = new Box3();
            var v = new Vector3();
            for (int i = 0; i < pos.count; i++)
                box.ExpandByPoint(v.Set(pos.getX(i), pos.getY(i), pos.getZ(i)));
            var center = box.GetCenter(new Vector3());
            double maxSq = 0;
            for (int i = 0; i < pos.count; i++)
                maxSq = Math.Max(maxSq, center.DistanceToSquared(v.Set(pos.getX(i), pos.getY(i), pos.getZ(i))));
            boundingSphere.Center.Copy(center);
            boundingSphere.Radius = Math.Sqrt(maxSq);
        }

        /// <summary>Area-weighted vertex normals from the triangles (indexed or not).</summary>
        public void computeVertexNormals()
        {
            var pos = attributes.position;
            if (pos == null) return;
            var normal = attributes.normal;
            if (normal == null || normal.count != pos.count)
            {
                normal = new Float32BufferAttribute(pos.count * 3, 3);
                setAttribute("normal", normal);
            }
            else
            {
                for (int i = 0; i < normal.count; i++) normal.setXYZ(i, 0, 0, 0);
            }
            var pA = new Vector3(); var pB = new Vector3(); var pC = new Vector3();
            var cb = new Vector3(); var ab = new Vector3();
            int triCount = index != null ? index.count / 3 : pos.count / 3;
            for (int t = 0; t < triCount; t++)
            {
                int a = index != null ? index.getIntX(t * 3) : t * 3;
                int b = index != null ? index.getIntX(t * 3 + 1) : t * 3 + 1;
                int c = index != null ? index.getIntX(t * 3 + 2) : t * 3 + 2;
                pA.Set(pos.getX(a), pos.getY(a), pos.getZ(a));
                pB.Set(pos.getX(b), pos.getY(b), pos.getZ(b));
                pC.Set(pos.getX(c), pos.getY(c), pos.getZ(c));
                cb.SubVectors(pC, pB);
                ab.SubVectors(pA, pB);
                cb.Cross(ab);
                if (index != null)
                {
                    foreach (var k in new[] { a, b, c })
                        normal.setXYZ(k, normal.getX(k) + cb.X, normal.getY(k) + cb.Y, normal.getZ(k) + cb.Z);
                }
                else
                {
                    foreach (var k in new[] { a, b, c })
                        normal.setXYZ(k, cb.X, cb.Y, cb.Z);
                }
            }
            var n = new Vector3();
            for (int i = 0; i < normal.count; i++)
            {
                n.Set(normal.getX(i), normal.getY(i), normal.getZ(i)).Normalize();
                normal.setXYZ(i, n.X, n.Y, n.Z);
            }
            normal.needsUpdate = true;
        }

        public virtual BufferGeometry clone()
        {
            var res = (BufferGeometry)Activator.CreateInstance(GetType(), true);
            return res.Copy(this);
        }

        public virtual BufferGeometry Copy(BufferGeometry source)
        {
            name = source.name;
            index = source.index?.clone();
            attributes = new BufferAttributes();
            foreach (var kv in source.attributes)
                attributes[kv.Key] = kv.Value?.clone();
            groups = new ListEx<GeometryGroup>(source.groups.Select(g => g.Clone()));
            boundingBox = source.boundingBox?.Clone();
            boundingSphere = source.boundingSphere == null ? null : new Sphere(source.boundingSphere.Center.Clone(), source.boundingSphere.Radius);
            drawRange.start = source.drawRange.start;
            drawRange.count = source.drawRange.count;
            userData = source.userData?.clone() ?? new JsObj<object>();
            ext = source.ext?.clone() ?? new JsObj<object>();
            return this;
        }

        public void DisposeBoundsTree()
        {
            BoundsTree = null;
        }

        public virtual void dispose()
        {
            dispatchEvent(new EventArgs { type = "dispose", target = this });
        }
    }
}
