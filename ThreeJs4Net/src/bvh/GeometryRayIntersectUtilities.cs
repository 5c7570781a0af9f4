using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using static ThreeJs4Net.bvh.ThreeMeshBVH;
using static ThreeJs4Net.Raycaster;


namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Raycast geometry utility functions
    /// </summary>
    public static class GeometryRayIntersectUtilities
    {
        /// <summary>
        /// Converts an array of raycast results using the given object and raycaster data.
        /// (Just a simple utility for bulk handling of results from the Raycast call)
        /// </summary>
        /// <param name="rayOrigin"></param>
        /// <param name="rayDirection"></param>
        /// <param name="geometry"></param>
        /// <param name="firstHitOnly">If true, the raycast will return the first hit only, otherwise all hits will be returned. Defaults to false.</param>
        /// <returns></returns>
        public static List<RaycastHit> RaycastGeometry(Vector3 rayOrigin, Vector3 rayDirection, BufferGeometry geometry, bool firstHitOnly = false)
        {
            // A new BVH is built on every call, so repeated raycasts on the same geometry pay the
            // full build cost each time.
            var bvh = new MeshBVH(geometry);

            if (firstHitOnly)
            {
                var ray1 = new Ray(rayOrigin, rayDirection);
                var firstHit = bvh.RaycastFirst(ray1);
                // Gives an empty list rather than null when nothing is hit.
                return firstHit.HasValue ? new List<RaycastHit>{ firstHit.Value } : new List<RaycastHit>();
            }
            else
            {
                var ray = new Ray(rayOrigin, rayDirection);

                return bvh.Raycast(ray);
            }
        }

        /// <summary>
        /// Converts the point and distance values back into world space and applies the target object.
        /// </summary>
        /// <param name="hit"></param>
        /// <param name="obj"></param>
        /// <param name="raycaster"></param>
        /// <returns></returns>
        public static Intersection ConvertRaycastIntersect(Intersection hit, Object3D obj, Raycaster raycaster)
        {
            // A null hit passes through as null so callers can map results without checking.
            if (hit == null)
            {
                return null;
            }

            // Transform back to world space
            hit.point.ApplyMatrix4(obj.matrixWorld);
            // The distance is recomputed in world space after the point is transformed, since the
            // local distance no longer applies once the matrix has scale.
            hit.distance = hit.point.DistanceTo(raycaster.ray.Origin);

            // Set target object
            hit.target = obj;

            return hit;
        }
    }

}
