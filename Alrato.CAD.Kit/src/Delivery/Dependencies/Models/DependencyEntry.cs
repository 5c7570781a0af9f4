/*
 * Immutable record for one external dependency in an audit report, holding its stored path,
 * drawing directory, host-resolved path, file evidence and direct references.
 */
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Delivery.Dependencies.Models;

// 值对象只保存声明和纯路径计算出的观察值。
public sealed record DependencyEntry(
    string DefinitionKey,
    string Name,
    DependencyKind Kind,
    string StoredPath,
    string DrawingDirectory,
    string HostResolvedPath,
    string HostState,
    bool IsNested,
    bool IsEmbedded,
    IReadOnlyList<DependencyReference> References,
    DependencyFileEvidence File,
    string Diagnostic)
{
    public bool IsOverlay { get; init; }
}
