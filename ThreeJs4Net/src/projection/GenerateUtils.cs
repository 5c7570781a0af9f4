/*
 * Finds the line segments worth drawing for a mesh seen from above. GenerateEdgesGenerator walks
 * the triangles and keys every vertex by its rounded position. It pairs triangles that share an
 * edge in opposite winding, and keeps a shared edge when the two faces bend by at least the
 * threshold angle or face opposite ways along the up direction, plus every edge that found no
 * partner. GenerateIntersectionEdges instead casts one mesh BVH against another and keeps the
 * segments where triangles of the two meshes cut through each other. Both take their scratch
 * vectors, triangles and line from the calling thread's GenerateUtilsContext.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net.projection;

public static class GenerateUtils
{
    /// <summary>
    /// Holds one directed edge seen once so far: the buffer indices of its two ends and a copy of
    /// its triangle's normal. The normal is used for the angle test against a partner triangle, and
    /// the indices for emitting the edge if no partner appears.
    /// </summary>
    class EdgeInfo
    {
        public int index0;
        public int index1;
        public Vector3 normal;
    }
    /// <summary>
    /// Tolerance for the affine check on the matrix, for zeroing near-zero dot products and for
    /// treating two vertices as the same point.
    /// </summary>
    private const double Epsilon = 1.0e-10;
    private static readonly Vector3 UpVector = new Vector3(0, 1, 0);

    private static GenerateUtilsContext GetContext()
    {
        return GenerateUtilsContext.GetCurrThreadContext();
    }

    /// <summary>
    /// Runs the generator to completion in one go and ignores its yields, so the whole mesh is
    /// processed whatever iterationTime is.
    /// </summary>
    public static List<ProjectionEdge> GenerateEdges(
        BufferGeometry geometry,
        List<ProjectionEdge> target = null,
        Matrix4 matrix = null,
        double thresholdAngle = 1.0,
        double iterationTime = 30.0)
    {
        target ??= new List<ProjectionEdge>();
        foreach (var _ in GenerateEdgesGenerator(geometry, target, matrix, thresholdAngle, iterationTime))
        {
        }
        return target;
    }

    /// <summary>
    /// Time-sliced form: it enumerates null whenever more than iterationTime milliseconds pass
    /// between triangles, so a caller can spread the work over several steps. Paired edges are
    /// appended to target as they are found, and unpaired edges only when the enumeration finishes.
    /// The scratch objects come from the thread's context, so a second enumeration on the same
    /// thread shares them.
    /// </summary>
    public static IEnumerable<object> GenerateEdgesGenerator(
        BufferGeometry geometry,
        List<ProjectionEdge> target = null,
        Matrix4 matrix = null,
        double thresholdAngle = 1.0,
        double iterationTime = 30.0)
    {
        target ??= new List<ProjectionEdge>();

        var ctx = GetContext();
        var v0 = ctx.V0Scratch;
        var v1 = ctx.V1Scratch;
        var normal = ctx.NormalScratch;
        var tri = ctx.TriangleScratch;
        var triLocal = ctx.TriangleLocalScratch;
        // The up direction (0,1,0) is copied into the context vector, and the side test below
        // compares face normals against it.
        var localProjection = ctx.LocalProjection.Copy(UpVector);
        var inverse = ctx.InverseMatrix;

        bool noScale = true;
        if (matrix != null)
        {
            // The matrix counts as affine when its bottom row (elements 3, 7, 11 and 15 in
            // column-major order) is 0, 0, 0, 1. In that case up is moved into the geometry's
            // local space with the inverse and normals stay local; otherwise each triangle is
            // transformed instead.
            noScale = Math.Abs(matrix.Elements[3]) < Epsilon
                   && Math.Abs(matrix.Elements[7]) < Epsilon
                   && Math.Abs(matrix.Elements[11]) < Epsilon
                   && Math.Abs(matrix.Elements[15] - 1.0) < Epsilon;

            if (noScale)
            {
                inverse.Copy(matrix).Invert();
                localProjection.TransformDirection(inverse);
            }
        }

        // Vertex keys keep four decimal places: x = 0.123456 becomes 1235, so points closer than
        // about 0.0001 usually share a key.
        double keyScale = Math.Pow(10, 4);
        // A thresholdAngle of 1 degree gives about 0.99985; two face normals whose dot product is
        // at or below this differ by at least that angle.
        double thresholdCos = Math.Cos(thresholdAngle * Math.PI / 180.0);

        var bf = geometry;
        var indexAttr = bf.index;
        var posAttr = bf.getAttribute("position");
        // Non-indexed geometry reads three consecutive positions per triangle, so count is a
        // number of vertices either way and the loop steps by 3.
        int count = indexAttr != null ? indexAttr.count : posAttr.count;

        var indices = new int[3];
        var keyOrder = new[] { "a", "b", "c" };
        var keys = new string[3];
        var edgeData = new Dictionary<string, EdgeInfo>();
        var startTime = DateTime.Now;

        for (int i = 0; i < count; i += 3)
        {
            // Time is checked only between triangles, so one slice can overrun by the cost of a
            // single triangle.
            if ((DateTime.Now - startTime).TotalMilliseconds > iterationTime)
            {
                yield return null;
                startTime = DateTime.Now;
            }

            if (indexAttr != null)
            {
                indices[0] = indexAttr.getIntX(i);
                indices[1] = indexAttr.getIntX(i + 1);
                indices[2] = indexAttr.getIntX(i + 2);
            }
            else
            {
                indices[0] = i;
                indices[1] = i + 1;
                indices[2] = i + 2;
            }

            Vector3Ext.FromBufferAttribute(triLocal.A, posAttr, indices[0]);
            Vector3Ext.FromBufferAttribute(triLocal.B, posAttr, indices[1]);
            Vector3Ext.FromBufferAttribute(triLocal.C, posAttr, indices[2]);

            // Adding 0.0 turns a rounded -0 into 0, so a coordinate of -0.00001 gets the same key
            // as 0.00001.
            keys[0] = $"{Math.Round(triLocal.A.X * keyScale) + 0.0},{Math.Round(triLocal.A.Y * keyScale) + 0.0},{Math.Round(triLocal.A.Z * keyScale) + 0.0}";
            keys[1] = $"{Math.Round(triLocal.B.X * keyScale) + 0.0},{Math.Round(triLocal.B.Y * keyScale) + 0.0},{Math.Round(triLocal.B.Z * keyScale) + 0.0}";
            keys[2] = $"{Math.Round(triLocal.C.X * keyScale) + 0.0},{Math.Round(triLocal.C.Y * keyScale) + 0.0},{Math.Round(triLocal.C.Z * keyScale) + 0.0}";

            // A triangle with two vertices on the same key is degenerate at this precision and
            // adds no edges.
            if (keys[0] == keys[1] || keys[1] == keys[2] || keys[2] == keys[0])
                continue;

            // With a non-affine matrix the normal is taken from the transformed copy, while the
            // edge endpoints still come from the untransformed triLocal.
            if (matrix != null && !noScale)
            {
                tri.Copy(triLocal);
                tri.A.ApplyMatrix4(matrix);
                tri.B.ApplyMatrix4(matrix);
                tri.C.ApplyMatrix4(matrix);
                tri.GetNormal(normal);
            }
            else
            {
                triLocal.GetNormal(normal);
            }

            for (int j = 0; j < 3; j++)
            {
                int k0 = j;
                int k1 = (j + 1) % 3;
                var key0 = keys[k0];
                var key1 = keys[k1];

                var v0Local = GetVertexByKey(triLocal, keyOrder[k0]);
                var v1Local = GetVertexByKey(triLocal, keyOrder[k1]);

                // Keys are directed: a neighbour with matching winding walks the same edge the
                // other way, so its partner is looked up under the reversed key.
                var keyId = $"{key0}_{key1}";
                var keyInv = $"{key1}_{key0}";

                // Example: triangle 1 stores P_Q; triangle 2, walking Q_P, finds that entry here,
                // tests the pair once and clears the entry.
                if (edgeData.ContainsKey(keyInv) && edgeData[keyInv] != null)
                {
                    var other = edgeData[keyInv];
                    // This is the cosine between the two normals, not an angle.
                    var sharedEdgeAngle = normal.Dot(other.normal);
                    bool normalAlignmentTest = sharedEdgeAngle <= thresholdCos;

                    double dotProduct = localProjection.Dot(normal);
                    dotProduct = Math.Abs(dotProduct) < Epsilon ? 0 : dotProduct;

                    double interProduct = localProjection.Dot(other.normal);
                    interProduct = Math.Abs(interProduct) < Epsilon ? 0 : interProduct;

                    // True when one face points up and the other down, or when exactly one of them
                    // is edge-on after near-zero values are zeroed. Math.Sign of 0 is 0, so an
                    // edge-on face differs from both sides.
                    bool sideCheck = Math.Sign(dotProduct) != Math.Sign(interProduct);

                    if (normalAlignmentTest || sideCheck)
                    {
                        var nextEdge = new ProjectionEdge();
                        nextEdge.Start.Copy(v0Local);
                        nextEdge.End.Copy(v1Local);
                        target.Add(nextEdge);
                    }

                    // The entry is set to null rather than removed. It stays out of the final
                    // unpaired pass, and a later triangle with the same reversed key no longer
                    // matches it.
                    edgeData[keyInv] = null;
                }
                else if (!edgeData.ContainsKey(keyId))
                {
                    // The first sighting of this direction stores the edge; a repeat in the same
                    // direction leaves the first entry in place.
                    edgeData[keyId] = new EdgeInfo
                    {
                        index0 = indices[k0],
                        index1 = indices[k1],
                        normal = normal.Clone()
                    };
                }
            }
        }

        // Entries still non-null never met a partner, as on the open border of a mesh. They are
        // always emitted, read back from the position buffer by their stored indices.
        foreach (var kv in edgeData)
        {
            if (kv.Value != null)
            {
                Vector3Ext.FromBufferAttribute(v0, posAttr, kv.Value.index0);
                Vector3Ext.FromBufferAttribute(v1, posAttr, kv.Value.index1);

                var edge = new ProjectionEdge();
                edge.Start.Copy(v0);
                edge.End.Copy(v1);
                target.Add(edge);
            }
        }
    }

    private static Vector3 GetVertexByKey(AlbeDor.MathLib.Triangle tri, string key)
    {
        if (key == "a") return tri.A;
        if (key == "b") return tri.B;
        return tri.C;
    }

    /// <summary>
    /// Collects segments where triangles of mesh B, placed into A's space by matrixBToA, cross
    /// triangles of mesh A. Both BVHs must be MeshBVH, or an ArgumentException is thrown before any
    /// work. Each segment is copied out of the shared context line, so the returned edges do not
    /// alias it.
    /// </summary>
    public static List<ProjectionEdge> GenerateIntersectionEdges(
        BVH bvhA,
        BVH bvhB,
        Matrix4 matrixBToA,
        List<ProjectionEdge> target = null)
    {
        target ??= new List<ProjectionEdge>();

        if (bvhA is not MeshBVH meshA)
            throw new ArgumentException("bvhA must be MeshBVH to use triangle intersection callbacks", nameof(bvhA));
        if (bvhB is not MeshBVH meshB)
            throw new ArgumentException("bvhB must be MeshBVH to use triangle intersection callbacks", nameof(bvhB));

        var ctx = GetContext();
        var targetLine = ctx.IntersectionLine;

        meshA.Bvhcast(meshB, matrixBToA, new MeshBvhcastCallbacks
        {
            IntersectsTriangles = (tri1, tri2, _, _, _, _, _, _) =>
            {
                // Pairs sharing two or more vertices meet along a common edge, which is a mesh
                // edge rather than a crossing.
                if (AreTrianglesOnEdge(tri1, tri2))
                    return false;

                // Plane is read next, so a triangle marked stale is recomputed first.
                if (tri1.NeedsUpdate)
                    tri1.Update();
                if (tri2.NeedsUpdate)
                    tri2.Update();

                // Nearly parallel or coplanar faces (|cos| above 0.999999) are skipped, since they
                // give no single crossing line.
                if (Math.Abs(tri1.Plane.Normal.Dot(tri2.Plane.Normal)) > 0.999999)
                    return false;

                // A crossing that lies along an edge of either triangle is dropped, leaving only
                // segments through the faces' interiors.
                if (tri1.IntersectsTriangle(tri2, targetLine) &&
                    !ProjectionUtils.IsLineTriangleEdge(tri1, targetLine) &&
                    !ProjectionUtils.IsLineTriangleEdge(tri2, targetLine))
                {
                    var edge = new ProjectionEdge();
                    edge.Start.Copy(targetLine.Start);
                    edge.End.Copy(targetLine.End);
                    target.Add(edge);
                }

                // Every path returns false; results leave the callback only through target.
                return false;
            }
        });

        return target;
    }

    /// <summary>
    /// Loads one primitive of a GeometryBVH into tri. An optional ResolvePrimitiveIndex remaps the
    /// index first, then the index buffer, if present, turns slots offset*3 to offset*3+2 into
    /// vertex indices. NeedsUpdate is set so tri's derived data is rebuilt from the new points.
    /// </summary>
    private static void SetTriangleFromBVH(GeometryBVH bvh, int primitiveIndex, ExtendedTriangle tri)
    {
        var offset = bvh.ResolvePrimitiveIndex != null ? bvh.ResolvePrimitiveIndex(primitiveIndex) : primitiveIndex;
        int ia = offset * 3;
        int ib = offset * 3 + 1;
        int ic = offset * 3 + 2;

        var geometry = bvh.Geometry;
        var indexAttr = geometry.index;

        if (indexAttr != null)
        {
            ia = indexAttr.getIntX(ia);
            ib = indexAttr.getIntX(ib);
            ic = indexAttr.getIntX(ic);
        }

        var posAttr = geometry.getAttribute("position");
        var v0 = tri.Points[0];
        var v1 = tri.Points[1];
        var v2 = tri.Points[2];

        Vector3Ext.FromBufferAttribute(v0, posAttr, ia);
        Vector3Ext.FromBufferAttribute(v1, posAttr, ib);
        Vector3Ext.FromBufferAttribute(v2, posAttr, ic);

        tri.NeedsUpdate = true;
    }

    private static bool AreVectorsEqual(Vector3 a, Vector3 b)
    {
        return a.DistanceTo(b) < Epsilon;
    }

    /// <summary>
    /// Counts every pair of corners, one from each triangle, closer than Epsilon. Triangles sharing
    /// one vertex give 1 and pass; triangles sharing an edge give 2 and are reported.
    /// </summary>
    private static bool AreTrianglesOnEdge(Triangle t1, Triangle t2)
    {
        var commonIndices = new[] { "a", "b", "c" };
        int count = 0;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                var v1 = GetVertex(t1, commonIndices[i]);
                var v2 = GetVertex(t2, commonIndices[j]);
                if (AreVectorsEqual(v1, v2))
                    count++;
            }
        }

        return count >= 2;
    }

    private static Vector3 GetVertex(Triangle tri, string index)
    {
        switch (index)
        {
            case "a": return tri.A;
            case "b": return tri.B;
            case "c": return tri.C;
            default: throw new ArgumentException($"Invalid vertex index: {index}");
        }
    }
}
