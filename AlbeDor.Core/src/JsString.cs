using System;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// JavaScript-style string helpers (split, replace of the first match, indexOf, slice,
    /// toLowerCase), callable as extensions or statically.
    /// </summary>
    public static class JsString
    {
        /// <summary>All parts between separators, empty parts kept (JS String.split).</summary>
        public static ListEx<string> split(this string str, string separator)
        {
            var result = new ListEx<string>();
            if (str == null)
                return result;
            if (string.IsNullOrEmpty(separator))
            {
                result.AddRange(str.Select(c => c.ToString()));
                return result;
            }
            result.AddRange(str.Split(new[] { separator }, StringSplitOptions.None));
            return result;
        }

        /// <summary>Replaces the first occurrence only (JS String.replace with a string pattern).</summary>
        public static string replace(this string str, string pattern, string replacement)
        {
            if (str == null || string.IsNullOrEmpty(pattern))
                return str;
            int index = str.IndexOf(pattern, StringComparison.Ordinal);
            return index < 0 ? str : str.Substring(0, index) + replacement + str.Substring(index + pattern.Length);
        }

        /// <summary>Position of value at or after fromIndex, or -1.</summary>
        public static int indexOf(this string str, string value, int fromIndex = 0)
        {
            if (str == null || value == null)
                return -1;
            if (fromIndex < 0)
                fromIndex = 0;
            if (fromIndex > str.Length)
                return value.Length == 0 ? str.Length : -1;
            return str.IndexOf(value, fromIndex, StringComparison.Ordinal);
        }

        /// <summary>The rest of the string from start; a negative start counts from the end.</summary>
        public static string slice(this string str, int start)
        {
            if (str == null)
                return null;
            if (start < 0)
                start = Math.Max(str.Length + start, 0);
            return start >= str.Length ? string.Empty : str.Substring(start);
        }

        public static string toLowerCase(this string str)
        {
            return str?.ToLowerInvariant();
        }
    }
}
