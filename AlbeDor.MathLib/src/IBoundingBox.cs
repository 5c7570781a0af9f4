/*
 * Contract for objects that expose a 2D bounding box.
 */
namespace AlbeDor.MathLib
{
    public interface IBoundingBox
    {
        Box2 BoundingBox { get; }
    } 
}
