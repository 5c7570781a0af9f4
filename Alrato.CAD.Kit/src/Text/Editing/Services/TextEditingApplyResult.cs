/*
 * Counts of updated, deleted and created objects from one apply.
 */
namespace Alrato.CAD.Kit.Text.Editing.Services;

public sealed record TextEditingApplyResult(int Updated, int Deleted, int Created);
