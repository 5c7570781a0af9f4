/*
 * Converts between the library's Brep object graph and RhinoBrepData, a flat form where vertices,
 * edges, loops and faces sit in lists and refer to each other by integer position. ToRhinoBrep
 * walks vertices, edges, loops and faces in that order and turns each object reference into a
 * position with List.IndexOf. FromRhinoBrep rebuilds the elements in the same order, so each
 * element can look up the ones converted before it by position. Enum kinds are mapped case by case
 * by paired private helpers, with any unlisted kind falling to an Unknown or Other value. The
 * Rhino* classes at the end are the plain data holders that both directions read and write.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// AlbeDor Brep 与 Rhino 风格 B-rep 数据之间的转换。
    /// 曲线与曲面数据目前只做简化转换。
    /// </summary>
    public static class RhinoBrepConverter
    {
        /// <summary>
        /// 将 AlbeDor Brep 对象转换为 Rhino Brep 数据
        /// </summary>
        public static RhinoBrepData ToRhinoBrep(Brep brep)
        {
            // A null input yields null rather than an empty RhinoBrepData.
            if (brep == null) return null;

            var rhinoBrep = new RhinoBrepData();

            // 转换顶点
            foreach (var vertex in brep.Vertices)
            {
                // Only the coordinates are written; the vertex's own Tolerance and edge lists are
                // not carried, and the brep-level Tolerance is copied at the end instead.
                var rhinoVertex = new RhinoBrepVertex
                {
                    X = vertex.Point.X,
                    Y = vertex.Point.Y,
                    Z = vertex.Point.Z
                };
                rhinoBrep.Vertices.Add(rhinoVertex);
            }

            // 转换边
            foreach (var edge in brep.Edges)
            {
                // List.IndexOf uses the default equality of BrepVertex, which defines only an
                // Equals(BrepVertex, double) overload and no Equals(object) override, so the match
                // is by reference; a vertex not held in brep.Vertices gives -1.
                var rhinoEdge = new RhinoBrepEdge
                {
                    StartIndex = brep.Vertices.IndexOf(edge.StartVertex),
                    EndIndex = brep.Vertices.IndexOf(edge.EndVertex),
                    CurveType = ConvertCurveType(edge.EdgeType),
                    IsReversed = edge.IsReversed,
                    ParameterStart = edge.ParameterStart,
                    ParameterEnd = edge.ParameterEnd
                };

                // 如果有曲线，转换曲线数据
                if (edge.Curve != null)
                {
                    rhinoEdge.CurveData = ConvertCurveToRhino(edge.Curve);
                }

                // Edges are appended in the order of brep.Edges, so each Rhino edge sits at the
                // position that the loop conversion below computes with brep.Edges.IndexOf.
                rhinoBrep.Edges.Add(rhinoEdge);
            }

            // 转换环
            foreach (var loop in brep.Loops)
            {
                var rhinoLoop = new RhinoBrepLoop
                {
                    LoopType = ConvertLoopType(loop.LoopType),
                    EdgeIndices = new List<int>()
                };

                // Loop edges are written as positions in brep.Edges; an edge not found there is
                // written as -1.
                foreach (var edge in loop.Edges)
                {
                    rhinoLoop.EdgeIndices.Add(brep.Edges.IndexOf(edge));
                }

                rhinoBrep.Loops.Add(rhinoLoop);
            }

            // 转换面
            foreach (var face in brep.Faces)
            {
                // OuterLoopIndex is -1 when the outer loop is not found in brep.Loops;
                // FromRhinoBrep then gives the rebuilt face no outer loop.
                var rhinoFace = new RhinoBrepFace
                {
                    SurfaceIndex = face.SurfaceIndex,
                    FaceType = ConvertFaceType(face.FaceType),
                    IsReversed = face.IsReversed,
                    UMin = face.UMin,
                    UMax = face.UMax,
                    VMin = face.VMin,
                    VMax = face.VMax,
                    OuterLoopIndex = brep.Loops.IndexOf(face.OuterLoop),
                    InnerLoopIndices = new List<int>()
                };

                foreach (var innerLoop in face.InnerLoops)
                {
                    // Each inner loop becomes its position in brep.Loops, or -1 when not found;
                    // FromRhinoBrep skips such entries.
                    rhinoFace.InnerLoopIndices.Add(brep.Loops.IndexOf(innerLoop));
                }

                // 如果有曲面，转换曲面数据
                if (face.Surface != null)
                {
                    rhinoFace.SurfaceData = ConvertSurfaceToRhino(face.Surface);
                }

                rhinoBrep.Faces.Add(rhinoFace);
            }

            // 设置其他属性
            rhinoBrep.IsSolid = brep.IsSolid;
            rhinoBrep.IsClosed = brep.IsClosed;
            rhinoBrep.Tolerance = brep.Tolerance;

            return rhinoBrep;
        }

        /// <summary>
        /// 将 Rhino Brep 数据转换为 AlbeDor Brep 对象
        /// </summary>
        public static Brep FromRhinoBrep(RhinoBrepData rhinoData)
        {
            if (rhinoData == null) return null;

            var brep = new Brep();
            brep.Tolerance = rhinoData.Tolerance;
            brep.IsSolid = rhinoData.IsSolid;
            brep.IsClosed = rhinoData.IsClosed;

            // 转换顶点
            foreach (var rhinoVertex in rhinoData.Vertices)
            {
                // Vertices are rebuilt first and in list order, because the edges below refer to
                // them by position in brep.Vertices.
                var vertex = new BrepVertex(rhinoVertex.X, rhinoVertex.Y, rhinoVertex.Z);
                brep.AddVertex(vertex);
            }

            // 转换边
            foreach (var rhinoEdge in rhinoData.Edges)
            {
                // StartIndex and EndIndex must lie within brep.Vertices; a value such as -1 makes
                // the list indexer throw ArgumentOutOfRangeException.
                var edge = new BrepEdge
                {
                    StartVertex = brep.Vertices[rhinoEdge.StartIndex],
                    EndVertex = brep.Vertices[rhinoEdge.EndIndex],
                    IsReversed = rhinoEdge.IsReversed,
                    ParameterStart = rhinoEdge.ParameterStart,
                    ParameterEnd = rhinoEdge.ParameterEnd,
                    EdgeType = ConvertEdgeType(rhinoEdge.CurveType)
                };

                // 如果有曲线数据，转换曲线
                if (rhinoEdge.CurveData != null)
                {
                    edge.Curve = ConvertRhinoCurveToAlbeDor(rhinoEdge.CurveData);
                }

                // Edges are added in source order, and the loop EdgeIndices below index brep.Edges
                // by that order.
                brep.AddEdge(edge);
            }

            // 转换环
            foreach (var rhinoLoop in rhinoData.Loops)
            {
                var loop = new BrepLoop
                {
                    LoopType = ConvertLoopType(rhinoLoop.LoopType)
                };

                foreach (var edgeIndex in rhinoLoop.EdgeIndices)
                {
                    // Edge indices outside brep.Edges are skipped silently, so a -1 written by
                    // ToRhinoBrep drops that edge and the rebuilt loop ends up shorter.
                    if (edgeIndex >= 0 && edgeIndex < brep.Edges.Count)
                    {
                        loop.AddEdge(brep.Edges[edgeIndex]);
                    }
                }

                // Loops are added before any face because faces refer to them by position in
                // brep.Loops.
                brep.AddLoop(loop);
            }

            // 转换面
            foreach (var rhinoFace in rhinoData.Faces)
            {
                // FaceIndex takes the count of faces already added, so the first face gets 0, the
                // second 1, and so on.
                var face = new BrepFace
                {
                    FaceIndex = brep.Faces.Count,
                    SurfaceIndex = rhinoFace.SurfaceIndex,
                    FaceType = ConvertFaceType(rhinoFace.FaceType),
                    IsReversed = rhinoFace.IsReversed,
                    UMin = rhinoFace.UMin,
                    UMax = rhinoFace.UMax,
                    VMin = rhinoFace.VMin,
                    VMax = rhinoFace.VMax
                };

                // 如果有曲面数据，转换曲面
                if (rhinoFace.SurfaceData != null && rhinoFace.SurfaceIndex >= 0)
                {
                    // brep.Surfaces is padded with nulls until SurfaceIndex is a valid slot; with
                    // one surface present and SurfaceIndex 3, three nulls are added (count 4) and
                    // slot 3 is then set. A face with null SurfaceData or a negative index leaves
                    // the list untouched, and a later face with the same index overwrites the
                    // slot.
                    while (brep.Surfaces.Count <= rhinoFace.SurfaceIndex)
                    {
                        brep.Surfaces.Add(null);
                    }
                    var albeDorSurface = ConvertRhinoSurfaceToAlbeDor(rhinoFace.SurfaceData);
                    brep.Surfaces[rhinoFace.SurfaceIndex] = albeDorSurface;
                }

                // 设置面环
                if (rhinoFace.OuterLoopIndex >= 0 && rhinoFace.OuterLoopIndex < brep.Loops.Count)
                {
                    // The outer loop is attached only when its index is in range, passing true;
                    // inner loops below pass false, and out-of-range inner indices are skipped.
                    face.AddLoop(brep.Loops[rhinoFace.OuterLoopIndex], true);
                }

                foreach (var innerLoopIndex in rhinoFace.InnerLoopIndices)
                {
                    if (innerLoopIndex >= 0 && innerLoopIndex < brep.Loops.Count)
                    {
                        face.AddLoop(brep.Loops[innerLoopIndex], false);
                    }
                }

                brep.AddFace(face);
            }

            return brep;
        }

        // 辅助转换方法
        private static RhinoCurveType ConvertCurveType(BrepEdgeType edgeType)
        {
            // Each edge kind maps to the Rhino kind of the same name; any other value becomes
            // Unknown, which ConvertEdgeType turns back into BrepEdgeType.Other, so such a kind
            // does not survive a round trip.
            switch (edgeType)
            {
                case BrepEdgeType.Line: return RhinoCurveType.Line;
                case BrepEdgeType.Arc: return RhinoCurveType.Arc;
                case BrepEdgeType.Circle: return RhinoCurveType.Circle;
                case BrepEdgeType.EllipseArc: return RhinoCurveType.EllipseArc;
                case BrepEdgeType.Ellipse: return RhinoCurveType.Ellipse;
                case BrepEdgeType.Nurbs: return RhinoCurveType.Nurbs;
                case BrepEdgeType.Polyline: return RhinoCurveType.Polyline;
                case BrepEdgeType.Helix: return RhinoCurveType.Helix;
                default: return RhinoCurveType.Unknown;
            }
        }

        private static BrepEdgeType ConvertEdgeType(RhinoCurveType curveType)
        {
            switch (curveType)
            {
                case RhinoCurveType.Line: return BrepEdgeType.Line;
                case RhinoCurveType.Arc: return BrepEdgeType.Arc;
                case RhinoCurveType.Circle: return BrepEdgeType.Circle;
                case RhinoCurveType.EllipseArc: return BrepEdgeType.EllipseArc;
                case RhinoCurveType.Ellipse: return BrepEdgeType.Ellipse;
                case RhinoCurveType.Nurbs: return BrepEdgeType.Nurbs;
                case RhinoCurveType.Polyline: return BrepEdgeType.Polyline;
                case RhinoCurveType.Helix: return BrepEdgeType.Helix;
                default: return BrepEdgeType.Other;
            }
        }

        /// <summary>
        /// The two ConvertLoopType overloads are chosen by argument type, one per direction;
        /// unlisted values become Unknown on either side.
        /// </summary>
        private static RhinoLoopType ConvertLoopType(BrepLoopType loopType)
        {
            switch (loopType)
            {
                case BrepLoopType.Outer: return RhinoLoopType.Outer;
                case BrepLoopType.Inner: return RhinoLoopType.Inner;
                case BrepLoopType.Point: return RhinoLoopType.Point;
                case BrepLoopType.Curve: return RhinoLoopType.Curve;
                default: return RhinoLoopType.Unknown;
            }
        }

        private static BrepLoopType ConvertLoopType(RhinoLoopType loopType)
        {
            switch (loopType)
            {
                case RhinoLoopType.Outer: return BrepLoopType.Outer;
                case RhinoLoopType.Inner: return BrepLoopType.Inner;
                case RhinoLoopType.Point: return BrepLoopType.Point;
                case RhinoLoopType.Curve: return BrepLoopType.Curve;
                default: return BrepLoopType.Unknown;
            }
        }

        /// <summary>
        /// The two ConvertFaceType overloads also pick by argument type; unlisted face kinds become
        /// Other in both directions.
        /// </summary>
        private static RhinoFaceType ConvertFaceType(BrepFaceType faceType)
        {
            switch (faceType)
            {
                case BrepFaceType.Plane: return RhinoFaceType.Plane;
                case BrepFaceType.Cylinder: return RhinoFaceType.Cylinder;
                case BrepFaceType.Cone: return RhinoFaceType.Cone;
                case BrepFaceType.Sphere: return RhinoFaceType.Sphere;
                case BrepFaceType.Torus: return RhinoFaceType.Torus;
                case BrepFaceType.Nurbs: return RhinoFaceType.Nurbs;
                case BrepFaceType.Revolved: return RhinoFaceType.Revolved;
                case BrepFaceType.Extruded: return RhinoFaceType.Extruded;
                default: return RhinoFaceType.Other;
            }
        }

        private static BrepFaceType ConvertFaceType(RhinoFaceType faceType)
        {
            switch (faceType)
            {
                case RhinoFaceType.Plane: return BrepFaceType.Plane;
                case RhinoFaceType.Cylinder: return BrepFaceType.Cylinder;
                case RhinoFaceType.Cone: return BrepFaceType.Cone;
                case RhinoFaceType.Sphere: return BrepFaceType.Sphere;
                case RhinoFaceType.Torus: return BrepFaceType.Torus;
                case RhinoFaceType.Nurbs: return BrepFaceType.Nurbs;
                case RhinoFaceType.Revolved: return BrepFaceType.Revolved;
                case RhinoFaceType.Extruded: return BrepFaceType.Extruded;
                default: return BrepFaceType.Other;
            }
        }

        // 以下方法是简化的实现
        private static RhinoCurveData ConvertCurveToRhino(Curve3d curve)
        {
            // 简化实现
            return new RhinoCurveData();
        }

        private static Curve3d ConvertRhinoCurveToAlbeDor(RhinoCurveData curveData)
        {
            // 简化实现
            return null;
        }

        private static RhinoSurfaceData ConvertSurfaceToRhino(Surface3d surface)
        {
            // 简化实现
            return new RhinoSurfaceData();
        }

        private static Surface3d ConvertRhinoSurfaceToAlbeDor(RhinoSurfaceData surfaceData)
        {
            // 简化实现
            return null;
        }
    }

    /// <summary>
    /// Rhino Brep 的数据表示，按 B-rep 角色保留索引关系。
    /// </summary>
    public class RhinoBrepData
    {
        public bool IsSolid { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// Elements hold no object references to each other: every link is an int position into one
        /// of these four lists, so reordering a list changes what the stored indices point at.
        /// </summary>
        public List<RhinoBrepVertex> Vertices { get; set; } = new List<RhinoBrepVertex>();
        public List<RhinoBrepEdge> Edges { get; set; } = new List<RhinoBrepEdge>();
        public List<RhinoBrepLoop> Loops { get; set; } = new List<RhinoBrepLoop>();
        public List<RhinoBrepFace> Faces { get; set; } = new List<RhinoBrepFace>();
        /// <summary>
        /// ToRhinoBrep overwrites this default with the source brep's Tolerance.
        /// </summary>
        public double Tolerance { get; set; } = 1e-8;
    }

    public class RhinoBrepVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class RhinoBrepEdge
    {
        /// <summary>
        /// Positions in RhinoBrepData.Vertices; FromRhinoBrep indexes with them directly.
        /// </summary>
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public RhinoCurveType CurveType { get; set; }
        public RhinoCurveData CurveData { get; set; }
        public bool IsReversed { get; set; }
        public double ParameterStart { get; set; }
        public double ParameterEnd { get; set; }
    }

    public class RhinoBrepLoop
    {
        public RhinoLoopType LoopType { get; set; }
        /// <summary>
        /// Positions in RhinoBrepData.Edges; FromRhinoBrep skips any outside that list.
        /// </summary>
        public List<int> EdgeIndices { get; set; } = new List<int>();
    }

    public class RhinoBrepFace
    {
        /// <summary>
        /// Slot in the rebuilt brep's Surfaces list, used by FromRhinoBrep only when non-negative
        /// and SurfaceData is set.
        /// </summary>
        public int SurfaceIndex { get; set; }
        public RhinoFaceType FaceType { get; set; }
        public RhinoSurfaceData SurfaceData { get; set; }
        public bool IsReversed { get; set; }
        public double UMin { get; set; }
        public double UMax { get; set; }
        public double VMin { get; set; }
        public double VMax { get; set; }
        /// <summary>
        /// Position in RhinoBrepData.Loops; -1 or any out-of-range value leaves the rebuilt face
        /// without an outer loop.
        /// </summary>
        public int OuterLoopIndex { get; set; }
        public List<int> InnerLoopIndices { get; set; } = new List<int>();
    }

    public class RhinoCurveData
    {
        // 简化的曲线数据表示
    }

    public class RhinoSurfaceData
    {
        // 简化的曲面数据表示
    }
}
