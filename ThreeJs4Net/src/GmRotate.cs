/*
 * Holds rotation parameters: an origin, an axis and an angle.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmRotate
    {
        public Vector3 origin;
        public GmAxis axis;
        public double angle;

    }
}
