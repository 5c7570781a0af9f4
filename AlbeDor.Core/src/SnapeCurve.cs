/*
 * Makes a curve a snap target, though only Line3d curves are tested. A hit records the point on
 * the segment closest to the ray, with its distance from the ray origin.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Core
{
    /// <summary>
    /// 捕捉曲线
    /// </summary>
    public class SnapeCurve : SnapObject
    {
        /// <summary>
        /// 曲线
        /// </summary>
        public Curve3d Curve { get; set; }
        /// <summary>
        /// 投影
        /// </summary>
        public override void Raycast(Raycaster raycaster, ListEx<ModelIntersection> intersects = null)
        {
            var th = raycaster._params.Line["threshold"];
            var th2 = th * th;

            // Check distance between ray and start / end
            if (Curve is Line3d line3d)
            {
                // intersectionPointOnRay is scratch taken from the thread context.
                // DistanceSqToSegment writes the closest point on the ray into it and the closest
                // point on the segment into temp.
                var temp = ThreadContext.GetCurrThreadContext().Vector3;
                var intersectionPointOnRay = ThreadContext.GetCurrThreadContext().Vector3Ctx._vector;    // temp

                var distSq = raycaster.ray.DistanceSqToSegment(line3d.Start, line3d.End, intersectionPointOnRay, temp);

                if (distSq < th2)
                {
                    // Cloned so that the hit keeps its own copy of the segment point.
                    temp = temp.Clone();
                    var inter = new ModelIntersection(Model, this, temp){point = temp, distance = raycaster.ray.Origin.DistanceTo(temp)};
                    intersects?.Push(inter);
                }
            }
        }
    }
}
