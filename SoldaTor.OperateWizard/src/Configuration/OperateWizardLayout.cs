/*
 * Root model of the wizard layout JSON; every section has an initializer, so missing sections
 * deserialize to default or empty objects. The keyboardNavigation section is read through its own
 * converter, so bad values there become defaults with a warning instead of an exception.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.OperateWizard.Configuration;

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class OperateWizardLayout
{
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("defaults")]
    public OperateWizardLayoutDefaults Defaults { get; set; } = new();

    [JsonPropertyName("groupToolbars")]
    public OperateWizardGroupToolbarOptions GroupToolbars { get; set; } = new();

    [JsonPropertyName("keyboardNavigation")]
    [JsonConverter(typeof(OperateWizardKeyboardNavigationOptionsConverter))]
    public OperateWizardKeyboardNavigationOptions KeyboardNavigation { get; set; } = new();

    [JsonPropertyName("categories")]
    public List<OperateWizardCategoryLayout> Categories { get; set; } = new();
}
