/*
 * Defines the stored shape of a design project: the project record with its cutting tolerances and
 * revision counter, the drawings registered to it by relative path, and its materials.
 * DesignProject.Create stamps a new identity, schema version and matching timestamps.
 * ProjectMaterial.Snapshot copies a material under a new or supplied id.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Infrastructure.Projects;

public sealed class DesignProject
{
    /// <summary>
    /// Create writes this into SchemaVersion; an object built with new DesignProject() keeps the
    /// int default 0 unless it is assigned.
    /// </summary>
    public const int CurrentSchemaVersion = 3;
    /// <summary>
    /// Millimetre defaults for the two tolerance properties below: width 1 mm and length 3 mm.
    /// </summary>
    public const double DefaultPanelCuttingWidthToleranceMm = 1d;
    public const double DefaultPanelCuttingLengthToleranceMm = 3d;
    public const string PanelCuttingWidthToleranceLabel = "板宽下料允许偏差（mm）";
    public const string PanelCuttingLengthToleranceLabel = "板长下料允许偏差（mm）";

    public int SchemaVersion { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectNo { get; set; }
    /// <summary>
    /// Both timestamps default to construction time. Create overwrites them with one shared value,
    /// so a fresh project has CreatedAtUtc equal to ModifiedAtUtc.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public double PanelCuttingWidthToleranceMm { get; set; } = DefaultPanelCuttingWidthToleranceMm;

    public double PanelCuttingLengthToleranceMm { get; set; } = DefaultPanelCuttingLengthToleranceMm;
    /// <summary>
    /// Starts at 0 and is not set by Create. DesignProjectService.UpdateProjectInfo compares it
    /// with the caller's expected value to detect a newer copy on disk.
    /// </summary>
    public long Revision { get; set; }

    internal (double Width, double Length)? PersistedPanelCuttingTolerances { get; set; }
    public List<ProjectDrawing> Drawings { get; set; } = new();
    public List<ProjectMaterial> Materials { get; set; } = new();

    /// <summary>
    /// Trims the name (null becomes empty) and the number, and stores a blank number as null; an
    /// empty name is not rejected here. ProjectId is a new GUID in the 32-digit "N" form without
    /// hyphens. Passing now fixes both timestamps; otherwise the current UTC time is used.
    /// </summary>
    public static DesignProject Create(string projectName, string? projectNo = null, DateTimeOffset? now = null)
    {
        var timestamp = now ?? DateTimeOffset.UtcNow;
        return new DesignProject
        {
            SchemaVersion = CurrentSchemaVersion,
            ProjectId = Guid.NewGuid().ToString("N"),
            ProjectName = (projectName ?? string.Empty).Trim(),
            ProjectNo = string.IsNullOrWhiteSpace(projectNo) ? null : projectNo.Trim(),
            CreatedAtUtc = timestamp,
            ModifiedAtUtc = timestamp
        };
    }
}

/// <summary>
/// A drawing registration is a DrawingId plus DWG and CFG paths relative to the project root. The
/// service compares all three case-insensitively.
/// </summary>
public sealed class ProjectDrawing
{
    public string DrawingId { get; set; } = string.Empty;
    public string DwgRelativePath { get; set; } = string.Empty;
    public string ConfigRelativePath { get; set; } = string.Empty;
}

public sealed class ProjectMaterial
{
    /// <summary>
    /// Each new material gets a fresh 32-digit GUID; Snapshot replaces it unless an id is passed
    /// in.
    /// </summary>
    public string ProjectMaterialId { get; set; } = Guid.NewGuid().ToString("N");
    public string MaterialCode { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json skips the three source catalog properties on write and read. They live only
    /// in memory, come back null after a round trip, and Snapshot still copies them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SourceCatalogItemId { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? SourceCatalogName { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? SourceCategoryName { get; set; }

    public string? PanelType { get; set; }
    public ProjectMaterialInstallationPosition InstallationPosition { get; set; }
    public ProjectPanelKind PanelKind { get; set; }
    public string? Profile { get; set; }
    public double? EffectiveWidthMm { get; set; }
    public double? RawMaterialWidthMm { get; set; }
    public double? OuterRawMaterialWidthMm { get; set; }
    public double? InnerRawMaterialWidthMm { get; set; }
    public double? ExpandWidthMm { get; set; }
    public string? RebarDiameter { get; set; }
    public double? YieldRate { get; set; }
    public string? DecorationSurface { get; set; }
    public double? ThicknessMm { get; set; }
    public double? ProfileHeightMm { get; set; }
    public double? ProfilePitchMm { get; set; }
    public string? JointType { get; set; }
    public double? OuterThicknessMm { get; set; }
    public string? OuterColor { get; set; }
    public string? OuterCoating { get; set; }
    public string? OuterCorrosionProtection { get; set; }
    public string? OuterTexture { get; set; }
    public double? CoreThicknessMm { get; set; }
    public string? CoreMaterial { get; set; }
    public double? InnerThicknessMm { get; set; }
    public string? InnerColor { get; set; }
    public string? InnerCoating { get; set; }
    public string? InnerCorrosionProtection { get; set; }
    public string? InnerTexture { get; set; }
    public string? Color { get; set; }
    public string? Coating { get; set; }
    public string? Substrate { get; set; }
    public string? Strength { get; set; }
    public string? Manufacturer { get; set; }
    public string? CorrosionProtection { get; set; }
    public string? Remark { get; set; }
    public string? Revision { get; set; }
    /// <summary>
    /// Keys compare ordinally, so "Foo" and "foo" are separate entries.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement> Extensions { get; set; }
        = new(StringComparer.Ordinal);
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Copies every property, including the JSON-ignored catalog source fields and IsActive. With
    /// no argument the copy gets a new id and becomes a separate material; passing the original id
    /// keeps the identity. Extensions goes through ProjectMaterialCatalogMapper.CloneExtensions
    /// instead of direct assignment. A property added to the class must also be listed here, or
    /// snapshots leave it at its default.
    /// </summary>
    public ProjectMaterial Snapshot(string? projectMaterialId = null) => new()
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
        JointType = JointType,
        OuterThicknessMm = OuterThicknessMm,
        OuterColor = OuterColor,
        OuterCoating = OuterCoating,
        OuterCorrosionProtection = OuterCorrosionProtection,
        OuterTexture = OuterTexture,
        CoreThicknessMm = CoreThicknessMm,
        CoreMaterial = CoreMaterial,
        InnerThicknessMm = InnerThicknessMm,
        InnerColor = InnerColor,
        InnerCoating = InnerCoating,
        InnerCorrosionProtection = InnerCorrosionProtection,
        InnerTexture = InnerTexture,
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
