/*
 * Validates a path as an absolute drive-letter or UNC location and turns it into a canonical full
 * path, adding a SHA-256 key for DWG files. Create and NormalizeDirectory both go through
 * NormalizeAbsolutePath. Matches rebuilds an identity from a stored path and compares both fields
 * with the stored ones.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Alrato.CAD.Kit.Files.BackupHistory.Models;

namespace Alrato.CAD.Kit.Files.BackupHistory.Calculation;

public static class BackupSourceIdentityRules
{
    public static BackupSourceIdentity Create(string path)
    {
        var canonical = NormalizeAbsolutePath(path, true);
        if (!string.Equals(Path.GetExtension(canonical), ".dwg", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("来源必须是已命名的 DWG 路径。", nameof(path));
        }
        using var sha = SHA256.Create();
        // The path is upper-cased before hashing, so paths that differ only in letter case get the
        // same key. The key is 64 lowercase hex characters with the dashes removed.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToUpperInvariant()));
        return new BackupSourceIdentity(canonical, BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant());
    }

    public static string NormalizeDirectory(string path) => NormalizeAbsolutePath(path, false);

    internal static string NormalizeAbsolutePath(string path, bool file)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("路径不能为空。", nameof(path));
        }
        // "C:\a" passes this check, while "C:a" and "a\b" do not.
        var localDrive = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]);
        // Device prefixes "\\?\" and "\\.\" are rejected. "\\srv\share\a.dwg" gives three segments
        // after the leading separators, enough for a file, while a directory needs only server and
        // share.
        var unc = path.Length >= 5 && IsSeparator(path[0]) && IsSeparator(path[1]) && path[2] != '?' && path[2] != '.' &&
                  path.Substring(2).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Length >= (file ? 3 : 2);
        if (!localDrive && !unc)
        {
            throw new ArgumentException("必须指定完整的本地盘符或 UNC 路径。", nameof(path));
        }
        var full = Path.GetFullPath(path);
        if (file && (string.IsNullOrWhiteSpace(Path.GetFileName(full)) || Path.GetFileName(full).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new ArgumentException("文件名无效。", nameof(path));
        }
        return full;
    }

    internal static bool Matches(BackupSourceIdentity? source)
    {
        if (source is null)
        {
            return false;
        }
        // If the stored path no longer passes Create's checks, its exception propagates and
        // Matches does not return false.
        var recalculated = Create(source.CanonicalPath);
        return string.Equals(recalculated.CanonicalPath, source.CanonicalPath, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(recalculated.SourceKey, source.SourceKey, StringComparison.Ordinal);
    }

    private static bool IsSeparator(char value) => value is '\\' or '/';
}
