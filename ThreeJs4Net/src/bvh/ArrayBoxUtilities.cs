/*
 * Helpers for axis-aligned bounds stored in flat double arrays of six values: minimum x, y, z at
 * indices 0 to 2 and maximum x, y, z at 3 to 5. Per-primitive bounds are read as a center and a
 * half-extent for each axis and widened into such arrays. The results can then be measured by
 * longest axis or surface area, merged, copied, or read into a Box3.
 */
namespace ThreeJs4Net.bvh;

public static class ArrayBoxUtilities
{
    /// <summary>
    /// Reads the six values starting at nodeIndex32 into target and returns that same instance.
    /// </summary>
    public static AlbeDor.MathLib.Box3 ArrayToBox(int nodeIndex32, double[] array, AlbeDor.MathLib.Box3 target)
    {
        target.Min.X = array[nodeIndex32 + 0];
        target.Min.Y = array[nodeIndex32 + 1];
        target.Min.Z = array[nodeIndex32 + 2];
        target.Max.X = array[nodeIndex32 + 3];
        target.Max.Y = array[nodeIndex32 + 4];
        target.Max.Z = array[nodeIndex32 + 5];
        return target;
    }

    /// <summary>
    /// An infinite minimum and a negative-infinite maximum make the first expansion replace every
    /// bound.
    /// </summary>
    public static void MakeEmptyBounds(double[] target)
    {
        target[0] = target[1] = target[2] = double.PositiveInfinity;
        target[3] = target[4] = target[5] = double.NegativeInfinity;
    }

    /// <summary>
    /// Returns 0, 1 or 2 for the axis with the largest extent, and ties keep the lower axis because
    /// the comparison is strict. Bounds [0,0,0,4,2,4] give extents 4, 2, 4 and the result 0. Empty
    /// bounds from MakeEmptyBounds give extents of negative infinity, so -1 is returned.
    /// </summary>
    public static int GetLongestEdgeIndex(double[] bounds)
    {
        var splitDimIdx = -1;
        var splitDimVal = double.NegativeInfinity;

        for (var i = 0; i < 3; i++)
        {
            var dimExtent = bounds[i + 3] - bounds[i];
            if (dimExtent > splitDimVal)
            {
                splitDimVal = dimExtent;
                splitDimIdx = i;
            }
        }

        return splitDimIdx;
    }

    public static void CopyBounds(double[] src, double[] dst)
    {
        for (var i = 0; i < 6; i++) dst[i] = src[i];
    }

    /// <summary>
    /// target can be the same array as a or b, because each index is read before it is written.
    /// </summary>
    public static void UnionBounds(double[] a, double[] b, double[] target)
    {
        for (var i = 0; i < 3; i++)
        {
            target[i] = a[i] < b[i] ? a[i] : b[i]; // min
            target[i + 3] = a[i + 3] > b[i + 3] ? a[i + 3] : b[i + 3]; // max
        }
    }

    // Computes the union of `target` and `primitiveBoundsList[primitiveIndex]`, storing the result in
    // `target`.
    public static void ExpandByPrimitiveBounds(int primitiveIndex, PrimitiveBoundsArray primitiveBounds,
        double[] bounds)
    {
        // Data holds six values per primitive, counted from Offset, so primitive 10 with Offset 8
        // is read from index 12.
        var pStart = (primitiveIndex - primitiveBounds.Offset) * 6;
        for (var d = 0; d < 3; d++)
        {
            var center = primitiveBounds.Data[pStart + 2 * d + 0];
            var halfExtent = primitiveBounds.Data[pStart + 2 * d + 1];
            // expand is the primitive's minimum on this axis (center minus half extent) and
            // contract is its maximum.
            var expand = center - halfExtent;
            var contract = center + halfExtent;
            if (expand < bounds[d]) bounds[d] = expand;
            if (contract > bounds[d + 3]) bounds[d + 3] = contract;
        }
    }

    // Computes the union of `target` and `bounds[startIndex..startIndex+5]`, storing the result in
    // `target`.
    public static void ExpandByPrimitiveBounds(int startIndex, double[] primitiveBounds, double[] bounds)
    {
        for (var d = 0; d < 3; d++)
        {
            var center = primitiveBounds[startIndex + 2 * d + 0];
            var halfExtent = primitiveBounds[startIndex + 2 * d + 1];
            var expand = center - halfExtent;
            var contract = center + halfExtent;
            if (expand < bounds[d]) bounds[d] = expand;
            if (contract > bounds[d + 3]) bounds[d + 3] = contract;
        }
    }

    /// <summary>
    /// Returns 2(xy + yz + zx); a 1 by 2 by 3 box gives 2(2 + 6 + 3) = 22.
    /// </summary>
    public static double ComputeSurfaceArea(double[] bounds)
    {
        var d0 = bounds[3] - bounds[0];
        var d1 = bounds[4] - bounds[1];
        var d2 = bounds[5] - bounds[2];

        return 2.0f * (d0 * d1 + d1 * d2 + d2 * d0);
    }
}
