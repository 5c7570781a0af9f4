using System.Runtime.InteropServices;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

/// <summary>
/// Paths handed to the file system. On Windows a long absolute path gets the extended-length
/// prefix, so deep resource folders stay reachable; listings give back plain paths.
/// </summary>
internal static class StorageFilePath
{
    private static readonly bool Windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private const int ShortPathLimit = 248;

    public static string ForIo(string path)
    {
        if (!Windows || path.Length < ShortPathLimit || path.StartsWith(@"\\?\", StringComparison.Ordinal) || !Path.IsPathRooted(path))
            return path;
        var full = Path.GetFullPath(path);
        return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
    }

    public static IEnumerable<string> Files(string directory) =>
        Directory.EnumerateFiles(ForIo(directory)).Select(path => Path.Combine(directory, Path.GetFileName(path)));

    public static IEnumerable<string> Directories(string directory) =>
        Directory.EnumerateDirectories(ForIo(directory)).Select(path => Path.Combine(directory, Path.GetFileName(path)));

    public static IEnumerable<string> Entries(string directory) =>
        Directory.EnumerateFileSystemEntries(ForIo(directory)).Select(path => Path.Combine(directory, Path.GetFileName(path)));

    public static void MoveDirectory(string from, string to) => Directory.Move(ForIo(from), ForIo(to));
}

/// <summary>
/// File access confined to a library folder: relative paths are resolved under a root, reads are
/// bounded, and writes reach the disk before they count as done.
/// </summary>
internal static class ResourceStorageFiles
{
    public static string PathUnder(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative))
            throw new ResourceContractException("资源路径越过来源目录。");
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(prefix, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps C:\lib2 from passing as inside C:\lib, and "../x" fails.
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || full.Length == prefix.Length)
            throw new ResourceContractException("资源路径越过来源目录。");
        return full;
    }

    public static byte[] ReadBounded(string path, long maximum)
    {
        using var stream = new FileStream(StorageFilePath.ForIo(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // Checked up front and again while reading, because the file can grow after it is opened.
        if (stream.Length > maximum) throw new ResourceContractException("文件超过大小限制：" + path);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            if (output.Length + read > maximum) throw new ResourceContractException("文件超过大小限制：" + path);
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    public static void WriteDurable(string path, byte[] bytes)
    {
        Directory.CreateDirectory(StorageFilePath.ForIo(Path.GetDirectoryName(Path.GetFullPath(path))!));
        using var stream = new FileStream(StorageFilePath.ForIo(path), FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    /// <summary>
    /// The new content is flushed to a temporary file beside the target and then swapped in, so
    /// the target holds either the old or the new content.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        WriteDurable(temporary, bytes);
        if (File.Exists(StorageFilePath.ForIo(path))) File.Replace(StorageFilePath.ForIo(temporary), StorageFilePath.ForIo(path), null);
        else File.Move(StorageFilePath.ForIo(temporary), StorageFilePath.ForIo(path));
    }
}
