/*
 * Wraps a boundary-representation solid so it can be meshed, transformed and cloned like any other
 * solid. When a brep is present, meshing goes to BrepMesh.Create with a density chosen from the
 * level of detail. The face model then comes from the brep's faces, with a fitted planar proxy for
 * any face that cannot produce its own surface. Without a brep the base class handles both steps.
 * FromBrep and Clone link the brep back to its owning solid, and the matrix and transform
 * overrides move the mesh and the brep together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlbeDor.MathLib.Brep;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 基于Rhino Brep的Solid3d扩展，继承现有的Solid3d系统
    /// </summary>
    public class RhinoSolid3d : Solid3d
    {
        /// <summary>
        /// Rhino Brep数据
        /// </summary>
        public Brep.Brep Brep { get; set; }

        /// <summary>
        /// 是否从Rhino Brep创建
        /// </summary>
        public bool IsFromBrep { get; set; }

        /// <summary>
        /// Rhino原始UUID（从.3dm文件中保留）
        /// </summary>
        public string UUID { get; set; }

        public RhinoSolid3d()
        {
            Type = "RhinoSolid";
        }

        /// <summary>
        /// 从Rhino Brep创建RhinoSolid3d
        /// </summary>
        public static RhinoSolid3d FromBrep(Brep.Brep brep, string uuid = null)
        {
            // A null brep is accepted; the solid then has no name and no back-link, and meshing
            // falls back to the base class.
            var solid = new RhinoSolid3d
            {
                Brep = brep,
                IsFromBrep = true,
                UUID = uuid,
                Name = brep?.Name
            };
            if (brep != null)
            {
                brep.AssociatedSolid = solid;
            }
            return solid;
        }

        /// <summary>
        /// 创建网格（重写基类方法）
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            // Passes no log, so the failure messages written below are dropped.
            return CreateMesh(lod, null);
        }

        /// <summary>
        /// 带错误日志的创建网格
        /// </summary>
        public Solid3d CreateMesh(ModelLOD lod, StringBuilder errorLog)
        {
            if (this.Brep == null)
            {
                return base.CreateMesh(lod);
            }

            // Clearing first means each early return below leaves the solid with no geometry,
            // Topoable false and no face model, rather than a stale mesh from an earlier call.
            this.ClearGeneratedMeshState();

            int density = this.ConvertLODToDensity(lod);

            var result = BrepMesh.Create(this.Brep, density, errorLog);
            if (result == null)
            {
                errorLog?.AppendLine("BrepMesh.Create returned null");
                return this;
            }

            if (result.Position == null || result.Position.Length == 0)
            {
                errorLog?.AppendLine("BrepMesh.Create returned no positions");
                return this;
            }

            if (result.Indices == null || result.Indices.Length == 0)
            {
                errorLog?.AppendLine("BrepMesh.Create returned no indices");
                return this;
            }

            this.Geometry = new GeometryData();
            this.Geometry.Verteics = result.Position;
            this.Geometry.Indics = result.Indices;
            // Normals and UVs are copied only when non-empty; otherwise the new GeometryData keeps
            // its defaults.
            if (result.Normals != null && result.Normals.Length > 0)
            {
                this.Geometry.Normals = result.Normals;
            }
            if (result.Uvs != null && result.Uvs.Length > 0)
            {
                this.Geometry.Uvs = result.Uvs;
            }
            // One group spans every index, so the whole brep mesh uses one material, unlike the
            // base class, which makes one group per face; no MaterialIndex is set.
            this.Geometry.Groups = new GeometryGroup[]
            {
                new GeometryGroup
                {
                    Name = "BrepMesh",
                    Start = 0,
                    Count = result.Indices.Length
                }
            };
            // Topoable is set before the model is assigned, so it stays true even when the brep
            // has no faces and the model is null. In that case the TopoFaceModel getter calls
            // CreateTopoModel again on every read.
            this.Topoable = true;
            this.TopoFaceModel = this.CreateTopoModelFromBrep();
            return this;
        }

        private void ClearGeneratedMeshState()
        {
            this.Geometry = null;
            this.Topoable = false;
            this.TopoFaceModel = null;
        }

        /// <summary>
        /// Low maps to 3, Middle to 5, High to 8 and any other value to 5; what the density means
        /// is decided by BrepMesh.Create.
        /// </summary>
        private int ConvertLODToDensity(ModelLOD lod)
        {
            switch (lod)
            {
                case ModelLOD.Low:
                    return 3;
                case ModelLOD.Middle:
                    return 5;
                case ModelLOD.High:
                    return 8;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Faces that yield neither their own surface nor a proxy are skipped, so Surfaces can hold
        /// fewer entries than Brep.Faces and their positions need not match.
        /// </summary>
        private TopoFaceModel CreateTopoModelFromBrep()
        {
            // 从Brep的面创建Surface3d列表
            if (this.Brep == null || this.Brep.Faces.Count == 0)
                return null;

            var topoModel = new TopoFaceModel();
            topoModel.Surfaces = new ListEx<Surface3d>();

            foreach (var brepFace in this.Brep.Faces)
            {
                // 为每个Brep面创建一个Surface3d
                var surface3d = brepFace.CreateSurface3d();
                if (surface3d != null)
                {
                    topoModel.Surfaces.Add(surface3d);
                    continue;
                }
                else
                {
                    // 如果无法创建精确的Surface3d，创建一个代理表面
                    var proxySurface = CreateProxySurfaceFromBrepFace(brepFace);
                    if (proxySurface != null)
                        topoModel.Surfaces.Add(proxySurface);
                }
            }

            return topoModel;
        }

        private Surface3d CreateProxySurfaceFromBrepFace(BrepFace brepFace)
        {
            if (brepFace == null || brepFace.Loops.Count() == 0)
                return null;

            // 获取外轮廓
            var outerLoop = new List<Curve3d>();
            var innerLoops = new List<List<Curve3d>>();

            // 构建外轮廓
            if (brepFace.OuterLoop != null)
            {
                foreach (var edge in brepFace.OuterLoop.Edges)
                {
                    if (edge.Curve != null)
                    {
                        outerLoop.Add(edge.Curve);
                    }
                    else
                    {
                        // 直线段
                        var line = new Line3d(edge.StartVertex.Point, edge.EndVertex.Point);
                        outerLoop.Add(line);
                    }
                }
            }

            // 构建内轮廓（孔洞）
            foreach (var innerLoop in brepFace.InnerLoops)
            {
                var innerCurves = new List<Curve3d>();
                foreach (var edge in innerLoop.Edges)
                {
                    if (edge.Curve != null)
                    {
                        innerCurves.Add(edge.Curve);
                    }
                    else
                    {
                        var line = new Line3d(edge.StartVertex.Point, edge.EndVertex.Point);
                        innerCurves.Add(line);
                    }
                }
                // An inner loop with no edges is dropped instead of being added as an empty hole.
                if (innerCurves.Count > 0)
                    innerLoops.Add(innerCurves);
            }

            if (outerLoop.Count == 0)
                return null;

            // The points come from every loop of the face, inner loops included, not only from the
            // outer one.
            var outerPoints = this.GetLoopPoints(brepFace);
            if (outerPoints.Count < 3)
                return null;

            Plane plane = this.FitPlaneToPoints(outerPoints);
            if (plane == null)
                return null;

            // 创建Profile3
            Profile3 profile3 = new Profile3
            {
                OuterLoop = outerLoop,
                InnerLoops = innerLoops
            };

            return new PlanarSurface3d(plane, profile3);
        }

        /// <summary>
        /// Each edge adds its start vertex, and a curved edge also adds the points from
        /// GetPoints(10); end vertices are never added. A face bounded by four straight edges gives
        /// four points.
        /// </summary>
        private List<Vector3> GetLoopPoints(BrepFace brepFace)
        {
            var points = new List<Vector3>();
            foreach (var loop in brepFace.Loops)
            {
                foreach (var edge in loop.Edges)
                {
                    points.Add(edge.StartVertex.Point);
                    if (edge.Curve != null)
                    {
                        var curvePoints = edge.Curve.GetPoints(10);
                        points.AddRange(curvePoints);
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Uses the first point and the first following pair whose difference vectors are not
        /// parallel, and takes their cross product as the normal; no other points are used. With
        /// (0,0,0), (1,0,0) and (0,1,0), the normal is (0,0,1) and the constant is 0.
        /// </summary>
        private Plane FitPlaneToPoints(List<Vector3> points)
        {
            if (points.Count < 3)
                return null;

            // normal holds the first point; it is the base of every difference vector and the
            // point the plane passes through, because constant is -n·p0.
            var normal = points[0];
            Vector3 normalVec = null;

            // 用首点与相邻两点的叉积求法向量
            for (int i = 1; i < points.Count - 1; i++)
            {
                Vector3 v1 = points[i].Clone().Sub(normal);
                Vector3 v2 = points[i + 1].Clone().Sub(normal);
                normalVec = v1.Cross(v2).Normalize();
                // A collinear triple such as (0,0,0), (1,0,0), (2,0,0) gives a zero cross product,
                // so the next pair is tried; if every pair is degenerate, null is returned below.
                if (normalVec.Length() >= 1e-6)  // 使用自定义的Length方法
                    break;
            }

            if (normalVec == null || normalVec.Length() < 1e-6)  // 使用自定义的Length方法
                return null;

            double constant = -normalVec.Dot(normal);
            return new Plane(normalVec, constant);
        }

        /// <summary>
        /// Builds a new model from the brep on every call; caching is left to the TopoFaceModel
        /// getter.
        /// </summary>
        public override TopoFaceModel CreateTopoModel()
        {
            if (this.Brep != null)
            {
                return this.CreateTopoModelFromBrep();
            }
            return base.CreateTopoModel();
        }

        /// <summary>
        /// Mesh, edge and curve data and the brep are cloned, but Topoable and the face model are
        /// not, so the copy is non-topological until it is meshed. The cloned brep is linked to the
        /// new solid, so each brep points to its own owner.
        /// </summary>
        public override Solid3d Clone()
        {
            var newSolid = new RhinoSolid3d();
            newSolid.Name = this.Name;
            newSolid.UUID = this.UUID;
            newSolid.Geometry = this.Geometry?.Clone();
            newSolid.Curve = this.Curve?.Clone();
            newSolid.Edge = this.Edge?.Clone();
            if (this.Brep != null)
            {
                newSolid.Brep = this.Brep.Clone();
                newSolid.Brep.AssociatedSolid = newSolid;
                // IsFromBrep is set only when a brep exists, so a source flagged without a brep
                // yields a copy with the flag false.
                newSolid.IsFromBrep = true;
            }
            return newSolid;
        }

        public Box3 GetBrepBoundingBox()
        {
            if (this.Brep == null)
                return new Box3();

            return this.Brep.GetBoundingBox();
        }

        /// <summary>
        /// Overrides the base method, moving the mesh and the brep together, also through a
        /// Solid3d reference.
        /// </summary>
        public override Solid3d ApplyMatrix(Matrix4 matrix)
        {
            base.ApplyMatrix(matrix);
            // The brep gets the same matrix as the mesh, so later brep-based meshing and face
            // models match the moved geometry.
            this.Brep?.ApplyMatrix4(matrix);
            return this;
        }

        public override Solid3d ApplyTransform(Transform3d trans)
        {
            base.ApplyTransform(trans);
            // The brep is moved only when the transform carries a matrix; the base call runs
            // either way.
            if (trans?.Matrix != null)
            {
                this.Brep?.ApplyMatrix4(trans.Matrix);
            }
            return this;
        }
    }
}
