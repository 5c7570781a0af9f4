/*
 * Fills an ExtendedTriangle from indexed or flat vertex data and converts a point into barycentric
 * weights for a triangle.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh;

// A re-implementation of THREE.Triangle but using arrays and indexed
// locations instead of vectors.
public static class TriangleUtilities {

	/// <summary>
	/// i is the first of three consecutive slots, so triangle k uses i = 3k; with an index the
	/// slots map through it, otherwise they are vertex numbers.
	/// </summary>
	public static void SetTriangle(ExtendedTriangle tri, int i, int[] index, double[] positions)
	{
		var ta = i;
		var tb = i + 1;
		var tc = i + 2;

		if (index is not null) {
			ta = index[ta];
			tb = index[tb];
			tc = index[tc];
		}

		tri.A = new Vector3(positions[ta * 3], positions[ta * 3 + 1], positions[ta * 3 + 2]);
		tri.B = new Vector3(positions[tb * 3], positions[tb * 3 + 1], positions[tb * 3 + 2]);
		tri.C = new Vector3(positions[tc * 3], positions[tc * 3 + 1], positions[tc * 3 + 2]);
		tri.NeedsUpdate = true;
	}

	// static function for getting a barycentric coordinate from a cartesian one
	public static Vector3 GetBarycoord(Vector3 point, Vector3 a, Vector3 b, Vector3 c)
	{
		var v0 = b - a;
		var v1 = c - a;
		var v2 = point - a;

		var dot00 = v0.Dot(v0);
		var dot01 = v0.Dot(v1);
		var dot02 = v0.Dot(v2);
		var dot11 = v1.Dot(v1);
		var dot12 = v1.Dot(v2);

		// Zero for a degenerate triangle, which makes the weights NaN or infinite; for point = b,
		// u = 1 and v = 0, giving (0, 1, 0).
		var denom = dot00 * dot11 - dot01 * dot01;
		var u = (dot11 * dot02 - dot01 * dot12) / denom;
		var v = (dot00 * dot12 - dot01 * dot02) / denom;
		return new Vector3(1 - u - v, u, v);
	}

	public static void SetTriangle(ExtendedTriangle tri, int i, BufferAttribute index, BufferAttribute pos)
	{
		var ta = i;
		var tb = i + 1;
		var tc = i + 2;
		if (index is not null) {
			ta = index.getIntX(ta);
			tb = index.getIntX(tb);
			tc = index.getIntX(tc);
		}

		// Writes into the existing vectors instead of replacing them, and leaves NeedsUpdate
		// unchanged.
		tri.A.Set(pos.getX(ta), pos.getY(ta), pos.getZ(ta));
		tri.B.Set(pos.getX(tb), pos.getY(tb), pos.getZ(tb));
		tri.C.Set(pos.getX(tc), pos.getY(tc), pos.getZ(tc));
	}
}
