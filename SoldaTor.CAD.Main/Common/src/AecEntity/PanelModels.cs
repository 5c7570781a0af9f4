using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace SoldaTor.CAD.AecEntity.Panel.DataAccess.DataModel
{
    /// <summary>The data of a panel, kept as JSON parts on the AecPanelMgd entity.</summary>
    public class PanelData
    {
        public PanelBasicInfo BasicInfo { get; set; }
        public NumberingAndEncodingInfo NumberingAndEncodingInfo { get; set; }
        public HatchPatternInfo HatchPatternInfo { get; set; }
        public PanelMergeInfo PanelMergeInfo { get; set; }
        public PanelShapeInfo PanelShapeInfo { get; set; }
    }

    public class PanelBasicInfo
    {
        public string UniqueNum { get; set; } = string.Empty;
        public string PanelName { get; set; } = string.Empty;
        public string BanColor { get; set; } = string.Empty;
        public string BanLeiXing { get; set; } = string.Empty;
        public PreDefineds.InstallPosition InstallationPosition { get; set; }
        public bool IsPositivePressure { get; set; }
        public int GuiBingLength { get; set; } = -1;
        public double Thickness { get; set; } = -1;
        public double? StandardWidth { get; set; }
        public string PrimaryAxis { get; set; } = string.Empty;
        public string SecondaryAxisStart { get; set; } = string.Empty;
        public string SecondaryAxisEnd { get; set; } = string.Empty;
        public RoofGeometryMode RoofGeometryMode { get; set; }
        public PreDefineds.RoofPanelXingShi RoofPanelXingShi { get; set; }
        public PreDefineds.RoofPanelHand RoofPanelHand { get; set; }

        /// <summary>The slope as the user typed it ("1:10", "10%", "5.7°").</summary>
        public string SlopeInputRaw { get; set; } = string.Empty;
        public double SlopeAngleRadians { get; set; }

        /// <summary>Keeps the typed slope and its angle; text that is not a slope is refused.</summary>
        public void SetSlopeInput(string input)
        {
            if (!Business.SlopeInputUtil.TryParse(input, out var radians))
                throw new FormatException("坡度格式不正确: " + input);
            SlopeInputRaw = input.Trim();
            SlopeAngleRadians = radians;
        }
    }

    /// <summary>
    /// A panel's number: five custom prefix parts, the sequence and the suffixes, and the number
    /// shown on the drawing built from them.
    /// </summary>
    public class NumberingAndEncodingInfo
    {
        public string CustomPrefix_1 { get; set; } = string.Empty;
        public string CustomPrefix_2 { get; set; } = string.Empty;
        public string CustomPrefix_3 { get; set; } = string.Empty;
        public string CustomPrefix_4 { get; set; } = string.Empty;
        public string CustomPrefix_5 { get; set; } = string.Empty;
        public int Sequence { get; set; }
        public bool IsNumbered { get; set; }
        public string CustomSuffix { get; set; } = string.Empty;
        public string MergeSuffix { get; set; } = string.Empty;
        public string ShapeSuffix { get; set; } = string.Empty;
        public string FinalDisplayNumber { get; set; } = string.Empty;

        public string GetFullPrefix() =>
            string.Concat(CustomPrefix_1, CustomPrefix_2, CustomPrefix_3, CustomPrefix_4, CustomPrefix_5);

        /// <summary>Prefix + sequence + custom, merge and shape suffixes; empty without a sequence.</summary>
        public string BuildDisplayNumber() => Sequence > 0
            ? GetFullPrefix() + Sequence.ToString(CultureInfo.InvariantCulture) + CustomSuffix + MergeSuffix + ShapeSuffix
            : string.Empty;

        /// <summary>The shown number follows the parts; empty while the panel is not numbered.</summary>
        public void RefreshFinalDisplayNumber()
        {
            FinalDisplayNumber = IsNumbered ? BuildDisplayNumber() : string.Empty;
        }

        public NumberingAndEncodingInfo Clone() => (NumberingAndEncodingInfo)MemberwiseClone();
    }

    public class HatchPatternInfo
    {
        public string PatternName { get; set; } = string.Empty;
        public double PatScale { get; set; } = -1;
        public int? PatFillColor { get; set; }
    }

    public class PanelMergeInfo
    {
        /// <summary>Handles (hex) of the panels merged with this one.</summary>
        public List<string> RelatedPanelHandles { get; set; } = new List<string>();

        public bool HasData() => RelatedPanelHandles != null && RelatedPanelHandles.Count > 0;
    }

    public class PanelShapeInfo
    {
        public PreDefineds.PanelShapeType ShapeType { get; set; }
    }

    public static class PreDefineds
    {
        public enum InstallPosition
        {
            [Description("墙板")] 墙板,
            [Description("屋面板")] 屋面板,
            [Description("屋面墙板")] 屋面墙板,
        }

        public enum PanelShapeType
        {
            [Description("矩形板")] 矩形板,
            [Description("L型转角板")] L_型转角板,
            [Description("M型转角板")] M_型转角板,
        }

        public enum RoofPanelXingShi
        {
            [Description("<空>")] 空,
            [Description("直板")] 直板,
            [Description("弯弧板")] 弯弧板,
        }

        public enum RoofPanelHand
        {
            [Description("<空>")] 空,
            [Description("左手板")] 左手板,
            [Description("右手板")] 右手板,
        }
    }

    public enum RoofGeometryMode
    {
        Unspecified = 0,
        Projected = 1,
        Actual = 2
    }
}
