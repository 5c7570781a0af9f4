/*
 * Reports an import's root name and its counts of definitions and attributes.
 */
namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

public sealed record BlockImportResult(
    string RootName,
    int ImportedDefinitions,
    int ReplacedDefinitions,
    int AddedAttributes);
