/*
 * Catalogs a source file by its path, Sha256 string, units and block names.
 */
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

public sealed record BlockImportSourceCatalog(
    string SourcePath,
    string Sha256,
    string Units,
    IReadOnlyList<string> BlockNames);
