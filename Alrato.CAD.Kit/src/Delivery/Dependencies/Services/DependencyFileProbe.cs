/*
 * Turns a candidate path into file evidence from attributes and metadata alone, without opening
 * the file. Relative paths, network locations and paths crossing a reparse point stay NotChecked
 * unless allowNetwork is true. Otherwise a file yields Found with its length and last-write UTC
 * ticks. A directory yields Failed, a missing file or folder yields Missing, and other IO or
 * permission errors yield Failed.
 */
using Alrato.CAD.Kit.Delivery.Dependencies.Calculation;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;

namespace Alrato.CAD.Kit.Delivery.Dependencies.Services;

/// <summary>只读确认文件证据。网络和重解析点默认保持未检查，避免审计变成意外连接工具。</summary>
public static class DependencyFileProbe
{
    public static DependencyFileEvidence Check(string path, bool allowNetwork = false)
    {
        if (!DependencyPathRules.IsAbsolute(path)) return new(path, DependencyFileStatus.NotChecked, 0, 0, "没有可靠的绝对路径。");
        try
        {
            string full = Path.GetFullPath(path);
            // Because of short-circuiting, a UNC path is rejected before DriveInfo is built from
            // its root.
            if (!allowNetwork && (DependencyPathRules.IsUnc(full) || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network))
                return new(full, DependencyFileStatus.NotChecked, 0, 0, "网络路径仅列声明；未访问共享。");
            // The same allowNetwork flag also turns this reparse check off.
            if (!allowNetwork && HasReparseParent(full))
                return new(full, DependencyFileStatus.NotChecked, 0, 0, "路径经过重解析点，未跟随检查。");
            FileAttributes attributes = File.GetAttributes(full);
            if ((attributes & FileAttributes.Directory) != 0) return new(full, DependencyFileStatus.Failed, 0, 0, "目标是目录。");
            var info = new FileInfo(full);
            return new(full, DependencyFileStatus.Found, info.Length, info.LastWriteTimeUtc.Ticks, "确定路径文件元数据。");
        }
        catch (FileNotFoundException error) { return Failure(path, DependencyFileStatus.Missing, error); }
        catch (DirectoryNotFoundException error) { return Failure(path, DependencyFileStatus.Missing, error); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return Failure(path, DependencyFileStatus.Failed, error); }
    }

    /// <summary>
    /// Checks the root and then every cumulative prefix, the target included. For C:\a\b.dwg it
    /// checks C:\, C:\a and C:\a\b.dwg. A missing segment throws, and Check reports that as
    /// Missing.
    /// </summary>
    private static bool HasReparseParent(string path)
    {
        string root = Path.GetPathRoot(path)!;
        string current = root;
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return true;
        foreach (string segment in path[root.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The reason combines the exception type name and message, with zero length and time.
    /// </summary>
    private static DependencyFileEvidence Failure(string path, DependencyFileStatus status, Exception exception)
        => new(path, status, 0, 0, exception.GetType().Name + ": " + exception.Message);
}
