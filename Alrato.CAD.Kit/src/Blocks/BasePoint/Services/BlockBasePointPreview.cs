/*
 * Holds the result of planning a block base-point change. Only the summary is public. The
 * database, space, reference and definition ids, options, plan, per-entity bindings and the graph
 * states before and after stay internal for the assembly's own use. The constructor is internal,
 * so instances come only from this assembly.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Blocks.BasePoint.Models;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Services;
public sealed class BlockBasePointPreview
{
    /// <summary>
    /// The tuple assigns by position, so the argument order has to match the property list.
    /// </summary>
    internal BlockBasePointPreview(Database database, ObjectId currentSpace, ObjectId referenceId, ObjectId definitionId, BlockBasePointOptions options, BlockBasePointSummary summary, BlockBasePointPlan plan, IReadOnlyList<BasePointEntityBinding> entities, string graphState, string graphAfterState) =>
        (Database, CurrentSpace, ReferenceId, DefinitionId, Options, Summary, Plan, Entities, GraphState, GraphAfterState) = (database, currentSpace, referenceId, definitionId, options, summary, plan, entities, graphState, graphAfterState);
    public BlockBasePointSummary Summary { get; }
    internal Database Database { get; }
    internal ObjectId CurrentSpace { get; }
    internal ObjectId ReferenceId { get; }
    internal ObjectId DefinitionId { get; }
    internal BlockBasePointOptions Options { get; }
    internal BlockBasePointPlan Plan { get; }
    internal IReadOnlyList<BasePointEntityBinding> Entities { get; }
    internal string GraphState { get; }
    internal string GraphAfterState { get; }
}
/// <summary>
/// Per-entity record with its id and owner, before and after text, flags for translating or
/// compensating, and the original and new positions.
/// </summary>
internal sealed record BasePointEntityBinding(ObjectId Id, ObjectId OwnerId, string Before, string After, bool Translate, bool Compensate, BasePointVector OriginalPosition, BasePointVector NewPosition);
