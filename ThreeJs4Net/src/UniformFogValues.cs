/*
 * Sets fog defaults as doubles: density 0.00025, near 1, far 2000, and a color from
 * Color(0xffffff).
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformFogValues : Uniforms
    {
        public UniformFogValues() : base()
        {
            fogDensity = new Uniform { value = 0.00025d };
            fogNear = new Uniform { value = 1d };
            fogFar = new Uniform { value = 2000d };
            fogColor = new Uniform { value = new Color(0xffffff) };
        }
    }
}
