/*
 * Sets displacement defaults: no map, a new Matrix3 transform, scale 1 and bias 0 as doubles.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformDisplacementmapValues : Uniforms
    {
        public UniformDisplacementmapValues() : base()
        {
            displacementMap = new Uniform { value = null };
            displacementMapTransform = new Uniform { value = new Matrix3() };

            displacementScale = new Uniform { value = 1d };
            displacementBias = new Uniform { value = 0d };
        }
    }
}
