// Stand-in for the three.js WebGL renderer of ThreeJs4Net (WebGLRenderer, WebGLRenderTarget, RenderCanvas and
// the other WebGL* helpers). It is a stand-in: it renders nothing. It keeps the state callers set and read back
// (size, viewport, scissor, clear colour, render target) so the engine's code runs without a GL context.
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>The drawing surface of a renderer: a size and the GL context it draws with.</summary>
    public class RenderCanvas
    {
        public IGraphicsContext context;
        public int width;
        public int height;

        public RenderCanvas(IGraphicsContext context)
        {
            this.context = context;
        }

        public RenderCanvas Set(int width, int height)
        {
            this.width = width;
            this.height = height;
            return this;
        }
    }

    /// <summary>A GL context as the renderer sees it.</summary>
    public interface IGraphicsContext
    {
        bool IsCurrent { get; }
        event System.EventHandler<FrameEventArgs> RenderFrame;
    }

    /// <summary>A GL object name.</summary>
    public class GLInt
    {
        public int Value;
        public GLInt(int value = 0) { Value = value; }
    }

    public class WebGLActiveInfo
    {
        public string name;
        public int size;
        public int type;
    }

    public class WebGLExtensions
    {
        public bool has(string name) => false;
        public object get(string name) => null;
    }

    public class WebGLCapabilities
    {
        public bool isWebGL2 = true;
        public int maxTextureSize = 16384;
        public string precision = "highp";

        public WebGLCapabilities(WebGLExtensions extensions = null, RenderParams parameters = null)
        {
            if (parameters?.precision != null) precision = parameters.precision;
        }
    }

    public class WebGLInfo
    {
        public class RenderInfo
        {
            public int frame;
            public int calls;
            public int triangles;
        }

        public RenderInfo render = new RenderInfo();
        public Func<bool> isCurrent = () => false;

        public bool isCurrentCtx() => isCurrent();
    }

    public class WebGLState
    {
        public void uniformBlockBinding(UniformsGroup uniformsGroup, int program) { }
        public void updateUBOMapping(UniformsGroup uniformsGroup, int program) { }
    }

    public class WebGLProgram
    {
        public int program;
    }

    /// <summary>The renderer's program cache; Parameters are what a material's program is built from.</summary>
    public class WebGLPrograms
    {
        public class Parameters
        {
            public Uniforms uniforms = new Uniforms();
            public JsObj<object> defines = new JsObj<object>();
        }
    }

    /// <summary>Hands out texture units; binds nothing.</summary>
    public class WebGLTextures
    {
        private int _textureUnits;

        public int allocateTextureUnit() => _textureUnits++;

        public void setTexture2D(Texture texture, int slot) { }
    }

    /// <summary>The renderer's GPU copies of buffer attributes.</summary>
    public class WebGLAttributes
    {
        private readonly HashSet<BufferAttribute> _buffers = new HashSet<BufferAttribute>();
        public void update(BufferAttribute attribute) => _buffers.Add(attribute);
        public void remove(BufferAttribute attribute) => _buffers.Remove(attribute);
    }

    /// <summary>An off-screen target of the given size.</summary>
    public class WebGLRenderTarget : EventDispatcher
    {
        public int width;
        public int height;
        public Texture texture = new Texture();
        public DepthTexture depthTexture;
        public RenderTargetOptions options;

        public WebGLRenderTarget(int width = 1, int height = 1, RenderTargetOptions options = null)
        {
            this.width = width;
            this.height = height;
            this.options = options ?? new RenderTargetOptions();
            depthTexture = this.options.depthTexture;
        }

        public void setSize(int width, int height, int depth = 1)
        {
            this.width = width;
            this.height = height;
        }

        public void dispose()
        {
            dispatchEvent(new EventArgs { type = "dispose", target = this });
        }
    }

    /// <summary>
    /// Stand-in renderer: keeps the state it is given; render/clear draw nothing and
    /// readRenderTargetPixels leaves the buffer as it is.
    /// </summary>
    public class WebGLRenderer
    {
        public RenderCanvas canvas;
        public WebGLCapabilities capabilities = new WebGLCapabilities();
        public WebGLAttributes attributes = new WebGLAttributes();
        public WebGLInfo info = new WebGLInfo();
        public bool autoClear = true;
        public bool sortObjects = true;
        public bool localClippingEnabled;

        private WebGLRenderTarget _renderTarget;
        private readonly Color _clearColor = new Color(0x000000);
        private double _clearAlpha;
        private readonly Vector4 _viewport = new Vector4();
        private readonly Vector4 _scissor = new Vector4();
        private bool _scissorTest;

        public WebGLRenderer(RenderCanvas canvas = null)
        {
            this.canvas = canvas ?? new RenderCanvas(null);
            _viewport.Z = _scissor.Z = this.canvas.width;
            _viewport.W = _scissor.W = this.canvas.height;
        }

        public void setSize(double width, double height, bool updateStyle = true)
        {
            canvas.width = (int)width;
            canvas.height = (int)height;
            setViewport(0, 0, width, height);
        }

        public Vector2 getSize(Vector2 target)
        {
            target.X = canvas.width; target.Y = canvas.height;
            return target;
        }

        public void setViewport(double x, double y, double width, double height)
        {
            _viewport.X = x; _viewport.Y = y; _viewport.Z = width; _viewport.W = height;
        }

        public void setViewport(Vector4 v) => setViewport(v.X, v.Y, v.Z, v.W);

        public void setViewPort(Vector4 v) => setViewport(v);

        public Vector4 getViewport(Vector4 target)
        {
            target.X = _viewport.X; target.Y = _viewport.Y; target.Z = _viewport.Z; target.W = _viewport.W;
            return target;
        }

        public void setScissor(double x, double y, double width, double height)
        {
            _scissor.X = x; _scissor.Y = y; _scissor.Z = width; _scissor.W = height;
        }

        public void setScissor(Vector4 v) => setScissor(v.X, v.Y, v.Z, v.W);

        public Vector4 getScissor(Vector4 target)
        {
            target.X = _scissor.X; target.Y = _scissor.Y; target.Z = _scissor.Z; target.W = _scissor.W;
            return target;
        }

        public void setScissorTest(bool value) => _scissorTest = value;
        public bool getScissorTest() => _scissorTest;

        public void setClearColor(object color, double alpha = 1)
        {
            _clearColor.Copy(color as Color ?? new Color(color));
            _clearAlpha = alpha;
        }

        public Color getClearColor(Color target)
        {
            return (target ?? new Color(0)).Copy(_clearColor);
        }

        public double getClearAlpha() => _clearAlpha;

        public void setRenderTarget(WebGLRenderTarget renderTarget) => _renderTarget = renderTarget;
        public WebGLRenderTarget getRenderTarget() => _renderTarget;

        public void clear(bool color = true, bool depth = true, bool stencil = true) { }

        /// <summary>Draws nothing; only the matrices of the scene and camera are brought up to date.</summary>
        public void render(Object3D scene, Camera camera, bool clear = true)
        {
            scene.updateMatrixWorld();
            if (camera.parent == null) camera.updateMatrixWorld();
            info.render.frame++;
        }

        public void readRenderTargetPixels(WebGLRenderTarget renderTarget, int x, int y, int width, int height, byte[] buffer) { }

        public void dispose() { }
    }
}

namespace ThreeJs4Net
{
    /// <summary>
    /// Stand-in for the GPU stream mesh that draws the 2D canvas's stream render queues: it keeps the queues,
    /// view box and settings it is given and draws nothing (SwitchRenderData reports the end at once).
    /// </summary>
    public class StreamBufferMesh : Mesh
    {
        public double CanvasZoom;
        public Box2 ViewBox;
        public StreamRenderQueue[] TopRenderQueues;
        public double XrefFade = 1;
        public bool RenderDataChanged;
        public Vector2 Resolution = new Vector2(1, 1);

        public void Restart()
        {
            RenderDataChanged = false;
        }

        public void SetResolution(double width, double height) => Resolution.Set(width, height);

        /// <summary>Returns true when all data was handed over (always, as nothing is drawn).</summary>
        public bool SwitchRenderData() => true;
    }
}
