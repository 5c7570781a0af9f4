namespace Alrato.CAD.Kit.Blocks.Library.Models;

/// <summary>资源扫描快照。</summary>
public sealed record BlockLibraryScan(
    IReadOnlyList<BlockLibraryEntry> Entries,
    IReadOnlyList<string> Diagnostics,
    bool Truncated);
