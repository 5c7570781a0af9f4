/*
 * Builds a read-only summary of a library resource by rendering each field defined for its kind to
 * text, grouped by the field's group name. List fields show numbered entries. The edge-id list is
 * resolved against same-source edge records to show code and name, and the field is flagged when
 * an entry is absent or not business-valid. Blank results become a placeholder and are marked
 * empty.
 */
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>Read-only generic facts for any resource kind.</summary>
public sealed class ResourceSummary
{
    public ResourceSummary(LibraryResource resource, IEnumerable<ResourceRecord>? sameSourceEdges = null)
    {
        // A null sequence counts as empty. Only edge records are kept, and repeated ids keep their
        // first record, so ToDictionary cannot fail on duplicates.
        var edges = (sameSourceEdges ?? [])
            .Where(record => record.Key.Kind == "edge")
            .GroupBy(record => record.Key.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var values = ResourceFieldDiff.Values(resource);
        // GroupBy keeps the order in which each group first appears among the field definitions.
        Groups = ResourceFields.ForKind(resource.Kind).GroupBy(field => field.Group)
            .Select(group => new ResourceSummaryGroup(group.Key, group.Select(field => Describe(field, values[field.Path], edges)).ToList()))
            .ToList();
    }

    public IReadOnlyList<ResourceSummaryGroup> Groups { get; }

    private static ResourceSummaryField Describe(ResourceFieldDefinition field, JsonElement value, IReadOnlyDictionary<string, ResourceRecord> edges)
    {
        // The Select lambda sets this flag, and string.Join enumerates the sequence immediately,
        // so the flag is final before it is passed to the constructor.
        var missingReference = false;
        var display = field.IsList
            ? string.Join(Environment.NewLine, value.EnumerateArray().Select((entry, index) =>
            {
                // A JSON null entry becomes an empty id, while any other non-string entry throws
                // in GetString.
                var id = entry.GetString() ?? string.Empty;
                if (field.Path == "/data/edgeIds")
                {
                    if (edges.TryGetValue(id, out var reference))
                    {
                        // Blank parts are dropped, so code A1 and name Trim give "A1 · Trim". If
                        // both are blank, the line is just the number.
                        id = string.Join(" · ", new[] { reference.Resource.Code, reference.Resource.Name }.Where(part => !string.IsNullOrWhiteSpace(part)));
                        if (!reference.IsBusinessValid)
                        {
                            missingReference = true;
                            id += "（资料不可用）";
                        }
                    }
                    else
                    {
                        missingReference = true;
                        id = "关联收边不可用：" + id;
                    }
                }
                // Entries are numbered from 1, so the second id x becomes "2. x".
                return $"{index + 1}. {id}";
            }))
            : field.Display(value);
        // Whitespace-only text counts as empty, so an empty list also shows the placeholder.
        var empty = string.IsNullOrWhiteSpace(display);
        return new ResourceSummaryField(field.Path, field.Label, empty ? "未填写" : display, empty, missingReference);
    }
}

/// <summary>One schema-derived group in the read-only summary.</summary>
public sealed class ResourceSummaryGroup
{
    public ResourceSummaryGroup(string label, IReadOnlyList<ResourceSummaryField> fields)
    {
        Label = label;
        Fields = fields;
    }

    public string Label { get; }
    public IReadOnlyList<ResourceSummaryField> Fields { get; }
}

/// <summary>One exact field value or its blank state.</summary>
public sealed class ResourceSummaryField
{
    public ResourceSummaryField(string path, string label, string value, bool isEmpty, bool hasWarning)
    {
        Path = path;
        Label = label;
        Value = value;
        IsEmpty = isEmpty;
        HasWarning = hasWarning;
    }

    public string Path { get; }
    public string Label { get; }
    public string Value { get; }
    public bool IsEmpty { get; }
    public bool HasWarning { get; }
}

public partial class ResourceSummaryView : UserControl
{
    public ResourceSummaryView()
    {
        InitializeComponent();
    }
}
