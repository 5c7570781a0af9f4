/*
 * Holds the last applied pair of control selections as a versioned JSON record with fixed
 * camel-case property names; new instances start at schema version 1.
 */
using System.Text.Json.Serialization;

namespace SoldaTor.OperateWizard.State;

/// <summary>
/// 记录最后一次生效的选择。
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardSelectionState
{
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("firstControl")]
    public string? FirstControl { get; set; }

    [JsonPropertyName("secondControl")]
    public string? SecondControl { get; set; }
}
