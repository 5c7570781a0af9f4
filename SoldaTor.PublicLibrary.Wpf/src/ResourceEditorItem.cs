/*
 * Wraps a ResourceRecord for list display. Each computed property reads the record again on every
 * access.
 */
using System.Linq;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// List entry for a resource record shown in the editor.
/// </summary>
public sealed class ResourceEditorItem
{
    public ResourceEditorItem(ResourceRecord record) => Record = record;

    public ResourceRecord Record { get; }

    public string KindLabel => ResourceEditorLabels.Kind(Record.Key.Kind);

    /// <summary>
    /// Falls back to the name when the code is null, empty or whitespace only.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Record.Resource.Code)
        ? Record.Resource.Code
        : Record.Resource.Name;

    public string Name => Record.Resource.Name;

    /// <summary>
    /// Business problems come first, then asset problems. The result is empty when both are empty.
    /// </summary>
    public string Problems =>
        string.Join("；", Record.Problems.Concat(Record.AssetProblems));

    public bool HasProblems => !Record.IsBusinessValid || !Record.AreAssetsIntact;
}
