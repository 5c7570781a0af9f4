/*
 * Result of applying an alignment plan: counts of changed and unchanged texts.
 */
namespace Alrato.CAD.Kit.Text.Alignment.Models;

public sealed record TextAlignmentApplyResult(int ChangedCount, int UnchangedCount);
