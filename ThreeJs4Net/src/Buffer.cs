/*
 * Collects the fixed lookup tables that the glTF loading code reads: chunk type codes for binary
 * files, named WebGL numeric codes, and maps from glTF component types, filters, wrap modes,
 * accessor type names, attribute names, animation path names and interpolation names to their
 * runtime equivalents. All tables are static and are built once, when the GLTF class is first
 * used. GltfHeader is a plain holder for the three values read from the start of a binary file.
 */
using System;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace ThreeJs4Net
{
    // GLTF related classes
    public static class GLTF
    {
        /// <summary>
        /// Keys are chunk names, and the values are compared against the 32-bit chunk type that
        /// GLTFBinaryExtension reads from each chunk header.
        /// </summary>
        public static JsObj<int> BINARY_EXTENSION_CHUNK_TYPES = new JsObj<int>()
        {
            {"JSON", 0x4E4F534A},
            {"BIN", 0x004E4942}
        };

        // WEBGL constants
        public static class WEBGL_CONSTANTS
        {
            /// <summary>
            /// These are mutable static fields, not constants, so an assignment to any of them
            /// changes the value for every reader.
            /// </summary>
            public static int FLOAT = 5126;
            public static int FLOAT_MAT3 = 35675;
            public static int FLOAT_MAT4 = 35676;
            public static int FLOAT_VEC2 = 35664;
            public static int FLOAT_VEC3 = 35665;
            public static int FLOAT_VEC4 = 35666;
            public static int LINEAR = 9729;
            public static int REPEAT = 10497;
            public static int SAMPLER_2D = 35678;
            public static int POINTS = 0;
            public static int LINES = 1;
            public static int LINE_LOOP = 2;
            public static int LINE_STRIP = 3;
            public static int TRIANGLES = 4;
            public static int TRIANGLE_STRIP = 5;
            public static int TRIANGLE_FAN = 6;
            public static int UNSIGNED_BYTE = 5121;
            public static int UNSIGNED_SHORT = 5123;
        }

        // WEBGL component types
        public static JsObj<int, Type> WEBGL_COMPONENT_TYPES = new JsObj<int, Type>
        {
            {5120, typeof(SByte)},
            {5121, typeof(Byte)},
            {5122, typeof(Int16)},
            {5123, typeof(UInt16)},
            {5125, typeof(UInt32)},
            {5126, typeof(Single)}
        };

        // WebGL filters
        public static JsObj<int, int> WEBGL_FILTERS = new JsObj<int, int>
        {
            {9728, 1003},
            {9729, 1006},
            {9984, 1004},
            {9985, 1007},
            {9986, 1005},
            {9987, 1008}
        };

        // WebGL wrappings
        public static JsObj<int, int> WEBGL_WRAPPINGS = new JsObj<int, int>
        {
            {33071, 1001},
            {33648, 1002},
            {10497, 1000}
        };

        // WebGL type sizes
        public static JsObj<string, int> WEBGL_TYPE_SIZES = new JsObj<string, int>
        {
            {"SCALAR", 1},
            {"VEC2", 2},
            {"VEC3", 3},
            {"VEC4", 4},
            {"MAT2", 4},
            {"MAT3", 9},
            {"MAT4", 16}
        };

        // Attributes
        public static JsObj<string, string> ATTRIBUTES = new JsObj<string, string>
        {
            {"POSITION", "position"},
            {"NORMAL", "normal"},
            {"TANGENT", "tangent"},
            {"TEXCOORD_0", "uv"},
            {"TEXCOORD_1", "uv2"},
            {"COLOR_0", "color"},
            {"WEIGHTS_0", "skinWeight"},
            {"JOINTS_0", "skinIndex"}
        };

        // Path properties
        public static class PATH_PROPERTIES
        {
            public const string scale = "scale";
            public const string translation = "position";
            public const string rotation = "quaternion";
            public const string weights = "morphTargetInfluences";
            /// <summary>
            /// Declared null, so get never returns it directly; a lookup of "position" reaches the
            /// default branch and yields null.
            /// </summary>
            public const string position = null;

            /// <summary>
            /// Maps a glTF animation channel path to the property it drives: "translation" gives
            /// "position", "rotation" gives "quaternion", "weights" gives "morphTargetInfluences"
            /// and "scale" stays "scale"; any other name, including null, returns null.
            /// </summary>
            public static string get(string name)
            {
                
                switch (name)
                {
                    case scale: return scale;
                    case "translation": return translation;
                    case "rotation": return rotation;
                    case "weights": return weights;
                    default: return null;
                }
            }
        }

        // Interpolations
        public static JsObj<string, int?> INTERPOLATION = new JsObj<string, int?>
        {
            {"CUBICSPLINE", null},
            {"LINEAR", 2301},
            {"STEP", 2300}
        };

        // Alpha modes
        public static class ALPHA_MODES
        {
            public const string OPAQUE = "OPAQUE";
            public const string MASK = "MASK";
            public const string BLEND = "BLEND";
        }

        // Magic constants
        public static string BINARY_EXTENSION_HEADER_MAGIC = "glTF";
        /// <summary>
        /// Byte length of the fixed binary header (4-byte magic, 4-byte version, 4-byte total
        /// length); chunk positions in GLTFBinaryExtension are counted from the end of it.
        /// </summary>
        public static int BINARY_EXTENSION_HEADER_LENGTH = 12;
    }

    /// <summary>
    /// The GLTFBinaryExtension constructor fills these: magic from the first four bytes, and
    /// version and length from offsets 4 and 8.
    /// </summary>
    public class GltfHeader
    {
        public string magic;
        public uint version;
        public uint length;
    }
}
