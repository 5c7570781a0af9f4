/*
 * Reports whether a readable stream begins with the two-byte GZip signature without consuming it.
 * The stream's position is restored afterward, so the stream must support seeking.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace AlbeDor.Core
{
    class JsonCompressUtil
    {
        public static bool IsGZipCompressed(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            // An unreadable stream returns false instead of throwing.
            if (!stream.CanRead)
                return false;

            // 保存流的原始位置
            long originalPosition = stream.Position;
            try
            {
                // 读取前两个字节判断 GZip 标识
                int byte1 = stream.ReadByte();
                int byte2 = stream.ReadByte();

                // A stream shorter than two bytes makes ReadByte return -1, which yields false.
                return byte1 == 0x1F && byte2 == 0x8B;
            }
            finally
            {
                // 恢复流的原始位置
                stream.Position = originalPosition;
            }
        }
    }
}
