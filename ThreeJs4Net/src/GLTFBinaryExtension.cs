/*
 * Parses a glTF-Binary byte array in its constructor. It checks the 12-byte header, then walks the
 * chunks that follow, keeping the decoded JSON text in content and the binary chunk bytes in body.
 * It throws if the header or a chunk length is invalid, or if no JSON chunk is present. getBuffer
 * later slices ranges out of the same data array and caches them by index in buffers.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    // Binary format spec:
    // https://github.com/KhronosGroup/glTF/tree/main/specification/2.0#glb-file-format-specification
    public class GLTFBinaryExtension
    {
        public string name { get ; set ; }
        public string content;
        public byte[] body;
        public GltfHeader header;
        public JsArr<byte[]> buffers;
        public byte[] data;
        public GLTFBinaryExtension(byte[] data)
        {
            this.data = data;
            this.name = GLTF_EXTENSIONS.KHR_BINARY_GLTF;
            this.content = null;
            this.body = null;
            this.buffers = new JsArr<byte[]>();
            // Version and length are read as little-endian unsigned 32-bit values from offsets 4
            // and 8.
            var headerView = new DataView(data, 0, GLTF.BINARY_EXTENSION_HEADER_LENGTH, true);
            byte[] magicSlice = new byte[4];
            Array.Copy(data, 0, magicSlice, 0, 4);
            this.header = new ThreeJs4Net.GltfHeader
            {
                magic = LoaderUtils.decodeText(magicSlice),
                version = headerView.getUint32(4, true),
                length = headerView.getUint32(8, true)
            };
            if (this.header.magic != GLTF.BINARY_EXTENSION_HEADER_MAGIC)
            {
                throw new Error("GLTFLoader: Unsupported glTF-Binary header.");
            }
            else if (this.header.version < 2.0)
            {
                throw new Error("GLTFLoader: Legacy binary file detected.");
            }
            if (this.header.length > data.Length)
            {
                throw new Error("GLTFLoader: Invalid glTF-Binary length.");
            }
            // chunkIndex counts bytes from the end of the header, so the loop stops at the
            // declared length minus 12; a declared length of 100 lets chunks occupy indexes 0
            // through 87, and bytes of data beyond the declared length are never visited.
            long chunkContentsLength = this.header.length - GLTF.BINARY_EXTENSION_HEADER_LENGTH;
            var chunkView = new DataView(data, GLTF.BINARY_EXTENSION_HEADER_LENGTH);
            int chunkIndex = 0;
            while (chunkIndex < chunkContentsLength)
            {

                uint chunkLength = chunkView.getUint32(chunkIndex, true);
                chunkIndex += 4;
                uint chunkType = chunkView.getUint32(chunkIndex, true);
                chunkIndex += 4;
                // Bytes left in data after this chunk's 8-byte prefix; with 100 bytes of data and
                // the first chunk, 100 - 12 - 8 = 80, so a chunk length above 80 is rejected.
                long availableLength = (long)data.Length - GLTF.BINARY_EXTENSION_HEADER_LENGTH - chunkIndex;
                if (chunkLength > availableLength)
                {
                    throw new Error("GLTFLoader: Invalid glTF-Binary chunk length.");
                }
                // Chunks of any other type are skipped, and if several JSON or BIN chunks appear,
                // the last one overwrites content or body.
                if (chunkType == GLTF.BINARY_EXTENSION_CHUNK_TYPES["JSON"])
                {
                    byte[] contentArray = new byte[chunkLength];
            Array.Copy(data, GLTF.BINARY_EXTENSION_HEADER_LENGTH + chunkIndex, contentArray, 0, (int)chunkLength);
                    this.content = LoaderUtils.decodeText(contentArray);
                }
                else if (chunkType == GLTF.BINARY_EXTENSION_CHUNK_TYPES["BIN"])
                {
                    long byteOffset = GLTF.BINARY_EXTENSION_HEADER_LENGTH + chunkIndex;
            var byteOffset32 = (int)byteOffset;
            this.body = ArrayExt.slice(data, byteOffset32, byteOffset32 + (int)chunkLength);
                }
                chunkIndex = chunkIndex + (int)chunkLength;
            }
            if (this.content == null)
            {
                throw new Error("GLTFLoader: JSON content not found.");
            }
        }

        /// <summary>
        /// Slices from the whole data array, so byteOffset counts from the start of the file, not
        /// from body; the first slice stored for an index is returned on later calls, whatever
        /// offset and length are passed.
        /// </summary>
        public byte[] getBuffer(int index, int byteOffset, int chunkLength)
        {
            if (this.buffers[index] != null)
            {
                return this.buffers[index];
            }

            byte[] buffer = ArrayExt.slice(data, byteOffset, byteOffset + chunkLength);
            this.buffers[index] = buffer;
            return buffer;
        }
    }
}
