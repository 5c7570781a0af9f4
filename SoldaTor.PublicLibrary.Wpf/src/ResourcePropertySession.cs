/*
 * Splits one resource kind's field groups into primary groups, chosen by two fixed labels, and
 * secondary groups that hold the rest in their original order. Every field is indexed by a key
 * made of the kind and its definition path.
 */
using SoldaTor.PublicLibrary.Core;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>Generic field layout of one resource kind.</summary>
public sealed class ResourcePropertySession
{
    public ResourcePropertySession(string kind, IEnumerable<ResourceEditorFieldGroup> groups)
    {
        Kind = kind;
        Groups = groups.ToList();
        PrimaryGroups = Groups.Where(group => group.Label is "基本信息" or "材质与表面").ToList();
        SecondaryGroups = Groups.Except(PrimaryGroups).ToList();
        // ToDictionary throws if two fields in the kind produce the same key.
        Fields = Groups.SelectMany(group => group.Fields).ToDictionary(Key);
    }

    public string Kind { get; }
    public IReadOnlyList<ResourceEditorFieldGroup> Groups { get; }
    public IReadOnlyList<ResourceEditorFieldGroup> PrimaryGroups { get; }
    public IReadOnlyList<ResourceEditorFieldGroup> SecondaryGroups { get; }
    public IReadOnlyDictionary<string, ResourceEditorField> Fields { get; }

    /// <summary>
    /// The kind and the path are concatenated with slashes turned into underscores, so kind panel
    /// with path /data/width gives panel_data_width.
    /// </summary>
    public string Key(ResourceEditorField field) => Kind + field.Definition.Path.Replace('/', '_');
}
