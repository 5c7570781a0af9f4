/*
 * Immutable records describe hatch fill patterns: each pattern item has a name, description, type
 * and a list of line definitions, and each line has an angle, origin, offset and optional dash
 * segments.
 */
using System;
using System.Collections.Generic;

namespace Alrato.UI.CAD.Hatch;

public sealed record CadHatchLineDefinition(
    double AngleDegrees,
    double OriginX,
    double OriginY,
    double DeltaX,
    double DeltaY,
    IReadOnlyList<double>? DashSegments = null)
{
    /// <summary>
    /// Spreading into a collection expression copies the caller's dash list, so later changes to
    /// that list don't show here; null becomes empty, which IsContinuous reports as a continuous
    /// line.
    /// </summary>
    public IReadOnlyList<double> DashSegments { get; init; } = DashSegments is null
        ? []
        : [.. DashSegments];

    public bool IsContinuous => DashSegments.Count == 0;
}

public sealed record CadHatchPatternItem
{
    public const string SolidName = "SOLID";

    public static CadHatchPatternItem Solid { get; } = new(
        SolidName,
        "实体纯色填充",
        CadHatchPatternType.Solid);

    public CadHatchPatternItem(
        string name,
        string description = "",
        CadHatchPatternType patternType = CadHatchPatternType.Predefined,
        IEnumerable<CadHatchLineDefinition>? lines = null,
        bool isMissing = false)
    {
        // A blank name falls back to SOLID, so IsSolid is true even when patternType is
        // Predefined.
        Name = string.IsNullOrWhiteSpace(name) ? SolidName : name;
        Description = description ?? string.Empty;
        PatternType = patternType;
        Lines = lines is null
            ? []
            : [.. lines];
        IsMissing = isMissing;
    }

    public string Name { get; init; }
    public string Description { get; init; }
    public CadHatchPatternType PatternType { get; init; }
    public IReadOnlyList<CadHatchLineDefinition> Lines { get; init; }
    public bool IsMissing { get; init; }
    public bool IsSolid => PatternType == CadHatchPatternType.Solid || Name.Equals(SolidName, StringComparison.OrdinalIgnoreCase);
    public string DisplayText => string.IsNullOrWhiteSpace(Description) ? Name : $"{Name} ({Description})";
    /// <summary>
    /// Both texts are two lines split by a newline; the missing variant leaves out Description.
    /// </summary>
    public string DetailsText => IsMissing
        ? $"填充图案：{Name}\n未在当前目录加载，保留原配置名称。"
        : $"填充图案：{Name}\n说明：{Description}";

    public override string ToString() => DisplayText;
}
