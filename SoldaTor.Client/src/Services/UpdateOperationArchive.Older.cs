/*
 * Trims an update operation directory down to its bookkeeping files. Every subdirectory is removed
 * first, and then every top-level file whose name ShouldRetainFileName rejects is deleted.
 */
using System;
using System.Globalization;
using System.IO;

namespace SoldaTor.Client.Services;

internal static class UpdateOperationArchive
{
    internal static void Compact(string operationDirectory)
    {
        foreach (var directory in Directory.GetDirectories(operationDirectory))
        {
            var info = new DirectoryInfo(directory);
            // Reparse points such as junctions are deleted non-recursively, so only the link is
            // removed and the contents of its target are left alone.
            bool recursive = (info.Attributes & FileAttributes.ReparsePoint) == 0;
            Directory.Delete(directory, recursive);
        }

        foreach (var file in Directory.GetFiles(operationDirectory))
        {
            if (!ShouldRetainFileName(Path.GetFileName(file)))
            {
                File.Delete(file);
            }
        }
    }

    internal static bool ShouldRetainFileName(string fileName)
    {
        if (string.Equals(fileName, ".host.lock", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "request.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "release.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "result.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "update-host.log", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "msi-install.log", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        const string retryPrefix = "msi-install-retry-";
        const string logExtension = ".log";
        // Numbered retry logs are also kept. For example, "msi-install-retry-3.log" yields "3" and
        // is retained, while "-0", "-x" or an empty number is deleted.
        if (!fileName.StartsWith(retryPrefix, StringComparison.OrdinalIgnoreCase)
            || !fileName.EndsWith(logExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var attemptText = fileName.Substring(
            retryPrefix.Length,
            fileName.Length - retryPrefix.Length - logExtension.Length);
        // NumberStyles.None rejects signs, spaces and separators, so "+2" or " 2" fails to parse.
        return int.TryParse(
            attemptText,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var attempt) && attempt > 0;
    }
}
