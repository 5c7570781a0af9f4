/*
 * Sets emissiveMap defaults: no map and its own new Matrix3 transform.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformEmissiveMapValues : Uniforms
    {
        public UniformEmissiveMapValues() : base()
        {
            emissiveMap = new Uniform { value = null };
            emissiveMapTransform = new Uniform { value = new Matrix3() };
        }
    }
}
