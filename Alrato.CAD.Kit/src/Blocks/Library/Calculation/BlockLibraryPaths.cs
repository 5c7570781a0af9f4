/*
 * Normalizes user-entered paths to absolute Windows form, so that stored settings and containment
 * checks compare the same strings. Normalize accepts only drive paths such as "C:\..." and paths
 * starting with two backslashes. It resolves them with GetFullPath and strips trailing separators
 * except on a bare root. Contains normalizes both of its arguments first, so an invalid one
 * throws.
 */
namespace Alrato.CAD.Kit.Blocks.Library.Calculation;

/// <summary>规范绝对路径，避免保存时保留相对目录。</summary>
public static class BlockLibraryPaths
{
    /// <summary>规范路径，按 Windows 文件系统处理。</summary>
    /// <exception cref="ArgumentException">路径不完整。</exception>
    public static string Normalize(string path)
    {
        // Rejects forms that IsPathRooted alone accepts, such as "C:foo" and "\foo", which depend
        // on the current drive or directory.
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathRooted(path) ||
            (!path.StartsWith(@"\\", StringComparison.Ordinal) &&
                (path.Length < 3 || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))))
        {
            throw new ArgumentException("请输入完整目录或文件路径。", nameof(path));
        }

        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath)!;
        // A root such as "C:\" keeps its separator, while "C:\Lib\" becomes "C:\Lib".
        return fullPath.Length == root.Length
            ? fullPath
            : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>检查目录是否等于或包含指定路径；按 Windows 路径处理。</summary>
    public static bool Contains(string directory, string path)
    {
        var root = Normalize(directory);
        var candidate = Normalize(path);
        // Adding a separator before the prefix test keeps "C:\Lib" from containing "C:\Library".
        // The trim covers roots like "C:\" that keep their own separator.
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            candidate.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
