/*
 * Holds a solid's display data in three buffers, a triangle mesh, edge lines and curve lines, and
 * builds the mesh from a face model. CreateMesh takes the cached face model or asks
 * CreateTopoModel for one, triangulates each surface and merges the results into one buffer with
 * one index group per surface. Missing normals and UVs are padded, and planar UVs are derived
 * where a surface has normals but no UVs. Once Topoable is set, the face model is built lazily
 * through the TopoFaceModel property. ApplyMatrix and ApplyTransform move the buffers in place,
 * while CreateMeshWithTrans and CreateMeshWithMatrix move only a meshed copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class Solid3d
    {
        public string Type { get; set; } = "General";
        public string Name { get; set; }
        private GeometryData _geo;
        /// <summary>
        /// Assigning marks the data as a triangle mesh, while Edge and Curve mark theirs as lines,
        /// so a GeometryData placed in more than one slot carries the flag of the last one.
        /// </summary>
        public GeometryData Geometry
        {
            get => _geo;
            set
            {
                if (value != null) value.IsMesh = true;
                _geo = value;
            }
        }

        private GeometryData _edge;
        // Edge's Material: LineBasicMaterial
        public GeometryData Edge
        {
            get => _edge;
            set
            {
                if (value != null) value.IsMesh = false;
                _edge = value;
            }
        }

        private GeometryData _curve;

        // Curve's Material: LineBasicMaterial
        public GeometryData Curve
        {
            get => _curve;
            set
            {
                if (value != null) value.IsMesh = false;
                _curve = value;
            }
        }

        public Vector3 Origin { get; } = new Vector3();

        public Solid3d()
        {
        }

        // Trianglate solid3d to vertexes, normals, index
        public virtual Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            // When nothing is cached and CreateTopoModel returns null, as the base version does,
            // Geometry is left unchanged.
            var topoFaceModel = this.topoFaceModel ?? this.CreateTopoModel();
            if (topoFaceModel != null)
            {
                this.Geometry = new GeometryData();
                var vertices = new List<double>();
                var normals = new List<double>();
                var uvs = new List<double>();
                var indices = new List<int>();
                var groups = new List<GeometryGroup>();
                // idxOffset shifts each surface's local indices into the merged vertex list; if
                // surface 0 has 4 vertices, surface 1's index 0 becomes 4.
                int idxOffset = 0;
                bool hasNormals = false;
                bool hasUvs = false;

                for (var j = 0; j < topoFaceModel.Surfaces.Length; j++)
                {
                    var surface = topoFaceModel.Surfaces[j];
                    // Null surfaces are skipped but j still advances, so group names and material
                    // indices keep each surface's place in the list, with gaps where a surface was
                    // null.
                    if (surface != null)
                    {
                        var tris = surface.Trianglate(lod);
                        vertices.AddRange(tris.Position);
                        var vertCount = tris.Position.Length / 3;
                        if (tris.Normals != null)
                        {
                            normals.AddRange(tris.Normals);
                            hasNormals = true;
                        }
                        else
                        {
                            // Zero normals pad surfaces that lack them, so the normal array keeps
                            // one entry per vertex alongside the positions.
                            normals.AddRange(new double[vertCount * 3]);
                        }
                        if (tris.Uvs != null)
                        {
                            uvs.AddRange(tris.Uvs);
                            hasUvs = true;
                        }
                        else
                        { // 没有uv才需要生成
                            // UVs are generated only when the surface has normals. Surfaces
                            // lacking normals or UVs are padded with zeros so the merged arrays
                            // stay in step with the vertices.
                            var tempUvs = GetUvs(j, surface, tris.Position, tris.Normals);
                            if (tris.Normals != null && tempUvs != null)
                            {
                                uvs.AddRange(tempUvs);
                                hasUvs = true;
                            }
                            else
                            {
                                uvs.AddRange(new double[vertCount * 2]);
                            }
                        }

                        // Start is the index count before this surface's indices are appended, so
                        // the group spans exactly those indices.
                        groups.Add(new GeometryGroup
                        {
                            Name = j.ToString() + "_",
                            Start = indices.Count,
                            Count = tris.Indices.Count(),
                            MaterialIndex = j
                        });
                        indices.AddRange(tris.Indices.Select(idx => idx + idxOffset));
                        idxOffset += tris.Position.Length / 3;
                    }
                }
                this.Geometry.Groups = groups.ToArray();
                this.Geometry.Verteics = vertices.ToArray();
                this.Geometry.Indics = indices.ToArray();
                // Normals and UVs are kept only if some surface supplied real ones; if none did,
                // the zero padding is dropped and the fields stay unset.
                if (hasNormals && normals.Count > 0) { this.Geometry.Normals = normals.ToArray(); }
                if (hasUvs && uvs.Count > 0) { this.Geometry.Uvs = uvs.ToArray(); }

                // Caching the model lets later CreateMesh calls and the TopoFaceModel getter reuse
                // it instead of rebuilding it.
                this.Topoable = true;
                this.topoFaceModel = topoFaceModel;
            }
            return this;
        }

        /// <summary>
        /// Type, Topoable and the face model are not copied, and the result is always a base
        /// Solid3d.
        /// </summary>
        public virtual Solid3d Clone()
        {
            return new Solid3d
            {
                Name = this.Name,
                Geometry = this.Geometry?.Clone(),
                Curve = this.Curve?.Clone(),
                Edge = this.Edge?.Clone(),
            };
        }
        
        /// <summary>
        /// Projects each vertex onto the plane perpendicular to its own normal, then shifts all
        /// coordinates so the smallest u and v are 0. With normal (0,0,1), positions (2,3,5) and
        /// (4,7,5) project to (2,3) and (4,7) and end as (0,0) and (2,4).
        /// </summary>
        public virtual double[] GetUvs(int faceIdx, Surface3d face, double[] positions, double[] normals)
        {
            if (normals == null || normals.Length == 0) {  return null; }
            // v1 and vec are scratch vectors taken from the current thread's context, and
            // FromArray overwrites both for every vertex.
            var v1 = ThreadContext.GetCurrThreadContext().Vector3;
            var vec = ThreadContext.GetCurrThreadContext().Vector3Ctx._vector;
            // 定义vertices大小: (positions.Length / 3)将其3d投影到方向法线的平面上
            double[] tempUvs = new double[positions.Length / 3 * 2];
            var box = new Box2();
            for (var i = 0; i < (positions.Length / 3); i++)
            {
                v1.FromArray(positions, i * 3);
                vec.FromArray(normals, i * 3);
                // A zero normal gives the vertex (0,0) without growing the box, but the shift
                // below still applies, so that vertex ends at (-minX,-minY).
                if (vec != null && vec is var (x, y, z) && x == 0 && y == 0 && z == 0) { 
                    tempUvs[i * 2] = 0;
                    tempUvs[i * 2 + 1] = 0;
                    continue;
                }

                // 获得法向垂直的两个坐标矩阵
                var refVec = new Vector3(0, 0, 1);
                // A reference vector parallel to the normal would give a zero cross product, so
                // (0,0,1) is swapped for (0,1,0) when the normal is within 0.001 of either z
                // direction. For normal (0,0,1) this yields VecX (1,0,0) and VecY (0,1,0), an
                // identity basis.
                if (GeoUtil.Vec3EQ(vec, refVec, 0.001) || GeoUtil.Vec3EQ(vec, refVec.Clone().Negate(), 0.001))
                    refVec = new Vector3(0, 1, 0);
                if (GeoUtil.Vec3EQ(vec, refVec, 0.001) || GeoUtil.Vec3EQ(vec, refVec.Clone().Negate(), 0.001))
                    refVec = new Vector3(1, 0, 0);
                var VecX = refVec.Clone().Cross(vec).Normalize();
                var VecY = vec.Clone().Cross(VecX).Normalize();

                // 3d顶点投影到平面上，并求解该平面的包围盒子
                var rotMat = new Matrix4();
                rotMat.MakeBasis(VecX, VecY, vec);
                // The inverse basis maps world coordinates into the frame, where X and Y become u
                // and v and the component along the normal is dropped. Only rotation is involved,
                // so u and v are measured from the world origin until the shift below.
                var rotMatInv = new Matrix4().GetInverse(rotMat, false);

                v1.ApplyMatrix4(rotMatInv);
                box.ExpandByPoint(v1.X, v1.Y);
                tempUvs[i * 2] = v1.X;
                tempUvs[i * 2 + 1] = v1.Y;
            }

            // 按包围盒将其限制为(0,0)
            var minX = box.Min.X;
            var minY = box.Min.Y;
            for (var i = 0; i < tempUvs.Length / 2; i++)
            {
                var u = tempUvs[i * 2] - minX;
                var v = tempUvs[i * 2 + 1] - minY;
                tempUvs[i * 2] = u;
                tempUvs[i * 2 + 1] = v;
            };

            return tempUvs;
        }

        /// <summary>
        /// Meshes this solid itself, which changes its Geometry, then returns a plain Solid3d with
        /// cloned buffers, so moving the copy leaves this solid untouched.
        /// </summary>
        protected Solid3d CreateMeshWithClone(ModelLOD lod = ModelLOD.Middle)
        {
            this.CreateMesh(lod);
            return new Solid3d()
            {
                Name = this.Name,
                Geometry = this.Geometry?.Clone(),
                Curve = this.Curve?.Clone(),
                Edge = this.Edge?.Clone(),
            };
        }

        public Solid3d CreateMeshWithTrans(Transform3d trans, ModelLOD lod = ModelLOD.Middle)
        {
            var solid = this.CreateMeshWithClone(lod);
            // A null transform returns the untransformed copy.
            if (trans != null)
            {
                solid.Geometry?.ApplyTransform(trans);
                solid.Edge?.ApplyTransform(trans);
                solid.Curve?.ApplyTransform(trans);
            }

            return solid;
        }

        public Solid3d CreateMeshWithMatrix(Matrix4 matrix, ModelLOD lod = ModelLOD.Middle)
        {
            var solid = this.CreateMeshWithClone(lod);
            solid.Geometry?.ApplyMatrix(matrix);
            solid.Edge?.ApplyMatrix(matrix);
            solid.Curve?.ApplyMatrix(matrix);
            return solid;
        }

        /// <summary>
        /// Virtual, so a subclass can move extra data such as a brep together with the buffers.
        /// </summary>
        public virtual Solid3d ApplyMatrix(Matrix4 matrix)
        {
            this.Geometry?.ApplyMatrix(matrix);
            this.Edge?.ApplyMatrix(matrix);
            this.Curve?.ApplyMatrix(matrix);
            return this;
        }

        public virtual Solid3d ApplyTransform(Transform3d trans)
        {
            this.Geometry?.ApplyTransform(trans);
            this.Edge?.ApplyTransform(trans);
            this.Curve?.ApplyTransform(trans);
            return this;
        }

        public bool Topoable = false; // is support topo-operate
        private TopoFaceModel topoFaceModel;
        /// <summary>
        /// The getter builds the model only when Topoable is set; otherwise it returns whatever is
        /// cached, which may be null.
        /// </summary>
        public TopoFaceModel TopoFaceModel
        {
            get
            {
                if (topoFaceModel == null && Topoable)
                {
                    topoFaceModel = CreateTopoModel();
                }
                return topoFaceModel;
            }
            protected set
            {
                topoFaceModel = value;
            
                // Assigning a non-null model turns Topoable on, but this setter never turns it
                // off.
                if (!Topoable)
                {
                    Topoable = topoFaceModel != null;
                }
            }
        }

        /// <summary>
        /// Topoable is left unchanged, so for a topological solid the next TopoFaceModel read
        /// rebuilds the model through CreateTopoModel.
        /// </summary>
        public void ResetTopoModel()
        {
            topoFaceModel = null;
        }

        public virtual TopoFaceModel CreateTopoModel() { return null; }

        public virtual TopoFaceModel NewTopoModel() { return null; }

        /// <summary>
        /// Requires Geometry with indices already built. It replaces the groups with one group over
        /// all indices, then rebuilds Edge from the outer-loop curves of the given surfaces rather
        /// than from the face model.
        /// </summary>
        public Solid3d MeshOneMaterial(Surface3d[] surfaces, ModelLOD lod = ModelLOD.Middle)
        {
            this.Geometry.Groups = new[]
            {
                new GeometryGroup
                {
                        Name = "Geometry",
                        Start = 0,
                        Count = this.Geometry.Indics.Length,
                        MaterialIndex = 0
                }
            };
            this.Edge = new GeometryData();

            var vertexArr = new ListEx<Vector3>();
            var indexArr = new ListEx<int>();

            foreach (var surface in surfaces)
            {
                foreach (var profile in surface.Profiles)
                {
                    foreach (var item in profile.OuterLoop)
                    {
                        var pts = SolidExt.GetPoints(item, lod);
                        // Each consecutive pair of sampled points becomes a separate two-vertex
                        // segment, so shared points are duplicated; 3 points give 2 segments, 4
                        // vertices and indices (0,1),(2,3).
                        for (var i = 0; i < pts.Count - 1; i++)
                        {
                            var next = i + 1;
                            var index = vertexArr.Count;
                            indexArr.Push(index, index + 1);
                            vertexArr.Push(pts[i], pts[next]);
                        }
                    }
                }
            }
            this.Edge.Verteics = GeoUtil.GenerateVertexArr(vertexArr);
            this.Edge.Indics = indexArr.ToArray();
            return this;
        }
    }
}
