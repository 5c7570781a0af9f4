/*
 * Defines the per-user navigation state that is stored as JSON. It holds global view and toolbar
 * settings, plus per-category pinned groups, expanded groups, favorites and per-command usage
 * records. Property initializers supply the defaults for a new state and for any property missing
 * from the JSON being read.
 */
using System.Text.Json.Serialization;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.State;

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardUserNavigationState
{
    /// <summary>
    /// New states get this value through SchemaVersion's initializer, and a file that lacks the
    /// property also reads back as this version.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Internal, so other code in the assembly can share the default used by ShowMainTasks.
    /// </summary>
    internal const bool DefaultShowMainTasks = true;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [JsonPropertyName("autoCollapseUnpinnedGroups")]
    public bool AutoCollapseUnpinnedGroups { get; set; } = true;
    [JsonPropertyName("commandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandViewMode CommandViewMode { get; set; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false; it remains null when the
    /// JSON omits the property.
    /// </summary>
    [JsonPropertyName("positionMappingEnabled")]
    public bool? PositionMappingEnabled { get; set; }
    [JsonPropertyName("commandSpacingDensity")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandSpacingDensity SpacingDensity { get; set; }
    [JsonPropertyName("quickCommandActivationEnabled")]
    public bool QuickCommandActivationEnabled { get; set; }
    [JsonPropertyName("quickCommandActivationShortcut")]
    public string QuickCommandActivationShortcut { get; set; } = "Ctrl+Alt+Space";
    [JsonPropertyName("quickCommandViewMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandViewMode QuickCommandViewMode { get; set; }
    [JsonPropertyName("quickAutoCollapseSections")]
    public bool QuickAutoCollapseSections { get; set; } = true;
    [JsonPropertyName("showMainTasks")]
    public bool ShowMainTasks { get; set; } = DefaultShowMainTasks;
    [JsonPropertyName("showGroupToolbar")]
    public bool ShowGroupToolbar { get; set; } = true;
    [JsonPropertyName("showGroupToolbarTitleBar")]
    public bool ShowGroupToolbarTitleBar { get; set; } = true;
    [JsonPropertyName("rememberGroupToolbarLayout")]
    public bool RememberGroupToolbarLayout { get; set; } = true;
    [JsonPropertyName("restoreOpenGroupToolbars")]
    public bool RestoreOpenGroupToolbars { get; set; } = true;
    [JsonPropertyName("avoidGroupToolbarOverlapOnDrawingAreaChange")]
    public bool AvoidGroupToolbarOverlapOnDrawingAreaChange { get; set; } = true;
    [JsonPropertyName("showQuickToolbar")]
    public bool ShowQuickToolbar { get; set; }
    /// <summary>
    /// A new state starts with the "favorites" section expanded.
    /// </summary>
    [JsonPropertyName("expandedQuickSections")]
    public List<string> ExpandedQuickSections { get; set; } = ["favorites"];
    [JsonPropertyName("visibleQuickSections")]
    public List<string> VisibleQuickSections { get; set; } = [];
    /// <summary>
    /// Keyed by category using exact, case-sensitive comparison.
    /// </summary>
    [JsonPropertyName("categories")]
    public Dictionary<string, OperateWizardCategoryNavigationState> Categories { get; set; } = new(StringComparer.Ordinal);
}

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardCategoryNavigationState
{
    [JsonPropertyName("pinnedGroupIds")]
    public List<string> PinnedGroupIds { get; set; } = [];
    [JsonPropertyName("expandedGroupIds")]
    public List<string> ExpandedGroupIds { get; set; } = [];
    [JsonPropertyName("favoriteCommandIds")]
    public List<string> FavoriteCommandIds { get; set; } = [];
    /// <summary>
    /// Initialized with case-insensitive keys, unlike the other dictionaries here.
    /// </summary>
    [JsonPropertyName("usage")]
    public Dictionary<string, OperateWizardCommandUsageState> Usage { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("usageClearedUtc")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? UsageClearedUtc { get; set; }
}

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardCommandUsageState
{
    [JsonPropertyName("lastUsedUtc")]
    public DateTime LastUsedUtc { get; set; }
    /// <summary>
    /// Integer counts keyed by string with ordinal comparison; LastUsedUtc is stored separately
    /// from them.
    /// </summary>
    [JsonPropertyName("dailyCounts")]
    public Dictionary<string, int> DailyCounts { get; set; } = new(StringComparer.Ordinal);
}
