/*
 * Wraps a BlockNameReservation seeded with names already in the target drawing and the "__import_"
 * prefix; Allocate passes each request straight to it.
 */
using Alrato.CAD.Kit.Blocks.Common;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Calculation;

/// <summary>为无法复用的导入冲突分配目标图纸中唯一的块名。</summary>
public sealed class BlockImportNameAllocator {
    private readonly BlockNameReservation _names;
    public BlockImportNameAllocator(IEnumerable<string> occupied) => _names = new BlockNameReservation(occupied ?? throw new ArgumentNullException(nameof(occupied)), "__import_");
    public string Allocate(string originalName) => _names.Allocate(originalName);
}
