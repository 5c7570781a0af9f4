/*
 * Sets aoMap defaults: no map, an int intensity of 1 and a new Matrix3 transform.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformAoMapValues : Uniforms
    {
        public UniformAoMapValues() : base()
        {
            aoMap = new Uniform { value = null };
            aoMapIntensity = new Uniform { value = 1 };
            aoMapTransform = new Uniform { value = new Matrix3() };
        }
    }
}
