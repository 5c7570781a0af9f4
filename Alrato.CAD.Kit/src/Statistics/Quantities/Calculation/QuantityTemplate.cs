/*
 * Turns a quantity summary into text by filling {Name} placeholders in a template. Render first
 * builds a table holding only the values that make sense for the summary's kind. It then scans the
 * template once, turning a literal backslash-n into a newline and throwing on an unknown, unclosed
 * or stray brace. Default gives one template per kind. LegacyAreaDefault has no {AreaMethod}, so
 * Render rejects it for object-sum summaries.
 */
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using System.Globalization;

namespace Alrato.CAD.Kit.Statistics.Quantities.Calculation;

public static class QuantityTemplate
{
    internal const string LegacyAreaDefault = "净面积：{Area} {AreaUnit}\\n总边界长：{BoundaryLength} {LengthUnit}";
    public static string Default(QuantityKind kind) => kind switch
    {
        QuantityKind.Length => "总长度：{Length} {LengthUnit}",
        QuantityKind.Area => "{AreaMethod}：{Area} {AreaUnit}\\n总边界长：{BoundaryLength} {LengthUnit}",
        _ => "块数量：{Count}\\n{Groups}"
    };
    public static string Render(string template, QuantitySummary summary, QuantityOptions options, string groupText = "")
    {
        if (string.IsNullOrWhiteSpace(template)) throw new ArgumentException("标记模板不能为空。");
        // An object-sum summary must name its area measure in the output, so the template is
        // checked before any value is filled.
        if (summary.Kind == QuantityKind.Area && summary.AreaMode == AreaMeasureMode.ObjectSum && !template.Contains("{AreaMethod}")) throw new ArgumentException("对象面积累加的模板须包含 {AreaMethod}，以明确统计口径。");
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["LengthUnit"] = summary.TargetUnit.Name,
            ["AreaUnit"] = summary.TargetUnit.Name + "²",
            ["Groups"] = groupText
        };
        // Only keys for the summary's kind are added, so {Area} in a length template fails later
        // as an unsupported placeholder. {OuterPerimeter} exists only when the summary has one.
        if (summary.Kind == QuantityKind.Length) values["Length"] = FormatNumber(summary.Value, options.LengthDigits);
        if (summary.Kind == QuantityKind.Area)
        {
            values["Area"] = FormatNumber(summary.Value, options.AreaDigits);
            values["AreaMethod"] = QuantityRules.AreaModeName(summary.AreaMode);
            if (summary.HasOuterPerimeter) values["OuterPerimeter"] = FormatNumber(summary.OuterPerimeter, options.LengthDigits);
            values["BoundaryLength"] = FormatNumber(summary.BoundaryLength, options.LengthDigits);
        }
        if (summary.Kind == QuantityKind.Blocks) values["Count"] = FormatNumber(summary.Value, 0);
        var outputText = new System.Text.StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            // Matches the two characters backslash and n, not a newline character, so the template
            // text "A\nB" renders as two lines.
            if (template[i] == '\\' && i + 1 < template.Length && template[i + 1] == 'n') { outputText.Append('\n'); i++; continue; }
            if (template[i] == '}') throw new ArgumentException("模板有未配对的右花括号。");
            if (template[i] != '{') { outputText.Append(template[i]); continue; }
            // There is no escape for braces. A '{' inside a token becomes part of the token name
            // and fails the lookup.
            int end = template.IndexOf('}', i + 1);
            if (end < 0) throw new ArgumentException("模板占位符未闭合。");
            string token = template[(i + 1)..end];
            if (!values.TryGetValue(token, out var replacement)) throw new ArgumentException("当前统计不支持占位符：" + token);
            outputText.Append(replacement);
            i = end;
        }
        return outputText.ToString();
    }
    /// <summary>
    /// Uses fixed decimals in the current culture, so 3.14159 with 2 digits gives "3.14" or "3,14"
    /// depending on the culture's decimal separator.
    /// </summary>
    internal static string FormatNumber(double value, int digits) => value.ToString("F" + digits, CultureInfo.CurrentCulture);
}
