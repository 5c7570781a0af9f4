/*
 * Grades font lookups. It checks a typeface against the installed family names and grades a font
 * file path returned by the host against the declared name. It then merges several such grades
 * into one result.
 */
using System.IO;

namespace Alrato.CAD.Kit.Text.Fonts.Calculation;

public static class FontResolutionRules
{
    public static bool ContainsFamily(IEnumerable<string> installedFamilies, string typeFace)
    {
        if (installedFamilies == null) throw new ArgumentNullException(nameof(installedFamilies));
        if (string.IsNullOrWhiteSpace(typeFace)) return false;
        var requested = typeFace.Trim();
        // A leading "@" is dropped, so "@SimSun" matches "SimSun". A lone "@" leaves an empty name
        // and returns false.
        if (requested.StartsWith("@", StringComparison.Ordinal)) requested = requested[1..];
        return requested.Length > 0 && installedFamilies.Any(name => string.Equals(name?.Trim(), requested, StringComparison.OrdinalIgnoreCase));
    }

    public static Models.FontResolution FromPath(string declaredName, string? path, bool accessible)
    {
        if (declaredName == null) throw new ArgumentNullException(nameof(declaredName));
        // A null path is stored as an empty string, so the result's path is never null.
        if (!accessible || string.IsNullOrWhiteSpace(path)) return new(declaredName, Models.FontResolutionStatus.Unverified, path ?? "", "宿主返回空路径或文件不可访问，不能证明声明字体存在");
        if (!Path.IsPathRooted(path)) return new(declaredName, Models.FontResolutionStatus.Unverified, path, "宿主返回非绝对路径，无法固定文件身份");
        var declared = declaredName.Trim();
        // A declared name with a separator but no root is relative. It cannot be tied to a file,
        // so it stays Unverified.
        if (!Path.IsPathRooted(declared) && declared.IndexOfAny(['/', '\\']) >= 0) return new(declaredName, Models.FontResolutionStatus.Unverified, path, "相对目录声明的身份未验证");
        // A rooted declaration compares full paths. Otherwise only file names are compared, so
        // "txt.shx" against "C:\Fonts\TXT.SHX" gives Resolved.
        var same = Path.IsPathRooted(declared)
            ? string.Equals(Path.GetFullPath(declared), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
            : string.Equals(Path.GetFileName(declared), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase);
        return new(declaredName, same ? Models.FontResolutionStatus.Resolved : Models.FontResolutionStatus.Unverified, path,
            same ? "宿主已解析，路径/文件名与声明一致；未验证渲染" : "返回文件与声明不一致，可能有映射或替代");
    }

    public static Models.FontResolution CombineFileAttempts(string declaredName, IEnumerable<Models.FontResolution> attempts)
    {
        if (attempts == null) throw new ArgumentNullException(nameof(attempts));
        var values = attempts.ToArray();
        // Any Resolved attempt wins outright, whatever its position.
        var resolved = values.FirstOrDefault(item => item.Status == Models.FontResolutionStatus.Resolved);
        if (resolved != null) return resolved;
        // Precedence is Failed, then Missing only when every attempt is Missing, then Unverified.
        // The length check stops an empty list counting as all Missing.
        var status = values.Any(item => item.Status == Models.FontResolutionStatus.Failed) ? Models.FontResolutionStatus.Failed
            : values.Length > 0 && values.All(item => item.Status == Models.FontResolutionStatus.Missing) ? Models.FontResolutionStatus.Missing
            : Models.FontResolutionStatus.Unverified;
        // The path comes from the last attempt, and every reason is joined with "; ".
        return new(declaredName, status, values.LastOrDefault()?.ResolvedPath ?? "", values.Length == 0 ? "未得到查找证据" : string.Join("; ", values.Select(item => item.Reason)));
    }
}
