namespace Alrato.CAD.Kit.Blocks.ImportCollision.Views;

/// <summary>按本次方案显示的冲突命名块。</summary>
internal sealed record BlockImportConflictRow(string SourceName, string TargetName, string KeepName);
