/*
 * Sets gradientMap to a uniform whose value is null.
 */
namespace ThreeJs4Net
{
    public class UniformGradientmapValues : Uniforms
    {
        public UniformGradientmapValues() : base()
        {
            gradientMap = new Uniform { value = null };
        }
    }
}
