/*
 * Declares a Hermite surface subclass of Surface3d with only an empty parameterless constructor.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// Hermite曲面
    /// </summary>
    public class HermiteSurface3d : Surface3d
    {
        public HermiteSurface3d()
        {

        }
    }
}
