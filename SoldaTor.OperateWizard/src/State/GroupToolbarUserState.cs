/*
 * Stores the per-toolbar user entries with a schema version. GroupToolbarLayoutProfileSession also
 * wraps a snapshot's entries in this type so GroupToolbarUserStateSession.SanitizeEntries can
 * process them.
 */
namespace SoldaTor.OperateWizard.State;

/// <summary>会话状态中的分组工具条方向和每条独立折叠偏好。</summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class GroupToolbarUserState
{
    public const int CurrentSchemaVersion = 2;

    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [System.Text.Json.Serialization.JsonPropertyName("toolbars")]
    public System.Collections.Generic.List<GroupToolbarUserStateEntry> Toolbars { get; set; } = [];
}
