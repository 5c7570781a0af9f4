/*
 * Render-target creation settings. Nullable filters and mipmap flag distinguish unset from
 * explicit values; the depth buffer defaults on and samples defaults to -1.
 */
using System;

namespace ThreeJs4Net
{
    public class RenderTargetOptions
    {
        public int mapping;

        public int wrapS;

        public int wrapT;

        public Nullable<int> magFilter;

        public Nullable<int> minFilter;

        public int format;

        public int type;

        public int anisotropy;

        public int encoding;

        public Nullable<bool> generateMipmaps;

        public string internalFormat;

        public bool stencilBuffer;

        public bool depthBuffer = true;

        public int samples = -1;

        public DepthTexture depthTexture;
    }
}
