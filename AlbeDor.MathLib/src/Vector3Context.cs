/*
 * Holds one preallocated Vector3 and Quaternion as readonly public fields.
 */
namespace AlbeDor.MathLib
{
public sealed class Vector3Context
{
    public readonly Vector3 _vector = new Vector3();
    public readonly Quaternion _quaternion = new Quaternion(0,0,0, 1);
}
}
