/*
 * Sets lightMap defaults: no map, an int intensity of 1 and a new Matrix3 transform.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformLightMapValues : Uniforms
    {
        public UniformLightMapValues() : base()
        {
            lightMap = new Uniform { value = null };
            lightMapIntensity = new Uniform { value = 1 };
            lightMapTransform = new Uniform { value = new Matrix3() };
        }
    }
}
