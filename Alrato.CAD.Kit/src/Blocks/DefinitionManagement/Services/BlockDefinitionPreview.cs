/*
 * Packages a read-only preview of a block definition operation: the summary is the only public
 * member, while the identity, database state and request that produced it stay internal to the
 * assembly.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;

/// <summary>只读预览。</summary>
public sealed class BlockDefinitionPreview {
    internal BlockDefinitionPreview(nint identity, DefinitionDatabaseState state, DefinitionRequest request, BlockDefinitionSummary summary) {
        Identity = identity;
        State = state;
        Request = request;
        Summary = summary;
    }

    public BlockDefinitionSummary Summary { get; }
    internal nint Identity { get; }
    internal DefinitionDatabaseState State { get; }
    internal DefinitionRequest Request { get; }
}

/// <summary>
/// Immutable record of every input to a definition operation; record equality compares Sources, an
/// array, by reference rather than by its elements.
/// </summary>
internal sealed record DefinitionRequest(
    BlockDefinitionOperation Operation,
    IReadOnlyList<BlockDefinitionNameChange> Names,
    ObjectId[] Sources,
    ObjectId Root,
    DefinitionPoint Point,
    BlockCopyMode CopyMode,
    BlockNestedCopyPolicy NestedPolicy,
    BlockCreateMode CreateMode);
