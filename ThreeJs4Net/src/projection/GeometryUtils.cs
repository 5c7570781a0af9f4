/*
 * Orders a geometry's triangles by their area as seen from above. GetSizeSortedTriList reads each
 * triangle's corners into a per-thread scratch triangle, flattens them onto the XZ plane, and
 * records the area with the triangle's number. It then sorts largest first. GetTriCount supplies
 * the triangle count from the index or, without one, from the position count.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection;

public sealed class GeometryUtilsContext
{
    private static readonly ConcurrentDictionary<int, GeometryUtilsContext> Contexts = new();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static GeometryUtilsContext GetCurrThreadContext()
    {
        int threadId = Environment.CurrentManagedThreadId;
        return Contexts.GetOrAdd(threadId, id =>
        {
            return new GeometryUtilsContext();
        });
    }

    public readonly Triangle Triangle = new Triangle(null, null, null);
}

public class GeometryUtils
{
    private static GeometryUtilsContext GetContext()
    {
        return GeometryUtilsContext.GetCurrThreadContext();
    }

    /// <summary>
    /// Counts three entries per triangle; one or two leftover entries are dropped by the integer
    /// division.
    /// </summary>
    public static int GetTriCount(BufferGeometry geometry)
    {
        var index = geometry.index;
        var positions = geometry.attributes.position;
        if (index == null)
            return positions.count / 3;
        return index.count / 3;
    }

    public static int[] GetSizeSortedTriList(BufferGeometry geometry)
    {
        var index = geometry.index;
        var positions = geometry.getAttribute("position");

        if (positions == null)
            throw new ArgumentException("Geometry has no position attribute.");
        
        int triCount = GetTriCount(geometry);
        var triAreaList = new (double Area, int Index)[triCount];

        var ctx = GetContext();
        var triangle = ctx.Triangle;

        for (int i = 0; i < triCount; i++)
        {
            int ia = i * 3;
            int ib = i * 3 + 1;
            int ic = i * 3 + 2;

            if (index != null)
            {
                ia = index.getIntX(ia);
                ib = index.getIntX(ib);
                ic = index.getIntX(ic);
            }

            Vector3Ext.FromBufferAttribute(triangle.A, positions, ia);
            Vector3Ext.FromBufferAttribute(triangle.B, positions, ib);
            Vector3Ext.FromBufferAttribute(triangle.C, positions, ic);

            // Zeroing Y measures the footprint: corners (0,0,0), (2,5,0) and (0,3,2) flatten to a
            // right triangle with legs 2 and 2, area 2.
            triangle.A.Y = 0;
            triangle.B.Y = 0;
            triangle.C.Y = 0;

            triAreaList[i] = (triangle.GetArea(), i);
        }

        // Sorts by area, largest first. Array.Sort is not stable, so equal areas come back in no
        // fixed order.
        Array.Sort(triAreaList, (a, b) => b.Area.CompareTo(a.Area));

        var result = new int[triCount];
        for (int i = 0; i < triCount; i++)
            result[i] = triAreaList[i].Index;

        return result;
    }
}
