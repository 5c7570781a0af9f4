using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.State;

/// <summary>写入 User scope 的操作向导导航状态。</summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardUserNavigationState
{
    /// <summary>当前导航状态 schema 版本。</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>状态 schema version。</summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>可见命令组分组或分块。</summary>
    [JsonPropertyName("commandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandViewMode CommandViewMode { get; set; }

    /// <summary>非固定命令组自动折叠。</summary>
    [JsonPropertyName("autoCollapseUnpinnedGroups")]
    public bool AutoCollapseUnpinnedGroups { get; set; } = true;

    /// <summary>字母键位置映射；null 表示尚未设置，下一次清洗时按 catalog 默认值补齐。</summary>
    [JsonPropertyName("positionMappingEnabled")]
    public bool? PositionMappingEnabled { get; set; }

    /// <summary>主界面全局快捷键呼出快速访问导航。</summary>
    [JsonPropertyName("quickCommandActivationEnabled")]
    public bool QuickCommandActivationEnabled { get; set; }

    /// <summary>快捷键表达式；清洗后保存规范 DisplayText；空字符串表示未设置。</summary>
    [JsonPropertyName("quickCommandActivationShortcut")]
    public string QuickCommandActivationShortcut { get; set; } = "Ctrl+Alt+Space";

    /// <summary>快速访问中的命令布局。</summary>
    [JsonPropertyName("quickCommandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandViewMode QuickCommandViewMode { get; set; }

    /// <summary>快速访问分区互斥展开。</summary>
    [JsonPropertyName("quickAutoCollapseSections")]
    public bool QuickAutoCollapseSections { get; set; } = true;

    /// <summary>快速工具栏默认显示。</summary>
    [JsonPropertyName("showQuickToolbar")]
    public bool ShowQuickToolbar { get; set; }

    /// <summary>主窗口中命令组快捷工具栏模块的总开关。</summary>
    [JsonPropertyName("showGroupToolbar")]
    public bool ShowGroupToolbar { get; set; } = true;

    /// <summary>命令组快捷工具栏标题栏可见性。</summary>
    [JsonPropertyName("showGroupToolbarTitleBar")]
    public bool ShowGroupToolbarTitleBar { get; set; } = true;

    /// <summary>记录命令组快捷工具栏的位置和大小。</summary>
    [JsonPropertyName("rememberGroupToolbarLayout")]
    public bool RememberGroupToolbarLayout { get; set; } = true;

    /// <summary>下次主窗口启动时恢复上次打开的快捷工具栏。</summary>
    [JsonPropertyName("restoreOpenGroupToolbars")]
    public bool RestoreOpenGroupToolbars { get; set; } = true;

    /// <summary>快捷工具栏在绘图区域变化时自动避让。</summary>
    [JsonPropertyName("avoidGroupToolbarOverlapOnDrawingAreaChange")]
    public bool AvoidGroupToolbarOverlapOnDrawingAreaChange { get; set; } = true;

    /// <summary>命令卡间距。</summary>
    [JsonPropertyName("commandSpacingDensity")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandSpacingDensity SpacingDensity { get; set; }

    /// <summary>记录下次打开时快速访问需要展开的内置分区。</summary>
    [JsonPropertyName("expandedQuickSections")]
    public List<string> ExpandedQuickSections { get; set; } = ["favorites"];

    /// <summary>快速访问中实际出现的内置分区，只保存显示，不删除真实数据。</summary>
    [JsonPropertyName("visibleQuickSections")]
    public List<string> VisibleQuickSections { get; set; } = [];

    /// <summary>分类运行时状态键来自当前 catalog 的 CategoryModel.CategoryId。</summary>
    [JsonPropertyName("categories")]
    public Dictionary<string, OperateWizardCategoryNavigationState> Categories { get; set; } =
        new(StringComparer.Ordinal);
}

/// <summary>单个分类的运行时状态。</summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardCategoryNavigationState
{
    /// <summary>已固定命令组定义顺序。</summary>
    [JsonPropertyName("pinnedGroupIds")]
    public List<string> PinnedGroupIds { get; set; } = [];

    /// <summary>可见普通命令组定义顺序。</summary>
    [JsonPropertyName("expandedGroupIds")]
    public List<string> ExpandedGroupIds { get; set; } = [];

    /// <summary>收藏命令顺序。</summary>
    [JsonPropertyName("favoriteCommandIds")]
    public List<string> FavoriteCommandIds { get; set; } = [];

    /// <summary>独立运行记录。</summary>
    [JsonPropertyName("usage")]
    public Dictionary<string, OperateWizardCommandUsageState> Usage { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>命令运行时使用统计。</summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardCommandUsageState
{
    /// <summary>最后成功执行 UTC 时间。</summary>
    [JsonPropertyName("lastUsedUtc")]
    public DateTime LastUsedUtc { get; set; }

    /// <summary>保留期内的 UTC 日计数。</summary>
    [JsonPropertyName("dailyCounts")]
    public Dictionary<string, int> DailyCounts { get; set; } = new(StringComparer.Ordinal);
}
