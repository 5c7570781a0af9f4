/*
 * Sets roughnessMap defaults: no map and its own new Matrix3 transform.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class UniformRoughnessMapValues : Uniforms
    {
        public UniformRoughnessMapValues() : base()
        {
            roughnessMap = new Uniform { value = null };
            roughnessMapTransform = new Uniform { value = new Matrix3() };
        }
    }
}
