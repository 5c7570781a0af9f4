/*
 * Prunes an update operation directory in place. Every subdirectory is removed first, then each
 * root-level file is deleted unless ShouldRetainFileName accepts its name.
 */
using System;
using System.Globalization;
using System.IO;

namespace SoldaTor.Client.Services;

/// <summary>
/// Removes transient payloads from an update operation directory.
/// Subdirectories are deleted; only known root-level files and install logs
/// are retained.
/// </summary>
static class UpdateOperationArchive
{
    internal static void Compact(string operationDirectory)
    {
        foreach (var directory in Directory.GetDirectories(operationDirectory))
        {
            var info = new DirectoryInfo(directory);
            // A reparse point such as a junction is deleted without recursion, so only the link
            // itself is removed and not the contents of its target.
            var recursive = (info.Attributes & FileAttributes.ReparsePoint) == 0;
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
        // Fixed names match ignoring case, so "Result.JSON" is kept.
        if (string.Equals(fileName, ".host.lock", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "request.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "release.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "result.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "update-host.log", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "msi-install.log", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        const string prefix = "msi-install-retry-";
        const string suffix = ".log";
        // Retry logs are kept only when a positive decimal attempt number sits between prefix and
        // suffix. For example, "msi-install-retry-3.log" yields "3" and is kept, while "-0", an
        // empty number or one too large for int is deleted.
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var number = fileName.Substring(
            prefix.Length,
            fileName.Length - prefix.Length - suffix.Length);
        // NumberStyles.None rejects signs, whitespace and separators, so "+2" or " 2" fail to
        // parse.
        return int.TryParse(
                   number,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var attempt) &&
               attempt > 0;
    }
}
