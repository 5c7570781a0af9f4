/*
 * Defines the plain data types used when loading glTF assets: the options handed to a parser, a
 * record for pending work, the container that collects the converted scene objects,
 * texture-transform values, and the extension name strings. None of these types has behavior
 * beyond initialization; they only carry data between the code that fills them and the code that
 * reads them.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// Parser settings: the loading manager, request settings, base path, optional decoders for
    /// KTX2 textures, meshopt and Draco compressed meshes, and a map of extension objects.
    /// </summary>
    public class GLTFParserOption
    {
        public LoadingManager manager;
        public string crossOrigin;
        public string requestHeader;
        public string arraybuffer;
        public string path;
        public IGltfKtx2Decoder ktx2Loader;
        public IGltfMeshoptDecoder meshoptDecoder;
        public IGltfDracoDecoder dracoDecoder;
        /// <summary>
        /// Extension objects for the parser; the key and value types are those of
        /// JsObj&lt;object&gt;.
        /// </summary>
        public JsObj<object> extensions;
    }
    /// <summary>
    /// One item of deferred work: its kind, the object it concerns, a URI, and an untyped tag for
    /// extra data.
    /// </summary>
    public class GltfPending
    {
        public GltfPendingType type;
        public object target;
        public string uri;
        public object tag;
    }
    /// <summary>
    /// Collects the results of converting one glTF asset. Geometries are keyed by string, while
    /// materials, textures, images and nodes are keyed by integer.
    /// </summary>
    public class GltfToThree
    {
        public Group scene;
        public JsArr<Group> scenes;
        public JsArr<AnimationClip> animations;
        public JsArr<Camera> cameras;
        public JsObj<string, BufferGeometry> geometries;
        public JsObj<int, Material> materials;
        public JsArr<Material> lights;
        public JsObj<int, Texture> textures;
        public JsObj<int, Image> images;
        public JsObj<int, Object3D> nodes;
        /// <summary>
        /// Creates every collection and an empty root Group up front, so readers can index or
        /// iterate each one without null checks.
        /// </summary>
        public GltfToThree()
        {
            this.scene = new Group();
            this.scenes = new JsArr<Group>();
            this.animations = new JsArr<AnimationClip>();
            this.cameras = new JsArr<Camera>();
            this.geometries = new JsObj<string, BufferGeometry>();
            this.materials = new JsObj<int, Material>();
            this.lights = new JsArr<Material>();
            this.textures = new JsObj<int, Texture>();
            this.images = new JsObj<int, Image>();
            this.nodes = new JsObj<int, Object3D>();
        }
    }
    /// <summary>
    /// Texture transform values, in the shape of the KHR_texture_transform extension.
    /// </summary>
    public class GLTFTransform
    {
        /// <summary>
        /// texCoord and rotation are nullable, so a value that is absent can be told apart from an
        /// explicit 0.
        /// </summary>
        internal double? texCoord;

        internal double[] offset;

        internal double? rotation;

        internal double[] scale;
    }
    /// <summary>
    /// Extension names exactly as they appear in a glTF asset's extensionsUsed list and extensions
    /// objects, so they can be compared against those entries.
    /// </summary>
    public static class GLTF_EXTENSIONS
    {
        public static readonly string KHR_BINARY_GLTF = "KHR_binary_glTF";
        public static readonly string KHR_DRACO_MESH_COMPRESSION = "KHR_draco_mesh_compression";
        public static readonly string KHR_LIGHTS_PUNCTUAL = "KHR_lights_punctual";
        public static readonly string KHR_MATERIALS_CLEARCOAT = "KHR_materials_clearcoat";
        public static readonly string KHR_MATERIALS_IOR = "KHR_materials_ior";
        public static readonly string KHR_MATERIALS_SHEEN = "KHR_materials_sheen";
        public static readonly string KHR_MATERIALS_SPECULAR = "KHR_materials_specular";
        public static readonly string KHR_MATERIALS_TRANSMISSION = "KHR_materials_transmission";
        public static readonly string KHR_MATERIALS_IRIDESCENCE = "KHR_materials_iridescence";
        public static readonly string KHR_MATERIALS_UNLIT = "KHR_materials_unlit";
        public static readonly string KHR_MATERIALS_VOLUME = "KHR_materials_volume";
        public static readonly string KHR_TEXTURE_BASISU = "KHR_texture_basisu";
        public static readonly string KHR_TEXTURE_TRANSFORM = "KHR_texture_transform";
        public static readonly string KHR_MESH_QUANTIZATION = "KHR_mesh_quantization";
        public static readonly string KHR_MATERIALS_EMISSIVE_STRENGTH = "KHR_materials_emissive_strength";
        public static readonly string EXT_TEXTURE_WEBP = "EXT_texture_webp";
        public static readonly string EXT_MESHOPT_COMPRESSION = "EXT_meshopt_compression";
        public static readonly string EXT_MESH_GPU_INSTANCING = "EXT_mesh_gpu_instancing";
    }
}
