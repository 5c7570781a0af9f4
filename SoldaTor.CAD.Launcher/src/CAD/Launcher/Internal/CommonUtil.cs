/*
 * Opens an Explorer window with the given file selected, and does nothing when the path does not
 * exist.
 */
using System.Diagnostics;
using System.IO;

namespace SoldaTor.CAD.Launcher.Internal
{
    internal static class CommonUtil
	{
        internal static void OpenFileByExplorer(string filePath)
        {
            if (File.Exists(filePath))
            {
                // 打开 Windows Explorer，并定位到该文件
                Process.Start("Explorer.exe", "/select," + filePath);
            }
        }
    }
}
