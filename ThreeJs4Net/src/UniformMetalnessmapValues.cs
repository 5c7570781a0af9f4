/*
 * Sets metalnessMap defaults: no map and its own new Matrix3 transform.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformMetalnessmapValues : Uniforms
    {
        public UniformMetalnessmapValues() : base()
        {
            metalnessMap = new Uniform { value = null };
            metalnessMapTransform = new Uniform { value = new Matrix3() };
        }
    }
}
