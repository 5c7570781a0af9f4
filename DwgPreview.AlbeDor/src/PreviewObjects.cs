using System;

namespace DwgPreview.AlbeDor;

/// <summary>
/// Identity of one loaded model object: the preview index's session stamp and the AlbeDor element id.
/// </summary>
public readonly record struct PreviewObjectId(Guid SessionId, long ElementId);

/// <summary>Read-only description of one model object of the preview.</summary>
public sealed record PreviewObjectInfo(
    PreviewObjectId Id,
    string Type,
    string Layer,
    string Color,
    string LineType,
    string LineWeight,
    WorldRectangle? Bounds,
    bool IsVisible,
    string? Text,
    string? BlockName,
    PreviewAttributeInfo[] Attributes,
    string[] Warnings);

/// <summary>One text of the drawing that matched a search, with the layers along its block path.</summary>
public sealed record PreviewSearchHit(
    PreviewObjectId Id,
    string Path,
    string Text,
    string? Tag,
    string Layer,
    bool IsVisible,
    string[] Layers);

/// <summary>One attribute of a block reference.</summary>
public sealed record PreviewAttributeInfo(string Path, string Tag, string Value, bool Invisible);
