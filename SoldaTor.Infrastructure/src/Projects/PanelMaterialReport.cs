/*
 * Builds a read-only description of a panel material for display: a color line, a layer-by-layer
 * summary, the color inputs and a warning flag. Create normalizes every input. For sandwich
 * panels, it lets the current outer and inner colors replace the material's own when the color
 * policy's resolved pair differs from them. It then builds a PanelMaterialReportKey from the
 * material and the current colors. The summary and several properties read the normalized joint
 * type and textures back from that key, which compares by value over all its fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoldaTor.Infrastructure.Projects
{
    /// <summary>
    /// 只读板材描述：颜色文本、分层摘要与颜色输入。
    /// </summary>
    public sealed class PanelMaterialReport
    {
        /// <summary>
        /// Private, so instances come only from Create, which normalizes the color strings before
        /// they reach here.
        /// </summary>
        private PanelMaterialReport(PanelMaterialReportKey key, string colorText, string layerSummary, string commonColor,
            string outerInput, string innerInput, bool hasColorWarning)
        {
            Key = key;
            ColorText = colorText;
            LayerSummary = layerSummary;
            CommonColor = commonColor;
            OuterColorInput = outerInput;
            InnerColorInput = innerInput;
            HasColorWarning = hasColorWarning;
        }

        public PanelMaterialReportKey Key { get; }
        public string ColorText { get; }
        public string LayerSummary { get; }
        /// <summary>
        /// Joint type and both textures are read from Key, which holds them trimmed and with blank
        /// values turned to null.
        /// </summary>
        public string JointType => Key.JointType;
        public string OuterTexture => Key.OuterTexture;
        public string InnerTexture => Key.InnerTexture;
        public string CommonColor { get; }
        public string OuterColorInput { get; }
        public string InnerColorInput { get; }
        public bool HasColorWarning { get; }

        public static PanelMaterialReport Create(ProjectMaterial details, string commonColor,
            string currentOuterColor, string currentInnerColor, bool isSandwich)
        {
            var preferredOuter = Normalize(currentOuterColor);
            var preferredInner = Normalize(currentInnerColor);
            var common = Normalize(commonColor);
            var outer = Normalize(details?.OuterColor);
            var inner = Normalize(details?.InnerColor);
            // For sandwich panels with details, the policy's resolved pair is compared with the
            // current pair after normalizing. If either side differs, the current colors replace
            // the material's as the inputs that are stored and rechecked below.
            if (isSandwich && details != null)
            {
                var preferred = SandwichColorPolicy.Resolve(common, outer, inner);
                if (Normalize(preferred.OuterColor) != preferredOuter || Normalize(preferred.InnerColor) != preferredInner)
                { outer = preferredOuter; inner = preferredInner; }
            }
            // Computed on the inputs after that replacement; it is always false for non-sandwich
            // panels or when details is null.
            var conflict = isSandwich && details != null && SandwichColorPolicy.Resolve(common, outer, inner).HasConflictingInputs;
            // Example: a sandwich with current outer "白" and inner null gives "外板：白 / 内板：未填".
            // Equal sides, or any non-sandwich panel, give just the current outer color, or an
            // empty string when it is blank.
            var color = isSandwich && preferredOuter != preferredInner
                ? "外板：" + (preferredOuter ?? "未填") + " / 内板：" + (preferredInner ?? "未填")
                : preferredOuter ?? string.Empty;
            // The key takes the current colors, not the material's, so the same material with
            // different chosen colors yields unequal keys.
            var key = PanelMaterialReportKey.Create(details, preferredOuter, preferredInner);
            // Sandwich summaries always list outer sheet, core and inner sheet, using placeholders
            // for blanks, and append decoration surface and joint type only when present. Other
            // kinds list only what is filled.
            var layers = isSandwich
                ? "外板 " + Sheet(details?.OuterThicknessMm, preferredOuter, details?.OuterCoating, details?.OuterCorrosionProtection, details?.OuterRawMaterialWidthMm, key.OuterTexture) +
                  "；芯材 " + (Normalize(details?.CoreMaterial) ?? "未填类型") + " " + Mm(details?.CoreThicknessMm) +
                  "；内板 " + Sheet(details?.InnerThicknessMm, preferredInner, details?.InnerCoating, details?.InnerCorrosionProtection, details?.InnerRawMaterialWidthMm, key.InnerTexture) +
                  (Normalize(details?.DecorationSurface) is { } surface ? "；装饰面 " + surface : string.Empty) +
                  (key.JointType is { } joint ? "；企口 " + joint : string.Empty)
                : BuildNonSandwichSummary(key.JointType, key.OuterTexture, key.InnerTexture);
            return new PanelMaterialReport(key, color, layers, common, outer, inner, conflict);
        }

        /// <summary>
        /// Joins present items with "；", e.g. joint "A" and outer texture "B" give "企口 A；外板纹理 B".
        /// With nothing present the result is an empty string.
        /// </summary>
        private static string BuildNonSandwichSummary(string jointType, string outerTexture, string innerTexture)
        {
            var parts = new List<string>(3);
            if (jointType != null) parts.Add("企口 " + jointType);
            if (outerTexture != null) parts.Add("外板纹理 " + outerTexture);
            if (innerTexture != null) parts.Add("内板纹理 " + innerTexture);
            return parts.Count == 0 ? string.Empty : string.Join("；", parts);
        }

        /// <summary>
        /// Thickness and color always appear, with placeholders when missing. Coating, protection,
        /// raw width and texture follow only when filled, each separated by " · ".
        /// </summary>
        private static string Sheet(double? thickness, string color, string coating, string protection, double? width, string texture)
        {
            return Mm(thickness) + " · " + (color ?? "未填颜色") +
                (Normalize(coating) is { } c ? " · 涂层 " + c : string.Empty) +
                (Normalize(protection) is { } p ? " · 防腐 " + p : string.Empty) +
                (width.HasValue ? " · 原材宽 " + Mm(width) : string.Empty) +
                (Normalize(texture) is { } t ? " · 纹理 " + t : string.Empty);
        }

        /// <summary>
        /// Up to three decimals in the invariant culture, so 0.5 gives "0.5 mm" and 1.23456 gives
        /// "1.235 mm". Null gives the thickness placeholder, which is why widths are passed here
        /// only when they have a value.
        /// </summary>
        private static string Mm(double? value) =>
            value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) + " mm" : "未填厚度";

        /// <summary>
        /// Null, empty or whitespace-only text becomes null and anything else is trimmed. The
        /// mapper and the key use this too, so blank and missing values compare equal.
        /// </summary>
        public static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>板材相似性字段与内外板颜色组成的比较键。</summary>
    public sealed class PanelMaterialReportKey : IEquatable<PanelMaterialReportKey>
    {
        /// <summary>
        /// Fields are nested into inner tuples named T so that value-tuple equality and hashing
        /// cover all of them. The common color is not part of the key.
        /// </summary>
        private readonly (double? Height, double? Pitch, string Joint, string Surface, double? OuterRaw, double? OuterThickness, string OuterColor,
            (string OuterCoating, string OuterProtection, string OuterTexture, double? Core, string CoreType, double? InnerRaw, double? InnerThickness,
            (string InnerColor, string InnerCoating, string InnerProtection, string InnerTexture) T) T) _values;
        /// <summary>
        /// Every string is normalized, and null details leave all material fields null, so keys
        /// built from blank and null inputs are equal.
        /// </summary>
        private PanelMaterialReportKey(ProjectMaterial value, string outerColor, string innerColor)
        {
            _values = (
                value?.ProfileHeightMm,
                value?.ProfilePitchMm,
                PanelMaterialReport.Normalize(value?.JointType),
                PanelMaterialReport.Normalize(value?.DecorationSurface),
                value?.OuterRawMaterialWidthMm,
                value?.OuterThicknessMm,
                PanelMaterialReport.Normalize(outerColor),
                (
                    PanelMaterialReport.Normalize(value?.OuterCoating),
                    PanelMaterialReport.Normalize(value?.OuterCorrosionProtection),
                    PanelMaterialReport.Normalize(value?.OuterTexture),
                    value?.CoreThicknessMm,
                    PanelMaterialReport.Normalize(value?.CoreMaterial),
                    value?.InnerRawMaterialWidthMm,
                    value?.InnerThicknessMm,
                    (
                        PanelMaterialReport.Normalize(innerColor),
                        PanelMaterialReport.Normalize(value?.InnerCoating),
                        PanelMaterialReport.Normalize(value?.InnerCorrosionProtection),
                        PanelMaterialReport.Normalize(value?.InnerTexture)
                    )
                )
            );
        }
        public double? OuterThicknessMm => _values.OuterThickness;
        public double? InnerThicknessMm => _values.T.InnerThickness;
        public string JointType => _values.Joint;
        public string OuterTexture => _values.T.OuterTexture;
        public string InnerTexture => _values.T.T.InnerTexture;
        public static PanelMaterialReportKey Create(ProjectMaterial value, string outerColor, string innerColor) =>
            new PanelMaterialReportKey(value, outerColor, innerColor);
        /// <summary>
        /// Compares every field by default equality: doubles by value and strings ordinally, so
        /// differences in case or character width make keys unequal.
        /// </summary>
        public bool Equals(PanelMaterialReportKey other) => other != null && _values.Equals(other._values);
        public override bool Equals(object obj) => obj is PanelMaterialReportKey key && Equals(key);
        /// <summary>
        /// Hashes the same tuple that Equals compares, keeping hashing consistent with equality for
        /// dictionary and set use.
        /// </summary>
        public override int GetHashCode() => _values.GetHashCode();
    }
}
