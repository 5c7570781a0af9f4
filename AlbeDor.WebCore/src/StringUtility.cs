using System;
using System.Security.Cryptography;
using System.Text;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// Escaping of values in query strings and NameValueString text, and a stable text hash.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// Percent-encodes the value so that separators such as '&amp;' and '=' stay inside it; null
        /// gives an empty string.
        /// </summary>
        public static string Escape(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
        }

        public static string Unescape(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Uri.UnescapeDataString(value);
        }

        /// <summary>
        /// MD5 of the UTF-8 text as 32 hex digits: the same text gives the same code in every run,
        /// so it can name files that a later run looks for.
        /// </summary>
        public static string GetHashCode(string value)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
