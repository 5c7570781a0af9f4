using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Escaping for name=value strings, so a name or value may hold the separator characters.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// Percent-encodes every character outside the unreserved URI set.
        /// </summary>
        public static string Escape(string value)
        {
            return value == null ? null : Uri.EscapeDataString(value);
        }

        public static string Unescape(string value)
        {
            return value == null ? null : Uri.UnescapeDataString(value);
        }
    }
}
