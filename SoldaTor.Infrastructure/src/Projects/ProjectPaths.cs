using System;
using System.IO;
using System.Linq;

namespace SoldaTor.Infrastructure.Projects;

/// <summary>
/// Utility methods for working with project directory structures. Each design project is bound to a DWG file and
/// follows a convention where project files live in the drawing folder and configuration outputs live in a sibling directory
/// with the .cfg suffix. These helpers encapsulate the rules of path construction and resolution so they can be shared
/// across UI and service layers.
/// </summary>
public static class ProjectPaths
{
    /// <summary>Gets the folder name used to store project-level metadata next to the DWG drawing.</summary>
    public const string MetadataDirectoryName = ".lightning";

    /// <summary>Gets the single-drawing project file name stored beneath the metadata directory.</summary>
    public const string ProjectFileName = "project.json";

    /// <summary>
    /// Gets the folder suffix appended to a DWG path without its extension for configuration output.
    /// </summary>
    public const string ConfigDirectorySuffix = ".cfg";

    /// <summary>
    /// Gets the project file path for a single-drawing project.
    /// </summary>
    /// <param name="projectRoot">The project directory.</param>
    public static string GetProjectFilePath(string projectRoot)
    {
        // The root is normalized first, so a trailing separator or relative input yields the same
        // file path as a bare full path.
        return Path.Combine(
            GetFullProjectRoot(projectRoot),
            MetadataDirectoryName,
            ProjectFileName);
    }

    /// <summary>
    /// Validates the DWG path and returns the folder used as the design project directory.
    /// </summary>
    /// <param name="dwgPath">The full path of the DWG file that defines the project directory.</param>
    public static string GetDrawingDirectory(string dwgPath)
    {
        if (string.IsNullOrWhiteSpace(dwgPath))
        {
            throw new ArgumentException("DWG 路径不能为空。", nameof(dwgPath));
        }
        string fullDwgPath = Path.GetFullPath(dwgPath);
        // Only the extension is checked here; the file itself need not exist.
        if (!string.Equals(Path.GetExtension(fullDwgPath), ".dwg", StringComparison.OrdinalIgnoreCase)) throw new ProjectValidationException(["单体文件必须是 DWG。"]);
        return Path.GetDirectoryName(fullDwgPath)
            ?? throw new ArgumentException("无法确定 DWG 所在目录。", nameof(dwgPath));
    }

    /// <summary>
    /// Walks up from the start directory and returns the first folder that contains the project file,
    /// or null when no such folder exists up to the filesystem root.
    /// </summary>
    /// <param name="startDirectory">DWG folder or path contained within the DWG project folder.</param>
    public static string? FindProjectRoot(string startDirectory)
    {
        // Each level is normalized before probing so a found root compares equal to roots produced
        // elsewhere; the walk ends at the filesystem root, where Parent is null.
        for (DirectoryInfo? current = new(GetFullProjectRoot(startDirectory)); current != null; current = current.Parent)
        {
            if (File.Exists(Path.Combine(
                current.FullName,
                MetadataDirectoryName,
                ProjectFileName))) return GetFullProjectRoot(current.FullName);
        }
        return null;
    }

    /// <summary>
    /// Gets the DWG path relative to the project root using project-relative slash separators.
    /// </summary>
    /// <param name="projectRoot">The project root containing metadata.</param>
    /// <param name="dwgPath">The DWG file path under the project root.</param>
    /// <returns>The relative path using forward slashes, e.g. <c>folder/drawing.dwg</c>.</returns>
    public static string GetDwgRelativePath(string projectRoot, string dwgPath)
    {
        string root = GetFullProjectRoot(projectRoot);
        string fullDwgPath = Path.GetFullPath(dwgPath);
        if (!string.Equals(Path.GetExtension(fullDwgPath), ".dwg", StringComparison.OrdinalIgnoreCase)) throw new ProjectValidationException(["单体文件必须是 DWG。"]);
        // Equality with the root is rejected separately because IsPathWithinRoot accepts the root
        // itself as "within".
        if (!IsPathWithinRoot(root, fullDwgPath) || PathsEqual(root, fullDwgPath)) throw new ProjectValidationException(["DWG 必须位于项目目录内。"]);

        // The prefix always ends in one separator, so the substring starts at the first relative
        // segment, e.g. root "E:\P" and "E:\P\Sub\A.dwg" give "Sub\A.dwg" before normalization.
        string prefix = EnsureTrailingDirectorySeparator(root);
        return NormalizeProjectRelativePath(fullDwgPath.Substring(prefix.Length));
    }

    /// <summary>
    /// Gets the configuration folder for a DWG path: the same relative DWG path without .dwg plus
    /// <see cref="ConfigDirectorySuffix"/>, using project-relative slash separators.
    /// </summary>
    /// <param name="dwgRelativePath">The DWG path relative to the project root, using slash or platform separators.</param>
    /// <returns>The relative path of the configuration folder, e.g. <c>Sub/A.cfg</c>.</returns>
    public static string GetConfigRelativePath(string dwgRelativePath)
    {
        string normalizedDwgRelativePath = NormalizeProjectRelativePath(dwgRelativePath);
        string extension = Path.GetExtension(normalizedDwgRelativePath);
        if (!string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase)) throw new ProjectValidationException(["单体文件必须是 DWG。"]);

        // Only the final extension is replaced, e.g. "Sub/A.dwg" becomes "Sub/A.cfg"; casing of
        // the rest is kept.
        return normalizedDwgRelativePath.Substring(0, normalizedDwgRelativePath.Length - extension.Length) + ConfigDirectorySuffix;
    }

    /// <summary>
    /// Gets the user-visible drawing name: the project-relative DWG path without the .dwg extension.
    /// </summary>
    /// <param name="dwgRelativePath">The project-relative DWG path.</param>
    public static string GetDrawingDisplayName(string dwgRelativePath)
    {
        string normalized = NormalizeProjectRelativePath(dwgRelativePath);
        string extension = Path.GetExtension(normalized);
        if (!string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase)) throw new ProjectValidationException(["单体文件必须是 DWG。"]);
        return normalized.Substring(0, normalized.Length - extension.Length);
    }

    /// <summary>
    /// Normalizes any project-relative path to forward slashes with no surrounding separators.
    /// </summary>
    /// <param name="relativePath">The DWG path relative to a project root, using slash or platform path separators.</param>
    public static string NormalizeProjectRelativePath(string relativePath)
    {
        // Rooted input is refused before splitting, otherwise Path.Combine would discard the
        // project root.
        if (string.IsNullOrWhiteSpace(relativePath)) throw new ProjectValidationException(["项目相对路径不能为空。"]);
        if (Path.IsPathRooted(relativePath)) throw new ProjectValidationException(["项目路径必须是相对路径: " + relativePath]);

        string[] materialized = relativePath
            .Replace(Path.DirectorySeparatorChar, '/')
            .Replace(Path.AltDirectorySeparatorChar, '/')
            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Input made only of separators, such as "//", splits into nothing and is treated as
        // empty.
        if (materialized.Length == 0) throw new ProjectValidationException(["项目相对路径不能为空。"]);
        // Dot segments are refused outright rather than resolved, so a normalized path always
        // names the same place under any root.
        if (materialized.Any(x => x is "." or "..")) throw new ProjectValidationException(["项目路径不能包含 . 或 ..: " + relativePath]);
        char[] invalid = Path.GetInvalidFileNameChars();
        // Colons are checked on their own to rule out drive-qualified or stream-style segments
        // such as "C:x".
        if (materialized.Any(x => x.IndexOf(':') >= 0 || x.IndexOfAny(invalid) >= 0)) throw new ProjectValidationException(["项目路径包含无效字符: " + relativePath]);
        return string.Join("/", materialized);
    }

    /// <summary>
    /// Combines the project root with a validated project-relative path and ensures the result stays below the root.
    /// </summary>
    /// <param name="projectRoot">The project root directory.</param>
    /// <param name="relativePath">The relative path under the project root, using forward slashes.</param>
    /// <returns>The full path.</returns>
    public static string GetFullProjectPath(string projectRoot, string relativePath)
    {
        string root = GetFullProjectRoot(projectRoot);
        string normalized = NormalizeProjectRelativePath(relativePath);
        // GetFullPath is applied after combining so the bounds check below compares fully resolved
        // paths.
        string fullPath = Path.GetFullPath(
            Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // The root itself is also refused, so a caller always receives something strictly below
        // the root.
        if (!IsPathWithinRoot(root, fullPath) || PathsEqual(root, fullPath))
        {
            throw new ProjectValidationException(["项目路径越界: " + relativePath]);
        }
        return fullPath;
    }

    /// <summary>
    /// Returns true if the candidate path lies within (or equals) the project root.
    /// </summary>
    public static bool IsPathWithinRoot(string projectRoot, string candidatePath)
    {
        string root = GetFullProjectRoot(projectRoot);
        string candidate = Path.GetFullPath(candidatePath);
        // The trailing separator in the prefix stops a sibling like "E:\Proj2" from matching root
        // "E:\Proj"; comparison ignores case.
        return PathsEqual(root, candidate)
            || candidate.StartsWith(
                EnsureTrailingDirectorySeparator(root),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true if the two paths refer to the same location, ignoring trailing directory separators.
    /// </summary>
    public static bool PathsEqual(string firstPath, string secondPath)
    {
        string first = TrimTrailingDirectorySeparators(Path.GetFullPath(firstPath));
        string second = TrimTrailingDirectorySeparators(Path.GetFullPath(secondPath));
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalizes a project root while preserving a filesystem root such as <c>E:\</c>.
    /// </summary>
    /// <param name="projectRoot">The project root to normalize.</param>
    /// <returns>The normalized full project root.</returns>
    public static string GetFullProjectRoot(string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            throw new ArgumentException("项目目录不能为空。", nameof(projectRoot));
        }
        string fullRoot = Path.GetFullPath(projectRoot);
        string? pathRoot = Path.GetPathRoot(fullRoot);
        // A drive root such as "E:\" keeps its separator, because trimming would give "E:", which
        // means the current folder on that drive.
        if (!string.IsNullOrEmpty(pathRoot) && string.Equals(fullRoot, pathRoot, StringComparison.OrdinalIgnoreCase)) return fullRoot;
        return TrimTrailingDirectorySeparators(fullRoot);
    }

    private static string EnsureTrailingDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            || path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? path : path + Path.DirectorySeparatorChar;
    }

    private static string TrimTrailingDirectorySeparators(string path)
    {
        string? root = Path.GetPathRoot(path);
        // Same rule as GetFullProjectRoot: a bare filesystem root is returned untouched.
        if (!string.IsNullOrEmpty(root) && string.Equals(path, root, StringComparison.OrdinalIgnoreCase)) return path;
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
