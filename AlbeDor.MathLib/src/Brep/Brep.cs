/*
 * Holds a boundary-representation model as parallel lists of vertices, edges, trims, loops, faces,
 * surfaces and 2D curves, whose elements refer to each other both by list position and by object
 * reference. The Add methods stamp each element with its list position and record back-links: edge
 * indices on vertices, trim indices on edges and the face index on loops. Because of this,
 * elements must be added in dependency order: vertices, then edges, trims, loops and faces. Clone
 * rebuilds a separate model in that order and remaps references by position.
 * RebuildTransientTopology then refreshes the reference-based adjacency lists, and ApplyMatrix4
 * transforms the geometry in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// ICloneable is implemented through an explicit member that forwards to the typed Clone, so
    /// callers holding a Brep get a Brep back without a cast.
    /// </summary>
    public class Brep : ICloneable
    {
        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// ID
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Lists are addressed by position: the Add methods set each item's index to its position,
        /// and trims, loops and faces refer to one another through those integers. Removing or
        /// reordering items after they are added leaves those integers pointing at the wrong
        /// elements.
        /// </summary>
        public List<BrepVertex> Vertices { get; set; } = new List<BrepVertex>();
        public List<BrepEdge> Edges { get; set; } = new List<BrepEdge>();
        public List<BrepLoop> Loops { get; set; } = new List<BrepLoop>();
        public List<BrepFace> Faces { get; set; } = new List<BrepFace>();
        /// <summary>
        /// Faces reach their surface through SurfaceIndex, a position in this list; Clone keeps
        /// null entries so positions stay aligned.
        /// </summary>
        public List<Surface3d> Surfaces { get; set; } = new List<Surface3d>();
        public List<BrepTrim> Trims { get; set; } = new List<BrepTrim>();
        /// <summary>
        /// Cloned entry by entry with nulls kept in place, so any index into this list still points
        /// at the matching curve in the copy.
        /// </summary>
        public List<Curve2d> Curve2dList { get; set; } = new List<Curve2d>();
        /// <summary>
        /// Copied by Copy, but Clone matches vertices using each edge's own Tolerance rather than
        /// this value.
        /// </summary>
        public double Tolerance { get; set; } = 1e-8;
        public bool IsSolid { get; set; } = false;
        public bool IsClosed { get; set; } = false;

        /// <summary>
        /// Excluded from JSON and never copied by Copy or Clone; ToSolid3d sets it, so a clone
        /// starts with no associated solid.
        /// </summary>
        [JsonIgnore]
        public Solid3d AssociatedSolid { get; set; }

        public Brep()
        {
          
        }

        /// <summary>
        /// Copies only the scalar fields, including Id, and none of the topology lists; a null
        /// source leaves this instance unchanged. Because Clone calls this, a clone carries the
        /// same Id as its source.
        /// </summary>
        public Brep Copy(Brep brep)
        {
            if (brep == null) return this;

            this.Id = brep.Id;
            this.Name = brep.Name;
            this.Tolerance = brep.Tolerance;
            this.IsSolid = brep.IsSolid;
            this.IsClosed = brep.IsClosed;

            return this;
        }

        /// <summary>
        /// Order matters. Vertices come before edges so endpoints can be remapped. Edges come
        /// before trims so AddTrim can register trim indices on the new edges. Loops come before
        /// faces so the loop indices a face carries resolve inside AddFace. Surfaces and 2D curves
        /// are copied first because other elements reach them only by position.
        /// </summary>
        public Brep Clone()
        {
            Brep clonedBrep = new Brep();
            clonedBrep.Copy(this);

            foreach (Surface3d surface in this.Surfaces) 
            {
                clonedBrep.Surfaces.Add(CloneSurface(surface));
            }

            foreach (Curve2d curve in this.Curve2dList)
            {
                // A null entry is kept as null so later positions are not shifted.
                clonedBrep.Curve2dList.Add(curve != null ? curve.Clone() : null);
            }

            foreach (BrepVertex vertex in this.Vertices)
            {
                BrepVertex clonedVertex = vertex.Clone();
                // Emptied so the list ends up holding only the indices that AddEdge appends for
                // the cloned edges below.
                clonedVertex.EdgeIndices = new List<int>();
                clonedBrep.AddVertex(clonedVertex);
            }

            foreach (BrepEdge edge in this.Edges)
            {
                BrepEdge clonedEdge = edge.Clone();
                // Maps the source endpoint to the cloned vertex at the same position, falling back
                // to tolerance matching in FindVertexIndex.
                clonedEdge.StartVertex = ResolveClonedVertex(edge.StartVertex, this.Vertices, clonedBrep.Vertices, edge.Tolerance);
                clonedEdge.EndVertex = ResolveClonedVertex(edge.EndVertex, this.Vertices, clonedBrep.Vertices, edge.Tolerance);
                // Emptied so AddTrim below fills it with the clone's own trim indices.
                clonedEdge.TrimIndices = new List<int>();
                clonedBrep.AddEdge(clonedEdge);
            }

            foreach (BrepTrim trim in this.Trims)
            {
                // Trims keep their EdgeIndex unchanged, which stays valid because edges were
                // cloned in the same order.
                clonedBrep.AddTrim(trim.Clone());
            }

            foreach (BrepLoop loop in this.Loops)
            {
                BrepLoop clonedLoop = loop.Clone();
                clonedLoop.Brep = clonedBrep;
                // The edge references are rebuilt below, and TrimIndices is copied into a new list
                // so the clone does not share the source's list.
                clonedLoop.Edges = new List<BrepEdge>();
                clonedLoop.TrimIndices = new List<int>(loop.TrimIndices);
                clonedBrep.AddLoop(clonedLoop);

                // Only loops without trim indices carry their edges by reference. Each edge is
                // remapped by its position in the source Edges list; for example, an edge at
                // position 3 becomes clonedBrep.Edges[3].
                if (loop.TrimIndices.Count == 0)
                {
                    foreach (BrepEdge edge in loop.Edges)
                    {
                        int edgeIndex = this.Edges.IndexOf(edge);
                        if (edgeIndex >= 0 && edgeIndex < clonedBrep.Edges.Count)
                        {
                            clonedLoop.AddEdge(clonedBrep.Edges[edgeIndex]);
                        }
                        else
                        {
                            // An edge missing from the source Edges list (IndexOf gives -1) gets
                            // its own copy, attached only to this loop, with its endpoints still
                            // resolved to cloned vertices where possible.
                            BrepEdge clonedEdge = CloneDetachedEdge(edge, this.Vertices, clonedBrep.Vertices);
                            if (clonedEdge != null)
                            {
                                clonedLoop.AddEdge(clonedEdge);
                            }
                        }
                    }
                }
            }

            foreach (BrepFace face in this.Faces)
            {
                BrepFace clonedFace = face.Clone();
                clonedFace.Brep = clonedBrep;

                // A face that already has loop indices keeps them, since loops were cloned in the
                // same order. A face without indices is rebuilt from its loop references, mapped
                // by position. OuterLoopIndex is cleared to -1 first, and the outer flag is passed
                // for the loop that was the source face's OuterLoop.
                if (clonedFace.LoopIndices.Count == 0)
                {
                    clonedFace.OuterLoopIndex = -1;
                    foreach (BrepLoop loop in face.Loops)
                    {
                        int loopIndex = this.Loops.IndexOf(loop);
                        if (loopIndex >= 0 && loopIndex < clonedBrep.Loops.Count)
                        {
                            clonedFace.AddLoop(clonedBrep.Loops[loopIndex], loop == face.OuterLoop);
                        }
                    }
                }

                // AddFace writes the new FaceIndex onto every loop named in the face's
                // LoopIndices.
                clonedBrep.AddFace(clonedFace);
            }

            // Needed because the reference-based adjacency lists on faces, edges and vertices
            // still point at source objects or are empty.
            clonedBrep.RebuildTransientTopology();
            return clonedBrep;
        }

        /// <summary>
        /// 顶点集合添加
        /// </summary>
        public int AddVertex(BrepVertex vertex)
        {
            if (vertex == null) return -1;
            // The index is set before the list grows, so it equals the item's final position. A
            // null vertex is not added and yields -1.
            vertex.Index = Vertices.Count;
            Vertices.Add(vertex);
            return vertex.Index;
        }

        /// <summary>
        /// 边集合添加
        /// </summary>
        public int AddEdge(BrepEdge edge)
        {
            if (edge == null) return -1;
            // The edge index is recorded on both endpoints. A closed edge whose start and end are
            // the same vertex therefore appears twice in that vertex's EdgeIndices.
            edge.Index = Edges.Count;
            Edges.Add(edge);
            AddEdgeIndexToVertex(edge.StartVertex, edge.Index);
            AddEdgeIndexToVertex(edge.EndVertex, edge.Index);
            return edge.Index;
        }

        /// <summary>
        /// 环上边引用集合添加
        /// </summary>
        public int AddTrim(BrepTrim trim)
        {
            if (trim == null) return -1;

            trim.TrimIndex = Trims.Count;
            trim.Brep = this;
            Trims.Add(trim);

            // A trim whose EdgeIndex is out of range, such as -1 or an edge not yet added, is
            // still stored but is registered on no edge.
            if (trim.EdgeIndex >= 0 && trim.EdgeIndex < Edges.Count)
            {
                Edges[trim.EdgeIndex].TrimIndices.Add(trim.TrimIndex);
            }

            return trim.TrimIndex;
        }

        /// <summary>
        /// 环集合添加
        /// </summary>
        public int AddLoop(BrepLoop loop)
        {
            if (loop == null) return -1;
            // Sets the back-reference so loops added to another Brep are re-owned by this one.
            loop.LoopIndex = Loops.Count;
            loop.Brep = this;
            Loops.Add(loop);
            return loop.LoopIndex;
        }

        public int AddFace(BrepFace face)
        {
            if (face == null) return -1;
            face.FaceIndex = Faces.Count;
            face.Brep = this;
            Faces.Add(face);
            // Only loops already added are updated, and indices out of range are skipped, so loops
            // must be added before the face that names them.
            foreach (int loopIndex in face.LoopIndices)
            {
                if (loopIndex >= 0 && loopIndex < Loops.Count)
                {
                    Loops[loopIndex].FaceIndex = face.FaceIndex;
                }
            }
            return face.FaceIndex;
        }

        /// <summary>
        /// Builds the edge from its endpoints and registers it, so the endpoints receive its index
        /// the same way as the overload above.
        /// </summary>
        public BrepEdge AddEdge(BrepVertex startVertex, BrepVertex endVertex, Curve3d curve = null)
        {
            BrepEdge edge = new BrepEdge(startVertex, endVertex, curve);
            AddEdge(edge);
            return edge;
        }

        public BrepFace AddFace(Surface3d surface, BrepLoop outerLoop, List<BrepLoop> innerLoops = null)
        {
            
            // Every call appends the surface, even a null or already-listed one, and the new face
            // points at that last position.
            this.Surfaces.Add(surface);
            int surfaceIndex = this.Surfaces.Count - 1;
            

            BrepFace face = new BrepFace();
            face.SurfaceIndex = surfaceIndex;
            face.Brep = this;
            
            if (outerLoop != null)
            {
                // Uses the loop's stored LoopIndex, so the loop should already have been added
                // with AddLoop for the index to match its position.
                face.OuterLoopIndex = outerLoop.LoopIndex;
                face.AddLoop(outerLoop, true);
            }
            if (innerLoops!=null)
            {
                foreach (var loop in innerLoops)
                {
                    // Inner loops go straight into the InnerLoops collection and, unlike the outer
                    // loop, are not passed to face.AddLoop.
                    face.InnerLoops.Add(loop);
                }
            }
           
            AddFace(face);
            return face;
        }


        /// <summary>
        /// 验证Brep是否有效
        /// </summary>
        public bool IsValid()
        {
            // The validator stops at the first issue, so this returns only a yes or no answer
            // without collecting a full report.
            return BrepValidator.Validate(this, new BrepValidationOptions
            {
                MaxIssues = 1,
                StopOnFirstIssue = true
            }).IsValid;
        }

        private static void AddEdgeIndexToVertex(BrepVertex vertex, int edgeIndex)
        {
            // A null vertex, or one without an EdgeIndices list, is silently skipped.
            if (vertex?.EdgeIndices != null)
            {
                vertex.EdgeIndices.Add(edgeIndex);
            }
        }

        public Box3 GetBoundingBox()
        {
            // The box spans vertex points only, so curved edges bulging past their endpoints are
            // not covered. With no vertices, the box stays empty.
            Box3 box = new Box3();
            box.MakeEmpty();
            // 用所有顶点扩展包围盒
            foreach (var vertex in this.Vertices)
            {
                box.ExpandByPoint(vertex.Point);
            }

            return box;
        }



        /// <summary>
        /// 应用变换矩阵到当前对象
        /// </summary>
        /// <param name="matrix">4x4变换矩阵</param>
        /// <returns>当前对象，支持链式调用</returns>
        public Brep ApplyMatrix4(Matrix4 matrix)
        {
            // 检查变换矩阵是否有效
            if (matrix == null || matrix.IsIdentity())
            {
                // A null or identity matrix leaves everything untouched and still returns this for
                // chaining.
                return this;
            }

            // Compares by reference, so a Vector3 object shared by a vertex, a line endpoint and a
            // profile is moved exactly once. A distinct point that merely has equal coordinates is
            // still moved on its own. Only vertex points and Line3d endpoints pass through this
            // set; other curves and surfaces are transformed each time they are reached.
            HashSet<Vector3> transformedPoints = new HashSet<Vector3>(ReferenceEqualityComparer<Vector3>.Instance);

            foreach (var surface in Surfaces)
            {
                TransformSurface(surface, matrix, transformedPoints);
            }

            foreach (var vertex in Vertices)
            {
                // Runs after the surfaces, so a vertex point already moved as a profile line
                // endpoint is skipped here.
                TransformPointOnce(vertex?.Point, matrix, transformedPoints);
            }

            foreach (var edge in Edges)
            {
                TransformCurve(edge?.Curve, matrix, transformedPoints);
            }

            return this;
        }

        public Solid3d ToSolid3d(ModelLOD lod = ModelLOD.Middle)
        {
            // The new solid links back to this Brep, and AssociatedSolid is set before meshing, so
            // the two refer to each other.
            RhinoSolid3d newSolid = new RhinoSolid3d
            {
                Brep = this,
                IsFromBrep = true,
                Name = this.Name
            };
            this.AssociatedSolid = newSolid;
            newSolid.CreateMesh(lod);
            return newSolid;
        }

        public static Brep FromSolid3d(Solid3d solid)
        {
            return null;
        }

        /// <summary>
        /// Rebuild transient adjacency caches. These lists are not JSON-persisted
        /// and must be refreshed after deserializing or cloning a Brep topology.
        /// </summary>
        public void RebuildTransientTopology()
        {
            // Face edge and vertex lists are refreshed first because the edge-to-face pass below
            // reads face.Edges.
            foreach (BrepFace face in Faces)
            {
                face.UpdateEdges();
                face.UpdateVertices();
            }

            foreach (BrepEdge edge in Edges)
            {
                // Cleared so repeated calls do not pile up duplicate links.
                edge.Loops.Clear();
                edge.Faces.Clear();
            }

            foreach (BrepLoop loop in Loops)
            {
                foreach (BrepEdge edge in loop.Edges)
                {
                    // Only edges listed in this Brep get back-links, so detached loop edges made
                    // by Clone are left out. Edges.Contains is a linear scan.
                    if (edge != null && Edges.Contains(edge) && !edge.Loops.Contains(loop))
                    {
                        edge.Loops.Add(loop);
                    }
                }
            }

            foreach (BrepEdge edge in Edges)
            {
                foreach (BrepFace face in Faces)
                {
                    if (face.Edges.Contains(edge) && !edge.Faces.Contains(face))
                    {
                        edge.Faces.Add(face);
                    }
                }
            }

            // Endpoints are compared by reference, so a vertex only collects edges that hold this
            // exact object.
            foreach (BrepVertex vertex in Vertices)
            {
                vertex.Edges.Clear();
                foreach (BrepEdge edge in Edges)
                {
                    if (edge.StartVertex == vertex || edge.EndVertex == vertex)
                    {
                        vertex.Edges.Add(edge);
                    }
                }
            }
        }

        /// <summary>
        /// The first matching arm wins, so a surface matching several listed types is cloned by the
        /// earliest arm. Any unlisted type yields null, which Clone still appends to keep surface
        /// positions aligned.
        /// </summary>
        private static Surface3d CloneSurface(Surface3d surface)
        {
            if (surface == null) return null;

            Surface3d clonedSurface = surface switch
            {
                PlanarSurface3d planarSurface => planarSurface.Clone(),
                NurbsSurface3d nurbsSurface => nurbsSurface.Duplicate(),
                ExtrusionSurface3d extrusionSurface => extrusionSurface.Clone(),
                SumSurface3d sumSurface => sumSurface.Clone(),
                RhinoRevSurface3d revolvedSurface => revolvedSurface.Clone(),
                RhinoConeSurface3d coneSurface => coneSurface.Clone(),
                RhinoCylinderSurface3d cylinderSurface => cylinderSurface.Clone(),
                CylindricalSurface3d cylinderSurface => new CylindricalSurface3d(
                    cylinderSurface.RadiusTop,
                    cylinderSurface.RadiusBottom,
                    cylinderSurface.Height,
                    cylinderSurface.StartAngle,
                    cylinderSurface.EndAngle,
                    CloneVector(cylinderSurface.Origin),
                    CloneVector(cylinderSurface.Normal),
                    cylinderSurface.RadialSegments,
                    cylinderSurface.Reversal),
                ConicalSurface3d conicalSurface => new ConicalSurface3d(
                    conicalSurface.Radius,
                    conicalSurface.Height,
                    conicalSurface.StartAngle,
                    conicalSurface.EndAngle,
                    conicalSurface.IsClosed),
                EllipsoidSurface3d ellipsoidSurface => new EllipsoidSurface3d(
                    CloneVector(ellipsoidSurface.Origin),
                    ellipsoidSurface.ARadius,
                    ellipsoidSurface.BRadius,
                    ellipsoidSurface.CRadius,
                    ellipsoidSurface.StartAngle,
                    ellipsoidSurface.EndAngle,
                    ellipsoidSurface.RadialSegments),
                RuledSurface3d ruledSurface => new RuledSurface3d(
                    ruledSurface.Curve1?.Clone(),
                    ruledSurface.Curve2?.Clone()),
                RevolvedSurface3d revolvedSurface => new RevolvedSurface3d(
                    revolvedSurface.Curve?.Clone(),
                    CloneVector(revolvedSurface.Origin),
                    CloneVector(revolvedSurface.Axis),
                    revolvedSurface.StartAngle,
                    revolvedSurface.EndAngle),
                HermiteSurface3d => new HermiteSurface3d(),
                _ => null
            };

            if (clonedSurface == null) return null;

            // Applied after every type-specific clone, so these two values always come from the
            // source and overwrite whatever the constructor set.
            clonedSurface.IsRegular = surface.IsRegular;
            clonedSurface.Profiles = CloneProfiles(surface);
            return clonedSurface;
        }

        private static List<Profile3> CloneProfiles(Surface3d surface)
        {
            if (surface?.Profiles == null)
            {
                return new List<Profile3>();
            }

            // Null profiles stay as null entries, keeping the same count and order as the source.
            return surface.Profiles.Select(profile => profile != null
                ? (Profile3)profile.Clone()
                : null).ToList();
        }

        private static void TransformSurface(Surface3d surface, Matrix4 matrix, HashSet<Vector3> transformedPoints)
        {
            if (surface == null) return;

            // Analytic surfaces move their origin as a point and their axes as directions. For
            // SumSurface3d and unlisted types, only the profile curves are transformed.
            switch (surface)
            {
                case PlanarSurface3d planarSurface:
                    planarSurface.Plane.ApplyMatrix4(matrix);
                    TransformProfiles(planarSurface.Profiles, matrix, transformedPoints);
                    break;
                case NurbsSurface3d nurbsSurface:
                    nurbsSurface.ApplyMatrix4(matrix);
                    TransformProfiles(nurbsSurface.Profiles, matrix, transformedPoints);
                    break;
                case RhinoConeSurface3d coneSurface:
                    TransformRhinoCompatibleSurface(coneSurface.Origin, coneSurface.Axis, coneSurface.XAxis, matrix);
                    TransformProfiles(coneSurface.Profiles, matrix, transformedPoints);
                    break;
                case RhinoCylinderSurface3d cylinderSurface:
                    TransformRhinoCompatibleSurface(cylinderSurface.Origin, cylinderSurface.Axis, cylinderSurface.XAxis, matrix);
                    TransformProfiles(cylinderSurface.Profiles, matrix, transformedPoints);
                    break;
                case ExtrusionSurface3d extrusionSurface:
                    TransformCurve(extrusionSurface.ProfileCurve, matrix, transformedPoints);
                    // Transformed as a direction rather than as a point.
                    extrusionSurface.ExtrusionDirection.TransformDirection(matrix);
                    TransformProfiles(extrusionSurface.Profiles, matrix, transformedPoints);
                    break;
                case RhinoRevSurface3d revolvedSurface:
                    TransformCurve(revolvedSurface.RevoluteCurve, matrix, transformedPoints);
                    TransformCurve(revolvedSurface.AxisOfRevolution, matrix, transformedPoints);
                    TransformProfiles(revolvedSurface.Profiles, matrix, transformedPoints);
                    break;
                case SumSurface3d sumSurface:
                    TransformProfiles(sumSurface.Profiles, matrix, transformedPoints);
                    break;
                case CylindricalSurface3d cylindricalSurface:
                    TransformRhinoCompatibleSurface(cylindricalSurface.Origin, cylindricalSurface.Normal, null, matrix);
                    TransformProfiles(cylindricalSurface.Profiles, matrix, transformedPoints);
                    break;
                case EllipsoidSurface3d ellipsoidSurface:
                    TransformRhinoCompatibleSurface(ellipsoidSurface.Origin, null, null, matrix);
                    TransformProfiles(ellipsoidSurface.Profiles, matrix, transformedPoints);
                    break;
                case RevolvedSurface3d revolvedSurface:
                    TransformCurve(revolvedSurface.Curve, matrix, transformedPoints);
                    TransformRhinoCompatibleSurface(revolvedSurface.Origin, revolvedSurface.Axis, null, matrix);
                    TransformProfiles(revolvedSurface.Profiles, matrix, transformedPoints);
                    break;
                default:
                    TransformProfiles(surface.Profiles, matrix, transformedPoints);
                    break;
            }
        }

        private static void TransformProfiles(IEnumerable<Profile3> profiles, Matrix4 matrix, HashSet<Vector3> transformedPoints)
        {
            if (profiles == null) return;

            foreach (var profile in profiles)
            {
                if (profile == null) continue;

                TransformCurveList(profile.OuterLoop, matrix, transformedPoints);
                foreach (var innerLoop in profile.InnerLoops)
                {
                    TransformCurveList(innerLoop, matrix, transformedPoints);
                }
            }
        }

        private static void TransformCurveList(IEnumerable<Curve3d> curves, Matrix4 matrix, HashSet<Vector3> transformedPoints)
        {
            if (curves == null) return;

            foreach (var curve in curves)
            {
                TransformCurve(curve, matrix, transformedPoints);
            }
        }

        private static void TransformCurve(Curve3d curve, Matrix4 matrix, HashSet<Vector3> transformedPoints)
        {
            if (curve == null) return;

            switch (curve)
            {
                // Endpoints go through the shared set, so two lines sharing one endpoint object
                // move it only once.
                case Line3d line:
                    TransformPointOnce(line.Start, matrix, transformedPoints);
                    TransformPointOnce(line.End, matrix, transformedPoints);
                    break;
                case NurbsCurve3d nurbsCurve:
                    nurbsCurve.ApplyMatrix4(matrix);
                    break;
                default:
                    curve.ApplyMatrix4(matrix);
                    break;
            }
        }

        private static void TransformRhinoCompatibleSurface(Vector3 origin, Vector3 axis, Vector3 xAxis, Matrix4 matrix)
        {
            // The null checks let callers pass null for axes a surface lacks, as the cylindrical,
            // ellipsoid and revolved cases do.
            origin?.ApplyMatrix4(matrix);
            axis?.TransformDirection(matrix);
            xAxis?.TransformDirection(matrix);
        }

        private static void TransformPointOnce(Vector3 point, Matrix4 matrix, HashSet<Vector3> transformedPoints)
        {
            // HashSet.Add returns false for a point already seen, which prevents a second
            // transform.
            if (point == null || !transformedPoints.Add(point)) return;
            point.ApplyMatrix4(matrix);
        }

        /// <summary>
        /// A null vector becomes a default-constructed Vector3 instead of staying null.
        /// </summary>
        private static Vector3 CloneVector(Vector3 vector) => vector?.Clone() ?? new Vector3();

        /// <summary>
        /// Uses ReferenceEquals together with RuntimeHelpers.GetHashCode, which ignore any
        /// overridden Equals or GetHashCode on Vector3.
        /// </summary>
        private sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T>
            where T : class
        {
            private ReferenceEqualityComparer()
            {
            }

            public static ReferenceEqualityComparer<T> Instance { get; } = new ReferenceEqualityComparer<T>();

            public bool Equals(T x, T y) => ReferenceEquals(x, y);

            public int GetHashCode(T obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// The copy's loop and face lists are cleared so it carries no links to source topology.
        /// </summary>
        private static BrepEdge CloneDetachedEdge(BrepEdge edge, IReadOnlyList<BrepVertex> sourceVertices, IReadOnlyList<BrepVertex> clonedVertices)
        {
            if (edge == null)
            {
                return null;
            }

            var clonedEdge = edge.Clone();
            clonedEdge.StartVertex = ResolveClonedVertex(edge.StartVertex, sourceVertices, clonedVertices, edge.Tolerance);
            clonedEdge.EndVertex = ResolveClonedVertex(edge.EndVertex, sourceVertices, clonedVertices, edge.Tolerance);
            clonedEdge.Loops.Clear();
            clonedEdge.Faces.Clear();
            return clonedEdge;
        }

        /// <summary>
        /// If no matching cloned vertex is found, the vertex itself is cloned, and that copy is not
        /// part of the cloned Vertices list.
        /// </summary>
        private static BrepVertex ResolveClonedVertex(
            BrepVertex vertex,
            IReadOnlyList<BrepVertex> sourceVertices,
            IReadOnlyList<BrepVertex> clonedVertices,
            double tolerance)
        {
            if (vertex == null)
            {
                return null;
            }

            var sourceIndex = FindVertexIndex(vertex, sourceVertices, tolerance);
            if (sourceIndex >= 0 && sourceIndex < clonedVertices.Count)
            {
                return clonedVertices[sourceIndex];
            }

            return vertex.Clone();
        }

        /// <summary>
        /// Uses three passes: first an exact reference match, then the vertex's own stored Index if
        /// the vertex there is equal within tolerance, then the first vertex equal within
        /// tolerance. For example, a copied vertex with Index 2 whose coordinates match vertices[2]
        /// returns 2 even though it is a different object.
        /// </summary>
        private static int FindVertexIndex(BrepVertex vertex, IReadOnlyList<BrepVertex> vertices, double tolerance)
        {
            if (vertex == null || vertices == null)
            {
                return -1;
            }

            for (var index = 0; index < vertices.Count; index++)
            {
                if (ReferenceEquals(vertices[index], vertex))
                {
                    return index;
                }
            }

            if (vertex.Index >= 0 && vertex.Index < vertices.Count)
            {
                var indexedMatch = vertices[vertex.Index];
                if (indexedMatch != null && indexedMatch.Equals(vertex, tolerance))
                {
                    return vertex.Index;
                }
            }

            for (var index = 0; index < vertices.Count; index++)
            {
                var candidate = vertices[index];
                if (candidate != null && candidate.Equals(vertex, tolerance))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the same deep copy as the typed Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}
