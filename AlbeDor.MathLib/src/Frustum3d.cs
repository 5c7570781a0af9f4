/*
 * Solid that only carries a Rounded flag and defines no geometry.
 */
namespace AlbeDor.MathLib
{
    public class Frustum3d : Solid3d
    {
        public bool Rounded { get; set; }

        public Frustum3d()
        {
        }
    }
}
