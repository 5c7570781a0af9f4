using AlbeDor.MathLib;
using ThreeJs4Net.bvh;
using ThreeJs4Net.bvh.utils;

namespace ThreeJs4Net
{
    /// <summary>An object drawn from a geometry.</summary>
    public interface IGeometry
    {
        BufferGeometry getGeometry();
    }

    /// <summary>An object drawn with one material or a list of them.</summary>
    public interface IMaterialObject
    {
        Material getMaterial();
        ListEx<Material> getMaterials();
        bool isMultiMaterial();
        void setMaterials(ListEx<Material> materials);
    }

    /// <summary>
    /// Shared base of the geometry objects: geometry plus material list (material = the first one).
    /// </summary>
    public abstract class GeometryObject : Object3D, IGeometry, IMaterialObject
    {
        public BufferGeometry geometry;
        public ListEx<Material> materials = new ListEx<Material>();

        /// <summary>
        /// With no material argument at all the kind's default material is used (as three.js does);
        /// an explicit null leaves the object without one.
        /// </summary>
        protected GeometryObject(BufferGeometry geometry, Material[] materials)
        {
            this.geometry = geometry ?? new BufferGeometry();
            if (materials != null && materials.Length == 0)
                this.materials.Add(DefaultMaterial());
            else if (materials != null)
                this.materials.AddRange(materials.Where(m => m != null));
        }

        protected virtual Material DefaultMaterial() => new MeshBasicMaterial();

        public Material material
        {
            get => materials.Count > 0 ? materials[0] : null;
            set
            {
                materials.Clear();
                if (value != null) materials.Add(value);
            }
        }

        public BufferGeometry getGeometry() => geometry;
        public Material getMaterial() => material;
        public ListEx<Material> getMaterials() => materials;
        public bool isMultiMaterial() => materials.Count > 1;
        public void setMaterials(ListEx<Material> materials) => this.materials = materials ?? new ListEx<Material>();

        public override Object3D Copy(Object3D source, bool recursive = true)
        {
            base.Copy(source, recursive);
            if (source is GeometryObject g)
            {
                geometry = g.geometry;
                materials = new ListEx<Material>(g.materials);
            }
            return this;
        }
    }

    /// <summary>three.js Mesh: triangles; picking goes through the geometry's BVH.</summary>
    public class Mesh : GeometryObject
    {
        public Mesh() : this(null) { }

        public Mesh(BufferGeometry geometry, params Material[] material) : base(geometry, material)
        {
            type = "Mesh";
        }

        public Mesh(BufferGeometry geometry, IEnumerable<Material> materials) : this(geometry, materials?.ToArray())
        {
        }

        public override void Raycast(Raycaster raycaster, ListEx<Raycaster.Intersection> intersects)
        {
            if (geometry?.attributes.position == null || material == null) return;
            var bvh = BvhCacheManager.GetOrCreateBoundsTree(geometry);
            var hits = bvh.RaycastObject3D(this, raycaster);
            intersects.AddRange(hits);
        }
    }

    /// <summary>three.js InstancedMesh: one geometry drawn count times with a matrix per instance.</summary>
    public class InstancedMesh : Mesh, IBounding
    {
        public int count;
        public BufferAttribute instanceMatrix;
        public BufferAttribute instanceColor;
        public Box3 boundingBox;
        public Sphere boundingSphere;

        public InstancedMesh(BufferGeometry geometry, Material material, int count) : base(geometry, material)
        {
            type = "InstancedMesh";
            this.count = count;
            var m = new double[count * 16];
            var identity = new Matrix4();
            for (int i = 0; i < count; i++) identity.ToArray(m, i * 16);
            instanceMatrix = new BufferAttribute(m, 16);
        }

        public void getMatrixAt(int index, Matrix4 matrix) => matrix.FromArray(instanceMatrix.array, index * 16);

        public void setMatrixAt(int index, Matrix4 matrix) => matrix.ToArray(instanceMatrix.array, index * 16);

        /// <summary>Gives the instance a zero matrix, which draws nothing.</summary>
        public void clearMatrixAt(int index)
        {
            Array.Clear(instanceMatrix.array, index * 16, 16);
            instanceMatrix.needsUpdate = true;
        }

        public void setColorAt(int index, Color color)
        {
            instanceColor ??= new BufferAttribute(new double[count * 3], 3);
            color.ToArray(instanceColor.array, index * 3);
        }

        /// <summary>Morph targets are not kept per instance here; nothing to update.</summary>
        public void UpdateMorphTargets() { }

        public void computeBoundingBox()
        {
            boundingBox ??= new Box3();
            boundingBox.MakeEmpty();
            if (geometry.boundingBox == null) geometry.computeBoundingBox();
            var m = new Matrix4();
            for (int i = 0; i < count; i++)
            {
                getMatrixAt(i, m);
                boundingBox.Union(geometry.boundingBox.Clone().ApplyMatrix4(m));
            }
        }

        public void computeBoundingSphere()
        {
            computeBoundingBox();
            var center = boundingBox.GetCenter(new Vector3());
            boundingSphere = new Sphere(center, boundingBox.IsEmpty() ? -1 : boundingBox.Min.DistanceTo(boundingBox.Max) / 2);
        }
    }

    /// <summary>three.js Line: a polyline through the positions.</summary>
    public class Line : GeometryObject
    {
        public Line(BufferGeometry geometry = null, params Material[] material) : base(geometry, material)
        {
            type = "Line";
        }

        protected virtual int SegmentStep => 1;

        protected override Material DefaultMaterial() => new LineBasicMaterial();

        public override void Raycast(Raycaster raycaster, ListEx<Raycaster.Intersection> intersects)
        {
            var pos = geometry?.attributes.position;
            if (pos == null) return;
            double threshold = raycaster._params.Line.TryGetValue("threshold", out var t) ? t : 1;
            var inverse = new Matrix4().Copy(matrixWorld).Invert();
            var ray = new Ray().Copy(raycaster.ray).ApplyMatrix4(inverse);
            double localThreshold = threshold / ((scale.X + scale.Y + scale.Z) / 3);
            double localThresholdSq = localThreshold * localThreshold;
            var index = geometry.index;
            int n = index != null ? index.count : pos.count;
            int step = SegmentStep;
            var vStart = new Vector3();
            var vEnd = new Vector3();
            for (int i = 0; i + 1 < n; i += step)
            {
                int a = index != null ? index.getIntX(i) : i;
                int b = index != null ? index.getIntX(i + 1) : i + 1;
                vStart.Set(pos.getX(a), pos.getY(a), pos.getZ(a));
                vEnd.Set(pos.getX(b), pos.getY(b), pos.getZ(b));
                var interRay = new Vector3();
                var interSegment = new Vector3();
                double distSq = ray.DistanceSqToSegment(vStart, vEnd, interRay, interSegment);
                if (distSq > localThresholdSq) continue;
                interRay.ApplyMatrix4(matrixWorld);
                double distance = raycaster.ray.Origin.DistanceTo(interRay);
                if (distance < raycaster.near || distance > raycaster.far) continue;
                intersects.Add(new Raycaster.Intersection
                {
                    distance = distance,
                    point = interSegment.Clone().ApplyMatrix4(matrixWorld),
                    index = i,
                    target = this
                });
            }
        }
    }

    /// <summary>three.js LineSegments: each pair of positions is one segment.</summary>
    public class LineSegments : Line
    {
        public LineSegments() : this(null) { }

        public LineSegments(BufferGeometry geometry, params Material[] material) : base(geometry, material)
        {
            type = "LineSegments";
        }

        public LineSegments(BufferGeometry geometry, IEnumerable<Material> materials) : this(geometry, materials?.ToArray())
        {
        }

        protected override int SegmentStep => 2;
    }

    /// <summary>three.js LineLoop: a closed polyline.</summary>
    public class LineLoop : Line
    {
        public LineLoop(BufferGeometry geometry = null, params Material[] material) : base(geometry, material)
        {
            type = "LineLoop";
        }
    }

    /// <summary>three.js Points: each position is a point.</summary>
    public class Points : GeometryObject
    {
        protected override Material DefaultMaterial() => new PointsMaterial();

        public Points(BufferGeometry geometry = null, params Material[] material) : base(geometry, material)
        {
            type = "Points";
        }
    }

    /// <summary>three.js Sprite: a screen-facing quad.</summary>
    public class Sprite : GeometryObject
    {
        public Vector2 center = new Vector2(0.5, 0.5);

        public Sprite(Material material = null) : base(CreateQuad(), material == null ? new Material[] { new SpriteMaterial() } : new[] { material })
        {
            type = "Sprite";
        }

        private static BufferGeometry CreateQuad()
        {
            var g = new BufferGeometry();
            g.setAttribute("position", new Float32BufferAttribute(new double[] { -0.5, -0.5, 0, 0.5, -0.5, 0, 0.5, 0.5, 0, -0.5, 0.5, 0 }, 3));
            g.setAttribute("uv", new Float32BufferAttribute(new double[] { 0, 0, 1, 0, 1, 1, 0, 1 }, 2));
            g.setIndex(new[] { 0, 1, 2, 0, 2, 3 });
            return g;
        }
    }

    /// <summary>three.js Scene: the root of what is drawn.</summary>
    public class Scene : Object3D
    {
        public object background;
        public object environment;
        public object fog;
        public Material overrideMaterial;

        public Scene()
        {
            type = "Scene";
        }
    }
}
