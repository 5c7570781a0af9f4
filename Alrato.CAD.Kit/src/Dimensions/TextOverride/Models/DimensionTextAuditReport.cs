/*
 * Holds the result for each audited dimension and rolls them up into report counts. Also formats
 * item values for the command-line listing. Whether an item may be offered for reset is decided in
 * one place, CanReset, and both ResettableCount and the command dialogue read it.
 */
using Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Models
{
    /// <summary>检查记录。</summary>
    public sealed record DimensionTextAuditItem(
        string Key,
        string OriginalText,
        bool OriginalTextAvailable,
        DimensionTextOverrideKind Kind,
        double? Measurement,
        double? LinearScaleFactor,
        int? DecimalPlaces,
        DimensionTextReadStatus Status,
        bool IsLocked = false,
        string? Reason = null)
    {
        /// <summary>
        /// Text that could not be read counts as no override, and so does a read but empty text.
        /// </summary>
        public bool HasOverride => OriginalTextAvailable && !string.IsNullOrEmpty(OriginalText);

        /// <summary>
        /// All four conditions must hold. Field expressions, locked items and items with a status
        /// other than Supported are never reset candidates, whatever their text.
        /// </summary>
        public bool CanReset =>
            Status == DimensionTextReadStatus.Supported &&
            !IsLocked &&
            HasOverride &&
            Kind != DimensionTextOverrideKind.FieldExpression;
    }

    public sealed class DimensionTextAuditReport
    {
        /// <summary>
        /// The items are copied into a read-only array, so later changes to the source sequence do
        /// not affect the report.
        /// </summary>
        internal DimensionTextAuditReport(IEnumerable<DimensionTextAuditItem> items)
        {
            Items = Array.AsReadOnly(items.ToArray());
        }

        public IReadOnlyList<DimensionTextAuditItem> Items { get; }

        /// <summary>
        /// Each count scans Items again on every access rather than caching a value.
        /// </summary>
        public int SupportedCount => Items.Count(item => item.Status == DimensionTextReadStatus.Supported);

        public int UnsupportedCount => Items.Count(item => item.Status == DimensionTextReadStatus.Unsupported);

        public int ReadFailedCount => Items.Count(item => item.Status == DimensionTextReadStatus.ReadFailed);

        public int ResettableCount => Items.Count(item => item.CanReset);
    }

    internal static class DimensionTextReportText
    {
        internal static string Describe(DimensionTextOverrideKind kind) =>
            kind switch
            {
                DimensionTextOverrideKind.DefaultMeasurement => "默认测量显示",
                DimensionTextOverrideKind.MeasurementPlaceholder => "精确测量占位符 <>",
                DimensionTextOverrideKind.Whitespace => "空白覆盖（可能隐藏文字）",
                DimensionTextOverrideKind.MeasurementWithText => "含测量占位符及其他内容",
                DimensionTextOverrideKind.LiteralText => "文字/数字覆盖（未判断数值正确性）",
                DimensionTextOverrideKind.FormattedText => "格式/公差/说明标记覆盖",
                DimensionTextOverrideKind.FieldExpression => "字段表达式（不复位）",
                _ => kind.ToString()
            };

        /// <summary>
        /// Tells text that was never read apart from text that was read and is empty, which the
        /// escaped display would otherwise show the same way.
        /// </summary>
        internal static string DisplayOriginal(DimensionTextAuditItem item) =>
            item.OriginalTextAvailable
                ? DimensionTextOverrideClassifier.DisplayOriginal(item.OriginalText)
                : "（原文未读到）";

        /// <summary>
        /// "R" with the invariant culture prints a round-trippable value with a period as decimal
        /// point, for example 12.5 as "12.5" even under a comma-decimal locale; null prints 未读到.
        /// </summary>
        internal static string DisplayNumber(double? value) =>
            value?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "未读到";
    }
}
