/*
 * Describes where a material is used in a project and links that material's identity to a
 * registered project material id. Both types derive IdentityKey through one shared builder, so a
 * usage and a reference with the same number, thickness, source material, color and expand width
 * get equal keys and can be matched. ShouBianName and ProjectMaterialId are not part of the key.
 * The key is left out of JSON and rebuilt on each read, and Snapshot gives a field-by-field copy.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace SoldaTor.Infrastructure.Projects;

/// <summary>
/// A material reference inside a design project, identified by ShouBianNumber and its specification.
/// </summary>
public sealed class ShoubianMaterialUsage
{
    public string ShouBianNumber { get; set; } = string.Empty;
    public string ShouBianName { get; set; } = string.Empty;
    public string Thickness { get; set; } = string.Empty;
    public string SourceMaterial { get; set; } = string.Empty;
    public string EffectiveColor { get; set; } = string.Empty;
    public double? ExpandWidthMm { get; set; }

    /// <summary>
    /// Stable identity key built from ShouBianNumber + Thickness + SourceMaterial + EffectiveColor + ExpandWidthMm.
    /// Normalization trims and uppercases string parts so spacing/casing differences do not create duplicates.
    /// </summary>
    [JsonIgnore]
    public string IdentityKey
    {
        get
        {
            return BuildIdentityKey(
                ShouBianNumber,
                Thickness,
                SourceMaterial,
                EffectiveColor,
                ExpandWidthMm);
        }
    }

    public ShoubianMaterialUsage Snapshot()
    {
        return new ShoubianMaterialUsage
        {
            ShouBianNumber = ShouBianNumber,
            ShouBianName = ShouBianName,
            Thickness = Thickness,
            SourceMaterial = SourceMaterial,
            EffectiveColor = EffectiveColor,
            ExpandWidthMm = ExpandWidthMm
        };
    }

    internal static string BuildIdentityKey(
        string shouBianNumber,
        string thickness,
        string sourceMaterial,
        string effectiveColor,
        double? expandWidthMm)
    {
        // Each part is normalized and then length-prefixed, so a "|" inside a value cannot shift
        // part boundaries. For example, " ab ", "1.2", blank, blank and width 600.5 give
        // "2:AB|3:1.2|0:|0:|5:600.5". Width is rounded to three decimals with no trailing zeros
        // (1.0 becomes "1"), and a null width ("0:") stays distinct from zero ("1:0").
        return string.Join("|",
            Encode(Normalize(shouBianNumber)),
            Encode(Normalize(thickness)),
            Encode(Normalize(sourceMaterial)),
            Encode(Normalize(effectiveColor)),
            Encode(expandWidthMm?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty));
    }

    private static string Normalize(string value)
    {
        // Blank or whitespace-only input becomes empty; anything else is trimmed and upper-cased
        // with invariant rules.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }

    private static string Encode(string value)
    {
        return string.Format("{0}:{1}", value.Length, value);
    }
}

/// <summary>
/// A project-scoped link from a ShouBian identity/specification to a project material id registered in PL.
/// </summary>
public sealed class ShoubianProjectMaterialReference
{
    public string ShouBianNumber { get; set; } = string.Empty;
    public string ShouBianName { get; set; } = string.Empty;
    public string Thickness { get; set; } = string.Empty;
    public string SourceMaterial { get; set; } = string.Empty;
    public string EffectiveColor { get; set; } = string.Empty;
    public double? ExpandWidthMm { get; set; }
    public string ProjectMaterialId { get; set; } = string.Empty;

    /// <summary>
    /// Mirrors the ShoubianMaterialUsage identity key.
    /// </summary>
    [JsonIgnore]
    public string IdentityKey
    {
        get
        {
            return ShoubianMaterialUsage.BuildIdentityKey(
                ShouBianNumber,
                Thickness,
                SourceMaterial,
                EffectiveColor,
                ExpandWidthMm);
        }
    }

    /// <summary>
    /// Copies all identity fields from the usage. A null usage throws, and the id is trimmed, with
    /// null stored as empty.
    /// </summary>
    public static ShoubianProjectMaterialReference Create(ShoubianMaterialUsage usage, string projectMaterialId)
    {
        if (usage == null)
        {
            throw new ArgumentNullException(nameof(usage));
        }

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

    /// <summary>
    /// Unlike the usage snapshot, this copy also carries ProjectMaterialId.
    /// </summary>
    public ShoubianProjectMaterialReference Snapshot()
    {
        return new ShoubianProjectMaterialReference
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
}
