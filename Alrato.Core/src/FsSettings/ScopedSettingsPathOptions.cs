/*
 * Validates and stores the three settings file locations and maps a scope to one of them. The
 * project path is kept relative and checked twice: once at construction against a probe folder,
 * and again on each resolve against the real project root. A resolved project file therefore
 * always lies strictly inside that root. User and machine paths must be absolute and are
 * normalized once, at construction.
 */
using System;
using System.IO;

namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 规范化作用域设置文件路径，按作用域拒绝项目根目录外部路径。
    /// </summary>
    public sealed class ScopedSettingsPathOptions
    {
        public ScopedSettingsPathOptions(
            string projectRelativeFilePath,
            string userFilePath,
            string machineFilePath)
        {
            if (string.IsNullOrWhiteSpace(projectRelativeFilePath))
            {
                throw new ArgumentException("项目设置相对路径不能为空。", nameof(projectRelativeFilePath));
            }
            if (Path.IsPathRooted(projectRelativeFilePath))
            {
                throw new ArgumentException("项目设置路径必须是相对路径。", nameof(projectRelativeFilePath));
            }

            ProjectRelativeFilePath = NormalizeProjectRelativePath(projectRelativeFilePath);
            UserFilePath = NormalizeAbsoluteFilePath(userFilePath, nameof(userFilePath));
            MachineFilePath = NormalizeAbsoluteFilePath(machineFilePath, nameof(machineFilePath));
        }

        public string ProjectRelativeFilePath { get; }
        public string UserFilePath { get; }
        public string MachineFilePath { get; }

        public string ResolveFilePath(SettingsScope scope, string projectRoot = null)
        {
            return scope switch
            {
                SettingsScope.Project => ResolveProjectFilePath(projectRoot),
                SettingsScope.User => UserFilePath,
                SettingsScope.Machine => MachineFilePath,
                _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "未知的设置作用域。"),
            };
        }

        private string ResolveProjectFilePath(string projectRoot)
        {
            if (string.IsNullOrWhiteSpace(projectRoot))
            {
                throw new ArgumentException("项目作用域必须提供项目根目录。", nameof(projectRoot));
            }
            if (!Path.IsPathRooted(projectRoot))
            {
                throw new ArgumentException("项目根目录必须是绝对路径。", nameof(projectRoot));
            }

            // Trailing separators are trimmed except on a bare drive root. For example, 'C:\Proj\'
            // becomes 'C:\Proj' while 'C:\' stays, so the prefix built below ends in exactly one
            // separator.
            var fullRoot = Path.GetFullPath(projectRoot);
            var root = Path.GetPathRoot(fullRoot) ?? string.Empty;
            if (!string.Equals(fullRoot, root, StringComparison.OrdinalIgnoreCase))
            {
                fullRoot = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            // With root 'C:\Proj' and relative path 'cfg\a.json' this gives 'C:\Proj\cfg\a.json',
            // which starts with 'C:\Proj\'. The trailing separator keeps a sibling such as
            // 'C:\Proj2' from matching, and the check ignores case.
            var filePath = Path.GetFullPath(Path.Combine(fullRoot, ProjectRelativeFilePath));
            var rootPrefix = fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? fullRoot
                : fullRoot + Path.DirectorySeparatorChar;
            if (!filePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("项目设置路径不能位于项目根目录之外。", nameof(projectRoot));
            }

            return filePath;
        }

        private static string NormalizeProjectRelativePath(string path)
        {
            // Forward slashes become the platform separator and leading separators are dropped, so
            // the value combines under a root rather than replacing it.
            var normalized = path
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            // The probe folder is never created, because GetFullPath only resolves '..' and '.'
            // segments as text. So 'a/../../x' lands outside the probe and is rejected. So is '.',
            // which resolves to the probe folder itself, and that lacks the trailing separator.
            var testRoot = Path.Combine(Path.GetTempPath(), "FsScopedSettingsPathValidation");
            var testFullPath = Path.GetFullPath(Path.Combine(testRoot, normalized));
            var prefix = testRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!testFullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("项目设置相对路径不能跳出项目根目录。", nameof(path));
            }

            return normalized;
        }

        private static string NormalizeAbsoluteFilePath(string path, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("设置文件路径不能为空。", parameterName);
            if (!Path.IsPathRooted(path))
                throw new ArgumentException("设置文件路径必须是绝对路径。", parameterName);

            // Resolves relative segments so the stored user and machine paths are in full form.
            return Path.GetFullPath(path);
        }
    }
}
