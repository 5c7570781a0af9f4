/*
 * Defines the roof or wall panel layout configuration, string constants for layout order, the
 * per-panel type entry, and JSON converters for the layout direction enum. The constructor seeds
 * defaults and CreateNew sets metadata and further values on top. The converters read several JSON
 * shapes (booleans, numbers, names, null) and always write the enum's member name. The nullable
 * converter handles null itself and passes every other token to the shared instance of the
 * non-nullable one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// 布版库存（屋面布版或墙面布版配置），Type为<see cref="FsConfigType.RoofPanelLayout"/>则为屋面布版，为<see cref="FsConfigType.WallPanelLayout"/>则为墙面布版。
    /// </summary>
    public sealed class FsPanelLayoutConfig : FsConfig, ILayoutSettings
    {
        /// <summary>
        /// 初始化布版库存
        /// </summary>
        /// <param name="type"></param>
        public FsPanelLayoutConfig(FsConfigType type)
        {
            // Type has only a getter, so the value given here is the only one it ever holds.
            Type = type;
            LayoutType = LayoutTypeConstants.SinglePanel;
            Panels = new List<PanelTypeConfig>();
            AllowSpecFilter = true; // 默认允许特型布置
            BoundarySelectionMode = BoundarySelectionMode.EdgeLines;
        }

        public override FsConfigType Type { get; }

        /// <summary>
        /// Both stay 0 through the constructor and CreateNew, unlike InnerPanelLayoutSettings,
        /// whose initializers give 100.
        /// </summary>
        public double MinPanelWidth { get; set; }
        public double MinPanelLength { get; set; }

        /// <summary>
        /// Read through WallPanelLayoutDirectionConverter, so booleans, numbers and names all load,
        /// and it is written back as the member name.
        /// </summary>
        [JsonConverter(typeof(WallPanelLayoutDirectionConverter))]
        public WallPanelLayoutDirection LayoutDirection { get; set; }

        /// <summary>
        /// The constructor starts this at SinglePanel; the other LayoutTypeConstants strings name a
        /// direction-specific order.
        /// </summary>
        public string LayoutType { get; set; }

        public List<PanelTypeConfig> Panels { get; set; }

        /// <summary>
        /// 重新布置区域
        /// </summary>
        public bool ReLayoutRegion { get; set; }

        /// <summary>
        /// Left at 0 by both the constructor and CreateNew.
        /// </summary>
        public double MinReLayoutWidth { get; set; }

        /// <summary>
        /// 允许特型布置
        /// </summary>
        public bool AllowSpecFilter { get; set; }

        /// <summary>
        /// CAD颜色映射配置
        /// </summary>
        public CadColorMappingConfig CadColorMapping { get; set; }

        /// <summary>
        /// 方向选择模式：边线/线网格
        /// </summary>
        public DirectionSelectionMode DirectionSelectionMode { get; set; }

        /// <summary>
        /// 边界选择模式：边线/实体
        /// </summary>
        public BoundarySelectionMode BoundarySelectionMode { get; set; }

        /// <summary>
        /// 是否删除原边线
        /// </summary>
        public bool DeleteSourceEdges { get; set; }

        /// <summary>
        /// 板材在布板方向上的偏移量（单位：米），向板材布置方向延伸给定的偏置距离
        /// </summary>
        public double PanelLengthDirectionOffset { get; set; }

        /// <summary>
        /// 循环插入到边界
        /// </summary>
        public bool CyclicLayout { get; set; }

        /// <summary>
        /// Sets LayoutType and Panels again on top of the constructor's values and fixes the
        /// direction to Horizontal. ReLayoutRegion and MinReLayoutWidth stay false and 0,
        /// AllowSpecFilter keeps the constructor's true, DanTiName is left unset, and a fresh empty
        /// color mapping is attached.
        /// </summary>
        public static FsPanelLayoutConfig CreateNew(string projectNo, string projectName, string name, FsConfigType type, DmsUserInfo user)
        {
            return new FsPanelLayoutConfig(type)
            {
                ConfigId = Guid.NewGuid().ToString("N"),
                ConfigName = name,
                ProjectNo = projectNo,
                ProjectName = projectName,
                DesignerId = user.UserId,
                DesignerName = user.DisplayName,
                CreatedTime = DateTime.Now,
                ModifiedTime = DateTime.Now,
                MinPanelWidth = 0,
                MinPanelLength = 0,
                LayoutDirection = WallPanelLayoutDirection.Horizontal,
                LayoutType = LayoutTypeConstants.SinglePanel,
                Panels = new List<PanelTypeConfig>(),
                CadColorMapping = new CadColorMappingConfig()
            };
        }
    }

    /// <summary>
    /// 布置方式常量定义（统一管理枚举值和字符串转换）
    /// </summary>
    public static class LayoutTypeConstants
    {
        /// <summary>
        /// 单种布置（不区分方向）
        /// </summary>
        public const string SinglePanel = "单种板";

        // 水平布置方式
        /// <summary>
        /// 从左到右
        /// </summary>
        public const string LeftToRight = "从左到右";

        /// <summary>
        /// 从右到左
        /// </summary>
        public const string RightToLeft = "从右到左";

        // 垂直布置方式
        /// <summary>
        /// 从上到下
        /// </summary>
        public const string TopToBottom = "从上到下";

        /// <summary>
        /// 从下到上
        /// </summary>
        public const string BottomToTop = "从下到上";

        /// <summary>
        /// 水平方向选项
        /// </summary>
        public static readonly IReadOnlyList<string> HorizontalOptions = new List<string>
        {
            SinglePanel,
            TopToBottom,
            BottomToTop
        };

        /// <summary>
        /// 垂直方向选项
        /// </summary>
        public static readonly IReadOnlyList<string> VerticalOptions = new List<string>
        {
            SinglePanel,
            LeftToRight,
            RightToLeft
        };
    }

    /// <summary>
    /// Per-panel entry; Count starts at 10 and CadColorIndex at 256 unless a caller changes them.
    /// </summary>
    public sealed class PanelTypeConfig : ObservableObject
    {
        public string PanelName { get; set; }
        public double PanelWidth { get; set; }

        /// <summary>
        /// 有效叠盖宽度
        /// </summary>
        public double? EffectiveCoverageWidth { get; set; }
        public string PanelType { get; set; }

        /// <summary>
        /// 板材宽度
        /// </summary>
        public double? PanelMaterialWidth { get; set; }

        /// <summary>
        /// 辅助面板分布距离，即板材尾部辅助面板所在位置距离板材底部边线的距离。
        /// </summary>
        public double? ExpandWidth { get; set; }
        public string RebarDiameter { get; set; }
        public double Thickness { get; set; }
        public string Remark { get; set; }
        public bool Reverse { get; set; }
        /// <summary>
        /// Replaced by 99999 only when created through CreateForConfigType for floor decking.
        /// </summary>
        public int Count { get; set; } = 10;
        public string Color { get; set; }
        /// <summary>
        /// Defaults to the WPF Transparent color rather than an unset value.
        /// </summary>
        public Color HatchColor { get; set; } = Colors.Transparent;
        public string Hatch { get; set; }
        public double Scale { get; set; }
        public int ColorIndex { get; set; }
        /// <summary>
        /// 256 means ByLayer, per the 0 to 256 range described on the mapping classes.
        /// </summary>
        public int CadColorIndex { get; set; } = 256;

        /// <summary>
        /// 根据配置类型创建板材配置，并设置数量默认值
        /// FloorDeckingPanelLayout：99999
        /// 其他：10
        /// </summary>
        /// <param name="configType">板材配置类型</param>
        /// <returns>板材配置</returns>
        public static PanelTypeConfig CreateForConfigType(FsConfigType configType)
        {
            // Only FloorDeckingPanelLayout gets 99999; every other type gets the same 10 as the
            // property initializer.
            return new PanelTypeConfig
            {
                Count = configType == FsConfigType.FloorDeckingPanelLayout ? 99999 : 10
            };
        }
    }

    public class WallPanelLayoutDirectionConverter : JsonConverter<WallPanelLayoutDirection>
    {
        /// <summary>
        /// Shared instance used by the nullable converter's Read.
        /// </summary>
        public static readonly WallPanelLayoutDirectionConverter Instance = new();
        public override WallPanelLayoutDirection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON true maps to Horizontal and false maps to Vertical.
            if (reader.TokenType == JsonTokenType.True)
            {
                return WallPanelLayoutDirection.Horizontal;
            }
            if (reader.TokenType == JsonTokenType.False)
            {
                return WallPanelLayoutDirection.Vertical;
            }
            // A null token falls back to Horizontal, the same result as empty or unknown text.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return WallPanelLayoutDirection.Horizontal;
            }
            if (reader.TokenType == JsonTokenType.Number)
            {
                // Numbers are cast directly to the enum's underlying value.
                return (WallPanelLayoutDirection)reader.GetInt32();
            }
            // Any other token is read as a string and parsed case-insensitively by member name or
            // numeric text, e.g. "vertical" gives Vertical; empty or unmatched text gives
            // Horizontal.
            var text = reader.GetString();
            if (!string.IsNullOrEmpty(text) && Enum.TryParse(text, true, out WallPanelLayoutDirection wallPanelLayoutDirection))
            {
                return wallPanelLayoutDirection;
            }
            return WallPanelLayoutDirection.Horizontal;
        }

        public override void Write(Utf8JsonWriter writer, WallPanelLayoutDirection value, JsonSerializerOptions options)
        {
            // Always writes the member name, so a boolean or number read in is written back as a
            // name string.
            writer.WriteStringValue(value.ToString());
        }
    }

    public class NullableWallPanelLayoutDirectionConverter : JsonConverter<WallPanelLayoutDirection?>
    {
        public override WallPanelLayoutDirection? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Null stays null here instead of becoming Horizontal as it would in the non-nullable
            // converter.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            // The reader is passed by ref so the shared converter consumes the current token.
            return WallPanelLayoutDirectionConverter.Instance.Read(ref reader, typeof(WallPanelLayoutDirection), options);
        }

        public override void Write(Utf8JsonWriter writer, WallPanelLayoutDirection? value, JsonSerializerOptions options)
        {
            if (!value.HasValue)
            {
                // A missing value is written as JSON null, so it reads back as null.
                writer.WriteNullValue();
                return;
            }
            writer.WriteStringValue(value.Value.ToString());
        }
    }
}
