using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>three.js side constants.</summary>
    public static class Side
    {
        public const int FrontSide = 0;
        public const int BackSide = 1;
        public const int DoubleSide = 2;
    }

    /// <summary>three.js blending constants.</summary>
    public static class Blending
    {
        public const int NoBlending = 0;
        public const int NormalBlending = 1;
        public const int AdditiveBlending = 2;
        public const int SubtractiveBlending = 3;
        public const int MultiplyBlending = 4;
        public const int CustomBlending = 5;
    }

    /// <summary>three.js depth function constants.</summary>
    public static class DepthModes
    {
        public const int NeverDepth = 0;
        public const int AlwaysDepth = 1;
        public const int LessDepth = 2;
        public const int LessEqualDepth = 3;
        public const int EqualDepth = 4;
        public const int GreaterEqualDepth = 5;
        public const int GreaterDepth = 6;
        public const int NotEqualDepth = 7;
    }

    /// <summary>
    /// three.js Material: how a surface or line is drawn. The fields of the kinds below live here too,
    /// since callers read them on base-typed references.
    /// </summary>
    public class Material : EventDispatcher
    {
        private static int _materialId;

        public int id = Interlocked.Increment(ref _materialId);
        public string uuid = Guid.NewGuid().ToString();
        public string name = "";
        public string type = "Material";

        public Color color = new Color(0xffffff);
        public double opacity = 1;
        public bool transparent;
        public bool visible = true;
        public int side = Side.FrontSide;
        public int blending = Blending.NormalBlending;
        public bool vertexColors;
        public bool depthTest = true;
        public bool depthWrite = true;
        public int depthFunc = DepthModes.LessEqualDepth;
        public bool toneMapped = true;
        public bool fog = true;
        public bool polygonOffset;
        public double polygonOffsetFactor;
        public double polygonOffsetUnits;
        public double alphaTest;

        public Texture map;
        public Texture alphaMap;
        public Texture aoMap;
        public Texture lightMap;
        public Texture envMap;
        public Texture specularMap;
        public Color emissive = new Color(0x000000);
        public double emissiveIntensity = 1;
        /// <summary>Point size (PointsMaterial) and whether points and sprites shrink with distance.</summary>
        public double size = 1;
        public bool sizeAttenuation = true;

        public ListEx<Plane> clippingPlanes;
        public JsObj<object> defines = new JsObj<object>();
        public JsObj<object> userData = new JsObj<object>();
        public Action<Object3D, object, object> onBuildAction;

        public int version;
        public bool needsUpdate
        {
            get => false;
            set { if (value) version++; }
        }

        public virtual Material clone()
        {
            var m = (Material)MemberwiseClone();
            m.id = Interlocked.Increment(ref _materialId);
            m.uuid = Guid.NewGuid().ToString();
            m.color = color?.Clone();
            m.emissive = emissive?.Clone();
            m.defines = defines?.clone();
            m.userData = userData?.clone();
            m.clippingPlanes = clippingPlanes == null ? null : new ListEx<Plane>(clippingPlanes);
            m.ResetListeners();
            return m;
        }

        public virtual void dispose()
        {
            dispatchEvent(new EventArgs { type = "dispose", target = this });
        }
    }

    public class MeshBasicMaterial : Material
    {
        public MeshBasicMaterial() { type = "MeshBasicMaterial"; }
    }

    public class MeshLambertMaterial : Material
    {
        public MeshLambertMaterial() { type = "MeshLambertMaterial"; }
    }

    public class MeshPhongMaterial : Material
    {
        public Color specular = new Color(0x111111);
        public double shininess = 30;
        public MeshPhongMaterial() { type = "MeshPhongMaterial"; }
    }

    public class MeshStandardMaterial : Material
    {
        public double roughness = 1;
        public double metalness;
        public double envMapIntensity = 1;
        public MeshStandardMaterial() { type = "MeshStandardMaterial"; }
    }

    public class MeshPhysicalMaterial : MeshStandardMaterial
    {
        public double clearcoat;
        public double clearcoatRoughness;
        public double ior = 1.5;
        public double reflectivity = 0.5;
        public double iridescence;
        public double iridescenceIOR = 1.3;
        public double sheen;
        public Color sheenColor = new Color(0x000000);
        public double sheenRoughness = 1;
        public double specularIntensity = 1;
        public Color specularColor = new Color(0xffffff);
        public MeshPhysicalMaterial() { type = "MeshPhysicalMaterial"; }
    }

    /// <summary>
    /// A physical material that also carries the plain shading material used in shaded (non-realistic) view.
    /// </summary>
    public class MeshMultiRenderModeMaterial : MeshPhysicalMaterial
    {
        public Material ShadingMaterial;
        public double shininess = 30;
        public Color specular = new Color(0x111111);
        public MeshMultiRenderModeMaterial() { type = "MeshMultiRenderModeMaterial"; }
    }

    public class LineBasicMaterial : Material
    {
        public double linewidth = 1;
        public string linecap = "round";
        public string linejoin = "round";
        public LineBasicMaterial() { type = "LineBasicMaterial"; }
    }

    public class LineDashedMaterial : LineBasicMaterial
    {
        public double scale = 1;
        public double dashSize = 3;
        public double gapSize = 1;
        public LineDashedMaterial() { type = "LineDashedMaterial"; }
    }

    public class PointsMaterial : Material
    {
        public PointsMaterial() { type = "PointsMaterial"; }
    }

    public class SpriteMaterial : Material
    {
        public double rotation;
        public SpriteMaterial() { type = "SpriteMaterial"; transparent = true; }
    }

    /// <summary>three.js ShaderMaterial: a material drawn by the given shaders and uniforms.</summary>
    public class ShaderMaterial : Material
    {
        public Uniforms uniforms = new Uniforms();
        public string vertexShader = "";
        public string fragmentShader = "";
        public string glslVersion;
        public double linewidth = 1;
        public bool wireframe;
        public bool lights;
        public bool clipping;

        public ShaderMaterial() { type = "ShaderMaterial"; }
    }

    /// <summary>Fat line material (screen-space width).</summary>
    public class LineMaterial : ShaderMaterial
    {
        public Vector2 resolution = new Vector2(1, 1);
        public bool dashed;
        public double dashScale = 1;
        public double dashSize = 1;
        public double gapSize = 1;

        public LineMaterial() { type = "LineMaterial"; }

        /// <summary>
        /// Takes colour, opacity, transparency and vertex colours from any material; width from a
        /// shader material; resolution and dashes from a line material.
        /// </summary>
        public LineMaterial Copy(Material source)
        {
            color = source.color?.Clone();
            opacity = source.opacity;
            transparent = source.transparent;
            vertexColors = source.vertexColors;
            if (source is ShaderMaterial shader)
                linewidth = shader.linewidth;
            if (source is LineMaterial line)
            {
                resolution = line.resolution?.Clone();
                dashed = line.dashed;
                dashScale = line.dashScale;
                dashSize = line.dashSize;
                gapSize = line.gapSize;
            }
            return this;
        }
    }

    /// <summary>Line material dashed in screen space by a 16-bit pattern.</summary>
    public class LineScrDashedMaterial : LineMaterial
    {
        public uint pattern = 0xffffu;
        public LineScrDashedMaterial() { type = "LineScrDashedMaterial"; }
    }
}
