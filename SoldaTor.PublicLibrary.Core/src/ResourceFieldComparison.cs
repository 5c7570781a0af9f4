/*
 * Flattens a resource into a map from slash-separated paths to JSON values, then uses that map to
 * diff two versions of one resource and to run a three-way field merge. Compare lists the paths
 * whose values differ. Merge takes the baseline-to-incoming changes, accepts those that current
 * has not diverged from, and reports the rest as conflicts. Apply writes accepted values into the
 * serialized JSON and re-parses it. Every operation requires both resources to share Id and Kind.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

public sealed class ResourceFieldChange(string path, JsonElement before, JsonElement after)
{
    public string Path { get; } = path;
    public JsonElement Before { get; } = before;
    public JsonElement After { get; } = after;
}

public sealed class ResourceFieldConflict(string path, JsonElement baseline, JsonElement current, JsonElement incoming)
{
    public string Path { get; } = path;
    public JsonElement Baseline { get; } = baseline;
    public JsonElement Current { get; } = current;
    public JsonElement Incoming { get; } = incoming;
}

public sealed class ResourceMergeResult(LibraryResource resource, IReadOnlyList<ResourceFieldConflict> conflicts)
{
    public LibraryResource Resource { get; } = resource;
    public IReadOnlyList<ResourceFieldConflict> Conflicts { get; } = conflicts;
}

public static class ResourceFieldDiff
{
    private static readonly JsonElement Null = CreateNull();
    private static readonly string[] CommonFields = ["code", "name", "revision", "notes"];

    /// <summary>
    /// Common fields and every public property of the kind's data type always get an entry, using
    /// JSON null when absent. Extensions (keys escaped) and representations appear only when
    /// present, so a missing one reads as Undefined through Get.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonElement> Values(LibraryResource resource)
    {
        // Values are cloned because the document is disposed when this method returns.
        using var document = JsonDocument.Parse(ResourceJson.Serialize(resource, true));
        var root = document.RootElement;
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in CommonFields) values["/" + field] = root.TryGetProperty(field, out var v) ? v.Clone() : Null;
        Type type = resource switch
        {
            NodeResource => typeof(NodeData),
            EdgeResource => typeof(EdgeData),
            PanelResource => typeof(PanelData),
            _ => throw new ResourceContractException("资源类型无效。")
        };
        var data = root.GetProperty("data");
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var name = JsonNamingPolicy.CamelCase.ConvertName(property.Name);
            values["/data/" + name] = data.TryGetProperty(name, out var v) ? v.Clone() : Null;
        }
        foreach (var extension in resource.Extensions) values["/extensions/" + Escape(extension.Key)] = extension.Value.Clone();
        foreach (var representation in root.GetProperty("representations").EnumerateObject())
            values["/representations/" + representation.Name] = representation.Value.Clone();
        return values;
    }

    public static IReadOnlyList<ResourceFieldChange> Compare(LibraryResource before, LibraryResource after)
    {
        EnsureSameIdentity(before, after);
        var left = Values(before);
        var right = Values(after);
        return left.Keys.Union(right.Keys, StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal)
            .Select(path => new ResourceFieldChange(path, Get(left, path), Get(right, path)))
            .Where(change => !Equal(change.Before, change.After)).ToList();
    }

    public static ResourceMergeResult Merge(LibraryResource baseline, LibraryResource current, LibraryResource incoming)
    {
        EnsureSameIdentity(baseline, current);
        EnsureSameIdentity(baseline, incoming);
        var currentValues = Values(current);
        var accepted = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var conflicts = new List<ResourceFieldConflict>();
        foreach (var change in Compare(baseline, incoming))
        {
            var latest = Get(currentValues, change.Path);
            // For example, with baseline name "A" and incoming "B", current "A" or "B" accepts
            // "B". Current "C" records a conflict holding A, C and B, and current is left
            // unchanged.
            if (Equal(latest, change.Before) || Equal(latest, change.After)) accepted[change.Path] = change.After;
            else conflicts.Add(new ResourceFieldConflict(change.Path, change.Before, latest, change.After));
        }
        return new ResourceMergeResult(Apply(current, accepted), conflicts);
    }

    public static LibraryResource Apply(LibraryResource resource, IReadOnlyDictionary<string, JsonElement> changes)
    {
        // This map is used only to check that a "/data/..." path names a real data property.
        var dataType = Values(resource);
        var root = JsonNode.Parse(ResourceJson.Serialize(resource, true))!.AsObject();
        foreach (var change in changes)
        {
            // A path such as "/name" splits into "" and "name", so field paths have two parts and
            // nested ones three. Any other path, including id or kind, throws.
            var parts = change.Key.Split('/');
            JsonObject target;
            string field;
            if (parts.Length == 2 && CommonFields.Contains(parts[1])) { target = root; field = parts[1]; }
            else if (parts.Length == 3 && parts[1] == "data" && dataType.ContainsKey(change.Key)) { target = root["data"]!.AsObject(); field = parts[2]; }
            else if (parts.Length == 3 && parts[1] == "extensions") { target = root["extensions"]!.AsObject(); field = Unescape(parts[2]); }
            else if (parts.Length == 3 && parts[1] == "representations" && ResourceHosts.All.Contains(parts[2])) { target = root["representations"]!.AsObject(); field = parts[2]; }
            else throw new ResourceContractException("不能修改资源身份或未知标准字段：" + change.Key);
            // An Undefined value removes the field; any other value replaces it with a parsed
            // copy.
            if (change.Value.ValueKind == JsonValueKind.Undefined) target.Remove(field);
            else target[field] = JsonNode.Parse(change.Value.GetRawText());
        }
        // Re-parsing with the resource's own kind and id validates the edited JSON as that same
        // resource.
        return ResourceJson.Parse(root.ToJsonString(), resource.Kind, resource.Id);
    }

    /// <summary>
    /// Kinds must match first, so an absent field (Undefined) never equals explicit null. Other
    /// values compare by their canonical text.
    /// </summary>
    public static bool Equal(JsonElement a, JsonElement b) => a.ValueKind == b.ValueKind &&
        (a.ValueKind == JsonValueKind.Undefined || ResourceJson.Canonicalize(a) == ResourceJson.Canonicalize(b));

    public static string Display(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined => "（字段不存在）",
        JsonValueKind.Null => "（空）",
        JsonValueKind.String => value.GetString()!,
        _ => ResourceJson.Canonicalize(value)
    };

    private static JsonElement Get(IReadOnlyDictionary<string, JsonElement> values, string path) => values.TryGetValue(path, out var value) ? value : default;
    /// <summary>
    /// "~" is escaped before "/", and unescaping reverses the order. For example, "a/b" becomes
    /// "a~1b" and returns as "a/b", while a literal "~1" round-trips as "~01".
    /// </summary>
    private static string Escape(string value) => value.Replace("~", "~0").Replace("/", "~1");
    private static string Unescape(string value) => value.Replace("~1", "/").Replace("~0", "~");
    private static JsonElement CreateNull() { using var document = JsonDocument.Parse("null"); var value = document.RootElement; return value.Clone(); }

    private static void EnsureSameIdentity(LibraryResource a, LibraryResource b)
    {
        if (a.Id != b.Id || a.Kind != b.Kind) throw new ResourceContractException("字段比较/合并必须针对同一资源身份。");
    }
}
