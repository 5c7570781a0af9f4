/*
 * Holds the JSON-bound settings for the operate wizard's floating group toolbar, its command views
 * and spacing, and how each localized category splits its commands into groups. Each class is a
 * flat set of settable properties whose JSON keys are fixed by JsonPropertyName, so the keys, not
 * the C# names, are the stored format. OperateWizardCategoryLayout nests a list of
 * OperateWizardGroupLayout, forming a category-to-groups tree, while the other two classes stand
 * alone. Defaults come from property initializers, which System.Text.Json keeps for any key absent
 * from the input; properties without one fall back to zero, false or the enum's zero value. None
 * of the classes checks ranges or the order between related values.
 */
using System.Text.Json.Serialization;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Configuration;

/// <summary>
/// 组合式浮动工具栏的尺寸与行为配置。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardGroupToolbarOptions
{
    /// <summary>
    /// Unlike its neighbours this has no initializer, so a document that omits the key leaves the
    /// vertical spacing at 0.
    /// </summary>
    [JsonPropertyName("itemVerticalSpacingDip")]
    public double ItemVerticalSpacingDip { get; set; }
    [JsonPropertyName("entryButtonWidthDip")]
    public double EntryButtonWidthDip { get; set; } = 24;
    [JsonPropertyName("entryIconSizeDip")]
    public double EntryIconSizeDip { get; set; } = 14;
    [JsonPropertyName("buttonSizeDip")]
    public double ButtonSizeDip { get; set; } = 26;
    [JsonPropertyName("iconSizeDip")]
    public double IconSizeDip { get; set; } = 24;
    [JsonPropertyName("chromeButtonSizeDip")]
    public double ChromeButtonSizeDip { get; set; } = 20;
    [JsonPropertyName("chromeIconSizeDip")]
    public double ChromeIconSizeDip { get; set; } = 10;
    [JsonPropertyName("titleBarHeightDip")]
    public double TitleBarHeightDip { get; set; } = 16;
    [JsonPropertyName("titleFontSizeDip")]
    public double TitleFontSizeDip { get; set; } = 11;
    [JsonPropertyName("titleHorizontalPaddingDip")]
    public double TitleHorizontalPaddingDip { get; set; } = 5;
    [JsonPropertyName("commandAreaPaddingDip")]
    public double CommandAreaPaddingDip { get; set; } = 2;
    [JsonPropertyName("surfaceCornerRadiusDip")]
    public double SurfaceCornerRadiusDip { get; set; } = 4;
    [JsonPropertyName("shadowMarginDip")]
    public double ShadowMarginDip { get; set; } = 3;
    [JsonPropertyName("shadowBlurRadiusDip")]
    public double ShadowBlurRadiusDip { get; set; } = 3;
    [JsonPropertyName("shadowOpacity")]
    public double ShadowOpacity { get; set; } = .24;
    [JsonPropertyName("itemHorizontalSpacingDip")]
    public double ItemHorizontalSpacingDip { get; set; } = 1;
    [JsonPropertyName("separatorWidthDip")]
    public double SeparatorWidthDip { get; set; } = 7;
    /// <summary>
    /// The defaults satisfy minimum 96 ≤ default 320 ≤ maximum 900, but nothing in this class keeps
    /// those three in order, so a configuration may set them in any relation.
    /// </summary>
    [JsonPropertyName("defaultWidthDip")]
    public double DefaultWidthDip { get; set; } = 320;
    [JsonPropertyName("autoFitInitialWidth")]
    public bool AutoFitInitialWidth { get; set; } = true;
    [JsonPropertyName("minimumWidthDip")]
    public double MinimumWidthDip { get; set; } = 96;
    [JsonPropertyName("maximumWidthDip")]
    public double MaximumWidthDip { get; set; } = 900;
    /// <summary>
    /// Stored as an int count of rows, in contrast to the double-valued Dip sizes around it.
    /// </summary>
    [JsonPropertyName("maximumRows")]
    public int MaximumRows { get; set; } = 2;
    /// <summary>
    /// Kept as a plain string rather than an enum, so the serializer accepts any text here and a
    /// misspelt mode is not rejected when the JSON loads.
    /// </summary>
    [JsonPropertyName("overflowMode")]
    public string OverflowMode { get; set; } = "AfterMaximumRows";
    [JsonPropertyName("snapDistanceDip")]
    public double SnapDistanceDip { get; set; } = 12;
    [JsonPropertyName("resizeHitTestDip")]
    public double ResizeHitTestDip { get; set; } = 5;
    [JsonPropertyName("dragGripWidthDip")]
    public double DragGripWidthDip { get; set; } = 12;
    [JsonPropertyName("titleMaximumWidthDip")]
    public double TitleMaximumWidthDip { get; set; } = 96;
    [JsonPropertyName("showTitleBar")]
    public bool ShowTitleBar { get; set; } = true;
    [JsonPropertyName("showCloseButton")]
    public bool ShowCloseButton { get; set; } = true;
    [JsonPropertyName("rememberLayout")]
    public bool RememberLayout { get; set; } = true;
    [JsonPropertyName("restoreOpenToolbars")]
    public bool RestoreOpenToolbars { get; set; } = true;
    [JsonPropertyName("avoidOverlapOnDrawingAreaChange")]
    public bool AvoidOverlapOnDrawingAreaChange { get; set; } = true;
    [JsonPropertyName("collisionGapDip")]
    public double CollisionGapDip { get; set; } = 4;
    /// <summary>
    /// Given in whole milliseconds as an int; the default is 120.
    /// </summary>
    [JsonPropertyName("collisionAdjustmentDelayMs")]
    public int CollisionAdjustmentDelayMs { get; set; } = 120;
    /// <summary>
    /// Like OverflowMode this is free text, so any anchor name passes deserialization unchecked.
    /// </summary>
    [JsonPropertyName("defaultAnchor")]
    public string DefaultAnchor { get; set; } = "DrawingTop";
}

/// <summary>
/// 向导命令视图模式、间距密度和控制命令尺寸策略。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardLayoutDefaults
{
    /// <summary>
    /// JsonStringEnumConverter reads and writes the enum by member name, and a name that matches no
    /// member makes deserialization of the whole document fail. With no initializer, a missing key
    /// leaves the enum's zero value.
    /// </summary>
    [JsonPropertyName("commandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter<CommandViewMode>))]
    public CommandViewMode CommandViewMode { get; set; }
    [JsonPropertyName("quickCommandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter<CommandViewMode>))]
    public CommandViewMode QuickCommandViewMode { get; set; }
    /// <summary>
    /// Defaults to false, whereas ShowGroupToolbar below defaults to true.
    /// </summary>
    [JsonPropertyName("showQuickToolbar")]
    public bool ShowQuickToolbar { get; set; }
    [JsonPropertyName("commandSpacingDensity")]
    [JsonConverter(typeof(JsonStringEnumConverter<CommandSpacingDensity>))]
    public CommandSpacingDensity SpacingDensity { get; set; }
    [JsonPropertyName("autoCollapseUnpinnedGroups")]
    public bool AutoCollapseUnpinnedGroups { get; set; } = true;
    [JsonPropertyName("quickAutoCollapseSections")]
    public bool QuickAutoCollapseSections { get; set; } = true;
    [JsonPropertyName("quickToolbarCompactWidthDip")]
    public double QuickToolbarCompactWidthDip { get; set; } = 230;
    [JsonPropertyName("groupToolbarCompactWidthDip")]
    public double GroupToolbarCompactWidthDip { get; set; } = 160;
    /// <summary>
    /// Starts as an empty list when the key is missing; an explicit JSON null replaces it with null
    /// rather than an empty list.
    /// </summary>
    [JsonPropertyName("defaultVisibleQuickSections")]
    public List<string> DefaultVisibleQuickSections { get; set; } = new();
    [JsonPropertyName("showGroupToolbar")]
    public bool ShowGroupToolbar { get; set; } = true;
    [JsonPropertyName("favoriteSectionExpanded")]
    public bool FavoriteSectionExpanded { get; set; } = true;
    /// <summary>
    /// The JSON key "quickLimit" differs from the property name; the C# name can be renamed freely,
    /// but changing the key would stop existing files from binding to it.
    /// </summary>
    [JsonPropertyName("quickLimit")]
    public int QuickAccessLimit { get; set; } = 8;
    [JsonPropertyName("recentLimit")]
    public int RecentLimit { get; set; } = 8;
    [JsonPropertyName("frequentLimit")]
    public int FrequentLimit { get; set; } = 8;
    /// <summary>
    /// Bound to the key "frequentHalfLifeDays" although the property is called UsageHalfLifeDays;
    /// the value is a fractional number of days, default 7.
    /// </summary>
    [JsonPropertyName("frequentHalfLifeDays")]
    public double UsageHalfLifeDays { get; set; } = 7;
    [JsonPropertyName("usageRetentionDays")]
    public int UsageRetentionDays { get; set; } = 30;
    [JsonPropertyName("frequentMinimumCount")]
    public int FrequentMinimumCount { get; set; } = 2;
    [JsonPropertyName("gridCellSizeDip")]
    public double GridCellSizeDip { get; set; } = 26;
    [JsonPropertyName("gridCellHorizontalSpacingDip")]
    public double GridCellHorizontalSpacingDip { get; set; } = 1;
    [JsonPropertyName("showGridCommandNames")]
    public bool ShowGridCommandNames { get; set; }
    [JsonPropertyName("extraCompactCommandSizeReductionDip")]
    public double ExtraCompactCommandSizeReductionDip { get; set; } = 2;
    [JsonPropertyName("listItemVerticalSpacingRatio")]
    public double ListItemVerticalSpacingRatio { get; set; } = .08;
    [JsonPropertyName("gridItemVerticalSpacingRatio")]
    public double GridItemVerticalSpacingRatio { get; set; } = .05;
    [JsonPropertyName("relaxedItemSpacingScale")]
    public double RelaxedItemSpacingScale { get; set; } = 1.5;
    [JsonPropertyName("extraRelaxedItemSpacingScale")]
    public double ExtraRelaxedItemSpacingScale { get; set; } = 1.75;
    /// <summary>
    /// This scale and CompactItemSpacingScale below have no initializer and default to 0, while the
    /// relaxed scales default to 1.5 and 1.75.
    /// </summary>
    [JsonPropertyName("extraCompactItemSpacingScale")]
    public double ExtraCompactItemSpacingScale { get; set; }
    [JsonPropertyName("compactItemSpacingScale")]
    public double CompactItemSpacingScale { get; set; }
    [JsonPropertyName("listSeparatorHeightRatio")]
    public double ListSeparatorHeightRatio { get; set; } = .35;
    [JsonPropertyName("gridSeparatorHeightRatio")]
    public double GridSeparatorHeightRatio { get; set; } = .25;
    /// <summary>
    /// The compact separator scale defaults to .75, unlike the compact item spacing scale above,
    /// which defaults to 0.
    /// </summary>
    [JsonPropertyName("compactSeparatorScale")]
    public double CompactSeparatorScale { get; set; } = .75;
    [JsonPropertyName("relaxedSeparatorScale")]
    public double RelaxedSeparatorScale { get; set; } = 1.4;
    [JsonPropertyName("extraRelaxedSeparatorScale")]
    public double ExtraRelaxedSeparatorScale { get; set; } = 1.5;
    /// <summary>
    /// Defaults to 0, the only separator scale without a nonzero default.
    /// </summary>
    [JsonPropertyName("extraCompactSeparatorScale")]
    public double ExtraCompactSeparatorScale { get; set; }
    /// <summary>
    /// A floor of 1 for separator height, kept separate from the ratio and scale values above.
    /// </summary>
    [JsonPropertyName("minimumSeparatorHeightDip")]
    public double MinimumSeparatorHeightDip { get; set; } = 1;
    [JsonPropertyName("gridIconSizeDip")]
    public double GridIconSizeDip { get; set; } = 24;
    [JsonPropertyName("listCommandButtonHeightDip")]
    public double ListCommandButtonHeightDip { get; set; } = 26;
    [JsonPropertyName("listIconSizeDip")]
    public double ListIconSizeDip { get; set; } = 22;
    [JsonPropertyName("mainTaskCellSizeDip")]
    public double MainTaskCellSizeDip { get; set; } = 32;
    /// <summary>
    /// No initializer, so main-task cells default to 0 vertical spacing while their horizontal
    /// spacing defaults to 1.
    /// </summary>
    [JsonPropertyName("mainTaskCellVerticalSpacingDip")]
    public double MainTaskCellVerticalSpacingDip { get; set; }
    [JsonPropertyName("mainTaskIconSizeDip")]
    public double MainTaskIconSizeDip { get; set; } = 24;
    [JsonPropertyName("mainTaskCellHorizontalSpacingDip")]
    public double MainTaskCellHorizontalSpacingDip { get; set; } = 1;
    [JsonPropertyName("categoryCharacterCount")]
    public int CategoryCharacterCount { get; set; } = 3;
    [JsonPropertyName("categoryComboBoxExtraWidthDip")]
    public double CategoryComboBoxExtraWidthDip { get; set; } = 8;
    [JsonPropertyName("toolbarButtonWidthDip")]
    public double ToolbarButtonWidthDip { get; set; } = 32;
    [JsonPropertyName("toolbarIconSizeDip")]
    public double ToolbarIconSizeDip { get; set; } = 18;
    /// <summary>
    /// Font sizes are ints; with the defaults, 20 − 12 = 8 is a whole number of FontSizeStep units
    /// of 1.
    /// </summary>
    [JsonPropertyName("minimumFontSize")]
    public int MinimumFontSize { get; set; } = 12;
    [JsonPropertyName("maximumFontSize")]
    public int MaximumFontSize { get; set; } = 20;
    [JsonPropertyName("emptyStateFontScale")]
    public double EmptyStateFontScale { get; set; } = .85;
    [JsonPropertyName("fontSizeStep")]
    public int FontSizeStep { get; set; } = 1;
    /// <summary>
    /// Row heights are ints; with the defaults, 40 − 28 = 12 is exactly six steps of
    /// ListRowHeightStepDip 2.
    /// </summary>
    [JsonPropertyName("minimumListRowHeightDip")]
    public int MinimumListRowHeightDip { get; set; } = 28;
    [JsonPropertyName("maximumListRowHeightDip")]
    public int MaximumListRowHeightDip { get; set; } = 40;
    [JsonPropertyName("listRowHeightStepDip")]
    public int ListRowHeightStepDip { get; set; } = 2;
}

/// <summary>
/// 单个本地化目录的分区配置。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardCategoryLayout
{
    /// <summary>
    /// Defaults to an empty string, so a category read without an "id" key carries an empty Id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("firstControl")]
    public string FirstControl { get; set; } = string.Empty;
    /// <summary>
    /// The key "menuValue" binds to SecondControl here and to CsvName in OperateWizardGroupLayout,
    /// so the same JSON key names a different property in each class.
    /// </summary>
    [JsonPropertyName("menuValue")]
    public string SecondControl { get; set; } = string.Empty;
    /// <summary>
    /// Each category owns its list of group entries, read in the order the JSON array gives them
    /// and empty when the key is absent.
    /// </summary>
    [JsonPropertyName("groups")]
    public List<OperateWizardGroupLayout> Groups { get; set; } = new();
    /// <summary>
    /// Bound to the key "mainTaskCommands" under the shorter property name MainTasks; it defaults
    /// to an empty list.
    /// </summary>
    [JsonPropertyName("mainTaskCommands")]
    public List<string> MainTasks { get; set; } = new();
}

/// <summary>
/// 单个 CSV 中的命令分组。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardGroupLayout
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("menuValue")]
    public string CsvName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false when the key is missing, so a group is optional only if the JSON sets this
    /// flag explicitly.
    /// </summary>
    [JsonPropertyName("optionalWhenHidden")]
    public bool OptionalWhenHidden { get; set; }
}
