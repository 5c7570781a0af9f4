/*
 * Builds the hatch pattern catalog for a drawing. MEASUREMENT picks the standard file, the host
 * file search finds it, and every other .pat in the same folder counts as custom. Each file passes
 * a size check and the PAT parser; non-solid patterns with no lines are dropped, and descriptions
 * holding U+FFFD are blanked. Results are wrapped in snapshots sorted once, so each provider hands
 * back a fixed list. Host and I/O failures are written to debug output and become null or empty
 * results instead of exceptions.
 */
using System.Diagnostics;
using System.Globalization;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

using Alrato.UI.CAD.Hatch;

namespace Alrato.CAD.Kit.Hatches.Tools.Interaction;

/// <summary>HostApplicationServices.FindFile 发现官方与自定义 PAT</summary>
internal sealed record HatchEditCatalog(ICadHatchPatternProvider Standard, ICadHatchPatternProvider Custom)
{
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes; a larger file is rejected whole and contributes no patterns.
    /// </summary>
    private const long MaxPatternFileBytes = 1024L * 1024;

    /// <summary>
    /// Standard patterns come from acad.pat or acadiso.pat as MEASUREMENT selects (found on the
    /// support path); custom patterns from the other .pat files beside it, one installed pattern
    /// file each. A file that cannot be found or read gives no patterns.
    /// </summary>
    internal static HatchEditCatalog Read(Database database)
    {
        // MEASUREMENT 1 means metric; any other value, including null from a failed read, falls
        // back to acad.pat.
        var standardName = ReadSystemVariable("MEASUREMENT") == "1" ? "acadiso.pat" : "acad.pat";
        var standardPath = FindPatternFile(database, standardName);
        IReadOnlyList<CadHatchPatternItem> standard = standardPath is null ? [] : ReadPatterns(standardPath);
        var custom = new List<CadHatchPatternItem>();
        // Custom discovery hangs on the standard file: if it was not found, there is no folder and
        // the custom list stays empty.
        var folder = standardPath is null ? null : Path.GetDirectoryName(standardPath);
        if (folder is not null && Directory.Exists(folder))
            foreach (var file in Directory.GetFiles(folder, "*.pat"))
            {
                var name = Path.GetFileName(file);
                // Both standard names are skipped, case-insensitively, so the unused one (acad.pat
                // in a metric drawing) is not listed as custom.
                if (name.Equals("acad.pat", StringComparison.OrdinalIgnoreCase) || name.Equals("acadiso.pat", StringComparison.OrdinalIgnoreCase)) continue;
                custom.AddRange(ReadPatterns(file));
            }
        return new HatchEditCatalog(new Snapshot(standard), new Snapshot(custom));
    }

    private static string? ReadSystemVariable(string name)
    {
        try
        {
            // Invariant culture makes the system variable's value compare against "1" the same way
            // under any locale.
            return Convert.ToString(Application.GetSystemVariable(name), CultureInfo.InvariantCulture);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception error)
        {
            Debug.WriteLine($"[FsCadHatch][Catalog] {name}: {error.ErrorStatus}");
            return null;
        }
    }

    private static string? FindPatternFile(Database database, string name)
    {
        try
        {
            // Only host runtime exceptions are caught here; any other exception from the search
            // propagates to Read.
            return HostApplicationServices.Current.FindFile(name, database, FindFileHint.Default);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception error)
        {
            Debug.WriteLine($"[FsCadHatch][Catalog] find {name}: {error.ErrorStatus}");
            return null;
        }
    }

    private static IReadOnlyList<CadHatchPatternItem> ReadPatterns(string path)
    {
        try
        {
            using var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            // The length is checked before any parsing, so an oversized file is never read into
            // memory.
            if (file.Length > MaxPatternFileBytes)
                throw new InvalidDataException("图案目录超过读取上限。");

            // With no byte order mark the reader decodes UTF-8, and bytes invalid there become
            // U+FFFD.
            using var reader = new StreamReader(file, true);
            return [.. CadHatchPatternProvider.LoadFromPatStream(reader)
                .Where(item => item.IsSolid || item.Lines.Count > 0)
                .Select(item => item.Description.Contains('\uFFFD')
                    ? item with { Description = "" }
                    : item)];
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException)
        {
            Debug.WriteLine($"[FsCadHatch][Catalog] read {path}: {error}");
            return [];
        }
    }

    private sealed class Snapshot(IEnumerable<CadHatchPatternItem> items) : ICadHatchPatternProvider
    {
        /// <summary>
        /// Sorting by !IsSolid puts solid patterns first, since false orders before true; names
        /// follow case-insensitively, e.g. SOLID, ANSI31, brick.
        /// </summary>
        private readonly IReadOnlyList<CadHatchPatternItem> _items =
            [.. items.OrderBy(item => !item.IsSolid)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)];

        public IReadOnlyList<CadHatchPatternItem> GetHatchPatterns() => _items;
    }
}
