/*
 * Sets common material defaults: diffuse from Color(0xffffff), opacity 1, no map or alphaMap, each
 * with its own Matrix3 transform, and alphaTest 0, all numbers doubles.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class UniformCommonValues : Uniforms
    {
        public UniformCommonValues() : base()
        {
            diffuse = new Uniform { value = new Color(0xffffff) };
            opacity = new Uniform { value = 1d };

            map = new Uniform { value = null };
            mapTransform = new Uniform { value = new Matrix3() };

            alphaMap = new Uniform { value = null };
            alphaMapTransform = new Uniform { value = new Matrix3() };

            alphaTest = new Uniform { value = 0d };
        }
    }
}
