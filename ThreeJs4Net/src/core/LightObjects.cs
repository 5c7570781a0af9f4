using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public enum LightObjType
    {
        Group,
        Line,
        Mesh,
        Points,
        Sprite,
    }

    /// <summary>Answer of a pool asked to take a light object.</summary>
    public enum AcquireState
    {
        None,
        Succ,
        Full,
    }

    /// <summary>
    /// A light-weight drawing object of the 2D canvas: pooled geometry, materials and an optional transform
    /// (position/rotation/scale are created only when used). It is not an Object3D: RenderGroup copies it
    /// into shared pool buffers, ToObject3D turns it into scene objects.
    /// </summary>
    public abstract class LightObject3D : IGeometry
    {
        public LightObjType Type;
        public LightGeometry geometry;
        public ListEx<Material> materials;
        public LightObject3D parent;
        public ListEx<LightObject3D> children;
        public Matrix4 matrix;
        public RenderGroup RenderGroup;
        public PoolItem PoolItem;
        public string name;

        internal Vector3 _position;
        internal Euler _rotation;
        internal Vector3 _scale;

        /// <summary>Raised by RemoveFromParent.</summary>
        public event EventHandler RemovedEvent;

        protected LightObject3D(LightGeometry geometry, params Material[] materials)
        {
            this.geometry = geometry;
            this.materials = materials == null ? new ListEx<Material>() : materials.ToListEx();
        }

        public Material material => materials != null && materials.Count > 0 ? materials[0] : null;

        public Vector3 position => _position ??= new Vector3();
        public Euler rotation => _rotation ??= new Euler();
        public Vector3 scale => _scale ??= new Vector3(1, 1, 1);

        public LightObject3D Add(params LightObject3D[] objects)
        {
            children ??= new ListEx<LightObject3D>();
            foreach (var obj in objects)
            {
                if (obj == null || obj == this) continue;
                obj.parent?.children?.Remove(obj);
                obj.parent = this;
                children.Add(obj);
            }
            return this;
        }

        public LightObject3D RemoveFromParent()
        {
            if (parent != null)
            {
                parent.children?.Remove(this);
                parent = null;
            }
            RemovedEvent?.Invoke(new EventArgs { type = "removed", target = this });
            return this;
        }

        public LightObject3D RotateZ(double angle)
        {
            rotation.Z += angle;
            return this;
        }

        /// <summary>A geometry whose position attribute is this object's own position buffer (changes write through).</summary>
        public BufferGeometry getGeometry()
        {
            var g = new BufferGeometry();
            if (geometry?.Position != null)
            {
                var position = new BufferAttribute(geometry.Position, 3);
                position.count = geometry.PositionLength / 3;
                g.setAttribute("position", position);
            }
            return g;
        }

        public LightObject3D TranslateZ(double distance)
        {
            position.Z += distance;
            return this;
        }

        public void traverse(Action<LightObject3D> callback)
        {
            callback(this);
            if (children == null) return;
            for (int i = 0; i < children.Count; i++)
                children[i].traverse(callback);
        }

        /// <summary>Local matrix from position, rotation and scale.</summary>
        public void updateMatrix()
        {
            matrix ??= new Matrix4();
            var q = new Quaternion();
            if (_rotation != null) q.SetFromEuler(_rotation, false);
            matrix.Compose(_position ?? new Vector3(), q, _scale ?? new Vector3(1, 1, 1));
        }

        internal abstract PoolItem AcquirePoolItem(Object3D objPool, out AcquireState state);

        internal abstract Object3D NewOjbPool();

        protected abstract Object3D ToObject3DNoChild();

        /// <summary>Gives the scene object this object's transform.</summary>
        protected void CopyTransToObject3D(Object3D obj)
        {
            if (_position != null) obj.position.Copy(_position);
            if (_rotation != null) obj.rotation.Copy(_rotation);
            if (_scale != null) obj.scale.Copy(_scale);
            if (name != null) obj.name = name;
        }

        /// <summary>The scene object of this object and its children.</summary>
        public Object3D ToObject3D()
        {
            var obj = ToObject3DNoChild();
            if (children != null)
                foreach (var child in children)
                    obj.Add(child.ToObject3D());
            return obj;
        }
    }

    public static class LightObject3DExt
    {
        public static Object3D[] ToObject3DArr(this IEnumerable<LightObject3D> objects)
        {
            return objects.Select(o => o.ToObject3D()).ToArray();
        }
    }

    /// <summary>Points in pooled geometry.</summary>
    public class LightPoint : LightObject3D
    {
        public LightPoint(LightGeometry geometry, params Material[] materials) : base(geometry, materials)
        {
            Type = LightObjType.Points;
        }

        protected override Object3D ToObject3DNoChild()
        {
            var points = new Points(geometry.ToBufferGeo(), materials.ToArray());
            CopyTransToObject3D(points);
            return points;
        }

        internal override PoolItem AcquirePoolItem(Object3D objPool, out AcquireState state)
        {
            return (objPool as PointsPool).Acquire(this, out state);
        }

        internal override Object3D NewOjbPool()
        {
            return new PointsPool(materials[0], geometry.ColorLength > 0, geometry.PositionLength);
        }
    }

    /// <summary>A run of values in one of a pool's arrays.</summary>
    public class DataPoolItem
    {
        public int Start;
        public int Count;
    }

    /// <summary>What one light object holds in a pool: its vertex run and its index runs per material.</summary>
    public class PoolItem
    {
        public Object3DPool Pool;
        public LightObject3D Source;
        public DataPoolItem PosItem;
        public ListEx<GeoGrpItem> Groups = new ListEx<GeoGrpItem>();
    }

    /// <summary>Index runs of the pool's items, regrouped by material into one index buffer.</summary>
    public class IndexPool
    {
        internal readonly Object3DPool Owner;
        public ListEx<Material> Mats = new ListEx<Material>();
        public ListEx<GeometryGroup> GeoGrps = new ListEx<GeometryGroup>();

        internal IndexPool(Object3DPool owner)
        {
            Owner = owner;
        }

        /// <summary>Writes the indices of every item sorted by material and makes one group per material.</summary>
        public void GroupByMatId()
        {
            var groups = Owner.Items.SelectMany(i => i.Groups).GroupBy(g => g.MaterialId).OrderBy(g => g.Key).ToList();
            var indices = new List<int>();
            Mats = new ListEx<Material>();
            GeoGrps = new ListEx<GeometryGroup>();
            foreach (var g in groups)
            {
                int start = indices.Count;
                foreach (var item in g)
                {
                    var src = item.Source.geometry;
                    int offset = item.PosStartIdx;
                    if (src.Index != null)
                    {
                        int end = Math.Min(item.Start + item.Count, src.IndexLength);
                        for (int i = item.Start; i < end; i++) indices.Add(src.Index[i] + offset);
                    }
                    else
                    {
                        int n = src.PositionLength / 3;
                        for (int i = 0; i < n; i++) indices.Add(i + offset);
                    }
                }
                GeoGrps.Add(new GeometryGroup { Start = start, Count = indices.Count - start, MaterialIndex = Mats.Count });
                Mats.Add(Owner.Materials[g.Key]);
            }
            Owner.Geometry.setIndex(indices.ToArray());
        }
    }

    public class AttributePool
    {
        public IndexPool IndexPool;
    }

    /// <summary>
    /// Shared buffers of a pool: light objects are copied in at the next free vertex; released items
    /// leave a hole until ResetStatus packs the rest again.
    /// </summary>
    public class Object3DPool
    {
        internal readonly BufferGeometry Geometry;
        internal readonly List<PoolItem> Items = new List<PoolItem>();
        internal readonly ListEx<Material> Materials = new ListEx<Material>();
        private readonly int _capacity;
        private readonly bool _hasNormal, _hasColor, _hasUv;
        private int _used;

        public bool IsDirty;
        public bool QuickAppend;
        public AttributePool AttriPool;

        public Object3DPool(BufferGeometry geometry, int capacity, bool hasNormal, bool hasColor, bool hasUv)
        {
            Geometry = geometry;
            _capacity = capacity;
            _hasNormal = hasNormal;
            _hasColor = hasColor;
            _hasUv = hasUv;
            AttriPool = new AttributePool { IndexPool = new IndexPool(this) };
            geometry.setAttribute("position", new Float32BufferAttribute(capacity, 3));
            if (hasNormal) geometry.setAttribute("normal", new Float32BufferAttribute(capacity, 3));
            if (hasColor) geometry.setAttribute("color", new Float32BufferAttribute(capacity, 3));
            if (hasUv) geometry.setAttribute("uv", new Float32BufferAttribute(capacity / 3 * 2, 2));
            geometry.setIndex(new int[0]);
        }

        public PoolItem Acquire(LightObject3D obj, out AcquireState state)
        {
            var src = obj.geometry;
            if (src == null || src.PositionLength == 0)
            {
                state = AcquireState.None;
                return null;
            }
            if (_used + src.PositionLength > _capacity || (src.ColorLength > 0) != _hasColor || (src.UvLength > 0) != _hasUv)
            {
                state = AcquireState.Full;
                return null;
            }
            var item = new PoolItem { Pool = this, Source = obj, PosItem = new DataPoolItem { Start = _used, Count = src.PositionLength } };
            Write(item);
            _used += src.PositionLength;

            int rangeCount = src.DrawRangesLength;
            for (int r = 0; r < Math.Max(1, rangeCount); r++)
            {
                var range = rangeCount > 0 ? src.DrawRanges[r] : null;
                int matIndex = range?.MaterialIndex ?? 0;
                var mat = obj.materials.Count > matIndex ? obj.materials[matIndex] : obj.material;
                int matId = Materials.IndexOf(mat);
                if (matId < 0)
                {
                    matId = Materials.Count;
                    Materials.Add(mat);
                }
                int count = range == null || range.Count == 0 ? (src.Index != null ? src.IndexLength : 0) : range.Count;
                item.Groups.Add(new GeoGrpItem
                {
                    Start = range?.Start ?? 0,
                    Count = count,
                    MaterialIndex = matIndex,
                    MaterialId = matId,
                    Source = obj,
                    PosItem = item.PosItem,
                    PosStartIdx = item.PosItem.Start / 3,
                });
            }
            Items.Add(item);
            IsDirty = true;
            state = AcquireState.Succ;
            return item;
        }

        private void Write(PoolItem item)
        {
            var src = item.Source.geometry;
            int start = item.PosItem.Start;
            Array.Copy(src.Position, 0, Geometry.attributes.position.array, start, src.PositionLength);
            if (_hasNormal)
            {
                var normal = Geometry.attributes.normal.array;
                if (src.Normal != null) Array.Copy(src.Normal, 0, normal, start, src.NormalLength);
                else for (int i = 0; i < src.PositionLength; i += 3) { normal[start + i] = 0; normal[start + i + 1] = 0; normal[start + i + 2] = 1; }
            }
            if (_hasColor) Array.Copy(src.Color, 0, Geometry.attributes.color.array, start, src.ColorLength);
            if (_hasUv) Array.Copy(src.Uv, 0, Geometry.attributes.uv.array, start / 3 * 2, src.UvLength);
            foreach (var g in item.Groups) g.PosStartIdx = start / 3;
        }

        public void Release(PoolItem item)
        {
            if (Items.Remove(item)) IsDirty = true;
        }

        public void ReleaseAll()
        {
            Items.Clear();
            Materials.Clear();
            _used = 0;
            IsDirty = true;
        }

        /// <summary>Packs the remaining items to the front of the buffers.</summary>
        public void ResetStatus()
        {
            _used = 0;
            foreach (var item in Items)
            {
                item.PosItem.Start = _used;
                Write(item);
                _used += item.PosItem.Count;
            }
            IsDirty = true;
        }
    }

    /// <summary>Mesh drawing the light meshes of one pool.</summary>
    public class MeshPool : Mesh
    {
        public readonly Object3DPool Pool;

        public MeshPool(Material material, bool hasNormal, bool hasColor, bool hasUv, bool indexed, int posLength)
            : base(new BufferGeometry(), material)
        {
            Pool = new Object3DPool(geometry, Math.Max(posLength, 3 * 65536), hasNormal, hasColor, hasUv);
        }

        public PoolItem Acquire(LightObject3D obj, out AcquireState state) => Pool.Acquire(obj, out state);

        public void SetQuickAppend(bool value) => Pool.QuickAppend = value;
    }

    /// <summary>LineSegments drawing the light lines of one pool.</summary>
    public class LinePool : LineSegments
    {
        public readonly Object3DPool Pool;

        public LinePool(Material material, bool indexed, bool hasColor, int posLength)
            : base(new BufferGeometry(), material)
        {
            Pool = new Object3DPool(geometry, Math.Max(posLength, 3 * 65536), false, hasColor, false);
        }

        public PoolItem Acquire(LightObject3D obj, out AcquireState state) => Pool.Acquire(obj, out state);

        public void SetQuickAppend(bool value) => Pool.QuickAppend = value;
    }

    /// <summary>Points drawing the light points of one pool.</summary>
    public class PointsPool : Points
    {
        public readonly Object3DPool Pool;

        public PointsPool(Material material, bool hasColor, int posLength)
            : base(new BufferGeometry(), material)
        {
            Pool = new Object3DPool(geometry, Math.Max(posLength, 3 * 65536), false, hasColor, false);
        }

        public PoolItem Acquire(LightObject3D obj, out AcquireState state) => Pool.Acquire(obj, out state);
    }
}
