/*
 * Converts the engine's texture data-type, pixel-format and compressed-format constants into the
 * integer enum values OpenGL expects, picking sRGB variants of compressed formats when asked. The
 * constructor fills in missing dependencies with defaults, and convert then reads only the
 * capabilities flag isWebGL2, once per call. Each check in convert returns as soon as it matches,
 * so the first matching constant decides the result and the search order matters. Values that
 * match nothing, or that need WebGL2 when it is absent, come back as 0 rather than raising an
 * error.
 */
using System;
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net
{
    public class WebGLUtils
    {
        /// <summary>
        /// Stored by the constructor; the default capabilities object is built from it when none is
        /// passed.
        /// </summary>
        WebGLExtensions extensions;
        /// <summary>
        /// Read on every convert call, so a change to its isWebGL2 flag applies to the next
        /// conversion without rebuilding this object.
        /// </summary>
        WebGLCapabilities capabilities;

        /// <summary>
        /// The extensions field must be assigned before the default capabilities are created,
        /// because that call reads the field rather than the parameter; otherwise the default
        /// capabilities would receive null.
        /// </summary>
        public WebGLUtils(WebGLExtensions _extensions = null, WebGLCapabilities _capabilities = null)
        {
            if (_extensions == null) _extensions = new WebGLExtensions();
            this.extensions = _extensions;
            if (_capabilities == null) _capabilities = new WebGLCapabilities(extensions, new RenderParams());
            this.capabilities = _capabilities;
        }


        /// <summary>
        /// Maps engine constants to GL enum values; anything unmatched returns 0, including half
        /// float when isWebGL2 is false.
        /// </summary>
        public int convert(int p, int? encoding = null)
        {
            // Read once here and reused by the half-float check and the final WebGL2-only check
            // further down.
            bool isWebGL2 = capabilities.isWebGL2;

            // The plain data types are matched first; each returns the matching OpenTK PixelType
            // value cast to int.
            if (p == (int)TextureDataType.UnsignedByteType) return (int)PixelType.UnsignedByte;
            if (p == (int)TextureDataType.UnsignedShort4444Type) return (int)PixelType.UnsignedShort4444Ext;
            if (p == (int)TextureDataType.UnsignedShort5551Type) return (int)PixelType.UnsignedShort5551Ext;
            if (p == (int)TextureDataType.ByteType) return (int)PixelType.Byte;
            if (p == (int)TextureDataType.ShortType) return (int)PixelType.Short;
            if (p == (int)TextureDataType.UnsignedShortType) return (int)PixelType.UnsignedShort;
            if (p == (int)TextureDataType.IntType) return (int)PixelType.Int;
            if (p == (int)TextureDataType.UnsignedIntType) return (int)PixelType.UnsignedInt;
            if (p == (int)TextureDataType.FloatType) return (int)PixelType.Float;
            if (p == (int)TextureDataType.HalfFloatType)
            {
                // Without WebGL2 there is no return here, so control runs on through the format
                // and compressed checks instead of stopping.
                if (isWebGL2) return (int)PixelType.HalfFloat;
            }

            // The uncompressed formats map to OpenTK PixelFormat values; the few codes without a
            // named constant are given as raw numbers.
            if (p == (int)TextureFormat.AlphaFormat) return (int)PixelFormat.Alpha;
            if (p == (int)TextureFormat.RGBAFormat) return (int)PixelFormat.Rgba;
            if (p == 1036) return 32992; // gl.BGR
            if (p == 1037) return 32993; // gl.BGRA
            if (p == (int)TextureFormat.LuminanceFormat) return (int)PixelFormat.Luminance;
            if (p == (int)TextureFormat.LuminanceAlphaFormat) return (int)PixelFormat.LuminanceAlpha;
            if (p == (int)TextureFormat.DepthFormat) return (int)PixelFormat.DepthComponent;
            if (p == (int)TextureFormat.DepthStencilFormat) return (int)PixelFormat.DepthStencil;
            if (p == (int)TextureFormat.RedFormat) return (int)PixelFormat.Red;
            if (p == (int)TextureFormat.RedIntegerFormat) return (int)PixelFormat.RedInteger;
            if (p == 1030) return 33319; // gl.RG
            if (p == 1031) return 33320; // gl.RG_INTEGER
            if (p == 1033) return 36249; // gl.RGBA_INTEGER
            // S3TC

            if (p == 33776 || p == 33777 || p == 33778 || p == 33779)
            {
                // The surrounding check admits exactly these four codes, so one case always
                // returns. For example, convert(33777, 3001) returns 35917, while convert(33777)
                // with no encoding returns 33777 unchanged.
                switch (p)
                {
                    case 33776:
                        // Encoding 3001 selects the sRGB variant of each compressed format; any
                        // other encoding, or none, keeps the linear one.
                        return encoding == 3001 ? 35916 : 33776; //gl.COMPRESSED_SRGB_S3TC_DXT1_EXT : gl.COMPRESSED_RGB_S3TC_DXT1_EXT;
                    case 33777:
                        return encoding == 3001 ? 35917 : 33777; //gl.COMPRESSED_SRGB_ALPHA_S3TC_DXT1_EXT : gl.COMPRESSED_RGBA_S3TC_DXT1_EXT;
                    case 33778:
                        return encoding == 3001 ? 35918 : 33778; //gl.COMPRESSED_SRGB_ALPHA_S3TC_DXT3_EXT : gl.COMPRESSED_RGBA_S3TC_DXT3_EXT;
                    case 33779:
                        return encoding == 3001 ? 35919 : 33779; //gl.COMPRESSED_SRGB_ALPHA_S3TC_DXT5_EXT : gl.COMPRESSED_RGBA_S3TC_DXT5_EXT;
                }
            }
            // ETC2
            if (p == 37492 || p == 37496)
            {
                // Same rule as the S3TC block: encoding 3001 returns the code one above the input,
                // so 37496 becomes 37497; otherwise the input is returned as is.
                switch (p)
                {
                    case 37492:
                        return encoding == 3001 ? 37493 : 37492; //gl.COMPRESSED_SRGB8_ETC2 : gl.COMPRESSED_RGB8_ETC2;
                    case 37496:
                        return encoding == 3001 ? 37497 : 37496; //gl.COMPRESSED_SRGB8_ALPHA8_ETC2_EAC : gl.COMPRESSED_RGBA8_ETC2_EAC;
                }
            }
            // ASTC
            if (p >= 37808 && p <= 37821)
            {
                // The range check covers 14 consecutive codes, and the cases are matched against
                // TextureFormat constants. Each linear result is 37808 plus the block-size
                // position, and each sRGB result is 37840 plus that same position; 6x6 gives 37844
                // with encoding 3001 and 37812 without. A code in the range that matches no case
                // leaves the switch and continues to the later checks.
                switch (p)
                {
                    case (int)TextureFormat.RGBA_ASTC_4x4_Format:
                        return encoding == 3001 ? 37840 : 37808;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_4x4_KHR :  gl.COMPRESSED_RGBA_ASTC_4x4_KHR;
                    case (int)TextureFormat.RGBA_ASTC_5x4_Format:
                        return encoding == 3001 ? 37841 : 37809;
                    // gl.COMPRESSED_SRGB8_ALPHA8_ASTC_5x4_KHR : gl.COMPRESSED_RGBA_ASTC_5x4_KHR;
                    case (int)TextureFormat.RGBA_ASTC_5x5_Format:
                        return encoding == 3001 ? 37842 : 37810;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_5x5_KHR : gl.COMPRESSED_RGBA_ASTC_5x5_KHR;
                    case (int)TextureFormat.RGBA_ASTC_6x5_Format:
                        return encoding == 3001 ? 37843 : 37811;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_6x5_KHR : gl.COMPRESSED_RGBA_ASTC_6x5_KHR;
                    case (int)TextureFormat.RGBA_ASTC_6x6_Format:
                        return encoding == 3001 ? 37844 : 37812;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_6x6_KHR : gl.COMPRESSED_RGBA_ASTC_6x6_KHR;
                    case (int)TextureFormat.RGBA_ASTC_8x5_Format:
                        return encoding == 3001 ? 37845 : 37813;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_8x5_KHR : gl.COMPRESSED_RGBA_ASTC_8x5_KHR;
                    case (int)TextureFormat.RGBA_ASTC_8x6_Format:
                        return encoding == 3001 ? 37846 : 37814;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_8x6_KHR : gl.COMPRESSED_RGBA_ASTC_8x6_KHR;
                    case (int)TextureFormat.RGBA_ASTC_8x8_Format:
                        return encoding == 3001 ? 37847 : 37815;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_8x8_KHR : gl.COMPRESSED_RGBA_ASTC_8x8_KHR;
                    case (int)TextureFormat.RGBA_ASTC_10x5_Format:
                        return encoding == 3001 ? 37848 : 37816;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_10x5_KHR : gl.COMPRESSED_RGBA_ASTC_10x5_KHR;
                    case (int)TextureFormat.RGBA_ASTC_10x6_Format:
                        return encoding == 3001 ? 37849 : 37817;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_10x6_KHR : gl.COMPRESSED_RGBA_ASTC_10x6_KHR;
                    case (int)TextureFormat.RGBA_ASTC_10x8_Format:
                        return encoding == 3001 ? 37850 : 37818;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_10x8_KHR : gl.COMPRESSED_RGBA_ASTC_10x8_KHR;
                    case (int)TextureFormat.RGBA_ASTC_10x10_Format:
                        return encoding == 3001 ? 37851 : 37819;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_10x10_KHR : gl.COMPRESSED_RGBA_ASTC_10x10_KHR;
                    case (int)TextureFormat.RGBA_ASTC_12x10_Format:
                        return encoding == 3001 ? 37852 : 37820;
                    //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_12x10_KHR : gl.COMPRESSED_RGBA_ASTC_12x10_KHR;
                    case (int)TextureFormat.RGBA_ASTC_12x12_Format:
                        return encoding == 3001 ? 37853 : 37821;
                        //gl.COMPRESSED_SRGB8_ALPHA8_ASTC_12x12_KHR : gl.COMPRESSED_RGBA_ASTC_12x12_KHR;
                }
            }

            // BPTC

            if (p == 36492)
            {
                // Only one BPTC input code is recognised; with encoding 3001 it returns the code
                // one higher, and otherwise it returns the input unchanged.
                if (encoding == 3001)
                {
                    return 36493;
                    //gl.COMPRESSED_SRGB_ALPHA_BPTC_UNORM
                }
                else
                {
                    return 36492;
                    //gl.COMPRESSED_RGBA_BPTC_UNORM;
                }
            }

            // RGTC

            if (p == 36283 || p == 36284 || p == 36285 || p == 36286)
            {
                // All four RGTC codes are returned unchanged; without this branch they would fall
                // through to the final return of 0.
                if (p == 36284)
                {
                    return 36284;
                    //gl.COMPRESSED_SIGNED_RED_RGTC1;
                }
                else if (p == 36283)
                {
                    return 36283;
                    //gl.COMPRESSED_RED_RGTC1;
                }
                else if (p == 36285)
                {
                    return 36285;
                    //gl.COMPRESSED_RED_GREEN_RGTC2;
                }
                else if (p == 36286)
                {
                    return 36286;
                    //gl.COMPRESSED_SIGNED_RED_GREEN_RGTC2;
                }
            }

            // Also needs isWebGL2; without it the value falls through to 0.
            if (p == 1020 && isWebGL2)
            {
                return 34042;
            }


            // Reached for every unmatched constant and for the WebGL2-only cases when isWebGL2 is
            // false, so callers see 0 instead of an exception.
            return 0;
        }
    }
}
