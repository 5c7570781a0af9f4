using System.Text.RegularExpressions;

namespace SoldaTor.Infrastructure.CloudLibraries;

/// <summary>
/// 云端库空间 ID 的规则（与 034 ManifestJson 对 libraryId 的要求相同）：
/// 2 至 63 位小写字母、数字或连字符，不以连字符开头。
/// </summary>
internal static class CloudLibraryPath
{
    private static readonly Regex SpacePattern = new("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.CultureInvariant);

    public static bool IsValidSpaceId(string? librarySpaceId) =>
        librarySpaceId != null && SpacePattern.IsMatch(librarySpaceId);
}
