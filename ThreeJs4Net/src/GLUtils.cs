/*
 * Holds one shared RenderCanvas, created once with a null argument.
 */
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net
{
    public static class GLUtils
    {
        public static readonly RenderCanvas Canvas = new RenderCanvas(null);
    }
}
