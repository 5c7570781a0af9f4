/*
 * Diffs and three-way merges library resources field by field. Values flattens a resource into a
 * map keyed by JSON Pointer-style paths: the common top-level fields, every public property of the
 * kind's data type, each extension and each representation. Compare lists the paths whose values
 * differ. Merge applies incoming changes only where the current copy has not diverged and reports
 * the rest as conflicts. Apply writes path/value pairs back into the serialized resource and
 * re-parses it.
 */
namespace SoldaTor.PublicLibrary.Core
{
    using SoldaTor.PublicLibrary.Contracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>One standard field change between two resource versions.</summary>
    public sealed class ResourceFieldChange
    {
        public ResourceFieldChange(string path, JsonElement before, JsonElement after)
        {
            Path = path;
            Before = before;
            After = after;
        }

        public string Path { get; }

        /// <summary>
        /// Before or After is a default (Undefined) element when the path exists only on the other
        /// side, e.g. an extension added in the newer version.
        /// </summary>
        public JsonElement Before { get; }

        public JsonElement After { get; }
    }

    /// <summary>A field whose current value diverged from both baseline and incoming value.</summary>
    public sealed class ResourceFieldConflict
    {
        public ResourceFieldConflict(string path, JsonElement baseline, JsonElement current, JsonElement incoming)
        {
            Path = path;
            Baseline = baseline;
            Current = current;
            Incoming = incoming;
        }

        public string Path { get; }

        public JsonElement Baseline { get; }

        /// <summary>
        /// Current differs from both Baseline and Incoming, which is why the change was not
        /// applied.
        /// </summary>
        public JsonElement Current { get; }

        public JsonElement Incoming { get; }
    }

    /// <summary>The safely merged resource and any manual-review conflicts.</summary>
    public sealed class ResourceMergeResult
    {
        public ResourceMergeResult(LibraryResource resource, IReadOnlyList<ResourceFieldConflict> conflicts)
        {
            Resource = resource;
            Conflicts = conflicts;
        }

        /// <summary>
        /// This is the current resource with the non-conflicting incoming changes applied;
        /// conflicting fields keep their current value.
        /// </summary>
        public LibraryResource Resource { get; }

        public IReadOnlyList<ResourceFieldConflict> Conflicts { get; }
    }

    /// <summary>
    /// Compares complete resource versions using stable JSON Pointer paths.
    /// </summary>
    public static class ResourceFieldDiff
    {
        /// <summary>
        /// These are the only top-level fields Apply may write, so identity fields such as id and
        /// kind cannot be changed through a path.
        /// </summary>
        private static readonly string[] CommonFields = new[] { "code", "name", "revision", "notes" };
        /// <summary>
        /// Absent common and data fields map to this shared null, so missing and explicit null
        /// compare equal there; absent extensions and representations stay Undefined instead.
        /// </summary>
        private static readonly JsonElement Null = CreateNull();

        public static IReadOnlyDictionary<string, JsonElement> Values(LibraryResource resource)
        {
            using JsonDocument document = JsonDocument.Parse(ResourceJson.Serialize(resource, true));
            JsonElement root = document.RootElement;
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (string field in CommonFields)
                values["/" + field] = root.TryGetProperty(field, out JsonElement value) ? value.Clone() : Null;

            Type dataType = resource switch
            {
                NodeResource => typeof(NodeData),
                EdgeResource => typeof(EdgeData),
                PanelResource => typeof(PanelData),
                _ => throw new ResourceContractException("资源类型无效。")
            };
            JsonElement data = root.GetProperty("data");
            foreach (PropertyInfo property in dataType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Data paths come from reflection and camel-cased names, e.g. property EdgeIds
                // becomes "/data/edgeIds"; this relies on the serialized data using the same
                // names.
                string field = JsonNamingPolicy.CamelCase.ConvertName(property.Name);
                values["/data/" + field] = data.TryGetProperty(field, out JsonElement value) ? value.Clone() : Null;
            }
            foreach (KeyValuePair<string, JsonElement> item in resource.Extensions)
                values["/extensions/" + Escape(item.Key)] = item.Value.Clone();
            foreach (JsonProperty representation in root.GetProperty("representations").EnumerateObject())
                values["/representations/" + representation.Name] = representation.Value.Clone();
            return values;
        }

        public static IReadOnlyList<ResourceFieldChange> Compare(LibraryResource before, LibraryResource after)
        {
            EnsureSameIdentity(before, after);
            IReadOnlyDictionary<string, JsonElement> left = Values(before), right = Values(after);
            // The key union makes added and removed fields appear as changes; ordinal sorting
            // keeps the output stable.
            return left.Keys.Union(right.Keys, StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal)
                .Select(path => new ResourceFieldChange(path, Get(left, path), Get(right, path)))
                .Where(change => !Equal(change.Before, change.After)).ToList();
        }

        /// <summary>
        /// Applies only incoming changes whose exact field is still equal to the
        /// baseline or already equal to the incoming value. Every divergent change
        /// is returned as a conflict instead of being overwritten or lost.
        /// </summary>
        public static ResourceMergeResult Merge(LibraryResource baseline, LibraryResource current, LibraryResource incoming)
        {
            EnsureSameIdentity(baseline, current);
            EnsureSameIdentity(baseline, incoming);
            IReadOnlyDictionary<string, JsonElement> currentValues = Values(current);
            var changes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            var conflicts = new List<ResourceFieldConflict>();
            foreach (ResourceFieldChange change in Compare(baseline, incoming))
            {
                JsonElement currentValue = Get(currentValues, change.Path);
                // If the current value still equals the baseline, or already equals the incoming
                // value, taking the incoming value loses nothing. Example: baseline "A", incoming
                // "B", current "A" gives "B"; current "C" gives a conflict (A, C, B). Fields
                // changed only in current never reach this loop and keep their value.
                if (Equal(currentValue, change.Before) || Equal(currentValue, change.After))
                    changes[change.Path] = change.After;
                else
                    conflicts.Add(new ResourceFieldConflict(change.Path, change.Before, currentValue, change.After));
            }
            return new ResourceMergeResult(Apply(current, changes), conflicts);
        }

        /// <summary>Applies explicit path/value changes, allowing unknown extensions.</summary>
        public static LibraryResource Apply(LibraryResource resource, IReadOnlyDictionary<string, JsonElement> changes)
        {
            // These values are used only to confirm that a data path is a real field for this
            // resource's kind.
            IReadOnlyDictionary<string, JsonElement> currentValues = Values(resource);
            JsonObject root = JsonNode.Parse(ResourceJson.Serialize(resource, true))!.AsObject();
            foreach (KeyValuePair<string, JsonElement> change in changes)
            {
                // "/data/edgeIds" splits into "", "data" and "edgeIds", so length 2 is a top-level
                // field and length 3 is one level down.
                string[] parts = change.Key.Split('/');
                JsonObject parent;
                string property;
                // Any other shape is rejected, including deeper paths, identity fields and
                // representation hosts missing from ResourceHosts.All; extension names alone are
                // unrestricted.
                if (parts.Length == 2 && CommonFields.Contains(parts[1]))
                { parent = root; property = parts[1]; }
                else if (parts.Length == 3 && parts[1] == "data" && currentValues.ContainsKey(change.Key))
                { parent = root["data"]!.AsObject(); property = parts[2]; }
                else if (parts.Length == 3 && parts[1] == "extensions")
                { parent = root["extensions"]!.AsObject(); property = Unescape(parts[2]); }
                else if (parts.Length == 3 && parts[1] == "representations" && ResourceHosts.All.Contains(parts[2]))
                { parent = root["representations"]!.AsObject(); property = parts[2]; }
                else
                    throw new ResourceContractException("不能修改资源身份或未知标准字段：" + change.Key);
                // An Undefined value means the field is absent on the incoming side, so the
                // property is removed instead of being set.
                if (change.Value.ValueKind == JsonValueKind.Undefined)
                    parent.Remove(property);
                else
                    parent[property] = JsonNode.Parse(change.Value.GetRawText());
            }
            // The result is a new resource parsed with the original kind and id; the input
            // resource is not modified.
            return ResourceJson.Parse(root.ToJsonString(), resource.Kind, resource.Id);
        }

        /// <summary>Deep JSON equality.</summary>
        public static bool Equal(JsonElement a, JsonElement b)
        {
            // Differing kinds are never equal; two Undefined values are equal without
            // canonicalizing; anything else compares by canonical text.
            return a.ValueKind == b.ValueKind
                && (a.ValueKind == JsonValueKind.Undefined || ResourceJson.Canonicalize(a, false) == ResourceJson.Canonicalize(b, false));
        }

        public static string Display(JsonElement value)
        {
            return value.ValueKind switch
            {
                JsonValueKind.Undefined => "（字段不存在）",
                JsonValueKind.Null => "（空）",
                JsonValueKind.String => value.GetString() ?? "",
                _ => ResourceJson.Canonicalize(value, false)
            };
        }

        private static JsonElement Get(IReadOnlyDictionary<string, JsonElement> values, string path)
        {
            // A missing path yields default(JsonElement), whose kind is Undefined.
            return values.TryGetValue(path, out JsonElement value) ? value : default;
        }

        private static string Escape(string value)
        {
            // "~" is escaped before "/" so the generated "~1" is not escaped again: "a~/b" becomes
            // "a~0~1b".
            return value.Replace("~", "~0").Replace("/", "~1");
        }

        private static string Unescape(string value)
        {
            // Decoding replaces "~1" first, so "~01" correctly decodes to "~1".
            return value.Replace("~1", "/").Replace("~0", "~");
        }

        private static JsonElement CreateNull()
        {
            using JsonDocument document = JsonDocument.Parse("null");
            // The clone outlives the disposed document, so the shared null stays valid.
            return document.RootElement.Clone();
        }

        private static void EnsureSameIdentity(LibraryResource a, LibraryResource b)
        {
            if (a.Id != b.Id || a.Kind != b.Kind)
                throw new ResourceContractException("字段比较/合并必须针对同一资源身份。");
        }
    }
}
