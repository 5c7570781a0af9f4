/*
 * Pairs a GLInt texture value with an integer use count.
 */
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net
{
    public class WebGLTexture
    {
        public GLInt texture;
        public int usedTimes;
    }
}
