using System;

namespace FeishuDocViewer
{
    /// <summary>
    /// The page widths the viewer can set on a document; in the profile they are written as
    /// "default", "wide" and "full".
    /// </summary>
    internal enum ViewerPageWidthMode
    {
        Default,
        Wide,
        Full
    }

    internal static class ViewerPageWidthModes
    {
        public static string ToConfigValue(ViewerPageWidthMode mode)
        {
            switch (mode)
            {
                case ViewerPageWidthMode.Default:
                    return "default";
                case ViewerPageWidthMode.Wide:
                    return "wide";
                case ViewerPageWidthMode.Full:
                    return "full";
                default:
                    throw new ArgumentOutOfRangeException("mode", mode, "未知的页宽模式。");
            }
        }

        public static bool TryParse(string value, out ViewerPageWidthMode mode)
        {
            foreach (ViewerPageWidthMode candidate in new[] { ViewerPageWidthMode.Default, ViewerPageWidthMode.Wide, ViewerPageWidthMode.Full })
            {
                if (string.Equals(ToConfigValue(candidate), value?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    mode = candidate;
                    return true;
                }
            }
            mode = ViewerPageWidthMode.Full;
            return false;
        }
    }
}
