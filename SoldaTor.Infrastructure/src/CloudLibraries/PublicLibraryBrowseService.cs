/*
 * Opens Windows Explorer on a library's resource directory or, when a DWG file exists, with that
 * file selected. CreateResourceLocationStartInfo builds the command without running it, and
 * LocateResource starts what it returns. Both paths refuse a directory that does not exist.
 */
using System.Diagnostics;
using System.IO;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>公共库窗口的本地浏览命令；只定位/打开文件，不触发云同步或改资料。</summary>
    public static class PublicLibraryBrowseService
    {
        /// <summary>按资料内容定位最相关的本地文件；没有可定位文件时进入资料目录，但资料目录必须存在。</summary>
        public static void LocateResource(string resourceDirectory, string dwgFilePath = null)
        {
            Process.Start(CreateResourceLocationStartInfo(resourceDirectory, dwgFilePath));
        }

        public static ProcessStartInfo CreateResourceLocationStartInfo(string resourceDirectory, string dwgFilePath = null)
        {
            if (string.IsNullOrWhiteSpace(resourceDirectory) || !Directory.Exists(resourceDirectory))
                throw new DirectoryNotFoundException("资料目录尚不存在，请先保存资料或重新读取：" + resourceDirectory);
            // File.Exists is false for null or a missing file, so leaving out the DWG path falls
            // back to opening the directory.
            if (File.Exists(dwgFilePath))
            {
                // The /select, argument opens the containing folder with the file highlighted. The
                // path is quoted so spaces survive.
                return new ProcessStartInfo("explorer.exe", "/select,\"" + dwgFilePath + "\"")
                    { UseShellExecute = true };
            }
            return new ProcessStartInfo("explorer.exe", "\"" + resourceDirectory + "\"")
                { UseShellExecute = true };
        }

        public static void OpenDirectory(string directory)
        {
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException("资料目录尚不存在：" + directory);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + directory + "\"") { UseShellExecute = true });
        }
    }
}
