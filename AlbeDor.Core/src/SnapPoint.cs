/*
 * Makes a single point a snap target. A ray that passes within the point threshold yields a hit
 * carrying this snap object, a clone of the point and its distance from the ray origin.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Core
{
    /// <summary>
    /// 捕捉点
    /// </summary>
    public class SnapPoint : SnapObject
    {
        /// <summary>
        /// 点
        /// </summary>
        public Vector3 Point { get; set; }
        /// <summary>
        /// 投影
        /// </summary>
        public override void Raycast(Raycaster raycaster, ListEx<ModelIntersection> intersects = null)
        {
            var thr = raycaster._params.Points["threshold"];
            // Comparing squared values avoids a square root: a threshold of 0.5 gives 0.25, so a
            // point 0.4 from the ray (0.16) is hit.
            var thr2 = thr * thr;

            var distSqToRay = raycaster.ray.DistanceSqToPoint(Point);

            if (distSqToRay < thr2)
            {
                var clone = Point.Clone();
                var intersection = new ModelIntersection(Model, this, clone){
                    point = clone,
                    distance = raycaster.ray.Origin.DistanceTo(clone)
                };

                // With a null list the test still runs, but nothing is recorded.
                intersects?.Push(intersection);
            }
        }
    }
}
