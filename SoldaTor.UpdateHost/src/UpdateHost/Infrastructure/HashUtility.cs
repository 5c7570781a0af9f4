/*
 * Computes lowercase hexadecimal SHA-256 digests of files, streams and byte arrays, and checks and
 * compares digest strings. All three hashing overloads end in ToHex, so each digest they return is
 * 64 lowercase characters. EqualsSha256 ignores case, so an uppercase expected value still
 * matches.
 */
using System.IO;
using System.Security.Cryptography;

namespace SoldaTor.UpdateHost.Infrastructure
{
    internal static class HashUtility
    {
        public static string ComputeSha256(string path)
        {
            // FileShare.Read lets other readers continue but blocks writers while hashing. The 1
            // MiB buffer and the sequential-scan hint suit a single pass over a large file.
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                return ComputeSha256(stream);
            }
        }

        public static string ComputeSha256(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string ComputeSha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        public static bool IsSha256(string value)
        {
            // A SHA-256 digest is 32 bytes, so its hex form is exactly 64 characters. Either
            // letter case is accepted.
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
            {
                bool valid = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!valid) return false;
            }
            return true;
        }

        public static bool EqualsSha256(string expected, string actual)
        {
            return string.Equals(expected, actual, System.StringComparison.OrdinalIgnoreCase);
        }

        private static string ToHex(byte[] bytes)
        {
            const string alphabet = "0123456789abcdef";
            char[] chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // The high nibble comes first, so byte 0xA7 becomes 'a' then '7'.
                chars[i * 2] = alphabet[bytes[i] >> 4];
                chars[i * 2 + 1] = alphabet[bytes[i] & 0x0F];
            }
            return new string(chars);
        }
    }
}
