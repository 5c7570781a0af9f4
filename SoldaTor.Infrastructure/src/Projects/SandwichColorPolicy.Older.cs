/*
 * Works out a sandwich part's outer and inner face colors from one shared color and two per-face
 * colors, treating blank input as absent. Per-face colors take precedence, and the result records
 * whether the shared color was used and whether the inputs disagreed.
 */
using System;

namespace SoldaTor.Infrastructure.Projects;

/// <summary>Resolves sandwich face colors while flagging conflicting legacy input.</summary>
public static class SandwichColorPolicy
{
    public static SandwichColorResolution Resolve(string? commonColor, string? outerColor, string? innerColor)
    {
        string? common = Normalize(commonColor);
        string? outer = Normalize(outerColor);
        string? inner = Normalize(innerColor);
        // With neither face color, both faces take the common color. UsesCommonColor is true only
        // when that color is present.
        if (outer is null && inner is null) return new(common, common, common is not null, false);
        // A conflict needs a common color that is either missing on one face or differs
        // case-insensitively from one. For example, common "Red", outer "red" and no inner gives
        // outer "red", inner null and a conflict.
        bool conflicting = common is not null && (outer is null || inner is null
            || !string.Equals(common, outer, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(common, inner, StringComparison.OrdinalIgnoreCase));
        return new(outer, inner, false, conflicting);
    }

    private static string? Normalize(string? color) => color is null || color.Trim() is { Length: 0 } ? null : color.Trim();
}

public sealed class SandwichColorResolution
{
    internal SandwichColorResolution(string? outerColor, string? innerColor, bool usesCommonColor, bool hasConflictingInputs)
    {
        OuterColor = outerColor; InnerColor = innerColor; UsesCommonColor = usesCommonColor; HasConflictingInputs = hasConflictingInputs;
    }
    public string? OuterColor { get; }
    public string? InnerColor { get; }
    public bool UsesCommonColor { get; }
    public bool HasConflictingInputs { get; }
}
