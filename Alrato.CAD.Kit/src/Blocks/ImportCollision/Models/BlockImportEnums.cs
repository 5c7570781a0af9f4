namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

public enum BlockImportSourceKind { ModelSpace, NamedBlock }

/// <summary>A name with no decision keeps both definitions.</summary>
public enum BlockImportConflictAction { KeepBoth, ReplaceTarget }

public enum BlockImportReviewAction { Cancel, Back, Preview, Apply }
