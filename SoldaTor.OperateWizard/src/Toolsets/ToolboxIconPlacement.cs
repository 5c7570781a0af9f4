/*
 * Icon position for toolbox entries, serialized to JSON by member name rather than by number;
 * Inherit is -1.
 */
using System.Reflection;
using System.Text.Json.Serialization;

namespace SoldaTor.OperateWizard.Toolsets;

[Obfuscation(
    Feature = "renaming",
    Exclude = true,
    ApplyToMembers = true)]
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ToolboxIconPlacement
{
    Inherit = -1,

    Beside = 0,

    Above = 1
}
