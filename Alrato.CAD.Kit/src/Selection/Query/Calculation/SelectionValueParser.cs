using System.Globalization;
using Alrato.CAD.Kit.Selection.Query.Models;

namespace Alrato.CAD.Kit.Selection.Query.Calculation;

/// <summary>
/// Turns typed text into the value a field compares against, in the same spelling the snapshot
/// reader produces: upper-case DXF names, "ByLayer"/"ByBlock"/"ACI:n"/"RGB:r,g,b" colours,
/// lineweight member names (a number in millimetres is accepted), invariant numbers for text
/// height. Glob text is kept as typed, since it is matched as a pattern.
/// </summary>
public static class SelectionValueParser
{
    public static SelectionValue Parse(SelectionField field, string text,
        SelectionOperator operation = SelectionOperator.Equal, string category = "", bool? solid = null)
    {
        var kind = SelectionFieldNames.Kind(field);
        var value = (text ?? "").Trim();
        var isPattern = kind == SelectionValueKind.Pattern;
        if (value.Length == 0 && !(isPattern && (category.Length != 0 || solid is not null)))
            throw new ArgumentException(SelectionFieldNames.Label(field) + "的值不能为空。");
        if (operation == SelectionOperator.Glob)
        {
            if (kind == SelectionValueKind.Number) throw new ArgumentException("数值属性不支持通配符。");
            return new SelectionValue(kind, value) { Category = category ?? "", IsSolid = solid };
        }
        return kind switch
        {
            SelectionValueKind.Number => new SelectionValue(kind, "", Number(value, field)),
            SelectionValueKind.Text => new SelectionValue(kind, value.ToUpperInvariant()),
            SelectionValueKind.Color => new SelectionValue(kind, Color(value)),
            SelectionValueKind.LineWeight => new SelectionValue(kind, LineWeight(value)),
            SelectionValueKind.Pattern => new SelectionValue(kind, value) { Category = category ?? "", IsSolid = solid },
            _ => new SelectionValue(kind, value),
        };
    }

    private static double Number(string text, SelectionField field)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            double.IsNaN(number) || double.IsInfinity(number))
            throw new ArgumentException(SelectionFieldNames.Label(field) + "必须是有限数字：" + text);
        return number;
    }

    private static string Color(string text)
    {
        if (text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || text.Equals("随层", StringComparison.Ordinal)) return "ByLayer";
        if (text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) || text.Equals("随块", StringComparison.Ordinal)) return "ByBlock";
        var aci = text.StartsWith("ACI:", StringComparison.OrdinalIgnoreCase) ? text.Substring(4) : text;
        if (int.TryParse(aci, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            if (index < 1 || index > 255) throw new ArgumentException("ACI 颜色号必须在 1～255 之间：" + text);
            return "ACI:" + index.ToString(CultureInfo.InvariantCulture);
        }
        if (text.StartsWith("RGB:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = text.Substring(4).Split(',');
            if (parts.Length == 3 && parts.All(part => int.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var c) && c <= 255))
                return "RGB:" + string.Join(",", parts.Select(part => int.Parse(part.Trim(), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
            throw new ArgumentException("RGB 颜色须为 RGB:r,g,b，各分量 0～255：" + text);
        }
        throw new ArgumentException("无法识别的颜色：" + text + "（可用 ByLayer、ByBlock、1～255 或 RGB:r,g,b）");
    }

    private static string LineWeight(string text)
    {
        var names = Enum.GetNames(typeof(Autodesk.AutoCAD.DatabaseServices.LineWeight));
        var name = names.FirstOrDefault(item => item.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (name is not null) return name;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var millimeters))
        {
            var candidate = "LineWeight" + ((int)Math.Round(millimeters * 100)).ToString("000", CultureInfo.InvariantCulture);
            name = names.FirstOrDefault(item => item == candidate);
            if (name is not null) return name;
        }
        throw new ArgumentException("无法识别的线宽：" + text);
    }
}
