/*
 * Declares the prompts the resource editor needs for leaving, discarding an import, deleting and
 * picking asset or workbook files, along with helpers that turn kinds, field paths and JSON values
 * into Chinese display text. Paths under "/representations/" are treated as per-host asset
 * entries. Other paths fall back to the typed field catalog and the generic diff display.
 */
using System;
using System.Linq;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

public enum ResourceLeaveChoice { Cancel, Discard, Save }

public interface IResourceEditorDialogs
{
    ResourceLeaveChoice ConfirmLeave();
    bool ConfirmDiscardImport();
    bool ConfirmDelete(string description);
    string? ChooseAsset(string host);
    string? ChooseWorkbook(bool export, string suggestedName);
}

internal static class ResourceEditorLabels
{
    /// <summary>
    /// Any kind other than "panel" or "node", including an unknown one, gets the third label.
    /// </summary>
    public static string Kind(string kind) => kind switch
    {
        "panel" => "板材",
        "node" => "节点",
        _ => "收边"
    };

    // Display-only localization of typed coordinates; never used to parse keys or headers.
    public static string Field(string kind, string path)
    {
        if (!path.StartsWith("/representations/", StringComparison.Ordinal))
            return ResourceFields.ForKind(kind).FirstOrDefault(field => field.Path == path)?.Label ?? path;
        // For example, "/representations/rhino" gives the host "rhino", shown as "RHINO" followed
        // by the asset suffix.
        var host = path.Substring("/representations/".Length);
        return $"{host.ToUpperInvariant()} 资产";
    }

    public static string Display(string path, System.Text.Json.JsonElement value)
    {
        if (!path.StartsWith("/representations/", StringComparison.Ordinal))
            return ResourceFieldDiff.Display(value);
        // A non-object value, such as JSON null for an absent asset, shows the not-provided label.
        if (value.ValueKind is not System.Text.Json.JsonValueKind.Object)
            return "未提供";
        var version = value.TryGetProperty("hostVersion", out var host) &&
                      host.ValueKind == System.Text.Json.JsonValueKind.String
            ? host.GetString()
            : "未注明版本";
        // fileName and sha256 must be present, since GetProperty throws otherwise; Substring
        // throws if the hash text is shorter than eight characters.
        return value.GetProperty("fileName").GetString() + " · " + version + " · 内容 " +
               value.GetProperty("sha256").GetString()!.Substring(0, 8);
    }
}
