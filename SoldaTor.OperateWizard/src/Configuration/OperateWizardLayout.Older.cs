/*
 * Holds the JSON layout configuration of the guided operation wizard and the rules for reading its
 * keyboard-navigation section. OperateWizardLayout is the root object. It nests general defaults,
 * group toolbar visuals, keyboard-navigation options and the category list, each bound to a fixed
 * JSON key by JsonPropertyName, so a missing key keeps the property initializer's value. Only the
 * keyboardNavigation property has a custom converter: it reads that value on its own, deserializes
 * it, and passes the result through GetValidated, so an invalid navigation section falls back to
 * defaults with a warning while the rest of the layout still loads. The other types keep their
 * values as read, with no checks in this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Configuration;

/// <summary>
/// 引导式操作助手的业务菜单布局配置。
/// 说明：这里表达界面结构和交互参数，不承载 PowerPoint 命令；吸附距离、命令栏宽度等参数首版使用配置文件调节。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardLayout
{
    /// <summary>
    /// Used here only as the initial value of SchemaVersion, so JSON without a schemaVersion key
    /// reads as 1. Nothing in these types compares a loaded version against it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// 配置协议版本。
    /// 说明：原有键名和默认行为保持不变，后续新增配置字段时只在这里提高版本。
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// 默认行为和快速区布局。
    /// 说明：独立分组便于后续继续增加视觉参数时保持 JSON 语义清晰；当前字段保持原有扁平协议。
    /// </summary>
    [JsonPropertyName("defaults")]
    public OperateWizardLayoutDefaults Defaults { get; set; } = new();

    /// <summary>
    /// 业务模式的分组命令栏视觉参数。
    /// 说明：浮窗吸附距离、命令滚动阈值和业务栏内部间距独立于快速区/列表布局参数，避免互相牵制。
    /// </summary>
    [JsonPropertyName("groupToolbars")]
    public OperateWizardGroupToolbarOptions GroupToolbars { get; set; } = new();

    /// <summary>
    /// 引导式主操作面的位置键配置。
    /// 说明：外部模块不应改变这些字段的名称、默认值或错误回退语义。
    /// </summary>
    [JsonPropertyName("keyboardNavigation")]
    [JsonConverter(typeof(OperateWizardKeyboardNavigationOptionsConverter))]
    public OperateWizardKeyboardNavigationOptions KeyboardNavigation { get; set; } = new();

    /// <summary>默认分类和分组清单。</summary>
    [JsonPropertyName("categories")]
    public List<OperateWizardCategoryLayout> Categories { get; set; } = new();
}

/// <summary>
/// 业务模式分组命令栏的视觉和交互配置。
/// 说明：布局坐标是屏幕中的画布左上角坐标，首版由这份配置调节；后续可由界面调节后回写同一份 JSON。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardGroupToolbarOptions
{
    /// <summary>浮窗是否显示自定义标题栏。</summary>
    [JsonPropertyName("showTitleBar")]
    public bool ShowTitleBar { get; set; } = true;

    /// <summary>业务栏标题栏高度，按 DIP 配置。</summary>
    [JsonPropertyName("titleBarHeightDip")]
    public double TitleBarHeightDip { get; set; } = 16;

    /// <summary>业务栏标题字号，按 DIP 配置。</summary>
    [JsonPropertyName("titleFontSizeDip")]
    public double TitleFontSizeDip { get; set; } = 11;

    /// <summary>业务栏标题左右内边距，按 DIP 配置。</summary>
    [JsonPropertyName("titleHorizontalPaddingDip")]
    public double TitleHorizontalPaddingDip { get; set; } = 5;

    /// <summary>业务栏命令区与浮窗边缘的内边距，按 DIP 配置。</summary>
    [JsonPropertyName("commandAreaPaddingDip")]
    public double CommandAreaPaddingDip { get; set; } = 2;

    /// <summary>业务栏浮窗四角圆角，按 DIP 配置。</summary>
    [JsonPropertyName("surfaceCornerRadiusDip")]
    public double SurfaceCornerRadiusDip { get; set; } = 4;

    /// <summary>业务栏外层阴影占用的额外画布，按 DIP 配置。</summary>
    [JsonPropertyName("shadowMarginDip")]
    public double ShadowMarginDip { get; set; } = 3;

    /// <summary>业务栏阴影模糊半径，按 DIP 配置。</summary>
    [JsonPropertyName("shadowBlurRadiusDip")]
    public double ShadowBlurRadiusDip { get; set; } = 3;

    /// <summary>业务栏阴影透明度，取值 0 到 1。</summary>
    [JsonPropertyName("shadowOpacity")]
    public double ShadowOpacity { get; set; } = 0.24;

    /// <summary>业务栏图形命令之间的水平间距，按 DIP 配置。</summary>
    [JsonPropertyName("itemHorizontalSpacingDip")]
    public double ItemHorizontalSpacingDip { get; set; } = 1;

    /// <summary>业务栏入口按钮宽度，按 DIP 配置。</summary>
    [JsonPropertyName("entryButtonWidthDip")]
    public double EntryButtonWidthDip { get; set; } = 24;

    /// <summary>业务栏入口按钮内部图标尺寸，按 DIP 配置。</summary>
    [JsonPropertyName("entryIconSizeDip")]
    public double EntryIconSizeDip { get; set; } = 14;

    /// <summary>业务栏默认图形命令的正方形边长，按 DIP 配置。</summary>
    [JsonPropertyName("buttonSizeDip")]
    public double ButtonSizeDip { get; set; } = 26;

    /// <summary>业务栏默认图形命令内部图标尺寸，按 DIP 配置。</summary>
    [JsonPropertyName("iconSizeDip")]
    public double IconSizeDip { get; set; } = 24;

    /// <summary>业务栏收起按钮、关闭按钮和分色柄的图标与点击区域尺寸，按 DIP 配置。</summary>
    [JsonPropertyName("chromeButtonSizeDip")]
    public double ChromeButtonSizeDip { get; set; } = 20;

    /// <summary>业务栏标题按钮内部图标尺寸，按 DIP 配置。</summary>
    [JsonPropertyName("chromeIconSizeDip")]
    public double ChromeIconSizeDip { get; set; } = 10;

    /// <summary>业务栏分组项之间的垂直间距，按 DIP 配置。</summary>
    [JsonPropertyName("itemVerticalSpacingDip")]
    public double ItemVerticalSpacingDip { get; set; }

    /// <summary>业务栏分色视觉段的宽度，按 DIP 配置。</summary>
    [JsonPropertyName("separatorWidthDip")]
    public double SeparatorWidthDip { get; set; } = 7;

    /// <summary>新建业务栏的默认宽度，按 DIP 配置。</summary>
    [JsonPropertyName("defaultWidthDip")]
    public double DefaultWidthDip { get; set; } = 320;

    /// <summary>首次显示业务栏时是否依据可见命令宽度和偏好行数自动调整画布宽度。</summary>
    [JsonPropertyName("autoFitInitialWidth")]
    public bool AutoFitInitialWidth { get; set; } = true;

    /// <summary>业务栏最小宽度，按 DIP 配置。</summary>
    [JsonPropertyName("minimumWidthDip")]
    public double MinimumWidthDip { get; set; } = 96;

    /// <summary>业务栏最大宽度，按 DIP 配置。</summary>
    [JsonPropertyName("maximumWidthDip")]
    public double MaximumWidthDip { get; set; } = 900;

    /// <summary>业务栏优先展开的命令行数。</summary>
    [JsonPropertyName("maximumRows")]
    public int MaximumRows { get; set; } = 2;

    /// <summary>超过优先行数后的策略：AfterMaximumRows 或 OneRow。</summary>
    [JsonPropertyName("overflowMode")]
    public string OverflowMode { get; set; } = "AfterMaximumRows";

    /// <summary>业务栏拖动时吸附附着目标边缘的距离，按 DIP 配置。</summary>
    [JsonPropertyName("snapDistanceDip")]
    public double SnapDistanceDip { get; set; } = 12;

    /// <summary>业务栏边缘伸缩识别阈值，按 DIP 配置；普通外轮廓移动直接作用于画布。</summary>
    [JsonPropertyName("resizeHitTestDip")]
    public double ResizeHitTestDip { get; set; } = 5;

    /// <summary>业务栏标题拖动把手宽度，按 DIP 配置。</summary>
    [JsonPropertyName("dragGripWidthDip")]
    public double DragGripWidthDip { get; set; } = 12;

    /// <summary>业务栏标题区最大宽度，按 DIP 配置；只使用图标时无效。</summary>
    [JsonPropertyName("titleMaximumWidthDip")]
    public double TitleMaximumWidthDip { get; set; } = 96;

    /// <summary>业务栏是否显示收起按钮。</summary>
    [JsonPropertyName("showCloseButton")]
    public bool ShowCloseButton { get; set; } = true;

    /// <summary>业务栏是否记住位置和宽度。</summary>
    [JsonPropertyName("rememberLayout")]
    public bool RememberLayout { get; set; } = true;

    /// <summary>业务栏定位方式：DefaultPosition 或附着到工作区、绘图区、元素边界的 Drawing*。</summary>
    [JsonPropertyName("defaultAnchor")]
    public string DefaultAnchor { get; set; } = "DrawingTop";

    /// <summary>重新进入工作区时是否恢复已打开的分组栏。</summary>
    [JsonPropertyName("restoreOpenToolbars")]
    public bool RestoreOpenToolbars { get; set; } = true;

    /// <summary>绘图区变化后是否让整窗浮层避让主程序命令栏。</summary>
    [JsonPropertyName("avoidOverlapOnDrawingAreaChange")]
    public bool AvoidOverlapOnDrawingAreaChange { get; set; } = true;

    /// <summary>避让时与命令栏保持的额外间距，按 DIP 配置。</summary>
    [JsonPropertyName("collisionGapDip")]
    public double CollisionGapDip { get; set; } = 4;

    /// <summary>主程序命令栏出现导致重叠后，避让动作延迟的毫秒数。</summary>
    [JsonPropertyName("collisionAdjustmentDelayMs")]
    public int CollisionAdjustmentDelayMs { get; set; } = 120;
}

/// <summary>
/// 引导式主操作面第一版的键池和角标样式。
/// 说明：位置映射默认关闭，避免改变现有按组下钻的习惯。键池只分成主维度、组和命令三类；
/// 所有合法键都由 GetValidated 过滤，重复、非法或角标参数越界会恢复默认配置。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardKeyboardNavigationOptions
{
    /// <summary>
    /// Inclusive lower bound checked in GetValidated: a timeout of 1000 passes, while 999 makes the
    /// whole navigation group fall back to defaults.
    /// </summary>
    public const int MinimumTimeoutMilliseconds = 1000;
    /// <summary>
    /// Inclusive upper bound: 60000 passes and 60001 causes the same full fallback. The default of
    /// 5000 lies inside the range.
    /// </summary>
    public const int MaximumTimeoutMilliseconds = 60000;

    /// <summary>默认是否显示启用按钮上的位置键角标。</summary>
    [JsonPropertyName("positionMappingEnabledByDefault")]
    public bool PositionMappingEnabledByDefault { get; set; }

    /// <summary>工作区停留超时，单位毫秒，只应取 1000 到 60000。</summary>
    [JsonPropertyName("sequenceTimeoutMilliseconds")]
    public int SequenceTimeoutMilliseconds { get; set; } = 5000;

    /// <summary>主任务专属键池。</summary>
    [JsonPropertyName("mainTaskKeys")]
    public List<string> MainTaskKeys { get; set; } = "1234567890".Select(key => key.ToString()).ToList();

    /// <summary>分组和顶部标签专属键池。</summary>
    [JsonPropertyName("groupKeys")]
    public List<string> GroupKeys { get; set; } = "QWERTASDFGZXCVB".Select(key => key.ToString()).ToList();

    /// <summary>分组命令栏和快速命令专属键池。</summary>
    [JsonPropertyName("commandKeys")]
    public List<string> CommandKeys { get; set; } = "1234567890QWERT".Select(key => key.ToString()).ToList();

    /// <summary>角标文本尺寸，按 DIP 配置。</summary>
    [JsonPropertyName("hintFontSizeDip")]
    public double HintFontSizeDip { get; set; } = 10;

    /// <summary>角标距离键外边缘的距离，按 DIP 配置。</summary>
    [JsonPropertyName("hintPaddingDip")]
    public double HintPaddingDip { get; set; } = 1;

    /// <summary>非当前序列键的不透明度，按钮可用性样式不参与此参数。</summary>
    [JsonPropertyName("inactiveHintOpacity")]
    public double InactiveHintOpacity { get; set; } = 0.55;

    /// <summary>
    /// Excluded from JSON, so a freshly deserialized instance has null here. It is filled only by
    /// the fallback paths in GetValidated and in the converter, and its setter is internal.
    /// </summary>
    [JsonIgnore]
    public string? ValidationWarning { get; internal set; }

    /// <summary>返回去除了非法值和重复值的副本；任何非法字段会使整组恢复默认值。</summary>
    public OperateWizardKeyboardNavigationOptions GetValidated()
    {
        // Every condition leads to one shared branch, so a single bad field discards all fields,
        // including valid ones such as PositionMappingEnabledByDefault. Only main-task and group
        // keys must be disjoint. Command keys may repeat keys from either pool, as the defaults do
        // with the digits and with Q to T. IsFinite runs before each range test because NaN
        // compares false against every bound: NaN is neither below 8 nor above 20, so without
        // IsFinite it would pass. Opacity rejects 0 but accepts 1.
        if (!TryNormalize(MainTaskKeys, out var mainTaskKeys) ||
            !TryNormalize(GroupKeys, out var groupKeys) ||
            !TryNormalize(CommandKeys, out var commandKeys) ||
            mainTaskKeys.Intersect(groupKeys, StringComparer.Ordinal).Any() ||
            SequenceTimeoutMilliseconds < MinimumTimeoutMilliseconds ||
            SequenceTimeoutMilliseconds > MaximumTimeoutMilliseconds ||
            !IsFinite(HintFontSizeDip) || HintFontSizeDip < 8 || HintFontSizeDip > 20 ||
            !IsFinite(HintPaddingDip) || HintPaddingDip < 0 || HintPaddingDip > 4 ||
            !IsFinite(InactiveHintOpacity) || InactiveHintOpacity <= 0 || InactiveHintOpacity > 1)
        {
            // The fallback is a new default instance whose only difference is the warning. Running
            // GetValidated on it again passes every check, and the success path copies the warning
            // forward.
            return new OperateWizardKeyboardNavigationOptions
            {
                ValidationWarning = "keyboardNavigation 的键池、超时或角标参数无效，已回退默认位置键配置。"
            };
        }

        // The success path returns a new instance holding the normalized lists, so a groupKeys
        // entry " q " is stored as "Q". Scalar values are copied unchanged, and any warning
        // already present is carried over.
        return new OperateWizardKeyboardNavigationOptions
        {
            PositionMappingEnabledByDefault = PositionMappingEnabledByDefault,
            SequenceTimeoutMilliseconds = SequenceTimeoutMilliseconds,
            MainTaskKeys = mainTaskKeys,
            GroupKeys = groupKeys,
            CommandKeys = commandKeys,
            HintFontSizeDip = HintFontSizeDip,
            HintPaddingDip = HintPaddingDip,
            InactiveHintOpacity = InactiveHintOpacity,
            ValidationWarning = ValidationWarning
        };
    }

    /// <summary>
    /// NaN, positive infinity and negative infinity all count as non-finite.
    /// </summary>
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Checks one key pool and outputs its normalized form. keys is assigned even when the method
    /// returns false, but GetValidated reads the lists only when all three pools succeed.
    /// </summary>
    private static bool TryNormalize(IEnumerable<string> source, out List<string> keys)
    {
        // A null pool becomes empty and a null entry becomes an empty string, so both fail the
        // checks below instead of throwing. Trimming and upper-casing happen before the duplicate
        // test, so ["a", "A "] becomes ["A", "A"] and is rejected as a duplicate.
        keys = (source ?? Enumerable.Empty<string>()).Select(key => (key ?? string.Empty).Trim().ToUpperInvariant()).ToList();
        // A pool passes only if it is non-empty, has no ordinal duplicates, and every key is
        // exactly one ASCII letter A to Z or digit 0 to 9 after normalization. "F1", "" and a
        // full-width letter all fail. In the pattern, and binds tighter than or, which gives two
        // closed ranges.
        return keys.Count > 0 &&
               keys.Distinct(StringComparer.Ordinal).Count() == keys.Count &&
               keys.All(key => key.Length == 1 && key[0] is >= 'A' and <= 'Z' or >= '0' and <= '9');
    }
}

/// <summary>
/// 兼容位置键功能引入前已经存在的完整 JSON 布局。
/// 说明：其他 layout 仍由源生成 JsonSerializerContext 序列化；这里只拦截包含 keyboardNavigation
/// 属性的对象，把错误隔离在该属性内，同时继续复用导航配置类型自己的属性名。
/// </summary>
public sealed class OperateWizardKeyboardNavigationOptionsConverter
    : JsonConverter<OperateWizardKeyboardNavigationOptions>
{
    /// <summary>
    /// Reads the keyboardNavigation value in isolation, so a type mismatch inside it is handled
    /// here and does not abort deserialization of the enclosing layout.
    /// </summary>
    public override OperateWizardKeyboardNavigationOptions Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the entire JSON value and leaves the reader just after it. This
        // keeps the outer reader correctly positioned even when the inner deserialization below
        // fails. The document is disposed when the method returns.
        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            // The value is re-read from its raw text with the same options, so naming rules and
            // converters configured for the outer read also apply to the nested properties.
            var value = document.RootElement.GetRawText();
            // A JSON null produces the text "null", which deserializes to null and is replaced by
            // a default instance. In every case the result goes through GetValidated, so the
            // key-pool and range rules apply to every successful read.
            return (JsonSerializer.Deserialize<OperateWizardKeyboardNavigationOptions>(value, options)
                    ?? new OperateWizardKeyboardNavigationOptions())
                .GetValidated();
        }
        catch (JsonException)
        {
            // Reached when the value or one of its properties has the wrong JSON type, for example
            // a string in place of the object, or a number where mainTaskKeys expects an array.
            // Only JsonException is caught, so other exception types still propagate.
            return new OperateWizardKeyboardNavigationOptions
            {
                ValidationWarning = "keyboardNavigation 的配置类型无效，已回退默认位置键配置。"
            };
        }
    }

    /// <summary>
    /// Writing applies no validation; the instance is serialized as given.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        OperateWizardKeyboardNavigationOptions value,
        JsonSerializerOptions options)
    {
        // Passes the value to the serializer for its declared type with the same options.
        // ValidationWarning is never written because it carries JsonIgnore.
        JsonSerializer.Serialize(writer, value, options);
    }
}

/// <summary>
/// 业务模式的默认交互配置。
/// 说明：多个分组栏可以同时打开，业务面板按钮不随未固定的分组栏关闭；只有快速命令面板按钮与未固定的独立快速命令栏共用开关。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardLayoutDefaults
{
    /// <summary>
    /// Properties in this class without an initializer, such as CommandViewMode, ShowQuickToolbar
    /// and the compact scale values, take the CLR default when their key is absent: false, 0, or
    /// the enum's zero value.
    /// </summary>
    [JsonPropertyName("autoCollapseUnpinnedGroups")]
    public bool AutoCollapseUnpinnedGroups { get; set; } = true;
    /// <summary>快速区是否自动把纵向超出的内容面板折叠进二级菜单。</summary>
    [JsonPropertyName("quickAutoCollapseSections")]
    public bool QuickAutoCollapseSections { get; set; } = true;
    [JsonPropertyName("showGroupToolbar")]
    public bool ShowGroupToolbar { get; set; } = true;
    [JsonPropertyName("favoriteSectionExpanded")]
    public bool FavoriteSectionExpanded { get; set; } = true;
    /// <summary>快速区默认显示视图。资源面板列表优先可读，命令卡片优先紧凑高效。</summary>
    [JsonPropertyName("commandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandViewMode CommandViewMode { get; set; }
    /// <summary>快速命令面板默认显示视图，只影响图形/列表展示和 F3 循环顺序。</summary>
    [JsonPropertyName("quickCommandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandViewMode QuickCommandViewMode { get; set; }
    /// <summary>是否显示快速命令面板按钮；关闭前仍可由 F3 唤出。</summary>
    [JsonPropertyName("showQuickToolbar")]
    public bool ShowQuickToolbar { get; set; }
    /// <summary>
    /// The compact widths are plain numbers with no range check in this type. A missing key keeps
    /// 230 for the quick toolbar and 260 for the group toolbar.
    /// </summary>
    [JsonPropertyName("quickToolbarCompactWidthDip")]
    public double QuickToolbarCompactWidthDip { get; set; } = 230;
    [JsonPropertyName("groupToolbarCompactWidthDip")]
    public double GroupToolbarCompactWidthDip { get; set; } = 260;
    /// <summary>命令区、面板和命令分组之间的可用空间判定密度。</summary>
    [JsonPropertyName("commandSpacingDensity")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandSpacingDensity SpacingDensity { get; set; }
    /// <summary>极窄命令区排列命令时使用的标准间距缩放值。</summary>
    [JsonPropertyName("extraCompactItemSpacingScale")]
    public double ExtraCompactItemSpacingScale { get; set; }
    /// <summary>紧凑命令区排列命令时使用的标准间距缩放值。</summary>
    [JsonPropertyName("compactItemSpacingScale")]
    public double CompactItemSpacingScale { get; set; }
    /// <summary>极窄命令区缩小命令按钮尺寸时使用的像素偏移。</summary>
    [JsonPropertyName("extraCompactCommandSizeReductionDip")]
    public double ExtraCompactCommandSizeReductionDip { get; set; } = 2;
    /// <summary>极窄命令区使用的分隔符高度缩放值。</summary>
    [JsonPropertyName("extraCompactSeparatorScale")]
    public double ExtraCompactSeparatorScale { get; set; }
    /// <summary>
    /// The spacing ratios, scales and separator values that follow are doubles taken as read, with
    /// no range or finiteness checks in this type.
    /// </summary>
    [JsonPropertyName("listItemVerticalSpacingRatio")]
    public double ListItemVerticalSpacingRatio { get; set; } = 0.08;
    [JsonPropertyName("gridItemVerticalSpacingRatio")]
    public double GridItemVerticalSpacingRatio { get; set; } = 0.05;
    /// <summary>
    /// The relaxed scales default above 1 (1.5 and 1.75). The compact item spacing scales and
    /// ExtraCompactSeparatorScale above have no initializer and read as 0 when absent.
    /// CompactSeparatorScale is the only compact scale with a non-zero default, 0.75.
    /// </summary>
    [JsonPropertyName("relaxedItemSpacingScale")]
    public double RelaxedItemSpacingScale { get; set; } = 1.5;
    [JsonPropertyName("extraRelaxedItemSpacingScale")]
    public double ExtraRelaxedItemSpacingScale { get; set; } = 1.75;
    [JsonPropertyName("listSeparatorHeightRatio")]
    public double ListSeparatorHeightRatio { get; set; } = 0.35;
    [JsonPropertyName("gridSeparatorHeightRatio")]
    public double GridSeparatorHeightRatio { get; set; } = 0.25;
    [JsonPropertyName("compactSeparatorScale")]
    public double CompactSeparatorScale { get; set; } = 0.75;
    [JsonPropertyName("relaxedSeparatorScale")]
    public double RelaxedSeparatorScale { get; set; } = 1.4;
    [JsonPropertyName("extraRelaxedSeparatorScale")]
    public double ExtraRelaxedSeparatorScale { get; set; } = 1.5;
    [JsonPropertyName("minimumSeparatorHeightDip")]
    public double MinimumSeparatorHeightDip { get; set; } = 1;
    /// <summary>
    /// With the defaults, a 26 DIP grid cell holding a 24 DIP icon leaves 2 DIP between the icon
    /// and the cell edge.
    /// </summary>
    [JsonPropertyName("gridCellSizeDip")]
    public double GridCellSizeDip { get; set; } = 26;
    [JsonPropertyName("gridCellHorizontalSpacingDip")]
    public double GridCellHorizontalSpacingDip { get; set; } = 1;
    [JsonPropertyName("gridIconSizeDip")]
    public double GridIconSizeDip { get; set; } = 24;
    [JsonPropertyName("listCommandButtonHeightDip")]
    public double ListCommandButtonHeightDip { get; set; } = 26;
    [JsonPropertyName("listIconSizeDip")]
    public double ListIconSizeDip { get; set; } = 22;
    /// <summary>主任务图形按钮尺寸。</summary>
    [JsonPropertyName("mainTaskCellSizeDip")]
    public double MainTaskCellSizeDip { get; set; } = 32;
    /// <summary>主任务图形按钮内部图标显示尺寸。</summary>
    [JsonPropertyName("mainTaskIconSizeDip")]
    public double MainTaskIconSizeDip { get; set; } = 24;
    /// <summary>卡片模式下主任务按钮之间的水平间距。</summary>
    [JsonPropertyName("mainTaskCellHorizontalSpacingDip")]
    public double MainTaskCellHorizontalSpacingDip { get; set; } = 2;
    /// <summary>卡片模式下主任务按钮之间的垂直间距。</summary>
    [JsonPropertyName("mainTaskCellVerticalSpacingDip")]
    public double MainTaskCellVerticalSpacingDip { get; set; }
    [JsonPropertyName("categoryCharacterCount")]
    public int CategoryCharacterCount { get; set; } = 4;
    [JsonPropertyName("categoryComboBoxExtraWidthDip")]
    public double CategoryComboBoxExtraWidthDip { get; set; } = 8;
    [JsonPropertyName("toolbarButtonWidthDip")]
    public double ToolbarButtonWidthDip { get; set; } = 32;
    [JsonPropertyName("toolbarIconSizeDip")]
    public double ToolbarIconSizeDip { get; set; } = 18;
    /// <summary>
    /// With the defaults of 12, 20 and a step of 1, the font-size bounds and step allow nine sizes
    /// from minimum to maximum. These values are not cross-checked here, so a minimum above the
    /// maximum is read without error.
    /// </summary>
    [JsonPropertyName("minimumFontSize")]
    public int MinimumFontSize { get; set; } = 12;
    [JsonPropertyName("maximumFontSize")]
    public int MaximumFontSize { get; set; } = 20;
    /// <summary>空状态使用主输出框字号的百分比缩放值。</summary>
    [JsonPropertyName("emptyStateFontScale")]
    public double EmptyStateFontScale { get; set; } = 0.85;
    [JsonPropertyName("fontSizeStep")]
    public int FontSizeStep { get; set; } = 1;
    /// <summary>
    /// Row heights 28 to 40 with a step of 2 give seven values under the defaults. As with the font
    /// sizes, the bounds and step are not checked against each other here.
    /// </summary>
    [JsonPropertyName("minimumListRowHeightDip")]
    public int MinimumListRowHeightDip { get; set; } = 28;
    [JsonPropertyName("maximumListRowHeightDip")]
    public int MaximumListRowHeightDip { get; set; } = 40;
    [JsonPropertyName("listRowHeightStepDip")]
    public int ListRowHeightStepDip { get; set; } = 2;
    /// <summary>
    /// The JSON key is "quickLimit" while the property is QuickAccessLimit. Existing files depend
    /// on the key, so the attribute string must stay even if the property is renamed.
    /// </summary>
    [JsonPropertyName("quickLimit")]
    public int QuickAccessLimit { get; set; } = 8;
    [JsonPropertyName("recentLimit")]
    public int RecentLimit { get; set; } = 8;
    [JsonPropertyName("frequentLimit")]
    public int FrequentLimit { get; set; } = 8;
    /// <summary>
    /// The key "frequentHalfLifeDays" binds to UsageHalfLifeDays. Because the property is a double,
    /// fractional days such as 3.5 are accepted.
    /// </summary>
    [JsonPropertyName("frequentHalfLifeDays")]
    public double UsageHalfLifeDays { get; set; } = 7;
    [JsonPropertyName("usageRetentionDays")]
    public int UsageRetentionDays { get; set; } = 30;
    [JsonPropertyName("frequentMinimumCount")]
    public int FrequentMinimumCount { get; set; } = 2;
    [JsonPropertyName("showGridCommandNames")]
    public bool ShowGridCommandNames { get; set; }
    /// <summary>
    /// Starts as an empty list, but a JSON null sets the property to null rather than to an empty
    /// list, because the serializer assigns null to reference-typed properties.
    /// </summary>
    [JsonPropertyName("defaultVisibleQuickSections")]
    public List<string> DefaultVisibleQuickSections { get; set; } = new();
}

/// <summary>
/// 一个业务分类在界面中的两个控件。
/// 说明：第一级控件是主任务入口，第二级控件保持四字符业务对象名称。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardCategoryLayout
{
    /// <summary>
    /// Defaults to an empty string when the key is missing. Nothing in this type checks that ids
    /// are unique or non-empty.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("firstControl")]
    public string FirstControl { get; set; } = string.Empty;
    /// <summary>
    /// The JSON key "menuValue" binds to SecondControl here. The same key name binds to CsvName in
    /// group entries; each binding applies only inside its own object type.
    /// </summary>
    [JsonPropertyName("menuValue")]
    public string SecondControl { get; set; } = string.Empty;
    /// <summary>
    /// 分类菜单名和该分类下主任务中文键的顺序。
    /// 说明：运行时按第一组分配稳定热键；快速区图形模式使用第二组作为按钮文字。
    /// </summary>
    [JsonPropertyName("mainTaskCommands")]
    public List<string> MainTasks { get; set; } = new();
    /// <summary>
    /// 该分类下按迁移表固定名称创建的分组栏顺序。
    /// 说明：分类切换只影响快速区同步切换，不关闭已经固定的业务面板。
    /// </summary>
    [JsonPropertyName("groups")]
    public List<OperateWizardGroupLayout> Groups { get; set; } = new();
}

/// <summary>
/// Describes one group entry in a category's groups array. All three keys are optional in JSON and
/// fall back to an empty string or false.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardGroupLayout
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The key "menuValue" binds to CsvName, so the attribute string, not the property name, must
    /// match existing JSON.
    /// </summary>
    [JsonPropertyName("menuValue")]
    public string CsvName { get; set; } = string.Empty;
    /// <summary>
    /// A missing key reads as false.
    /// </summary>
    [JsonPropertyName("optionalWhenHidden")]
    public bool OptionalWhenHidden { get; set; }
}
