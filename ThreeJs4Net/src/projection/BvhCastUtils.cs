/*
 * Finds which parts of projection edges are hidden beneath a mesh's triangles and records them per
 * edge. BvhcastEdges pairs the edge BVH with the mesh BVH and gets back groups of edges and
 * triangles. It rebuilds each triangle in world space and drops it by its facing and the material
 * side. It then trims each edge to the part under the triangle's plane and appends the projected
 * overlap to that edge's list. The scratch line and triangle objects come from a per-thread
 * context, so calls on separate threads don't share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net.projection;

public static class BvhCastUtils
{
    private const double DIST_THRESHOLD = 1e-10;

    /// <summary>
    /// The mesh must implement both IGeometry and IMaterialObject, or the casts throw.
    /// hiddenOverlapMap is indexed by the same position j as edgesBvh.Lines, so it needs one list
    /// for each edge.
    /// </summary>
    public static void BvhcastEdges(LineObjectsBVH edgesBvh, BVH bvh, Object3D mesh, List<ValueTuple<double, double>>[] hiddenOverlapMap)
    {
        IGeometry geometry = (IGeometry)mesh;
        BufferGeometry bufferGeometry = geometry.getGeometry();
        BufferAttribute bufferAttribute = bufferGeometry.index;
        BufferAttribute bufferAttribute2 = bufferGeometry.attributes["position"];
        Matrix4 matrixWorld = mesh.matrixWorld;
        IMaterialObject materialObject = (IMaterialObject)mesh;
        Material material = materialObject.getMaterial();
        int side = material.side;
        // A negative determinant means the world matrix mirrors the mesh, which flips the
        // direction its triangle normals face; the facing test below corrects for this.
        bool inverted = matrixWorld.Determinant() < 0.0;
        bool hasIndex = bufferAttribute is not null;
        // Lengths are compared squared to avoid a square root: 1e-10 squared is 1e-20.
        double distThresholdSquared = DIST_THRESHOLD * DIST_THRESHOLD;
        IReadOnlyList<ProjectionEdge> edges = edgesBvh.Lines;
        BvhCastUtilsContext context = GetContext();
        Line3d beneathLine = context.BeneathLine;
        Line3d overlapLine = context.OverlapLine;
        ExtendedTriangle triangle = context.Triangle;
        // These three vectors are the triangle's own points, so filling them rewrites the shared
        // triangle in place, and its plane has to be refreshed after each fill.
        Vector3 temp_a = triangle.Points[0];
        Vector3 temp_b = triangle.Points[1];
        Vector3 temp_c = triangle.Points[2];

        edgesBvh.Bvhcast(bvh, matrixWorld, (int edgeOffset, int edgeCount, int meshOffset, int meshCount, int _, int _, int _, int _) =>
        {
            for (int i = meshOffset; i < meshOffset + meshCount; ++i)
            {
                int index0 = 3 * i;
                int index1 = 3 * i + 1;
                int index2 = 3 * i + 2;

                // Without an index buffer, triangle i uses vertices 3i, 3i+1 and 3i+2; with one,
                // those slots hold the vertex numbers to read.
                if (hasIndex)
                {
                    index0 = bufferAttribute.getIntX(index0);
                    index1 = bufferAttribute.getIntX(index1);
                    index2 = bufferAttribute.getIntX(index2);
                }

                temp_a.FromBufferAttribute(bufferAttribute2, index0).ApplyMatrix4(matrixWorld);
                temp_b.FromBufferAttribute(bufferAttribute2, index1).ApplyMatrix4(matrixWorld);
                temp_c.FromBufferAttribute(bufferAttribute2, index2).ApplyMatrix4(matrixWorld);
                triangle.NeedsUpdate = true;
                // Update recomputes the plane from the three new points; the facing test right
                // after reads Plane.Normal, so it must run first.
                triangle.Update();

                // Side 2 keeps every triangle. Otherwise facing is 1 when the normal has positive
                // Y, flipped by inverted, and the triangle is kept when facing differs from (side
                // == 1). For example, an upward normal with no mirroring is kept for side 0 (1 !=
                // 0) and skipped for side 1 (1 == 1).
                if (side == 2 || ((triangle.Plane.Normal.Dot(UP_VECTOR) > 0.0 ? 1 : 0) ^ (inverted ? 1 : 0)) != (side == 1 ? 1 : 0))
                {
                    double triangleMaxY = Math.Max(temp_a.Y, Math.Max(temp_b.Y, temp_c.Y));
                    double triangleMinY = Math.Min(temp_a.Y, Math.Min(temp_b.Y, temp_c.Y));

                    for (int j = edgeOffset; j < edgeOffset + edgeCount; ++j)
                    {
                        ProjectionEdge edge = edges[j];
                        double edgeMinY = Math.Min(edge.Start.Y, edge.End.Y);
                        double edgeMaxY = Math.Max(edge.Start.Y, edge.End.Y);

                        // Skips an edge lying wholly at or above the triangle's highest Y, and any
                        // edge that IsLineTriangleEdge reports as one of the triangle's own edges.
                        if (triangleMaxY > edgeMinY && !ProjectionUtils.IsLineTriangleEdge(triangle, edge))
                        {
                            // An edge entirely below the triangle's lowest Y is used whole. Any
                            // other edge is cut to its part beneath the triangle plane, and it is
                            // skipped when no such part exists.
                            if (edgeMaxY < triangleMinY)
                            {
                                beneathLine.Copy(edge);
                            }
                            else
                            {
                                if (!ProjectionUtils.TrimToBeneathTriPlane(triangle, edge, beneathLine))
                                {
                                    continue;
                                }
                            }

                            double edgeDelX = beneathLine.End.X - beneathLine.Start.X;
                            double edgeDelY = beneathLine.End.Y - beneathLine.Start.Y;
                            double edgeDelZ = beneathLine.End.Z - beneathLine.Start.Z;
                            // Drops trimmed pieces shorter than 1e-10, and appends a range only
                            // when GetProjectedLineOverlap returns a non-null result.
                            if (edgeDelX * edgeDelX + edgeDelY * edgeDelY + edgeDelZ * edgeDelZ >= distThresholdSquared &&
                                ProjectionUtils.GetProjectedLineOverlap(beneathLine, triangle, overlapLine) is not null)
                            {
                                ProjectionUtils.AppendOverlapRange(edge, overlapLine, hiddenOverlapMap[j]);
                            }
                        }
                    }
                }
            }

            return false;
        });
    }

    private static readonly Vector3 UP_VECTOR = new Vector3(0.0, 1.0, 0.0);

    private static BvhCastUtilsContext GetContext()
    {
        return BvhCastUtilsContext.GetCurrThreadContext();
    }
}

/// <summary>
/// The [ThreadStatic] field is created on the first call in each thread and reused after that. Its
/// lines and triangle are therefore overwritten by every later BvhcastEdges call on the same
/// thread.
/// </summary>
public sealed class BvhCastUtilsContext
{
    [ThreadStatic]
    private static BvhCastUtilsContext? _context;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static BvhCastUtilsContext GetCurrThreadContext()
    {
        return _context ??= new BvhCastUtilsContext();
    }

    public readonly Line3d BeneathLine = new Line3d();
    public readonly ExtendedTriangle Triangle;
    public readonly Line3d OverlapLine = new Line3d();

    public BvhCastUtilsContext()
    {
        Triangle = new ExtendedTriangle();
        // The triangle's Update does nothing except rebuild its plane from its three points.
        Triangle.Update = () =>
        {
            Triangle.Plane.SetFromCoplanarPoints(Triangle.Points[0], Triangle.Points[1], Triangle.Points[2]);
        };
    }
}
