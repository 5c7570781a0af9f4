/*
 * Defines a record for one renamed or replaced item, and import options that check the caller's
 * conflict decisions and copy them into a read-only map whose keys ignore case.
 */
using System;
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

public sealed record BlockImportNameChange(
    string Kind,
    string SourceName,
    string TargetName,
    bool ReplaceTarget);

public sealed class BlockImportOptions
{
    public BlockImportOptions(
        IReadOnlyDictionary<string, BlockImportConflictAction>? decisions = null)
    {
        // Keys ignore case, so two input keys that differ only in case make Add throw an
        // ArgumentException.
        Dictionary<string, BlockImportConflictAction> copy = new(StringComparer.OrdinalIgnoreCase);
        if (decisions != null)
        {
            foreach (KeyValuePair<string, BlockImportConflictAction> decision in decisions)
            {
                // Rejects blank keys and values that are not defined members of the enum.
                if (string.IsNullOrWhiteSpace(decision.Key)
                    || !Enum.IsDefined(typeof(BlockImportConflictAction), decision.Value))
                    throw new ArgumentException("块冲突决策无效。", nameof(decisions));
                copy.Add(decision.Key, decision.Value);
            }
        }
        // Wrapping a private copy keeps later changes to the caller's dictionary out of Decisions.
        Decisions = new System.Collections.ObjectModel.ReadOnlyDictionary<string,
            BlockImportConflictAction>(copy);
    }
    public IReadOnlyDictionary<string, BlockImportConflictAction> Decisions { get; }
}
