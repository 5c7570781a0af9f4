/*
 * Base light: it adds a color, an intensity and an optional target and shadow to Object3D.
 */
using AlbeDor.MathLib;
using System.Buffers;

namespace ThreeJs4Net
{
    public class Light : Object3D, IDispose
    {
        public Color color;
        public double intensity;
        public Object3D target;
        public LightShadow shadow;

        /// <summary>
        /// The color argument is passed to the Color constructor, so any form that constructor
        /// accepts works here.
        /// </summary>
        public Light(object color, double intensity = 1.0) : base()
        {
            this.type = "Light";
            this.color = new Color(color);
            this.intensity = intensity;
        }

        public virtual void dispose()
        {

        }

        /// <summary>
        /// Copies the base object state, then writes the source color into this light's existing
        /// Color instance.
        /// </summary>
        public Light Copy(Light source, bool recursive = true)
        {
            base.Copy(source, recursive);
            color.Copy(source.color);
            intensity = source.intensity;
            return this;
        }
    }
}
