/*
 * Renderer creation settings; depth, stencil and premultiplied alpha default on, with "highp"
 * precision.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public sealed class RenderParams
    {
        public RenderCanvas canvas;

        public IGraphicsContext context;

        public bool depth = true;

        public bool stencil = true;

        public bool alpha;

        public bool antialias;

        public string precision = "highp";

        public bool premultipliedAlpha = true;

        public bool preserveDrawingBuffer;

        public bool failIfMajorPerformanceCaveat;

        public bool logarithmicDepthBuffer;

        public string powerPreference = "default";
    }
}
