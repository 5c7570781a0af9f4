/*
 * Sets envMap defaults: no map, an int flipEnvMap of -1, reflectivity 1, ior 1.5 and
 * refractionRatio 0.98.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformEnvMapValues : Uniforms
    {
        public UniformEnvMapValues() : base()
        {
            envMap = new Uniform { value = null };
            flipEnvMap = new Uniform { value = -1 };
            reflectivity = new Uniform { value = 1d };

            ior = new Uniform { value = 1.5 };

            refractionRatio = new Uniform { value = 0.98 };
        }
    }
}
