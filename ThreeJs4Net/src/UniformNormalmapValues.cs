/*
 * Sets normalMap defaults: no map, a new Matrix3 transform and a normalScale of Vector2(1, 1).
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformNormalmapValues : Uniforms
    {
        public UniformNormalmapValues() : base()
        {
            normalMap = new Uniform { value = null };
            normalMapTransform = new Uniform { value = new Matrix3() };
            normalScale = new Uniform { value = new Vector2(1, 1) };
        }
    }
}
