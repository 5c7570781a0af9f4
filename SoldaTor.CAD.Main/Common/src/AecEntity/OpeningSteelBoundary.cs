using System.ComponentModel;
using System.Linq;

namespace SoldaTor.CAD.AecEntity.Opening
{
    /// <summary>The label of a rectangular opening: its type name and text height.</summary>
    public class RectOpeningLabelData
    {
        public const string DEFAULT_LABEL_CONTENT = "洞口";
        public const double DEFAULT_TEXT_HEIGHT = 300;

        public string LabelContent { get; set; } = DEFAULT_LABEL_CONTENT;
        public double TextHeight { get; set; } = DEFAULT_TEXT_HEIGHT;
    }

    public class PolyOpeningData
    {
        public int VertexCount { get; set; }
        public double Area { get; set; }
        public TextLabelData TitleNameLabelData { get; set; } = new TextLabelData();
    }

    /// <summary>A text label of an opening: its text and height.</summary>
    public class TextLabelData
    {
        public string LabelContent { get; set; }
        public double? TextHeight { get; set; }
    }

    /// <summary>One opening type: its name, the group it is listed under and its colour.</summary>
    public sealed class OpeningTypeItem
    {
        public OpeningTypeItem(string name, string group, short colorIndex)
        {
            Name = name;
            Group = group;
            ColorIndex = colorIndex;
        }

        public string Name { get; }
        public string Group { get; }
        public short ColorIndex { get; }

        public override string ToString() => Name;
    }

    /// <summary>The opening types of walls, roofs and floor decks, grouped, with their colours.</summary>
    public static class OpeningTypesProvider
    {
        public static IReadOnlyList<OpeningTypeItem> WallOpeningGrouped { get; } = new[]
        {
            new OpeningTypeItem("门洞", "门", 3),
            new OpeningTypeItem("卷帘门洞", "门", 3),
            new OpeningTypeItem("窗洞", "窗", 4),
            new OpeningTypeItem("百叶窗洞", "窗", 4),
            new OpeningTypeItem("风机洞", "设备", 6),
        };

        public static IReadOnlyList<OpeningTypeItem> RoofOpeningGrouped { get; } = new[]
        {
            new OpeningTypeItem("采光带", "屋面", 4),
            new OpeningTypeItem("通风器洞", "屋面", 6),
            new OpeningTypeItem("天窗洞", "屋面", 5),
        };

        public static IReadOnlyList<OpeningTypeItem> FloorDeckOpeningGrouped { get; } = new[]
        {
            new OpeningTypeItem("楼板洞", "楼面", 2),
            new OpeningTypeItem("管井洞", "楼面", 2),
        };

        public static IReadOnlyList<OpeningTypeItem> AllOpeningTypes { get; } =
            WallOpeningGrouped.Concat(RoofOpeningGrouped).Concat(FloorDeckOpeningGrouped).ToList();

        /// <summary>The colour of an opening type (case-insensitive name); 7 for an unknown type.</summary>
        public static short GetColorIndex(string name) =>
            AllOpeningTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))?.ColorIndex ?? 7;
    }
}

namespace SoldaTor.CAD.AecEntity.SteelMember
{
    public enum SteelMemberKind
    {
        Beam = 0,
        Column = 1
    }

    public enum SteelMemberDisplayMode
    {
        FilledAndLabeled,
        FilledOnly,
        LabeledOnly
    }

    [Flags]
    public enum SteelMemberDisplayOptions
    {
        None = 0,
        Filled = 1,
        Labeled = 2,
        ShowFill = 4,
        ShowWidthLabel = 8
    }
}

namespace SoldaTor.CAD.AecEntity.Boundary.DataAccess.DataModel
{
    public enum BoundaryTypeEnum
    {
        [Description("外轮廓")] External,
        [Description("禁入区")] NoTrespassing,
        [Description("地块")] Parcel
    }
}

namespace SoldaTor.CAD.AecEntity.Common
{
}
