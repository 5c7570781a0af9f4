namespace Alrato.CAD.Kit.Delivery.Dependencies.Models;

public enum DependencyKind { Dwg, Image }
public enum DependencyFileStatus { NotChecked, Found, Missing, Embedded, Failed }

/// <summary>
/// Both keys are handle strings: the using entity, then the block record that owns it.
/// </summary>
public sealed record DependencyReference(string ReferenceKey, string BlockReferenceKey);

/// <summary>
/// Length and ticks stay zero unless the status is Found.
/// </summary>
public sealed record DependencyFileEvidence(string FullPath, DependencyFileStatus Status, long LengthBytes, long LastWriteUtcTicks, string Reason);

public sealed record DependencyEntry(
    string RecordKey,
    string Name,
    DependencyKind Kind,
    string StoredPath,
    string ReferencingDirectory,
    string HostResolvedPath,
    string LoadState,
    bool IsNested,
    bool IsEmbedded,
    IReadOnlyList<DependencyReference> References,
    DependencyFileEvidence FileEvidence,
    string Diagnostic)
{
    /// <summary>
    /// Set only for drawing entries, so images are always false.
    /// </summary>
    public bool IsOverlay { get; init; }
}

public sealed record DependencyAuditReport(string DrawingFile, IReadOnlyList<DependencyEntry> Entries, IReadOnlyList<string> Diagnostics)
{
    /// <summary>切图或只读批处理的文档对象可能没有名称；此时不能制造相对证据。</summary>
    public bool IsNamedDrawing { get; init; }
    /// <summary>
    /// Missing or unchecked files do not make a report incomplete. Only read diagnostics do.
    /// </summary>
    public bool IsComplete => Diagnostics.Count == 0 && Entries.All(entry => entry.Diagnostic.Length == 0);
}
