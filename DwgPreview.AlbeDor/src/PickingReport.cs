using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeDor.Core;

namespace DwgPreview.AlbeDor;

/// <summary>
/// Point and ExpectedHandles are arrays, so record equality compares references.
/// </summary>
internal sealed record PickingCase(string Label, double[] Point, string[] ExpectedHandles);

/// <summary>
/// AlbeDorId is the viewer's own id, separate from the drawing Handle.
/// </summary>
internal sealed record PickHit(string Handle, long AlbeDorId, string PrimitiveId, string PrimitiveType);
