/*
 * Turns library directory paths into canonical physical paths so that overlap checks compare real
 * locations. Resolve climbs to the deepest existing ancestor and canonicalizes it. On Windows it
 * takes the final path of an opened handle; elsewhere it refuses any reparse-point ancestor. It
 * then re-appends the missing tail. Overlaps compares two resolved paths for equality or
 * containment, ignoring case only on Windows.
 */
namespace SoldaTor.PublicLibrary.Core
{
    using SoldaTor.PublicLibrary.Contracts;
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class PhysicalLibraryPath
    {
        private static readonly bool Windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        private static readonly StringComparison Comparison = Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint capacity, uint flags);
        public static string Resolve(string path)
        {
            // Relative input is refused so the result never depends on the current directory in
            // the usual case.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new ResourceContractException("库目录必须为绝对路径。");
            string absolute = Path.GetFullPath(path);
            var missing = new Stack<string>();
            // Climbs until an existing directory is found, remembering the missing names. For
            // "C:\Lib\new\sub" with only C:\Lib present, it pushes "sub" then "new", resolves
            // C:\Lib, then pops "new" and "sub" back on.
            while (!Directory.Exists(absolute))
            {
                // A file at any level of the path means it cannot be a library directory.
                if (File.Exists(absolute))
                    throw new ResourceContractException("库目录路径指向文件：" + absolute);
                missing.Push(Path.GetFileName(absolute));
                // GetDirectoryName returns null at the root, so reaching it without finding a
                // directory means the volume itself is missing.
                absolute = Path.GetDirectoryName(absolute) ?? throw new DirectoryNotFoundException("库目录所在卷不存在。");
            }
            // On Windows, links are followed to their target through the final path; elsewhere,
            // any link in the existing part is an error.
            if (Windows) absolute = ResolveWindowsDirectory(absolute);
            else RejectLinkedAncestors(absolute);
            while (missing.Count != 0) absolute = Path.Combine(absolute, missing.Pop());
            return Trim(Path.GetFullPath(absolute));
        }

        public static bool Overlaps(string a, string b)
        {
            string left = Resolve(a), right = Resolve(b);
            // Contains appends a separator, so "C:\Lib" is not treated as containing "C:\Library".
            return string.Equals(left, right, Comparison) || Contains(left, right) || Contains(right, left);
        }

        public static void RejectLinkedAncestors(string path)
        {
            // Checks the path itself and every ancestor up to the root; entries that do not exist
            // are skipped.
            for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((Directory.Exists(current) || File.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new ResourceContractException("请使用独立的实际目录，库路径包含目录联接或符号链接：" + current);
            }
        }

        private static bool Contains(string parent, string child)
        {
            return child.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, Comparison);
        }

        private static string Trim(string path)
        {
            // A root such as "C:\" keeps its trailing separator; any other path loses trailing
            // separators, so equal directories compare equal.
            return path.Length == Path.GetPathRoot(path)?.Length
                ? path
                : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string ResolveWindowsDirectory(string path)
        {
            using SafeFileHandle handle = CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException("无法核实库目录的实际位置：" + path, new Win32Exception(Marshal.GetLastWin32Error()));
            var buffer = new StringBuilder(512);
            uint needed = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
            // A return value at or above the capacity is the required size, so the call is retried
            // once with that size plus one.
            if (needed >= buffer.Capacity)
            {
                buffer = new StringBuilder(checked((int)needed + 1));
                needed = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
            }
            // Zero means failure; a still-too-large value means the path changed between calls.
            if (needed == 0 || needed >= buffer.Capacity)
                throw new IOException("无法解析库目录的实际位置：" + path, new Win32Exception(Marshal.GetLastWin32Error()));
            string result = buffer.ToString();
            // Strips the long-path prefix: "\\?\UNC\srv\share" becomes "\\srv\share" and
            // "\\?\C:\Lib" becomes "C:\Lib".
            if (result.StartsWith(@"\\?\UNC\", System.StringComparison.OrdinalIgnoreCase))
                return @"\\" + result.Substring(8);
            return result.StartsWith(@"\\?\", System.StringComparison.Ordinal) ? result.Substring(4) : result;
        }
    }
}
