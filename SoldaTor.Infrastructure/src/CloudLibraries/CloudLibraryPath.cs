using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 云端库空间 ID 与工作副本内相对路径的规则。空间 ID 与 034 ManifestJson 对 libraryId 的要求相同：
    /// 2 至 63 位小写字母、数字或连字符，不以连字符开头。相对路径以 "/" 分隔，不能越出所在目录。
    /// </summary>
    public static class CloudLibraryPath
    {
        private static readonly Regex SpacePattern = new Regex("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.CultureInvariant);

        public static bool IsValidSpaceId(string librarySpaceId) =>
            librarySpaceId != null && SpacePattern.IsMatch(librarySpaceId);

        /// <summary>
        /// Returns the path with "/" separators. A blank, rooted or backslashed path, an empty, "." or
        /// ".." segment, or a segment with characters invalid in a file name is refused.
        /// </summary>
        public static string NormalizeAndValidateRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath.IndexOf('\\') >= 0 ||
                relativePath.StartsWith("/", StringComparison.Ordinal) || Path.IsPathRooted(relativePath))
                throw new CloudLibraryContractException("云端库文件路径无效：" + relativePath);
            var segments = relativePath.Split('/');
            var invalid = Path.GetInvalidFileNameChars();
            if (segments.Any(segment => segment.Length == 0 || segment == "." || segment == ".." ||
                segment.IndexOf(':') >= 0 || segment.IndexOfAny(invalid) >= 0))
                throw new CloudLibraryContractException("云端库文件路径无效：" + relativePath);
            return string.Join("/", segments);
        }

        /// <summary>
        /// The validated relative path under root; the result must stay inside root.
        /// </summary>
        public static string GetAbsolutePath(string root, string relativePath)
        {
            var normalized = NormalizeAndValidateRelativePath(relativePath);
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                throw new CloudLibraryContractException("云端库文件路径越过所在目录：" + relativePath);
            return full;
        }
    }
}
