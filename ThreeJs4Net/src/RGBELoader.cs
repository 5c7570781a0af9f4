/*
 * Decodes RGBE high-dynamic-range image bytes into a float or half-float texture payload. parse
 * wraps a copy of the input in an ArrayBufferExt, whose pos cursor is shared with fgets and
 * RGBE_ReadHeader: the header reader consumes text lines until it has seen both a format line and
 * a dimensions line. The bytes from that cursor onward go to RGBE_ReadPixels_RLE, which expands
 * run-length encoded scanlines into interleaved RGBE bytes. Each 4-byte pixel is then scaled by
 * its shared exponent into float or half values, chosen by `type`, so setDataType has to be called
 * before parse. load wraps the caller's callback so float and half-float textures get their
 * sampling settings before the callback runs.
 */
using AlbeDor.MathLib;
using System;
using System.Text;

namespace ThreeJs4Net
{
    public class RGBELoader : DataTextureLoader
    {
        /// <summary>
        /// Output data type code read by parse: 1015 gives a float array, 1016 (the constructor
        /// default) gives a half-float ushort array, and any other value gives a payload with null
        /// data and an error log.
        /// </summary>
        public int type;
		private const int RGBE_RETURN_FAILURE = -1;
		/// <summary>
		/// Error codes passed to rgbe_error, where they only select the message prefix.
		/// </summary>
		private const int rgbe_read_error = 1;
		private const int rgbe_write_error = 2;
		private const int rgbe_format_error = 3;
		private const int rgbe_memory_error = 4;
		/// <summary>
		/// Bit flags OR-ed into FormatHeader.valid as header lines are recognised; once both the
		/// format bit and the dimensions bit are set, the header scan stops.
		/// </summary>
		private const int RGBE_VALID_PROGRAMTYPE = 1;
		private const int RGBE_VALID_FORMAT = 2;
		private const int RGBE_VALID_DIMENSIONS = 4;
		private const string NEWLINE = "\n";
		
        public RGBELoader(LoadingManager manager = null) : base(manager)
        {
            type = 1016;// HalfFloatType;
        }

        public override object parse(object bufferData)
        {
            byte[] buffer = bufferData as byte[];
            ArrayBufferExt byteArray = new ArrayBufferExt();
            // The reader works on a copy. If the argument is not a byte array, buffer is null here
            // and Clone throws.
            byteArray.data = (byte[])buffer.Clone();
            byteArray.pos = 0;
            /* read header information */
            var rgbe_header_info = RGBE_ReadHeader(byteArray);
            if (rgbe_header_info != null)
            {
                int w = rgbe_header_info.width, h = rgbe_header_info.height;
                // Pixel data starts where RGBE_ReadHeader left the cursor, which is just past the
                // dimensions line.
                byte[] image_rgba_data = RGBE_ReadPixels_RLE((byte[])byteArray.data.subarray(byteArray.pos, -1), w, h);
                if (image_rgba_data != null)
                {
                    Array data = null;
                    Nullable<int> tp = null;
                    switch (type)
                    {
                        case 1015:// FloatType
                            // One pixel is four bytes, so a 2x2 image gives 16 bytes, 4 pixels and
                            // a 16-element output array, each pixel with alpha 1.
                            var numElements = image_rgba_data.Length / 4;
                            var floatArray = new float[numElements * 4];
                            for (var j = 0; j < numElements; j++)
                            {
                                RGBEByteToRGBFloat(image_rgba_data, j * 4, floatArray, j * 4);
                            }
                            data = floatArray;
                            tp = 1015;
                            break;
                        case 1016:// HalfFloatType
                            var numElements2 = image_rgba_data.Length / 4;
                            var halfArray = new ushort[numElements2 * 4];
                            for (var j = 0; j < numElements2; j++)
                            {
                                RGBEByteToRGBHalf(image_rgba_data, j * 4, halfArray, j * 4);
                            }
                            data = halfArray;
                            tp = 1016;
                            break;
                        // For an unsupported type, data and tp stay null, but a TextureData with
                        // the width, height and header is still returned.
                        default:
                            console.error("THREE.RGBELoader: unsupported type: ", type);
                            break;
                    }
                    // The header text is kept verbatim. Gamma and exposure stay at 1.0 unless
                    // header lines set them.
                    return new TextureData
                    {
                        width = w,
                        height = h,
                        data = data,
                        header = rgbe_header_info.str,
                        gamma = rgbe_header_info.gamma,
                        exposure = rgbe_header_info.exposure,
                        type = tp
                    };
                }
            }
            // Null is returned when the header or the pixel decoding fails; the reason has already
            // been logged by rgbe_error.
            return null;
        }

        /// <summary>
        /// Fluent setter. It only affects parse calls made after it.
        /// </summary>
        public RGBELoader setDataType(int value)
        {
            type = value;
            return this;
        }

        public override DataTexture load<RGBELoader>(string url, Action<DataTexture, object> onLoad, onProcessDelegate onProgress = null, onErrorDelegate onError = null)
        {
            Action<DataTexture, object> onLoadCallback = (texture, texData) =>
            {
                // Only half-float and float textures are adjusted; textures of any other type
                // reach onLoad unchanged.
                switch (texture.type)
                {
                    case 1016:// HalfFloatType
                    case 1015:// FloatType
                        // The encoding and filter codes are set, mipmap generation is turned off
                        // and the image is flipped vertically.
                        texture.encoding = 3000;
                        texture.minFilter = 1006;
                        texture.magFilter = 1006;
                        texture.generateMipmaps = false;
                        texture.flipY = true;
                        break;
                }
                // The caller's callback runs after the adjustments and receives the same texData.
                if (onLoad != null)
                    onLoad(texture, texData);
            };

            return base.load<RGBELoader>(url, onLoadCallback, onProgress, onError);
        }

        /// <summary>
        /// A byte array plus a read cursor. fgets advances pos past each line it consumes, so the
        /// header reader and parse share one position.
        /// </summary>
        public class ArrayBufferExt
        {
            public byte[] data;
            public int pos;
        }

        /// <summary>
        /// Parsed header. valid is a bitmask of the RGBE_VALID_* flags, and str accumulates every
        /// header line read, each followed by a newline.
        /// </summary>
        public class FormatHeader
        {
            public int valid;
            public string str;
            public string comments;
            public string programtype;
            public string format;
            public double gamma;
            public double exposure;
            public int width;
            public int height;
        }

        /* minimal header reading.  modify if you want to parse more information */
        private void rgbe_error(int rgbe_error_code, string msg = "")
        {
            // Maps an error code to a log prefix. The default label shares the memory-error
            // section, so unknown codes log the generic prefix.
            switch (rgbe_error_code)
            {
                case rgbe_read_error:
                    console.error("THREE.RGBELoader Read Error: " + msg);
                    break;
                case rgbe_write_error:
                    console.error("THREE.RGBELoader Write Error: " + msg);
                    break;
                case rgbe_format_error:
                    console.error("THREE.RGBELoader Bad File Format: " + msg);
                    break;
                default:
                case rgbe_memory_error:
                    console.error("THREE.RGBELoader: Error: " + msg);
                    break;
            }
        }

        //read a line from buffer, return "False" if the line is longer than lineLimit provided
        // default lineLimit = 1024;
        private string fgets(ArrayBufferExt buffer, Nullable<int> lineLimit = null, Nullable<bool> consume = null)
        {
            // A null limit means 1024 characters.
            lineLimit ??= 1024;

            var p = buffer.pos;
            int eo = -1;
            int i = 0;
            var row = "";
            // Data is decoded in 128-byte chunks, and chunks are appended until one contains a
            // newline, the limit is reached or the data runs out. For a 200-byte ASCII line, the
            // first chunk has no newline (i=128); the second has it at eo=72, so pos advances
            // 128+72+1=201.
            var a1 = System.Text.Encoding.UTF8.GetString(buffer.data.subarray(p, p + 128) as byte[]);
            while (
                    0 > (eo = a1.IndexOf(NEWLINE)) &&
                    i < lineLimit &&
                    p < buffer.data.byteSize()
                  )
            {
                row += a1;
                i += a1.Length;
                p += 128;
                a1 = System.Text.Encoding.UTF8.GetString(buffer.data.subarray(p, p + 128) as byte[]);
            }

            // Without a newline, the literal string "False" is returned instead of a line, and the
            // header loop compares against that string.
            if (-1 < eo)
            {
                // A null or true consume advances the cursor; false only peeks.
                if (consume != false)
                {
                    buffer.pos += i + eo + 1;
                }
                // The newline itself is excluded from the returned line.
                return row + a1.slice(0, eo);
            }
            return "False";
        }

        /// <summary>
        /// Requires a first line starting with the magic token, then reads lines until both the
        /// format and the dimensions are known or fgets returns "False".
        /// </summary>
        private FormatHeader RGBE_ReadHeader(ArrayBufferExt buffer)
        {
            System.Text.RegularExpressions.Regex magic_token_re = new System.Text.RegularExpressions.Regex(@"^#\?(\S+)");
            System.Text.RegularExpressions.Regex gamma_re = new System.Text.RegularExpressions.Regex(@"^\s*GAMMA\s*=\s*(\d+(\.\d+)?)\s*$");
            System.Text.RegularExpressions.Regex exposure_re = new System.Text.RegularExpressions.Regex(@"\s*EXPOSURE\s*=\s*(\d+(\.\d+)?)\s*$");
            System.Text.RegularExpressions.Regex format_re = new System.Text.RegularExpressions.Regex(@"^\s*FORMAT=(\S+)\s*$");
            // Only the "-Y height +X width" orientation is recognised; a header written any other
            // way fails with "missing image size specifier".
            System.Text.RegularExpressions.Regex dimensions_re = new System.Text.RegularExpressions.Regex(@"^\s*\-Y\s+(\d+)\s+\+X\s+(\d+)\s*$");

            var rgbe_header_info = new FormatHeader
            {
                valid = 0,
                str = "",
                comments = "",
                programtype = "RGBE",
                format = "",
                gamma = 1.0,
                exposure = 1.0,
                width = 0,
                height = 0
            };

            string line;
            if (!(buffer.pos < buffer.data.byteSize()) || (line = this.fgets(buffer)) == null)
            {
                this.rgbe_error(rgbe_read_error, "no header found");
                return null;
            }

            System.Text.RegularExpressions.Match match;
            // A first line such as "#?RADIANCE" sets programtype to "RADIANCE"; any first line
            // without "#?" followed by non-space text is rejected.
            if (!(match = magic_token_re.Match(line)).Success)
            {
                this.rgbe_error(rgbe_format_error, "bad initial token");
                return null;
            }

            rgbe_header_info.valid |= RGBE_VALID_PROGRAMTYPE;
            rgbe_header_info.programtype = match.Groups[1].Value;
            rgbe_header_info.str += line + NEWLINE;

            while (
                "False" != (line = this.fgets(buffer))
            )
            {
                rgbe_header_info.str += line + NEWLINE;

                // Lines starting with '#' are kept as comments and skip all keyword matching.
                // Empty lines match no pattern.
                if (line.Length > 0 && '#' == line[0])
                {
                    rgbe_header_info.comments += line + NEWLINE;
                    continue;
                }

                if ((match = gamma_re.Match(line)).Success)
                {
                    rgbe_header_info.gamma = TypeUtils.parseFloat(match.Groups[1].Value);
                }

                if ((match = exposure_re.Match(line)).Success)
                {
                    rgbe_header_info.exposure = TypeUtils.parseFloat(match.Groups[1].Value);
                }

                if ((match = format_re.Match(line)).Success)
                {
                    rgbe_header_info.valid |= RGBE_VALID_FORMAT;
                    rgbe_header_info.format = match.Groups[1].Value;//'RGBE'
                }

                if ((match = dimensions_re.Match(line)).Success)
                {
                    rgbe_header_info.valid |= RGBE_VALID_DIMENSIONS;
                    // The first number is the height: "-Y 512 +X 1024" gives height 512 and width
                    // 1024.
                    rgbe_header_info.height = int.Parse(match.Groups[1].Value);
                    rgbe_header_info.width = int.Parse(match.Groups[2].Value);
                }

                // Stopping right after both flags are set leaves buffer.pos at the first pixel
                // byte.
                if ((rgbe_header_info.valid & RGBE_VALID_FORMAT) > 0 &&
                    (rgbe_header_info.valid & RGBE_VALID_DIMENSIONS) > 0)
                {
                    break;
                }
            }

            if ((rgbe_header_info.valid & RGBE_VALID_FORMAT) == 0)
            {
                this.rgbe_error(rgbe_format_error, "missing format specifier");
                return null;
            }

            if ((rgbe_header_info.valid & RGBE_VALID_DIMENSIONS) == 0)
            {
                this.rgbe_error(rgbe_format_error, "missing image size specifier");
                return null;
            }

            return rgbe_header_info;
        }

        /* The code below is only needed for the run-length encoded files. */
        /* Run length encoding adds considerable complexity but does */
        /* save some space.  For each scanline, each channel (r,g,b,e) is */
        /* encoded separately for better compression. */
        private byte[] RGBE_ReadPixels_RLE(byte[] buffer, int w, int h)
        {
            // Widths outside 8..32767, or data that does not start with 2,2 followed by a byte
            // with bit 7 clear, are treated as flat uncompressed RGBE and returned as a copy. For
            // example, bytes 2,2,0x04,0x00 with w=1024 go on to RLE decoding.
            if (w < 8 || w > 0x7fff || 2 != buffer[0] || 2 != buffer[1] || (buffer[2] & 0x80) != 0)
            {
                return (byte[])buffer.Clone();
            }

            // Bytes 2 and 3 hold the width big-endian: 0x04,0x00 gives 1024.
            if (w != ((buffer[2] << 8) | buffer[3]))
            {
                this.rgbe_error(rgbe_format_error, "wrong scanline width");
                return null;
            }

            // every scanline needs its 4-byte header plus at least one 2-byte run per 127 bytes of channel data
            long minScanlineBytes = 4 + 2L * ((4L * w + 126) / 127);
            // For w=1024: 4 + 2*((4096+126)/127) = 4 + 2*33 = 70 bytes per row, so h=512 needs at
            // least 35840 bytes. The product is computed in long so large sizes cannot wrap, and a
            // negative h is rejected.
            if (h < 0 || (long)h * minScanlineBytes > buffer.Length)
            {
                this.rgbe_error(rgbe_format_error, "image size exceeds pixel data");
                return null;
            }

            // Four output bytes per pixel. The size is computed in long so it can be checked
            // against the maximum array length before allocating.
            long rgbaSize = 4L * w * h;
            if (rgbaSize > int.MaxValue)
            {
                rgbe_error(rgbe_memory_error, "unable to allocate buffer space");
                return null;
            }

            byte[] rgba = new byte[(int)rgbaSize];
            // A zero height yields an empty array, which is reported as a failure.
            if (rgba.Length == 0)
            {
                rgbe_error(rgbe_memory_error, "unable to allocate buffer space");
                return null;
            }

            int offset = 0, pos = 0;
            byte[] scanline_buffer = new byte[4];
            // Holds one decoded scanline in planar order: w red bytes, then w green, w blue and w
            // exponent bytes.
            byte[] buf = new byte[4 * w];
            var num_scanlines = h;

            // Ends when every row is decoded or the input is exhausted; rows that were never
            // reached stay zero in rgba.
            while (num_scanlines > 0 && pos < buffer.byteSize())
            {
                if (pos + 4 > buffer.byteSize())
                {
                    this.rgbe_error(rgbe_read_error);
                    return null;
                }

                scanline_buffer[0] = buffer[pos++];
                scanline_buffer[1] = buffer[pos++];
                scanline_buffer[2] = buffer[pos++];
                scanline_buffer[3] = buffer[pos++];

                // Every scanline repeats the 2,2,width header; a mismatch on any row aborts the
                // whole decode.
                if (2 != scanline_buffer[0] || 2 != scanline_buffer[1] || (scanline_buffer[2] << 8 | scanline_buffer[3]) != w)
                {
                    this.rgbe_error(rgbe_format_error, "bad rgbe scanline format");
                    return null;
                }

                int ptr = 0;
                while (ptr < (4 * w) && pos < buffer.byteSize())
                {
                    // A count above 128 marks a run: the next byte is repeated count-128 times.
                    // Otherwise count literal bytes follow. For example, 0x83,0x7F writes 0x7F
                    // three times, and 0x02,a,b copies a and b.
                    int count = buffer[pos++];
                    bool isEncodedRun = count > 128;
                    if (isEncodedRun) count -= 128;

                    // A zero count, or a count that would write past the 4*w scanline, is
                    // rejected.
                    if (count == 0 || ptr + count > 4 * w)
                    {
                        this.rgbe_error(rgbe_format_error, "bad scanline data");
                        return null;
                    }

                    if (isEncodedRun)
                    {
                        byte byteValue = buffer[pos++];
                        for (int i = 0; i < count; i++)
                        {
                            buf[ptr++] = byteValue;
                        }
                    }
                    else
                    {
                        buf.set(buffer.subarray(pos, pos + count), ptr);
                        ptr += count;
                        pos += count;
                    }
                }

                // Interleaves the planes so that pixel i becomes buf[i], buf[i+w], buf[i+2w],
                // buf[i+3w].
                int l = w;//end of r channel
                for (int i = 0; i < l; i++)
                {
                    int off = 0;
                    rgba[offset] = buf[i + off];
                    off += w; //start of g channel
                    rgba[offset + 1] = buf[i + off];
                    off += w; //start of b channel
                    rgba[offset + 2] = buf[i + off];
                    off += w; //start of e channel
                    rgba[offset + 3] = buf[i + off];
                    offset += 4;
                }

                num_scanlines--;
            }

            return rgba;
        }

        /// <summary>
        /// Each channel is multiplied by 2^(e-128)/255. For bytes 128,64,0,129 the scale is 2/255,
        /// giving r≈1.004, g≈0.502, b=0 and alpha 1.
        /// </summary>
        private void RGBEByteToRGBFloat(byte[] sourceArray, int sourceOffset, float[] destArray, int destOffset)
        {
            byte e = sourceArray[sourceOffset + 3];
            float scale = (float)(System.Math.Pow(2.0, e - 128.0) / 255.0);

            destArray[destOffset] = sourceArray[sourceOffset + 0] * scale;
            destArray[destOffset + 1] = sourceArray[sourceOffset + 1] * scale;
            destArray[destOffset + 2] = sourceArray[sourceOffset + 2] * scale;
            destArray[destOffset + 3] = 1;
        }

        /// <summary>
        /// Uses the same scale as the float path, computed in double before conversion. With e=160
        /// the scale is about 1.68e7, so any nonzero mantissa clamps to 65504.
        /// </summary>
        private void RGBEByteToRGBHalf(byte[] sourceArray, int sourceOffset, ushort[] destArray, int destOffset)
        {
            byte e = sourceArray[sourceOffset + 3];
            double scale = System.Math.Pow(2.0, e - 128.0) / 255.0;

            // clamping to 65504, the maximum representable value in float16
            destArray[destOffset + 0] = HalfUtils.toHalfFloat(System.Math.Min(sourceArray[sourceOffset + 0] * scale, 65504));
            destArray[destOffset + 1] = HalfUtils.toHalfFloat(System.Math.Min(sourceArray[sourceOffset + 1] * scale, 65504));
            destArray[destOffset + 2] = HalfUtils.toHalfFloat(System.Math.Min(sourceArray[sourceOffset + 2] * scale, 65504));
            destArray[destOffset + 3] = HalfUtils.toHalfFloat(1);
        }
    }
}
