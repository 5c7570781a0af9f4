/*
 * Sorts a dimension's override string into one kind by ordered tests and, separately, renders it
 * as one quoted, escaped line for reports; neither method changes the input.
 */
using System.Globalization;
using System.Text;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;

/// <summary>Classifies dimension override expressions without transforming them.</summary>
public static class DimensionTextOverrideClassifier {
    /// <summary>Classifies the current user override expression.</summary>
    /// <param name="text">The current override text.</param>
    /// <returns>The closed classification defined by the dimension contract.</returns>
    public static DimensionTextOverrideKind Classify(string? text) {
        // Null and empty both mean the measured value is shown; empty must be tested here because
        // IsNullOrWhiteSpace also matches it.
        if (text == null || text.Length == 0) return DimensionTextOverrideKind.DefaultMeasurement;
        if (string.IsNullOrWhiteSpace(text)) return DimensionTextOverrideKind.Whitespace;
        // Field markers take priority, so text holding both "%<" and "<>" counts as a field
        // expression.
        if (text.IndexOf("%<", StringComparison.Ordinal) >= 0) return DimensionTextOverrideKind.FieldExpression;
        // Only the exact string counts; " <>" falls through to MeasurementWithText.
        if (text == "<>") return DimensionTextOverrideKind.MeasurementPlaceholder;
        if (text.IndexOf("<>", StringComparison.Ordinal) >= 0) return DimensionTextOverrideKind.MeasurementWithText;
        // Backslashes, braces, line breaks, ± or "%%" anywhere mark formatted text; "A{B" is
        // FormattedText, while "AB" is LiteralText.
        return text.IndexOfAny(new[] { '\\', '{', '}', '\r', '\n', '±' }) >= 0 ||
            text.IndexOf("%%", StringComparison.Ordinal) >= 0
            ? DimensionTextOverrideKind.FormattedText
            : DimensionTextOverrideKind.LiteralText;
    }

    /// <summary>Returns a deterministic single-line quoted representation for reports.</summary>
    /// <param name="text">The original current override text.</param>
    /// <returns>A deterministic display representation without rewriting the original value.</returns>
    public static string DisplayOriginal(string? text) {
        // Kept apart from empty text, which renders as two quote marks.
        if (text is null) return "<null>";
        var builder = new StringBuilder("\"");
        foreach (var character in text) {
            switch (character) {
                case '\\':
                    builder.Append(@"\\");
                    continue;
                case '"':
                    builder.Append("\\\"");
                    continue;
                case '\r':
                    builder.Append(@"\r");
                    continue;
                case '\n':
                    builder.Append(@"\n");
                    continue;
                case '\t':
                    builder.Append(@"\t");
                    continue;
            }
            if (char.IsWhiteSpace(character) || char.IsControl(character) ||
                char.GetUnicodeCategory(character) == UnicodeCategory.Format) {
                builder.Append(@"\u").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
                continue;
            }
            builder.Append(character);
        }
        return builder.Append('"').ToString();
    }
}
