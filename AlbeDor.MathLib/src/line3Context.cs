/*
 * Holds two reusable vectors that Line3d uses as scratch space when finding the closest parameter.
 */
namespace AlbeDor.MathLib
{
    public sealed class Line3Context
    {
        public readonly Vector3 _startP = new Vector3();
        public readonly Vector3 _startEnd = new Vector3();
    }
}
