using System;

namespace FeishuDocViewer
{
    internal static class ViewerCommandLineParser
    {
        public const string Usage =
            "用法: FeishuDocViewer.exe [文档URL] [--section <章节标题>]\n" +
            "  文档URL    要打开的飞书 Wiki 页面（https），省略时打开配置的默认文档。\n" +
            "  --section  打开后跳到标题与之一致的章节。";

        /// <summary>
        /// At most one document URL (a bare argument) and one --section; without a URL the
        /// profile's default document is opened. Anything else raises ViewerCommandLineException.
        /// </summary>
        public static ViewerNavigationRequest Parse(string[] args, string defaultUrl)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            string url = null;
            string section = null;
            for (int index = 0; index < args.Length; index++)
            {
                string argument = args[index] ?? string.Empty;
                if (string.Equals(argument, "--section", StringComparison.OrdinalIgnoreCase))
                {
                    if (section != null)
                    {
                        throw new ViewerCommandLineException("参数 --section 重复。");
                    }
                    if (index + 1 >= args.Length)
                    {
                        throw new ViewerCommandLineException("参数 --section 缺少章节标题。");
                    }
                    index++;
                    section = ViewerText.NormalizeSection(args[index]);
                }
                else if (argument.StartsWith("-", StringComparison.Ordinal))
                {
                    throw new ViewerCommandLineException("未知参数: " + argument);
                }
                else
                {
                    if (url != null)
                    {
                        throw new ViewerCommandLineException("只能指定一个文档 URL。");
                    }
                    url = ViewerUrl.Normalize(argument);
                }
            }

            return new ViewerNavigationRequest(url ?? ViewerUrl.Normalize(defaultUrl ?? string.Empty), section);
        }
    }
}
