/*
 * Describes one material entry in a project: panel classification, widths, thicknesses, outer,
 * core and inner layer properties, and open-ended Extensions. The three source catalog fields are
 * marked JsonIgnore, so System.Text.Json neither writes nor reads them, and a material read back
 * from JSON has them null. Snapshot copies the entry under a new or given id, which lets one
 * material seed another project entry.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.Infrastructure.Projects;

public sealed class ProjectMaterial
{
    /// <summary>
    /// Every new instance gets a fresh id. Deserialization overwrites it when the JSON supplies
    /// one.
    /// </summary>
    public string ProjectMaterialId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Held in memory only; see the overview about JsonIgnore.
    /// </summary>
    [JsonIgnore]
    public string SourceCatalogItemId { get; set; }
    [JsonIgnore]
    public string SourceCatalogName { get; set; }
    [JsonIgnore]
    public string SourceCategoryName { get; set; }
    public string PanelType { get; set; }
    public string MaterialCode { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;
    public ProjectMaterialInstallationPosition InstallationPosition { get; set; }
    public ProjectPanelKind PanelKind { get; set; }
    public string Profile { get; set; }
    /// <summary>
    /// Sizes ending in Mm are nullable, so an unknown value stays null instead of reading as zero.
    /// </summary>
    public double? EffectiveWidthMm { get; set; }
    public double? RawMaterialWidthMm { get; set; }
    public double? OuterRawMaterialWidthMm { get; set; }
    public double? InnerRawMaterialWidthMm { get; set; }
    public double? ExpandWidthMm { get; set; }
    public string RebarDiameter { get; set; }
    public double? YieldRate { get; set; }
    public string DecorationSurface { get; set; }
    public double? ThicknessMm { get; set; }
    public double? ProfileHeightMm { get; set; }
    public double? ProfilePitchMm { get; set; }
    public double? OuterThicknessMm { get; set; }
    public string OuterColor { get; set; }
    public string OuterCoating { get; set; }
    public string OuterCorrosionProtection { get; set; }
    public double? CoreThicknessMm { get; set; }
    public string CoreMaterial { get; set; }
    public double? InnerThicknessMm { get; set; }
    public string InnerColor { get; set; }
    public string InnerCoating { get; set; }
    public string InnerCorrosionProtection { get; set; }
    public string Color { get; set; }
    public string Coating { get; set; }
    public string Substrate { get; set; }
    public string Strength { get; set; }
    public string Manufacturer { get; set; }
    public string CorrosionProtection { get; set; }
    public string Remark { get; set; }
    /// <summary>
    /// A free-form string, separate from the project's numeric Revision.
    /// </summary>
    public string Revision { get; set; }
    /// <summary>
    /// Keys are compared ordinally, so "Color" and "color" are separate entries.
    /// </summary>
    public Dictionary<string, JsonElement> Extensions { get; set; }
        = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to true, so a material read from JSON that lacks this field counts as active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Copies every other property, including the in-memory source catalog fields, but never the
    /// original id. A null argument gives a fresh id, and Snapshot("abc") gives an entry whose id
    /// is "abc". Extensions is passed through ProjectMaterialCatalogMapper.CloneExtensions instead
    /// of being assigned directly.
    /// </summary>
    public ProjectMaterial Snapshot(string projectMaterialId = null)
    {
        return new ProjectMaterial
        {
            ProjectMaterialId = projectMaterialId ?? Guid.NewGuid().ToString("N"),
            SourceCatalogItemId = SourceCatalogItemId,
            SourceCatalogName = SourceCatalogName,
            SourceCategoryName = SourceCategoryName,
            PanelType = PanelType,
            MaterialCode = MaterialCode,
            MaterialName = MaterialName,
            InstallationPosition = InstallationPosition,
            PanelKind = PanelKind,
            Profile = Profile,
            EffectiveWidthMm = EffectiveWidthMm,
            RawMaterialWidthMm = RawMaterialWidthMm,
            OuterRawMaterialWidthMm = OuterRawMaterialWidthMm,
            InnerRawMaterialWidthMm = InnerRawMaterialWidthMm,
            ExpandWidthMm = ExpandWidthMm,
            RebarDiameter = RebarDiameter,
            YieldRate = YieldRate,
            DecorationSurface = DecorationSurface,
            ThicknessMm = ThicknessMm,
            ProfileHeightMm = ProfileHeightMm,
            ProfilePitchMm = ProfilePitchMm,
            OuterThicknessMm = OuterThicknessMm,
            OuterColor = OuterColor,
            OuterCoating = OuterCoating,
            OuterCorrosionProtection = OuterCorrosionProtection,
            CoreThicknessMm = CoreThicknessMm,
            CoreMaterial = CoreMaterial,
            InnerThicknessMm = InnerThicknessMm,
            InnerColor = InnerColor,
            InnerCoating = InnerCoating,
            InnerCorrosionProtection = InnerCorrosionProtection,
            Color = Color,
            Coating = Coating,
            Substrate = Substrate,
            Strength = Strength,
            Manufacturer = Manufacturer,
            CorrosionProtection = CorrosionProtection,
            Remark = Remark,
            Revision = Revision,
            Extensions = ProjectMaterialCatalogMapper.CloneExtensions(Extensions),
            IsActive = IsActive
        };
    }
}
