using System;

namespace FeishuDocViewer
{
    internal static class ViewerUrl
    {
        private const string WikiPathPrefix = "/wiki/";

        /// <summary>
        /// Accepts an absolute https URL of one wiki page (/wiki/&lt;token&gt;) on the default port
        /// and returns it with a lower-case host, no port, no trailing slash and its query and
        /// fragment kept. Anything else raises ViewerCommandLineException.
        /// </summary>
        public static string Normalize(string url)
        {
            string trimmed = url?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                throw new ViewerCommandLineException("文档 URL 不能为空。");
            }

            Uri uri;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri))
            {
                throw new ViewerCommandLineException("文档 URL 不是有效的绝对地址: " + trimmed);
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new ViewerCommandLineException("文档 URL 必须使用 https: " + trimmed);
            }
            if (!uri.IsDefaultPort)
            {
                throw new ViewerCommandLineException("文档 URL 不能指定端口: " + trimmed);
            }

            // "/wiki/<token>" with a non-empty token and no further segment; trailing slashes are
            // dropped, as the page scripts do when they build the key.
            string path = uri.AbsolutePath.TrimEnd('/');
            if (!path.StartsWith(WikiPathPrefix, StringComparison.Ordinal) ||
                path.Length == WikiPathPrefix.Length ||
                path.IndexOf('/', WikiPathPrefix.Length) >= 0)
            {
                throw new ViewerCommandLineException("文档 URL 不是飞书 Wiki 页面地址: " + trimmed);
            }

            return Uri.UriSchemeHttps + "://" + uri.Host.ToLowerInvariant() + path + uri.Query + uri.Fragment;
        }

        /// <summary>
        /// The page's identity without query or fragment: https://&lt;host&gt;/wiki/&lt;token&gt;,
        /// the same key the page scripts compute from window.location.
        /// </summary>
        public static string GetDocumentKey(string url)
        {
            Uri uri = new Uri(Normalize(url), UriKind.Absolute);
            return Uri.UriSchemeHttps + "://" + uri.Host + uri.AbsolutePath;
        }
    }
}
