/*
 * Describes which project material each shoubian usage maps to, keyed by an identity built from
 * number, thickness, source material, effective colour and expand width. Name and
 * ProjectMaterialId are not part of that key, so two records differing only there count as the
 * same usage. Create turns a usage into a reference, Snapshot returns a new object with the same
 * values, and Merge lets incoming references override existing ones with the same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SoldaTor.Infrastructure.Projects;

public sealed class ShoubianMaterialUsage
{
    public string ShouBianNumber { get; set; } = string.Empty;
    public string ShouBianName { get; set; } = string.Empty;
    public string Thickness { get; set; } = string.Empty;
    public string SourceMaterial { get; set; } = string.Empty;
    public string EffectiveColor { get; set; } = string.Empty;
    public double? ExpandWidthMm { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string IdentityKey => BuildIdentityKey(
        ShouBianNumber, Thickness, SourceMaterial, EffectiveColor, ExpandWidthMm);

    public ShoubianMaterialUsage Snapshot() => new()
    {
        ShouBianNumber = ShouBianNumber,
        ShouBianName = ShouBianName,
        Thickness = Thickness,
        SourceMaterial = SourceMaterial,
        EffectiveColor = EffectiveColor,
        ExpandWidthMm = ExpandWidthMm
    };

    /// <summary>
    /// Each text part is trimmed and upper-cased invariantly, with blank becoming empty. The width
    /// uses up to three decimals in invariant culture. Prefixing every part with its length keeps a
    /// "|" inside a value from colliding. Example: " a1 ", "2", "", "Red", 1.25 gives
    /// "2:A1|1:2|0:|3:RED|4:1.25". Widths 1.25 and 1.2504 share a key.
    /// </summary>
    internal static string BuildIdentityKey(
        string shouBianNumber, string thickness, string sourceMaterial,
        string effectiveColor, double? expandWidthMm) => string.Join("|",
        Encode(Normalize(shouBianNumber)), Encode(Normalize(thickness)), Encode(Normalize(sourceMaterial)),
        Encode(Normalize(effectiveColor)),
        Encode(expandWidthMm?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty));

    private static string Normalize(string value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty
        : value.Trim().ToUpperInvariant();

    private static string Encode(string value) => $"{value.Length}:{value}";
}

public sealed class ShoubianProjectMaterialReference
{
    public string ShouBianNumber { get; set; } = string.Empty;
    public string ShouBianName { get; set; } = string.Empty;
    public string Thickness { get; set; } = string.Empty;
    public string SourceMaterial { get; set; } = string.Empty;
    public string EffectiveColor { get; set; } = string.Empty;
    public string ProjectMaterialId { get; set; } = string.Empty;
    public double? ExpandWidthMm { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string IdentityKey => ShoubianMaterialUsage.BuildIdentityKey(
        ShouBianNumber, Thickness, SourceMaterial, EffectiveColor, ExpandWidthMm);

    /// <summary>
    /// A null usage throws, and the material ID is trimmed, with null stored as empty.
    /// </summary>
    public static ShoubianProjectMaterialReference Create(
        ShoubianMaterialUsage usage, string projectMaterialId)
    {
        if (usage == null) throw new ArgumentNullException(nameof(usage));
        return new ShoubianProjectMaterialReference
        {
            ShouBianNumber = usage.ShouBianNumber,
            ShouBianName = usage.ShouBianName,
            Thickness = usage.Thickness,
            SourceMaterial = usage.SourceMaterial,
            EffectiveColor = usage.EffectiveColor,
            ExpandWidthMm = usage.ExpandWidthMm,
            ProjectMaterialId = projectMaterialId?.Trim() ?? string.Empty
        };
    }

    public ShoubianProjectMaterialReference Snapshot() => new()
    {
        ShouBianNumber = ShouBianNumber,
        ShouBianName = ShouBianName,
        Thickness = Thickness,
        SourceMaterial = SourceMaterial,
        EffectiveColor = EffectiveColor,
        ExpandWidthMm = ExpandWidthMm,
        ProjectMaterialId = ProjectMaterialId
    };
}

public static class ShoubianProjectMaterialReferenceSet
{
    /// <summary>
    /// Null arguments throw. Among updates with the same key the last one wins, existing references
    /// with that key are dropped, and all results are snapshots. The output is ordered by number,
    /// then colour, both ignoring case.
    /// </summary>
    public static IReadOnlyList<ShoubianProjectMaterialReference> Merge(
        IEnumerable<ShoubianProjectMaterialReference> existing,
        IEnumerable<ShoubianProjectMaterialReference> updates)
    {
        if (existing == null) throw new ArgumentNullException(nameof(existing));
        if (updates == null) throw new ArgumentNullException(nameof(updates));
        var merged = updates.GroupBy(x => x.IdentityKey, StringComparer.Ordinal)
            .Select(x => x.Last().Snapshot()).ToList();
        var updatedKeys = merged.Select(x => x.IdentityKey).ToHashSet(StringComparer.Ordinal);
        return existing.Where(x => !updatedKeys.Contains(x.IdentityKey))
            .Select(x => x.Snapshot()).Concat(merged)
            .OrderBy(x => x.ShouBianNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.EffectiveColor, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// Usage and Message default to empty values, while ProjectMaterialId and Material remain null
/// until assigned.
/// </summary>
public sealed class ShoubianMaterialResolution
{
    public ShoubianMaterialUsage Usage { get; set; } = new();
    public string ProjectMaterialId { get; set; }
    public ProjectMaterial Material { get; set; }
    public ShoubianMaterialReferenceStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}
