/*
 * Reads JSON files into data-contract objects, with a size cap and an optional SHA-256 check.
 * Writes them by staging to a temporary file, then swapping that file into place. ReadVerified
 * hashes exactly the bytes it then deserializes, so the checked content and the parsed content
 * come from a single read. WriteAtomic creates the parent directory if needed. It tries to remove
 * its temporary file whether or not the swap succeeded.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace SoldaTor.UpdateHost.Infrastructure
{
    internal static class JsonFile
    {
        public static T Read<T>(string path, long maximumBytes = 16 * 1024 * 1024)
        {
            return Deserialize<T>(ReadAllBytes(path, maximumBytes));
        }

        public static T ReadVerified<T>(
            string path, string expectedSha256, long maximumBytes = 16 * 1024 * 1024)
        {
            // Hashing the in-memory buffer rather than reopening the path means the file cannot
            // change between verification and parsing.
            byte[] bytes = ReadAllBytes(path, maximumBytes);
            string actual = HashUtility.ComputeSha256(bytes);
            if (!HashUtility.EqualsSha256(expectedSha256, actual))
                throw new UpdateValidationException("JSON SHA-256 mismatch. Expected " +
                    expectedSha256 + ", received " + actual + ".");
            return Deserialize<T>(bytes);
        }

        private static T Deserialize<T>(byte[] bytes)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(bytes, false))
            {
                object value = serializer.ReadObject(stream);
                // A null result, or a value of another type, is rejected here rather than handed
                // back to the caller.
                if (!(value is T typed)) throw new InvalidDataException("JSON file does not contain a " + typeof(T).Name + " value.");
                return typed;
            }
        }

        private static byte[] ReadAllBytes(string path, long maximumBytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Rejects empty files and files over the cap (16 MiB by default). Also rejects
                // anything over int.MaxValue, because the buffer is one byte array indexed by int.
                if (stream.Length <= 0 || stream.Length > maximumBytes || stream.Length > int.MaxValue)
                    throw new InvalidDataException("JSON file size is invalid: " + stream.Length + " bytes.");
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than requested, so this loops until the
                // buffer is full. A zero read means the file ended before the length taken above.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new EndOfStreamException("JSON file ended before its declared length was read.");
                    offset += read;
                }
                return bytes;
            }
        }

        public static void WriteAtomic<T>(string path, T value)
        {
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("A JSON output path must have a parent directory.", "path");
            }
            Directory.CreateDirectory(directory);
            // The GUID suffix in N format (32 hex digits) keeps concurrent writers apart.
            // CreateNew fails rather than overwrite an existing file.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (FileStream stream = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    serializer.WriteObject(stream, value);
                    // Flush(true) pushes the data to disk before the rename, so the destination
                    // does not end up pointing at unflushed content.
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination and File.Move fails if one exists,
                // hence the branch. After a successful swap the temporary path is gone, so the
                // delete in finally finds nothing.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                TryDelete(temporaryPath);
            }
        }

        /// <summary>
        /// Every error is swallowed so that cleanup never replaces the exception, or the result, of
        /// the write.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
