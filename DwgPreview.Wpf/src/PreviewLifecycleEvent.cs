using System;
using System.Collections.Generic;

namespace DwgPreview.AlbeDor;

/// <summary>
/// One step of a preview control's load or close: which operation, how it ended, the stage it
/// reached, the drawing and snapshot it concerns, its timings and, on failure, the error.
/// </summary>
public sealed record PreviewLifecycleEvent(
    string OperationId,
    string Operation,
    string Outcome,
    string? SourcePath,
    string? SnapshotDirectory,
    IReadOnlyDictionary<string, double> TimingsMs,
    Exception? Error,
    string? Stage);
