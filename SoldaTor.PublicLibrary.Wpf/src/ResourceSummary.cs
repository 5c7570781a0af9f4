/*
 * Builds a grouped, display-ready summary of a resource's fields. The constructor indexes
 * same-source edge records by id, reads the resource's field values, and groups the kind's field
 * definitions by Group. Describe turns each field into text plus empty and warning flags. List
 * fields are numbered one per line, and edge-id lists resolve each id to that edge's code and
 * name.
 */
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceSummary
{
	public ResourceSummary(LibraryResource resource, IEnumerable<ResourceRecord>? sameSourceEdges = null)
	{
		// Keeps only "edge" records; on duplicate ids (ordinal comparison) the first record wins.
		var edges = (sameSourceEdges ?? [])
			.Where(record => record.Key.Kind == "edge")
			.GroupBy(record => record.Key.Id, StringComparer.Ordinal)
			.ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
		var values = ResourceFieldDiff.Values(resource);
		Groups = ResourceFields.ForKind(resource.Kind).GroupBy(field => field.Group).Select(group => new ResourceSummaryGroup(
			group.Key,
			group.Select(field => Describe(field, values[field.Path], edges)).ToList())).ToList();
	}

	public IReadOnlyList<ResourceSummaryGroup> Groups { get; }

	private static ResourceSummaryField Describe(
		ResourceFieldDefinition field,
		System.Text.Json.JsonElement value,
		IReadOnlyDictionary<string, ResourceRecord> edges)
	{
		// Set by the lambda when any edge reference is unresolved or invalid; it becomes
		// HasWarning.
		var missingReference = false;
		string text;
		if (field.IsList)
		{
			text = string.Join(Environment.NewLine, value.EnumerateArray().Select((entry, index) =>
			{
				// Null string entries become empty.
				var summary = entry.GetString() ?? string.Empty;
				if (field.Path == "/data/edgeIds")
				{
					if (edges.TryGetValue(summary, out var edge))
					{
						// Blank parts are dropped; Code "E1" with an empty Name gives "E1".
						summary = string.Join(" · ", new[] { edge.Resource.Code, edge.Resource.Name }.Where(part => !string.IsNullOrWhiteSpace(part)));
						if (!edge.IsBusinessValid)
						{
							missingReference = true;
							summary += "（资料不可用）";
						}
					}
					else
					{
						// An unresolved id keeps its raw text after the prefix.
						missingReference = true;
						summary = "关联收边不可用：" + summary;
					}
				}
				// The second entry "E2" gives "2. E2".
				return $"{index + 1}. {summary}";
			}));
		}
		else
		{
			text = field.Display(value);
		}

		// An empty list joins to an empty string and gets the placeholder, whereas any entry is
		// numbered and so is never blank.
		var empty = string.IsNullOrWhiteSpace(text);
		return new ResourceSummaryField(field.Path, field.Label, empty ? "未填写" : text, empty, missingReference);
	}
}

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
