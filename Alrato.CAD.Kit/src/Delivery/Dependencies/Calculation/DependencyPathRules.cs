/*
 * Static helpers that decide whether a dependency path is absolute, resolve a stored path against
 * the saved drawing's folder, and turn an absolute target back into a relative one. Resolve and
 * Relative both take their base from DrawingDirectory, which yields an empty string unless the
 * drawing path is absolute and ends in .dwg. Both throw ArgumentException instead of falling back
 * to another base.
 */
using System;
using System.IO;

namespace Alrato.CAD.Kit.Delivery.Dependencies.Calculation;

public static class DependencyPathRules
{
    public static bool IsUnc(string path) => path.StartsWith(@"\\", StringComparison.Ordinal);

    public static bool IsAbsolute(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // A UNC path counts as absolute only when it is not a \\?\ or \\.\ device path and has at
        // least three segments after the leading \\, such as server, share and file.
        if (IsUnc(path))
            return !path.StartsWith(@"\\?\", StringComparison.Ordinal)
                && !path.StartsWith(@"\\.\", StringComparison.Ordinal)
                && path.Substring(2).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 3;
        // Drive form needs a letter, a colon and a separator, so "C:\x" passes and "C:x" does not.
        return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }

    // 相对声明以已保存 DWG 的目录为唯一基准，未保存图纸直接拒绝。
    public static string Resolve(string storedPath, string drawingFile)
    {
        if (string.IsNullOrWhiteSpace(storedPath)) throw new ArgumentException("声明路径为空。");
        if (IsAbsolute(storedPath)) return Path.GetFullPath(storedPath);
        // Catches paths that are rooted but not absolute, such as "\x" or "C:x", and any other
        // path containing a colon.
        if (Path.IsPathRooted(storedPath) || storedPath.IndexOf(':') >= 0)
            throw new ArgumentException("不支持根相对、盘符相对或设备路径。");
        string directory = DrawingDirectory(drawingFile);
        if (directory.Length == 0) throw new ArgumentException("图纸尚无明确保存位置，无法解释相对路径。");
        return Path.GetFullPath(Path.Combine(directory, storedPath));
    }

    public static string DrawingDirectory(string drawingFile)
        => IsAbsolute(drawingFile) && string.Equals(Path.GetExtension(drawingFile), ".dwg", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(Path.GetFullPath(drawingFile)) ?? ""
            : "";

    // 只生成以 .\ 或 ..\ 开头的 Windows 相对路径。无共同同驱动器祖先时
    // 明确拒绝，要求保留绝对、UNC 或设备路径，不能静默降级。
    public static string Relative(string drawingFile, string targetFile)
    {
        string source = DrawingDirectory(drawingFile);
        if (source.Length == 0 || !IsAbsolute(targetFile)) throw new ArgumentException("相对路径需要已保存图纸和明确目标。");
        string target = Path.GetFullPath(targetFile);
        if (!string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("跨盘或跨共享不能转换为相对路径，请明确选择绝对路径。");
        // The source root's length also fits the target, since the two roots matched ignoring
        // case.
        string root = Path.GetPathRoot(source);
        string[] from = source.Substring(root.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        string[] to = target.Substring(root.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        int common = 0;
        while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase)) common++;
        string result = "";
        for (int i = common; i < from.Length; i++) result += @"..\";
        result += string.Join(@"\", to, common, to.Length - common);
        // Example: drawing C:\a\b\x.dwg with target C:\a\c\y.dwg gives from [a,b] and to
        // [a,c,y.dwg], common 1, so "..\c\y.dwg"; a target C:\a\b\y.dwg gives "y.dwg", prefixed to
        // ".\y.dwg".
        return result.StartsWith(@"..\", StringComparison.Ordinal) ? result : @".\" + result;
    }
}
