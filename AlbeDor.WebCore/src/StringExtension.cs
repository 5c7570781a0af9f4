/*
 * String extension helpers for null-tolerant formatting, boolean text checks, parsing to numbers
 * and dates, and substituting a default for empty text.
 */
using System;

namespace AlbeDor.WebCore
{
    public static class StringExtension
    {
        /// <summary>
        /// 格式化自身
        /// </summary>
        /// <param name="str"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string Format(this string str, params object[] args)
        {
            if (str == null) return null;
            return String.Format(str, args);
        }

        public static bool IsTrue(this string str)
        {
            if (str == null) return false;
            // The check ignores case: "t", "True" and "TRUE" give true, while "1", "yes" and null
            // give false.
            if (str.ToUpper() == "T" || str.ToUpper() == "TRUE") return true;
            return false;
        }

        public static bool IsEmpty(this string str)
        {
            return String.IsNullOrEmpty(str);
        }

        public static int ToInt(this string str)
        {
            // Parse throws on null or on text that is not a number, and these helpers do not fall
            // back to a default.
            return int.Parse(str);
        }

        public static double ToDouble(this string str)
        {
            return double.Parse(str);
        }

        public static DateTime ToDateTime(this string str)
        {
            return DateTime.Parse(str);
        }

        public static string Check(this String str, String defaultStr = null)
        {
            // Null or empty str returns defaultStr, or "" when none is given; "abc".Check("x")
            // gives "abc".
            defaultStr = defaultStr ?? String.Empty;
            if (!str.IsEmpty()) { return str; }
            return defaultStr;
        }

    }
}
