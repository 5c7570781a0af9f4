/*
 * Adds a B-rep to a Solid3d and builds its mesh and face model from the B-rep's face surfaces.
 * CreateMesh triangulates each surface and appends its positions, normals and UVs. It shifts that
 * face's indices by the vertices already added and records one group per face, padding missing
 * normals or UVs with zeros so every array stays aligned with the vertices. Without a B-rep, mesh
 * and topology building fall back to the base class. The solid and its B-rep link to each other
 * through AssociatedSolid, which the constructor and Clone set. The transform overrides apply the
 * same matrix to the base geometry and then to the B-rep so the two stay in step. BrepSolidFactory
 * wraps BrepBuilder results in a new solid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// Brep实体类 - 继承Solid3d，添加Brep边界表示
    /// </summary>
    public class BrepSolid3d : Solid3d
    {
        /// <summary>
        /// Brep边界表示数据
        /// </summary>
        public Brep Brep { get; set; }

        /// <summary>
        /// 是否来自Brep创建
        /// </summary>
        public bool IsFromBrep { get; set; }

        public BrepSolid3d()
        {
            // Tags the solid as the B-rep kind while leaving Brep null and IsFromBrep false.
            Type = "BrepSolid";
        }

        public BrepSolid3d(Brep brep)
        {
            Type = "BrepSolid";
            Brep = brep;
            IsFromBrep = true;

            // A null brep is accepted; the solid then behaves like a plain Solid3d in CreateMesh
            // and CreateTopoModel.
            if (brep != null)
            {
                // This back-link lets the B-rep reach the solid that owns it.
                brep.AssociatedSolid = this;
            }
        }

        /// <summary>
        /// 重写CreateMesh方法 - 使用Brep面数据创建网格
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            if (Brep == null)
            {
                return base.CreateMesh(lod);
            }

            // 使用Brep创建拓扑模型
            var topoModel = CreateTopoModelFromBrep(lod);

            // A null model, meaning no B-rep faces, leaves the existing Geometry untouched.
            if (topoModel != null)
            {
                // Geometry is rebuilt from scratch, discarding any earlier mesh.
                Geometry = new GeometryData();

                List<double> positions = new List<double>();
                List<double> normals = new List<double>();
                List<double> uvs = new List<double>();
                List<int> indices = new List<int>();
                List<GeometryGroup> groups = new List<GeometryGroup>();

                // Running count of vertices already appended, used to rebase each face's local
                // indices into the shared vertex array.
                int idxOffset = 0;
                bool hasNormals = false;
                bool hasUvs = false;

                // Null entries in Surfaces are skipped, yet i still advances, so group names and
                // material indices follow the surface position.
                for (int i = 0; i < topoModel.Surfaces.Length; i++)
                {
                    Surface3d surface = topoModel.Surfaces[i];
                    if (surface != null)
                    {
                        TrianglateResult result = surface.Trianglate(lod);

                        positions.AddRange(result.Position);
                        // Position holds three doubles per vertex, so 12 entries mean 4 vertices.
                        int vertCount = result.Position.Length / 3;

                        if (result.Normals != null)
                        {
                            normals.AddRange(result.Normals);
                            hasNormals = true;
                        }
                        else
                            normals.AddRange(new double[vertCount * 3]);

                        if (result.Uvs != null)
                        {
                            uvs.AddRange(result.Uvs);
                            hasUvs = true;
                        }
                        else
                        {
                            // UVs are worked out only when the triangulator gives none. A
                            // surface that yields null is padded with zeros, so the UV array
                            // still lines up with the vertices.
                            double[] surfaceUvs = GetUvs(i, surface, result.Position, result.Normals);
                            if (surfaceUvs != null)
                            {
                                uvs.AddRange(surfaceUvs);
                                hasUvs = true;
                            }
                            else
                                uvs.AddRange(new double[vertCount * 2]);
                        }

                        // Start is taken before this face's indices are appended, so each group
                        // covers exactly its own triangles in the shared index array.
                        groups.Add(new GeometryGroup
                        {
                            Name = $"Face_{i}",
                            Start = indices.Count,
                            Count = result.Indices.Count(),
                            MaterialIndex = i
                        });

                        // For example, if the first face had 4 vertices, the second face's local
                        // index 0 becomes 4 here.
                        indices.AddRange(result.Indices.Select(idx => idx + idxOffset));

                        idxOffset += result.Position.Length / 3;
                    }
                }

                Geometry.Groups = groups.ToArray();
                Geometry.Verteics = positions.ToArray();
                Geometry.Indics = indices.ToArray();

                // Normals are stored only if at least one face supplied them; otherwise the
                // zero-filled array is dropped.
                if (hasNormals && normals.Count > 0)
                    Geometry.Normals = normals.ToArray();

                if (hasUvs && uvs.Count > 0)
                    Geometry.Uvs = uvs.ToArray();

                // The mesh is marked as having topology, and the face model used to build it is
                // kept on the solid.
                Topoable = true;
                this.TopoFaceModel = topoModel;
            }

            return this;
        }

        /// <summary>
        /// 从Brep创建拓扑模型
        /// </summary>
        private TopoFaceModel CreateTopoModelFromBrep(ModelLOD lod)
        {
            // A missing B-rep or one without faces yields null, which callers treat as no B-rep
            // model.
            if (Brep == null || Brep.Faces.Count == 0)
                return null;

            TopoFaceModel topoModel = new TopoFaceModel();
            topoModel.Surfaces = new ListEx<Surface3d>();

            foreach (var brepFace in Brep.Faces)
            {
                if (brepFace.Surface != null)
                {
                    topoModel.Surfaces.Add(brepFace.Surface);
                }
                else
                {
                    // 从BrepFace创建代理曲面
                    Surface3d proxySurface = CreateProxySurfaceFromBrepFace(brepFace, lod);
                    // A face without a surface is added only when a proxy exists. When one is left
                    // out, surface positions no longer match face positions in Brep.Faces.
                    if (proxySurface != null)
                    {
                        topoModel.Surfaces.Add(proxySurface);
                    }
                }
            }

            return topoModel;
        }

        /// <summary>
        /// 从BrepFace创建代理曲面（简化版）
        /// </summary>
        private Surface3d CreateProxySurfaceFromBrepFace(BrepFace brepFace, ModelLOD lod)
        {
            // 如果没有原始曲面，返回null
            return null;
        }

        /// <summary>
        /// 重写CreateTopoModel方法
        /// </summary>
        public override TopoFaceModel CreateTopoModel()
        {
            if (Brep != null)
            {
                // The topology model is always built at Middle detail here.
                return CreateTopoModelFromBrep(ModelLOD.Middle);
            }

            return base.CreateTopoModel();
        }

        /// <summary>
        /// 克隆方法
        /// </summary>
        public override Solid3d Clone()
        {
            // The parameterless constructor leaves Brep null until a copy is attached below.
            BrepSolid3d result = new BrepSolid3d();
            result.Name = this.Name;
            result.Geometry = this.Geometry?.Clone();
            result.Curve = Curve?.Clone();
            result.Edge = Edge?.Clone();

            if (Brep != null)
            {
                result.Brep = Brep.Clone();
                // The cloned B-rep is pointed back at the new solid so it does not stay tied to
                // the original.
                result.Brep.AssociatedSolid = result;
                result.IsFromBrep = true;
            }

            return result;
        }

        /// <summary>
        /// 从普通Solid3d创建BrepSolid3d
        /// </summary>
        public static BrepSolid3d FromSolid3d(Solid3d solid)
        {
            // Brep stays null and IsFromBrep false, so CreateMesh on the result takes the
            // base-class path.
            BrepSolid3d brepSolid = new BrepSolid3d
            {
                Name = solid.Name,
                Geometry = solid.Geometry,
                Curve = solid.Curve,
                Edge = solid.Edge,
                Topoable = solid.Topoable
            };

            return brepSolid;
        }

        /// <summary>
        /// 获取Brep的包围盒
        /// </summary>
        public Box3 GetBrepBoundingBox()
        {
            // Without a B-rep an empty box with null corners is returned, not null.
            if (Brep == null)
                return new Box3(null, null);

            return Brep.GetBoundingBox();
        }

        /// <summary>
        /// 重写ApplyMatrix，确保几何数据与Brep数据同步变换
        /// </summary>
        public override Solid3d ApplyMatrix(Matrix4 matrix)
        {
            // 调用父类方法处理Geometry, Curve, Edge
            base.ApplyMatrix(matrix);

            // 额外处理Brep对象
            Brep?.ApplyMatrix4(matrix);

            // The base geometry is transformed first and the B-rep second, both with the same
            // matrix.
            return this;
        }

        /// <summary>
        /// 重写ApplyTransform，确保几何数据与Brep数据同步变换
        /// </summary>
        public override Solid3d ApplyTransform(Transform3d trans)
        {
            // 调用父类方法处理Geometry, Curve, Edge
            base.ApplyTransform(trans);

            // 额外处理Brep对象
            if (trans?.Matrix != null)
            {
                // A transform without a matrix leaves the B-rep as it was.
                Brep?.ApplyMatrix4(trans.Matrix);
            }

            return this;
        }
    }

    /// <summary>
    /// BrepSolid3d工具类
    /// 提供各种创建和操作BrepSolid3d的方法
    /// </summary>
    public static class BrepSolidFactory
    {
        /// <summary>
        /// 创建长方体BrepSolid3d
        /// </summary>
        public static BrepSolid3d CreateBox(Vector3 min, Vector3 max)
        {
            Brep brep = BrepBuilder.CreateBox(new Box3(min, max));
            return new BrepSolid3d(brep);
        }

        /// <summary>
        /// 创建拉伸BrepSolid3d
        /// </summary>
        public static BrepSolid3d CreateExtrude(List<Vector3> profile, Vector3 direction, double distance)
        {
            Brep brep = BrepBuilder.CreateExtruded(profile, direction, distance);
            return new BrepSolid3d(brep);
        }

        /// <summary>
        /// 从Brep数据创建BrepSolid3d
        /// </summary>
        public static BrepSolid3d FromBrep(Brep brep)
        {
            return new BrepSolid3d(brep);
        }

        /// <summary>
        /// 合并两个BrepSolid3d
        /// </summary>
        public static BrepSolid3d Merge(BrepSolid3d solid1, BrepSolid3d solid2, double tolerance = 1e-8)
        {
            // Null is returned only when neither solid has a B-rep. If just one side is missing,
            // its null is passed on to BrepBuilder.Merge.
            if (solid1?.Brep == null && solid2?.Brep == null)
                return null;

            Brep mergedBrep = BrepBuilder.Merge(solid1?.Brep, solid2?.Brep, tolerance);
            return new BrepSolid3d(mergedBrep);
        }
    }
}
