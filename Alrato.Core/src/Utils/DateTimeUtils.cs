/*
 * Turns a Unix timestamp in milliseconds into a DateTime in the machine's local time.
 */
namespace Alrato.Core.Utils
{
    public static class DateTimeUtils
    {
        /// <summary>
        ///  时间戳转时间
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(ulong timestamp)
        {
            // The ulong-to-long cast is unchecked, so values above long.MaxValue become negative;
            // out-of-range values throw ArgumentOutOfRangeException.
            var dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp);
            // .DateTime drops the offset, leaving local clock time with Kind Unspecified.
            return dateTimeOffset.ToLocalTime().DateTime;
        }

    }
}
