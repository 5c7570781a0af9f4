/*
 * Opens Windows Explorer with the given file selected, and does nothing when that file does not
 * exist.
 */
using System.Diagnostics;
using System.IO;

namespace SoldaTor.CAD.Launcher.Internal;

internal static class CommonUtil
{
    internal static void OpenFileByExplorer(string filePath)
    {
        if (File.Exists(filePath))
        {
            Process.Start(@"Explorer.exe", "/select," + filePath);
        }
    }
}
