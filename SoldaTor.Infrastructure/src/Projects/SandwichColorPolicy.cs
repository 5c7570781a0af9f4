/*
 * Chooses outer and inner sandwich colours from an optional common colour and optional per-side
 * colours, treating null, empty and whitespace values as absent. With no side colour given, both
 * sides take the common colour. Otherwise the side values are used, and a conflict is flagged.
 */
namespace SoldaTor.Infrastructure.Projects;

public sealed class SandwichColorResolution
{
    internal SandwichColorResolution(
        string outerColor,
        string innerColor,
        bool usesCommonColor,
        bool hasConflictingInputs)
    {
        OuterColor = outerColor;
        InnerColor = innerColor;
        UsesCommonColor = usesCommonColor;
        HasConflictingInputs = hasConflictingInputs;
    }

    public string OuterColor { get; }
    public string InnerColor { get; }
    public bool UsesCommonColor { get; }
    public bool HasConflictingInputs { get; }
}

public static class SandwichColorPolicy
{
    public static SandwichColorResolution Resolve(string commonColor, string outerColor, string innerColor)
    {
        var normalizedCommon = Normalize(commonColor);
        var normalizedOuter = Normalize(outerColor);
        var normalizedInner = Normalize(innerColor);

        if (normalizedOuter == null && normalizedInner == null)
        {
            // UsesCommonColor is true only when a common colour actually exists, so three absent
            // inputs give two null sides and no flag.
            return new SandwichColorResolution(normalizedCommon, normalizedCommon, normalizedCommon != null, false);
        }

        // Conflict needs a common colour. Example: common "White", outer "white", inner missing is
        // a conflict because of the missing side, while common "White" with outer and inner both
        // "white" is not.
        var hasConflict = normalizedCommon != null &&
            (normalizedOuter == null || normalizedInner == null ||
             !string.Equals(normalizedCommon, normalizedOuter, System.StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(normalizedCommon, normalizedInner, System.StringComparison.OrdinalIgnoreCase));
        return new SandwichColorResolution(normalizedOuter, normalizedInner, false, hasConflict);
    }

    private static string Normalize(string color)
    {
        if (color == null)
        {
            return null;
        }

        var trimmed = color.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
