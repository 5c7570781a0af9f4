/*
 * Sets bumpMap defaults: no map, a new Matrix3 transform and an int bumpScale of 1.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformBumpMapValues : Uniforms
    {
        public UniformBumpMapValues() : base()
        {
            bumpMap = new Uniform { value = null };
            bumpMapTransform = new Uniform { value = new Matrix3() };
            bumpScale = new Uniform { value = 1 };
        }
    }
}
