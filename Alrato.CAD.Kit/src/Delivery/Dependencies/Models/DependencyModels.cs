/*
 * Kinds, file statuses and the report type returned by a dependency audit.
 */
namespace Alrato.CAD.Kit.Delivery.Dependencies.Models;

public enum DependencyKind { Dwg, Image }
public enum DependencyFileStatus { NotChecked, Found, Missing, Embedded, Failed }

public sealed record DependencyAuditReport(string DrawingFile, IReadOnlyList<DependencyEntry> Entries, IReadOnlyList<string> Diagnostics)
{
    /// <summary>切图或只读批处理的文档对象可能没有名称；此时不能制造相对证据。</summary>
    public bool IsNamedDrawing { get; init; }
    /// <summary>
    /// Only diagnostic text counts, so a Missing or NotChecked file still leaves this true.
    /// </summary>
    public bool IsComplete => Diagnostics.Count == 0 && Entries.All(entry => entry.Diagnostic.Length == 0);
}
