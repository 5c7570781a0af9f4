/*
 * Describes one import: source file and kind, source block, target root name and placement.
 */
namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

public sealed record BlockImportRequest(
    string SourcePath,
    BlockImportSourceKind Kind,
    string SourceBlockName,
    string TargetRootName,
    BlockImportPlacement Placement);
