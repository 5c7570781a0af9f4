/*
 * Describes a 2D ray with a colour and tests it against a box, also trying the reversed direction
 * when the ray is double-sided.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    internal sealed class StreamRenderRayData
    {
        public Vector2 Start;
        public Vector2 Dir;
        public bool isDoubleSide;
        public uint IColor;

        public bool IntersectsBox(Box2 box)
        {
            var intersects = RayBoxIntersection.RayIntersectsBox(Start, Dir, box);
            if(intersects)
                return true;
            // A double-sided ray also hits a box lying behind Start.
            if(isDoubleSide)
                return RayBoxIntersection.RayIntersectsBox(Start, Dir.Clone().Negate(), box);
            return false;
        }
    }
}
