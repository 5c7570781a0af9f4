/*
 * Sets point material defaults: diffuse from Color(0xffffff), opacity, size and scale at 1, no map
 * or alphaMap, alphaTest 0, and a single Matrix3 uvTransform in place of per-map transforms.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformPointsValues : Uniforms
    {
        public UniformPointsValues() : base()
        {
            diffuse = new Uniform { value = new Color(0xffffff) };
            opacity = new Uniform { value = 1d };
            size = new Uniform { value = 1d };
            scale = new Uniform { value = 1d };

            map = new Uniform { value = null };
            alphaMap = new Uniform { value = null };
            alphaTest = new Uniform { value = 0d };

            uvTransform = new Uniform { value = new Matrix3() };
        }
    }
}
